/*
 * Downloads a certified parcel's vertex CSV, boundary CSV and descriptive PDF by driving a shared
 * CoreWebView2 that already carries the user's SIGEF session, saving them under a temp folder per
 * parcel. SetWebView must run before BaixarArquivos, which otherwise throws, and Logout only drops
 * the reference. Each file goes through a helper that navigates or runs script, hooks
 * DownloadStarting to redirect the save path, and awaits a TaskCompletionSource that the download
 * state, a fallback or a timeout completes. Paths and per-file errors collect in
 * SigefDownloadResult, whose Sucesso needs both CSVs but not the PDF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace TopoSuite.Services
{
    /// <summary>
    /// All state is static, so every caller shares one WebView. BaixarArquivos awaits its three
    /// downloads in sequence, so within one call only one set of helper handlers is attached at a
    /// time.
    /// </summary>
    public static class SigefDownloadService
    {
        /// <summary>
        /// Null means not logged in. EstaLogado reads it, and every download method checks it
        /// before doing anything.
        /// </summary>
        private static CoreWebView2 _webView;
        private const string BaseUrl = "https://sigef.incra.gov.br";

        /// <summary>Armazena o CoreWebView2 do SigefLoginWindow.</summary>
        public static void SetWebView(CoreWebView2 webView)
        {
            _webView = webView;
        }

        // ══════════════════════════════════════════════════════════════════
        // ESTADO
        // ══════════════════════════════════════════════════════════════════

        public static bool EstaLogado => _webView != null;

        /// <summary>
        /// Only forgets the reference; the WebView itself and its cookies are not touched here.
        /// </summary>
        public static void Logout()
        {
            _webView = null;
        }
        /// <summary>
        /// Throws only when no WebView has been set. A failure in one file is caught into the
        /// matching Erro field, so it never stops the remaining downloads.
        /// </summary>
        public static async Task<SigefDownloadResult> BaixarArquivos(string parcelaUuid)
        {
            if (_webView == null)
                throw new InvalidOperationException("Faça login no SIGEF primeiro.");

            var resultado = new SigefDownloadResult { ParcelaUuid = parcelaUuid };

            // Pasta temporária para os downloads desta parcela
            var pastaExport = Path.Combine(
                Path.GetTempPath(), "TopoSuite_SIGEF", parcelaUuid);
            // CreateDirectory does nothing if the folder exists, so a repeated call for the same
            // UUID reuses it; the helpers delete any earlier file before downloading.
            Directory.CreateDirectory(pastaExport);

            // 1. Vértices CSV — download automático via WebView2
            var caminhoVertice = Path.Combine(pastaExport, "VERTICE.csv");
            try
            {
                var urlVertice = $"{BaseUrl}/geo/exportar/vertice/csv/{parcelaUuid}/";
                await BaixarArquivoViaWebView(urlVertice, caminhoVertice);
                // A completed download can still be an HTML login or error page saved as .csv, so
                // the content is checked, not just the file's existence.
                if (ValidarArquivo(caminhoVertice))
                    resultado.CaminhoVertice = caminhoVertice;
                else
                    resultado.ErroVertice = "Arquivo inválido (possível página de login). Refaça o login no SIGEF.";
            }
            catch (Exception ex) { resultado.ErroVertice = ex.Message; }

            // 2. Limite CSV — download automático via WebView2
            var caminhoLimite = Path.Combine(pastaExport, "LIMITE.csv");
            try
            {
                var urlLimite = $"{BaseUrl}/geo/exportar/limite/csv/{parcelaUuid}/";
                await BaixarArquivoViaWebView(urlLimite, caminhoLimite);
                if (ValidarArquivo(caminhoLimite))
                    resultado.CaminhoLimite = caminhoLimite;
                else
                    resultado.ErroLimite = "Arquivo inválido (possível página de login). Refaça o login no SIGEF.";
            }
            catch (Exception ex) { resultado.ErroLimite = ex.Message; }

            // 3. Memorial PDF — download automático via WebView2
            var caminhoPdf = Path.Combine(pastaExport, "MEMORIAL.pdf");
            try
            {
                var urlMemorial = $"{BaseUrl}/geo/parcela/memorial/{parcelaUuid}/";
                await BaixarPdfViaWebView(urlMemorial, caminhoPdf);
                // The PDF only gets a size check: any file over 100 bytes counts as downloaded,
                // and its content is not inspected.
                if (File.Exists(caminhoPdf) && new FileInfo(caminhoPdf).Length > 100)
                    resultado.CaminhoMemorial = caminhoPdf;
                else
                    resultado.ErroMemorial = "Memorial não baixado.";
            }
            catch (Exception ex) { resultado.ErroMemorial = ex.Message; }

            // Verifica se os downloads falharam por sessão expirada
            if (!resultado.Sucesso)
            {
                // Verifica se os arquivos baixados são páginas de login (sessão expirada)
                if (ArquivoEhHtml(caminhoVertice) || ArquivoEhHtml(caminhoLimite))
                {
                    // Only the CSVs are sniffed for HTML, and only when one of them failed. A
                    // missing file makes ArquivoEhHtml return false, so an exception alone never
                    // sets this flag.
                    resultado.PrecisaLogin = true;
                }
            }

            return resultado;
        }

        /// <summary>
        /// Navigates to the URL and waits for one of three outcomes. A real download is saved to
        /// caminhoDestino (result true). If no download starts within 2 s of navigation completing,
        /// the rendered page is dumped to the same path (result false). Otherwise an exception is
        /// raised on interruption or after 30 s. The caller tells the first two apart only by
        /// validating the file afterwards.
        /// </summary>
        private static async Task BaixarArquivoViaWebView(string url, string caminhoDestino)
        {
            if (_webView == null)
                throw new InvalidOperationException("WebView2 não inicializado.");

            // Remove arquivo antigo se existir
            if (File.Exists(caminhoDestino))
                File.Delete(caminhoDestino);

            // TrySet* is used everywhere because the timeout, the download state and the fallback
            // can race to finish the same task; only the first one to arrive counts.
            var tcs = new TaskCompletionSource<bool>();
            // The 30 s timer starts before navigation, so it also covers the time the page takes
            // to load.
            var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
            cts.Token.Register(() => tcs.TrySetException(
                new TimeoutException("Timeout ao baixar arquivo do SIGEF.")));

            // Flag para saber se o download foi iniciado
            bool downloadIniciado = false;

            void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs args)
            {
                // Set first so that the delayed fallback, which reads this flag from a delayed
                // continuation, does not dump the page over the file.
                downloadIniciado = true;
                // Sends the file to the exact path that the caller later validates; Handled
                // suppresses the default download UI.
                args.ResultFilePath = caminhoDestino;
                args.Handled = true;
                args.DownloadOperation.StateChanged += (s, e) =>
                {
                    // Other states, such as InProgress, are ignored and leave the task pending.
                    if (args.DownloadOperation.State == CoreWebView2DownloadState.Completed)
                        tcs.TrySetResult(true);
                    else if (args.DownloadOperation.State == CoreWebView2DownloadState.Interrupted)
                        tcs.TrySetException(new Exception(
                            $"Download interrompido: {args.DownloadOperation.InterruptReason}"));
                };
            }

            // Fallback: se não houver DownloadStarting em 2s, tenta pegar o conteúdo da navegação
            void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
            {
                // Every navigation that completes while the handler is attached schedules its own
                // delayed check, so a redirect chain may schedule several; the TrySet calls keep
                // only the first result.
                if (!downloadIniciado)
                {
                    // Aguarda um pouco caso o download demore a iniciar
                    Task.Delay(2000).ContinueWith(_ =>
                    {
                        if (!downloadIniciado)
                        {
                            // ExecuteScriptAsync returns the page markup encoded as a JSON string
                            // literal, which is why it is unescaped below.
                            _webView?.ExecuteScriptAsync("document.documentElement.outerHTML")
                                    .ContinueWith(htmlTask =>
                            {
                                try
                                {
                                    var result = htmlTask.Result;
                                    if (result != null)
                                    {
                                        result = result.Trim('"')
                                            .Replace("\\u003C", "<")
                                            .Replace("\\u003E", ">")
                                            .Replace("\\n", "\n")
                                            .Replace("\\\"", "\"");
                                        File.WriteAllText(caminhoDestino, result);
                                    }
                                }
                                catch { }
                                // Completes with false even when reading or writing failed,
                                // because the empty catch swallows the error; the caller's
                                // validation then finds either no file or an HTML file.
                                tcs.TrySetResult(false); // Indica que foi fallback
                            });
                        }
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }

            // The handlers are attached before Navigate so that an immediate download or
            // navigation event is not missed.
            _webView.DownloadStarting += OnDownloadStarting;
            _webView.NavigationCompleted += OnNavigationCompleted;

            try
            {
                _webView.Navigate(url);
                // Rethrows the timeout or interruption exception, which BaixarArquivos records as
                // the step's error message.
                await tcs.Task;
            }
            finally
            {
                // Runs on success, failure and timeout alike, so later downloads do not see these
                // handlers. The StateChanged lambda stays attached to its own DownloadOperation.
                _webView.DownloadStarting -= OnDownloadStarting;
                _webView.NavigationCompleted -= OnNavigationCompleted;
                cts.Dispose();
            }
        }

        /// <summary>
        /// Fetches the memorial inside the page with the session cookies (credentials: 'include'),
        /// turns it into a blob URL and clicks a generated &lt;a download&gt; link. The click
        /// raises DownloadStarting, and the handler saves the file to caminhoDestino. Unlike the
        /// CSV helper, this one has no navigation and no HTML fallback, and a 45 s timer bounds the
        /// whole wait.
        /// </summary>
        private static async Task BaixarPdfViaWebView(string url, string caminhoDestino)
        {
            if (_webView == null)
                throw new InvalidOperationException("WebView2 não inicializado.");

            if (File.Exists(caminhoDestino))
                File.Delete(caminhoDestino);

            var tcs = new TaskCompletionSource<bool>();
            var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(45));
            cts.Token.Register(() => tcs.TrySetException(
                new TimeoutException("Timeout ao baixar PDF do SIGEF.")));

            // Handler 1: WebView2 intercepta download nativo → salva direto
            void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs args)
            {
                // Sets the save path and hides the default download UI, as the CSV helper does.
                args.ResultFilePath = caminhoDestino;
                args.Handled = true;
                args.DownloadOperation.StateChanged += (s, e) =>
                {
                    if (args.DownloadOperation.State == CoreWebView2DownloadState.Completed)
                        tcs.TrySetResult(true);
                    else if (args.DownloadOperation.State == CoreWebView2DownloadState.Interrupted)
                        tcs.TrySetException(new Exception(
                            $"Download PDF interrompido: {args.DownloadOperation.InterruptReason}"));
                };
            }

            // Handler 2: JS baixa o PDF como blob e dispara click em <a download>
            // Isso evita que o Chrome PDF viewer interfira na sessão
            _webView.DownloadStarting += OnDownloadStarting;

            try
            {
                // Usa fetch JS para baixar como blob (fica na sessão correta)
                var urlEscapada = System.Text.Json.JsonSerializer.Serialize(url);
                // The URL is inserted as a JSON-serialized string, so any quotes and backslashes
                // in it form a valid JavaScript literal. The script's result ('ok', 'http_' plus
                // the status, or 'err_...') is left in window.__tsPdf for the wait below. The
                // a.download name is overridden by ResultFilePath, and the blob URL is revoked
                // after 8 s.
                var js = $@"window.__tsPdf = ''; (async () => {{
  try {{
    const r = await fetch({urlEscapada}, {{ credentials: 'include' }});
    if (!r.ok) return 'http_' + r.status;
    const b = await r.blob();
    const a = document.createElement('a');
    a.href = URL.createObjectURL(b);
    a.download = 'MEMORIAL.pdf';
    document.body.appendChild(a);
    a.click();
    setTimeout(() => {{ URL.revokeObjectURL(a.href); a.remove(); }}, 8000);
    return 'ok';
  }} catch (e) {{ return 'err_' + e; }}
}})().then(r => {{ window.__tsPdf = r; }});";

                // Awaits only the script call; the arrival of the file is signalled separately
                // through tcs. ExecuteScriptAsync does not wait for the promise (web messages are
                // off in the login window), so a failed fetch is read back from the page and ends
                // the wait with its error.
                await _webView.ExecuteScriptAsync(js);
                while (await Task.WhenAny(tcs.Task, Task.Delay(500)) != tcs.Task)
                {
                    var estado = System.Text.Json.JsonSerializer.Deserialize<string>(
                        await _webView.ExecuteScriptAsync("window.__tsPdf || ''")) ?? "";
                    if (estado.StartsWith("http_") || estado.StartsWith("err_"))
                        tcs.TrySetException(new Exception($"Falha ao baixar PDF: {estado}"));
                }
                await tcs.Task;
            }
            finally
            {
                _webView.DownloadStarting -= OnDownloadStarting;
                cts.Dispose();
            }
        }

        /// <summary>
        /// Valida se o arquivo baixado é um CSV real e não uma página de erro/login.
        /// </summary>
        internal static bool ValidarArquivo(string caminho)
        {
            if (!File.Exists(caminho)) return false;
            var info = new FileInfo(caminho);
            // Files under 10 bytes are rejected before any reading.
            if (info.Length < 10) return false; // Arquivo muito pequeno

            try
            {
                using var reader = new StreamReader(caminho);
                // Only the first line is read, so markers further down the file are not looked at.
                var primeiraLinha = reader.ReadLine();
                if (primeiraLinha == null) return false;

                // Se a primeira linha tem "<html" ou "<!DOCTYPE" → página de erro/login
                if (primeiraLinha.Contains("<html", StringComparison.OrdinalIgnoreCase) ||
                    primeiraLinha.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) ||
                    primeiraLinha.Contains("Request Rejected", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Aceitar qualquer primeira linha não-HTML como válida (CSV pode ter qualquer header)
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Verifica se o conteúdo do arquivo é HTML (página de login/erro).
        /// </summary>
        internal static bool ArquivoEhHtml(string caminho)
        {
            // Reads at most the first 512 characters and looks for HTML tags, the parcel-search
            // page title or the gov.br login host. Any I/O error counts as not HTML.
            try
            {
                if (!File.Exists(caminho)) return false;
                using var reader = new StreamReader(caminho);
                var buffer = new char[512];
                var lidos = reader.Read(buffer, 0, buffer.Length);
                if (lidos <= 0) return false;
                var texto = new string(buffer, 0, lidos);
                return texto.Contains("<html", StringComparison.OrdinalIgnoreCase) ||
                       texto.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) ||
                       texto.Contains("Consulta de Parcelas", StringComparison.OrdinalIgnoreCase) ||
                       texto.Contains("acesso.gov.br", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Each file gets either a path on success or an error message on failure; a field stays null
    /// when its step never set it.
    /// </summary>
    public class SigefDownloadResult
    {
        public string ParcelaUuid { get; set; } = "";
        public string CaminhoVertice { get; set; }
        public string CaminhoLimite { get; set; }
        public string CaminhoMemorial { get; set; }
        public string ErroVertice { get; set; }
        public string ErroLimite { get; set; }
        public string ErroMemorial { get; set; }
        public bool PrecisaLogin { get; set; }

        /// <summary>
        /// The memorial is optional here: a result with both CSVs present and ErroMemorial set
        /// still reports Sucesso as true.
        /// </summary>
        public bool Sucesso => CaminhoVertice != null && CaminhoLimite != null;

        public string Resumo
        {
            get
            {
                // Joins the error messages that are set, one per line, or returns "OK" when none
                // is set. For example, a result with only ErroMemorial set yields the single line
                // "Memorial: " followed by that message.
                var parts = new List<string>();
                if (ErroVertice  != null) parts.Add("Vértices: " + ErroVertice);
                if (ErroLimite   != null) parts.Add("Limites: "  + ErroLimite);
                if (ErroMemorial != null) parts.Add("Memorial: " + ErroMemorial);
                return parts.Count > 0 ? string.Join("\n", parts) : "OK";
            }
        }
    }
}
