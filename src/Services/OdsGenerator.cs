/*
 * Fills a copy of a spreadsheet template by writing a one-shot script and a JSON parameter file to
 * the temp folder. It then starts a hidden soffice that listens on a uniquely named pipe and runs
 * LibreOffice's bundled python.exe against that pipe. Gerar is the only entry point. It copies the
 * template, picks the owner, builds the cell list with ConstruirParams, and starts soffice before
 * the script, which retries its connection for about 30 seconds. Cells are 0-based column and row
 * pairs, and every number is sent as a preformatted string with a decimal comma. A finally block
 * kills soffice and deletes the temp files, swallowing its own errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    /// <summary>
    /// Holds no state of its own: each call gets its own GUID-named script, parameter file and
    /// pipe, so two calls never share a pipe or parameter file.
    /// </summary>
    public static class OdsGenerator
    {
        /// <summary>
        /// Preenche o template .ods do SIGEF via LibreOffice UNO (Python headless)
        /// e salva em outputPath.
        /// </summary>
        public static void Gerar(
            Imovel imovel,
            List<Proprietario> proprietarios,
            List<(Gleba gleba, List<VerticeGleba> vertices)> glebas,
            string templatePath,
            string outputPath,
            bool usarUtm = false,
            int decCoordenadas = 2,
            int decCota = 2,
            int decSigma = 2)
        {
            // When the license context check fails, the method returns at once, without copying,
            // writing or throwing anything.
            if (!LicenseGuard.ValidarContexto())
            {
                return;
            }

            // Garante extensão
            if (!outputPath.EndsWith(".ods", StringComparison.OrdinalIgnoreCase))
                outputPath += ".ods";

            // Copia o template para o destino (LibreOffice abrirá e preencherá)
            if (File.Exists(outputPath))
                File.Delete(outputPath);
            // Any existing output is deleted first because File.Copy without overwrite throws on
            // an existing target. The script then opens and stores this copy in place, so the
            // template file itself is only read.
            File.Copy(templatePath, outputPath);

            // Localiza o diretório do LibreOffice
            string loDir = EncontrarDiretorioLibreOffice()
                ?? throw new InvalidOperationException(
                    "LibreOffice não encontrado.\nVerifique se o LibreOffice está instalado em:\n" +
                    "  C:\\Program Files\\LibreOffice\\program\\");

            // Prepara dados do proprietário principal
            var resp = proprietarios.FirstOrDefault(p => p.Responsavel)
                    ?? proprietarios.FirstOrDefault();

            // Monta o JSON de parâmetros
            var paramsObj = ConstruirParams(outputPath, imovel, resp, glebas, usarUtm, decCoordenadas, decCota, decSigma);

            // Escreve arquivos temporários
            string tempDir = Path.GetTempPath();
            // The N format gives 32 hex digits with no hyphens, so file names are unique per call
            // and the pipe name passes the letters, digits and underscore check in IniciarSoffice.
            string guid = Guid.NewGuid().ToString("N");
            string scriptPath  = Path.Combine(tempDir, $"sigef_fill_{guid}.py");
            string paramsPath  = Path.Combine(tempDir, $"sigef_params_{guid}.json");
            // The same name goes to soffice's accept string and to the script's resolve URL; if
            // the two differed, the script would exhaust its retries and exit with an error.
            string pipeName    = $"sigef_{guid}";

            // Declared outside the try so the finally block can reach it; it stays null if writing
            // the temp files throws before soffice is started.
            Process? soffice = null;
            try
            {
                // The script reads the JSON, connects over the pipe and loads the copy. It writes
                // the identification cells, then handles each perimeter in order: it clones
                // perimetro_1 when the named sheet is missing and clears rows from index 11 on
                // every sheet after the first. It writes non-empty values at 8 pt, mirrors each
                // one into any form control anchored on that cell, and finally stores and closes
                // the document. Empty values are skipped, so those cells keep the template's
                // content, except header cells on a cloned sheet, which are cleared. Files are
                // written as UTF-8 without a byte order mark.
                File.WriteAllText(scriptPath, PythonScript, new UTF8Encoding(false));
                // The script receives this file's path as argv[1] and reads it as UTF-8 with
                // json.load; compact output is enough because nothing else reads it.
                File.WriteAllText(paramsPath,
                    JsonSerializer.Serialize(paramsObj, new JsonSerializerOptions { WriteIndented = false }),
                    new UTF8Encoding(false));

                // Inicia LibreOffice headless com pipe nomeado
                soffice = IniciarSoffice(loDir, pipeName);

                // Executa o script Python com o python.exe do LibreOffice
                ExecutarPython(loDir, scriptPath, paramsPath, pipeName);
            }
            finally
            {
                // Mata LibreOffice se ainda estiver vivo
                try { if (soffice != null && !soffice.HasExited) soffice.Kill(); } catch { }
                // Killing is needed because the script only closes the document and never ends
                // soffice; without it the headless instance would keep running after every call.
                try { soffice?.Dispose(); } catch { }

                // Limpa temporários
                try { File.Delete(scriptPath); } catch { }
                // Deletion errors are swallowed so that cleanup cannot replace an exception raised
                // in the try block.
                try { File.Delete(paramsPath); } catch { }
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // Monta o objeto de parâmetros que será serializado como JSON
        // ─────────────────────────────────────────────────────────────────────

        private static object ConstruirParams(
            string filePath,
            Imovel imovel,
            Proprietario? resp,
            List<(Gleba gleba, List<VerticeGleba> vertices)> glebas,
            bool usarUtm,
            int decCoordenadas = 2,
            int decCota = 2,
            int decSigma = 2)
        {
            // With no owners, resp is null, so the person type becomes Física and the name and
            // document are empty. Any Tipo other than PJ counts as a natural person and takes Cpf
            // instead of Cnpj.
            string tipoPessoa = resp?.Tipo == "PJ" ? "Jurídica" : "Física";
            string nomeDono   = resp?.Nome ?? "";
            string? docDono   = resp?.Tipo == "PJ" ? resp?.Cnpj : resp?.Cpf;
            docDono           ??= "";

            // ── Aba identificacao (linhas/colunas 0-based) ──
            var identificacao = new[]
            {
                C(1, 1, imovel.NaturezaServico),   // B2
                C(1, 4, tipoPessoa),               // B5
                C(1, 5, nomeDono),                 // B6
                C(1, 6, docDono),                  // B7
                C(1, 9, imovel.NomeImovel),        // B10
                C(1, 10, imovel.Situacao),         // B11
                C(1, 11, imovel.NaturezaArea),     // B12
                C(1, 12, imovel.NumeroCcir),       // B13
                C(1, 13, imovel.CnsCartorio),      // B14
                C(0, 14, FormatarTipoDocumento(imovel.TipoDocumento)),    // A15 (label)
                C(1, 14, imovel.NumeroDocumento),  // B15
                C(0, 16, imovel.MunicipioUf),      // A17 (label)
                C(1, 16, imovel.MunicipioUf),      // B17
            };

            // ── Abas perimetro_N ─────────────────────────────────────────────
            var perimetros = new List<object>();
            // The index gi names the sheet perimetro_{gi+1} and also gives the three-digit code in
            // B4, so list order fixes sheet order: the third parcel becomes perimetro_3 with code
            // 003.
            for (int gi = 0; gi < glebas.Count; gi++)
            {
                var (gleba, verts) = glebas[gi];
                var cells = new List<object>
                {
                    C(1, 2, gleba.NomeGleba),          // B3
                    C(1, 3, (gi + 1).ToString("D3")),  // B4
                    C(1, 4, gleba.TipoLado),           // B5
                    C(3, 8, gleba.MeridianoCentral),   // D9
                    C(5, 8, gleba.Hemisferio),         // F9
                };

                // Vertices go one per row in list order, starting at 0-based row 11 (sheet row
                // 12); three vertices fill sheet rows 12 to 14.
                for (int vi = 0; vi < verts.Count; vi++)
                {
                    int row = 11 + vi; // linha 12 (índice 11) em diante
                    var v   = verts[vi];

                    // In UTM mode, Este goes in column B and Norte in column D. Each is formatted
                    // with invariant culture and then given a decimal comma, so 712345.678 with 2
                    // decimals becomes 712345,68. Otherwise longitude and latitude go through
                    // CoordConverter.ParaGMS with the same decimal count.
                    string lon = usarUtm
                        ? v.Este.ToString($"F{decCoordenadas}", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')
                        : CoordConverter.ParaGMS(v.Longitude, isLatitude: false, decCoordenadas);

                    string lat = usarUtm
                        ? v.Norte.ToString($"F{decCoordenadas}", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')
                        : CoordConverter.ParaGMS(v.Latitude, isLatitude: true, decCoordenadas);

                    // Sigmas and altitude each use their own decimal count. The
                    // invariant-then-comma pattern keeps the machine's culture from adding other
                    // separators: 0.0456 with decSigma 3 gives 0,046.
                    string sigX = v.SigmaE.ToString($"F{decSigma}", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
                    string sigY = v.SigmaN.ToString($"F{decSigma}", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
                    string alt  = v.Altitude.ToString($"F{decCota}", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
                    string sigH = v.SigmaH.ToString($"F{decSigma}", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');

                    // Codes are uppercased with invariant rules, so the result does not depend on
                    // the machine's culture.
                    cells.Add(C(0, row, v.Codigo.ToUpperInvariant()));   // A = COD_VERTICE (uppercase)
                    cells.Add(C(1, row, lon));  // B = VAL_LONG
                    cells.Add(C(2, row, sigX)); // C = VAL_SIGMA_X
                    cells.Add(C(3, row, lat));  // D = VAL_LAT
                    cells.Add(C(4, row, sigY)); // E = VAL_SIGMA_Y
                    cells.Add(C(5, row, alt));  // F = VAL_COTA
                    cells.Add(C(6, row, sigH)); // G = VAL_SIGMA_H
                    // Text fields go in unchanged. A null one becomes an empty string in C and is
                    // then skipped by the script, which leaves that template cell as it was.
                    cells.Add(C(7, row, v.Metodo));    // H = DSC_METODO
                    cells.Add(C(8, row, v.TipoLimite));// I = DSC_TIPO_LIMITE
                    cells.Add(C(9, row, v.CnsConf));   // J = COD_CNS_CONFRONTANTE
                    cells.Add(C(10, row, v.MatriculaConf));  // K = COD_MATRICULAS_CONFRONTANTE
                    cells.Add(C(11, row, v.DescritivoConf));// L = TXT_DESCRITIVO_CONFRONTANTE
                }

                // The name must match the script's lookup: a name already in the template is
                // filled in place, and a missing one is created by copying perimetro_1 right after
                // the sheets made before it.
                perimetros.Add(new Dictionary<string, object>
                {
                    ["name"]  = $"perimetro_{gi + 1}",
                    ["cells"] = cells
                });
            }

            // The keys are the exact names the script reads. filePath is the output copy, which
            // the script loads and later stores.
            return new Dictionary<string, object>
            {
                ["filePath"]      = filePath,
                ["identificacao"] = identificacao,
                ["perimetros"]    = perimetros
            };
        }

        // Helper compacto: {"col":..,"row":..,"value":".."}
        private static object C(int col, int row, string value)
            => new Dictionary<string, object> { ["col"] = col, ["row"] = row, ["value"] = value ?? "" };

        /// <summary>
        /// Produces the label text for A15: empty for blank input or a blank normalized value, and
        /// otherwise ending in exactly one colon.
        /// </summary>
        private static string FormatarTipoDocumento(string? tipo)
        {
            if (string.IsNullOrWhiteSpace(tipo)) return "";
            var normalized = CamposPadrao.NormalizarTipoDocumento(tipo);
            if (string.IsNullOrWhiteSpace(normalized)) return "";
            // Trimming and then appending keeps exactly one colon: a normalized value of Escritura
            // or Escritura: both give Escritura:.
            return normalized.TrimEnd(':') + ":";
        }

        // ─────────────────────────────────────────────────────────────────────
        // Localiza o diretório de programas do LibreOffice via registry
        // ─────────────────────────────────────────────────────────────────────

        private static string? EncontrarDiretorioLibreOffice()
        {
            // The native registry view is tried first, then the WOW6432Node entry used by a 32-bit
            // install; each key's default value holds the program directory.
            string[] regPaths =
            {
                @"SOFTWARE\LibreOffice\UNO\InstallPath",
                @"SOFTWARE\WOW6432Node\LibreOffice\UNO\InstallPath"
            };

            foreach (string rp in regPaths)
            {
                // OpenSubKey returns null for a missing key, so the null-conditional call and the
                // string cast skip missing keys and non-string values and go on to the next path.
                using var key = Registry.LocalMachine.OpenSubKey(rp);
                var val = key?.GetValue(null) as string;
                if (val != null && Directory.Exists(val))
                    return val;
            }

            // Fallback para caminhos padrão
            var standard = new[]
            {
                @"C:\Program Files\LibreOffice\program",
                @"C:\Program Files (x86)\LibreOffice\program"
            };
            // Returns null when neither default folder exists, and Gerar turns that into an
            // InvalidOperationException.
            return standard.FirstOrDefault(Directory.Exists);
        }

        // ─────────────────────────────────────────────────────────────────────
        // Inicia o LibreOffice headless com pipe nomeado
        // ─────────────────────────────────────────────────────────────────────

        private static Process IniciarSoffice(string loDir, string pipeName)
        {
            string soffice = Path.Combine(loDir, "soffice.exe");
            if (!File.Exists(soffice))
                throw new InvalidOperationException($"soffice.exe não encontrado em: {loDir}");

            // The pipe name is embedded in the accept string, where a comma or semicolon would
            // change its meaning; this check allows only letters, digits and underscores.
            if (!Regex.IsMatch(pipeName, "^[a-zA-Z0-9_]+$"))
                throw new InvalidOperationException("Nome de pipe inválido.");

            var psi = new ProcessStartInfo
            {
                FileName         = soffice,
                WorkingDirectory = loDir,
                UseShellExecute  = false,
                CreateNoWindow   = true,
            };
            // Headless mode runs with no window, and the next two switches skip crash recovery and
            // the first-start wizard, dialogs that a hidden instance could not show.
            psi.ArgumentList.Add("--headless");
            psi.ArgumentList.Add("--norestore");
            psi.ArgumentList.Add("--nofirststartwizard");
            // Opens a UNO listener on a named pipe with the urp protocol; the script connects with
            // the matching uno:pipe URL.
            psi.ArgumentList.Add($"--accept=pipe,name={pipeName};urp;");

            // Returns without waiting for soffice to be ready; the script's connect loop covers
            // the startup delay with up to 30 tries one second apart.
            return Process.Start(psi)
                ?? throw new InvalidOperationException("Não foi possível iniciar o LibreOffice.");
        }

        // ─────────────────────────────────────────────────────────────────────
        // Executa o script Python usando o python.exe do LibreOffice
        // ─────────────────────────────────────────────────────────────────────

        private static void ExecutarPython(string loDir, string scriptPath, string paramsPath, string pipeName)
        {
            // Uses the interpreter bundled with LibreOffice because it can import the uno module
            // that the script needs.
            string python = Path.Combine(loDir, "python.exe");
            if (!File.Exists(python))
                throw new InvalidOperationException($"python.exe não encontrado em: {loDir}");

            var psi = new ProcessStartInfo
            {
                FileName               = python,
                WorkingDirectory       = loDir,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
            };
            // Argument order sets sys.argv in the script: argv[1] is the parameter file and
            // argv[2] is the pipe name.
            psi.ArgumentList.Add(scriptPath);
            psi.ArgumentList.Add(paramsPath);
            psi.ArgumentList.Add(pipeName);

            // Variáveis de ambiente para o Python encontrar o UNO do LibreOffice
            psi.EnvironmentVariables["URE_BOOTSTRAP"] = new Uri(Path.Combine(loDir, "fundamental.ini")).AbsoluteUri;
            // URE_BOOTSTRAP (a file URI to fundamental.ini), UNO_PATH and the program directory
            // added in front of PATH let the interpreter find the UNO runtime and its native
            // libraries.
            psi.EnvironmentVariables["UNO_PATH"]      = loDir;
            psi.EnvironmentVariables["PATH"]          = loDir + ";" + Environment.GetEnvironmentVariable("PATH");

            using var proc = Process.Start(psi)
                ?? throw new InvalidOperationException("Não foi possível iniciar o Python do LibreOffice.");

            // The captured output is kept only to build the error message below.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();
            if (!proc.WaitForExit(120_000)) // timeout de 2 min
            {
                try { proc.Kill(); } catch { }
                throw new InvalidOperationException("Tempo limite excedido ao executar o script Python ao preencher ODS.");
            }
            string stdout = stdoutTask.Result;
            string stderr = stderrTask.Result;

            // A nonzero exit code, such as 1 from an uncaught exception in the script, becomes an
            // exception carrying stderr and then stdout. When both are empty, the exit code and
            // interpreter path are reported instead.
            if (proc.ExitCode != 0)
            {
                // Coleta informações adicionais para diagnóstico
                string details = $"{stderr}\n{stdout}".Trim();
                if (string.IsNullOrEmpty(details))
                    details = $"Python exit code: {proc.ExitCode}\nPython: {python}";
                
                throw new InvalidOperationException($"Erro no script Python ao preencher ODS:\n{details}");
            }
        }

        // Script Python como recurso inline (embutido no binário)
        private const string PythonScript = """
import sys, json, time
import uno

def connect(pipe_name, retries=30):
    localContext = uno.getComponentContext()
    resolver = localContext.ServiceManager.createInstanceWithContext(
        "com.sun.star.bridge.UnoUrlResolver", localContext)

    for i in range(retries):
        try:
            ctx = resolver.resolve(
                "uno:pipe,name=" + pipe_name + ";urp;StarOffice.ComponentContext")
            return ctx
        except Exception:
            if i == retries - 1:
                raise
            time.sleep(1)

def main():
    params_path = sys.argv[1]
    pipe_name = sys.argv[2]

    with open(params_path, 'r', encoding='utf-8') as f:
        params = json.load(f)

    ctx = connect(pipe_name)
    smgr = ctx.ServiceManager
    desktop = smgr.createInstanceWithContext("com.sun.star.frame.Desktop", ctx)

    file_url = uno.systemPathToFileUrl(params['filePath'])
    doc = desktop.loadComponentFromURL(file_url, "_blank", 0, ())

    try:
        sheets = doc.Sheets
        ctrl = doc.getCurrentController()

        # Ajusta zoom para 100% via ViewSettings
        try:
            vs = ctrl.getPropertyValue("ZoomType")
            ctrl.setPropertyValue("ZoomType", 0)   # 0 = BY_VALUE
            ctrl.setPropertyValue("ZoomValue", 100)
        except Exception:
            pass

        # Preenche aba identificacao
        id_sheet = sheets.getByName("identificacao")
        for item in params['identificacao']:
            value = item['value']
            if value:
                cell = id_sheet.getCellByPosition(item['col'], item['row'])
                cell.setString(value)
                cell.CharHeight = 8

        # Descobre a posição de perimetro_1 para inserir clones logo após
        perm1_idx = 0
        for idx in range(sheets.getCount()):
            if sheets.getByIndex(idx).Name == "perimetro_1":
                perm1_idx = idx
                break

        # Preenche abas de perimetro
        for perm_i, perm in enumerate(params['perimetros']):
            name = perm['name']
            cloned = not sheets.hasByName(name)
            if cloned:
                # Insere logo após o último perimetro já criado
                insert_pos = perm1_idx + perm_i
                sheets.copyByName("perimetro_1", name, insert_pos)
            sheet = sheets.getByName(name)
            try:
                sheet.unprotect("")  # remove proteção de sheet herdada do copyByName
            except Exception:
                pass
            # Ativa a aba na visualização para o usuário acompanhar
            try:
                ctrl.setActiveSheet(sheet)
            except Exception:
                pass
            # Limpa todas as linhas de dados (linha 12 = índice 11 em diante)
            # para evitar resíduos da aba copiada (perimetro_1)
            if perm_i > 0:
                try:
                    last_used = sheet.Rows.getCount()
                    if last_used > 11:
                        clear_range = sheet.getCellRangeByPosition(0, 11, 11, min(last_used - 1, 500))
                        clear_range.clearContents(7)  # 7 = VALUE | DATETIME | STRING
                except Exception:
                    pass
            data_rows = []
            for item in perm['cells']:
                value = item['value']
                if value:
                    cell = sheet.getCellByPosition(item['col'], item['row'])
                    cell.clearContents(7)   # limpa valor/fórmula/string antes de escrever
                    cell.setString(value)
                    cell.CharHeight = 8
                    # Se houver controle de formulário ancorado nesta célula,
                    # atualiza o valor do controle também
                    try:
                        draw_page = sheet.DrawPage
                        for si in range(draw_page.Count):
                            shape = draw_page.getByIndex(si)
                            if not shape.supportsService("com.sun.star.drawing.ControlShape"):
                                continue
                            addr = shape.Anchor.CellAddress
                            if addr.Row == item['row'] and addr.Column == item['col']:
                                form_ctrl = shape.Control
                                try:
                                    form_ctrl.Text = value
                                except Exception:
                                    try:
                                        form_ctrl.CurrentValue = float(value)
                                    except Exception:
                                        pass
                    except Exception:
                        pass
                elif cloned and item['row'] < 11:
                    sheet.getCellByPosition(item['col'], item['row']).clearContents(7)
                if item['row'] >= 11:
                    data_rows.append(item['row'])
            # Aplica fonte 8pt em todas as linhas de vértices de uma vez
            if data_rows:
                first_row = min(data_rows)
                last_row  = max(data_rows)
                rng = sheet.getCellRangeByPosition(0, first_row, 11, last_row)
                rng.CharHeight = 8

        doc.store()
    finally:
        doc.close(True)

if __name__ == "__main__":
    main()
""";
    }
}
