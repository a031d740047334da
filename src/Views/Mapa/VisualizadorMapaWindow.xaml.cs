/*
 * Map viewer (TP_VISUALIZADOR). A WebView2 shows one HTML page built here with Leaflet (embedded
 * resource): the base map of the current provider and mode, framed on the drawing's box
 * (BboxCalculator; else the last saved box; else Brazil). Base-map tiles are fetched here through
 * WmsCacheService; consecutive failures make FallbackPolicy switch to the fallback provider and the
 * page is rebuilt. After each pan or zoom the page reports its view; the checked layers of
 * CamadasWmsRegistry are fetched from WfsFeatureService for the states UfDetector finds at the
 * view's centre and sent to the page as GeoJSON; a layer with no endpoint (municipal limit) is only
 * switched on in the page, which fetches the municipality under the mouse from OSM itself. On close,
 * mode, layers and view go to the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using TopoSuite.Services;
using TopoSuite.Services.Mapa;

namespace TopoSuite.Views.Mapa
{
    public partial class VisualizadorMapaWindow : Window
    {
        // Falhas seguidas de tile antes de trocar pro provedor alternativo.
        private const int LIMITE_FALHAS = 5;

        private static readonly HttpClient _http = WfsFeatureService.CriarHttp();
        private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

        private readonly PluginSettings _settings = PluginSettings.Carregar();
        private readonly HashSet<string> _ativas;
        private FallbackPolicy _politica;
        private CamadaMapa _modo;
        private BboxCalculator.BboxLatLon _bbox;
        private double _zoom;
        private CancellationTokenSource? _cts;

        /// <summary>Vista do mapa enviada pela página a cada pan/zoom.</summary>
        private record Vista(double MinLon, double MinLat, double MaxLon, double MaxLat, double Zoom);

        public VisualizadorMapaWindow()
        {
            InitializeComponent();
            _politica = CriarPolitica();
            _modo = Enum.TryParse(_settings.UltimoModoCamada, true, out CamadaMapa modo) ? modo : CamadaMapa.Satelite;
            _ativas = new HashSet<string>(_settings.CamadasWmsAtivas ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var ultimo = _settings.UltimoBboxVisualizador;
            _bbox = BboxCalculator.CalcularDoDwgAtivo(_settings)
                ?? (ultimo?.Length == 4 ? new BboxCalculator.BboxLatLon(ultimo[0], ultimo[1], ultimo[2], ultimo[3])
                                        : BboxCalculator.Brasil);

            CmbModo.ItemsSource = Enum.GetValues<CamadaMapa>();
            CmbModo.SelectedItem = _modo;
            foreach (var c in CamadasWmsRegistry.Todas)
            {
                var chk = new CheckBox { Content = c.Nome, Tag = c.Id, IsChecked = _ativas.Contains(c.Id),
                                         Margin = new Thickness(0, 0, 12, 0) };
                chk.Click += ChkCamada_Click;
                PainelCamadas.Children.Add(chk);
            }
            Loaded += OnLoaded;
        }

        private FallbackPolicy CriarPolitica() => new(LIMITE_FALHAS,
            Enum.TryParse(_settings.ProvedorMapaPreferido, true, out Provedor p) ? p : Provedor.Google,
            Enum.TryParse(_settings.ProvedorMapaFallback, true, out Provedor f) ? f : null);

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string userDataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TopoSuite", "WebView2_Mapa");
                var env = await CoreWebView2Environment.CreateAsync(null, userDataDir, null);
                await WebView.EnsureCoreWebView2Async(env);
                // Todo pedido de imagem da página é tile do mapa de fundo.
                WebView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Image);
                WebView.CoreWebView2.WebResourceRequested += OnTile;
                WebView.CoreWebView2.WebMessageReceived += OnVista;
                Recarregar();
            }
            catch (Exception ex)
            {
                PluginLogger.Erro("VisualizadorMapaWindow: WebView2 falhou", ex);
                MessageBox.Show(
                    "Erro ao iniciar o WebView2:\n\n" + ex.Message +
                    "\n\nVerifique se o Microsoft Edge WebView2 Runtime está instalado.",
                    "Visualizador Mapa", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        /// <summary>Refaz a página no provedor actual e no modo escolhido, enquadrada em _bbox.</summary>
        private void Recarregar()
        {
            if (!IsLoaded || WebView.CoreWebView2 == null) return;
            TxtStatus.Text = "Provedor: " + _politica.Atual;
            var cfg = JsonSerializer.Serialize(new
            {
                bbox = new[] { _bbox.MinLon, _bbox.MinLat, _bbox.MaxLon, _bbox.MaxLat },
                fundo = UrlsFundo(_politica.Atual, _modo),
            });
            WebView.NavigateToString(MontarHtml(cfg));
        }

        // Camadas de tiles (modelo Leaflet {x}/{y}/{z}) por provedor e modo; OSM só tem mapa de ruas.
        private static string[] UrlsFundo(Provedor p, CamadaMapa modo) => (p, modo) switch
        {
            (_, CamadaMapa.Off) => Array.Empty<string>(),
            (Provedor.Google, CamadaMapa.Satelite) => new[] { "https://mt1.google.com/vt/lyrs=s&x={x}&y={y}&z={z}" },
            (Provedor.Google, CamadaMapa.Mapa) => new[] { "https://mt1.google.com/vt/lyrs=m&x={x}&y={y}&z={z}" },
            (Provedor.Google, _) => new[] { "https://mt1.google.com/vt/lyrs=y&x={x}&y={y}&z={z}" },
            (Provedor.Esri, CamadaMapa.Satelite) => new[] { EsriTile("World_Imagery") },
            (Provedor.Esri, CamadaMapa.Mapa) => new[] { EsriTile("World_Street_Map") },
            (Provedor.Esri, _) => new[] { EsriTile("World_Imagery"), EsriTile("Reference/World_Boundaries_and_Places") },
            _ => new[] { "https://tile.openstreetmap.org/{z}/{x}/{y}.png" },
        };

        private static string EsriTile(string servico) =>
            "https://server.arcgisonline.com/ArcGIS/rest/services/" + servico + "/MapServer/tile/{z}/{y}/{x}";

        private static string LerRecurso(string nome)
        {
            using var stream = typeof(VisualizadorMapaWindow).Assembly.GetManifestResourceStream(nome)!;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        private static string MontarHtml(string cfg) => $$"""
            <!DOCTYPE html><html><head><meta charset="utf-8">
            <style>{{LerRecurso("TopoSuite.Resources.leaflet.css")}}
            html, body, #mapa { margin: 0; height: 100%; }</style>
            <script>{{LerRecurso("TopoSuite.Resources.leaflet.js")}}</script>
            </head><body><div id="mapa"></div><script>
            var cfg = {{cfg}}, camadas = {}, zoom = { maxZoom: 19 }, sobMouse = {}, pausa;
            var mapa = L.map('mapa', zoom);
            cfg.fundo.forEach(function (u) { L.tileLayer(u, zoom).addTo(mapa); });
            mapa.fitBounds([[cfg.bbox[1], cfg.bbox[0]], [cfg.bbox[3], cfg.bbox[2]]]);
            function avisar() {
              var b = mapa.getBounds();
              chrome.webview.postMessage({ minLon: b.getWest(), minLat: b.getSouth(),
                maxLon: b.getEast(), maxLat: b.getNorth(), zoom: mapa.getZoom() });
            }
            mapa.on('moveend', avisar);
            // {id, cor, mouse, geojson}: substitui a camada; geojson null só a remove. mouse liga
            // a busca sob o ponteiro (camada sem endpoint) e mantém o que ela já desenhou.
            chrome.webview.addEventListener('message', function (e) {
              var m = e.data;
              sobMouse[m.id] = m.mouse && m.cor;
              if (!m.mouse) desenhar(m.id, m.cor, m.geojson);
            });
            function desenhar(id, cor, geojson) {
              if (camadas[id]) mapa.removeLayer(camadas[id]);
              camadas[id] = geojson && L.geoJSON(geojson, { style: { color: cor, weight: 2, fillOpacity: 0.1 } })
                .bindPopup(function (l) { return l.feature.properties.nome || l.feature.properties.name || ''; }).addTo(mapa);
            }
            // Município sob o ponteiro (pausa ou clique): reverse do Nominatim (OSM) com o contorno.
            function municipio(e) {
              if (!sobMouse.municipio) return;
              fetch('https://nominatim.openstreetmap.org/reverse?format=geojson&zoom=10&polygon_geojson=1&lat='
                + e.latlng.lat + '&lon=' + e.latlng.lng)
                .then(function (r) { return r.json(); })
                .then(function (gj) { if (sobMouse.municipio) desenhar('municipio', sobMouse.municipio, gj); });
            }
            mapa.on('click', municipio);
            mapa.on('mousemove', function (e) { clearTimeout(pausa); pausa = setTimeout(function () { municipio(e); }, 800); });
            avisar();
            </script></body></html>
            """;

        // Serve o tile do cache ou baixa e grava; cada download conta para a FallbackPolicy.
        private async void OnTile(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            var adiamento = e.GetDeferral();
            try
            {
                var url = e.Request.Uri;
                var bytes = WmsCacheService.TentarLer(url, _settings.WmsCacheValidadeDias);
                if (bytes == null)
                {
                    bytes = await _http.GetByteArrayAsync(url);
                    _politica.RegistrarSucesso();
                    WmsCacheService.Gravar(url, bytes);
                }
                e.Response = WebView.CoreWebView2.Environment.CreateWebResourceResponse(
                    new MemoryStream(bytes), 200, "OK", "");
                adiamento.Complete();
            }
            catch
            {
                // Sem resposta o Leaflet fica com o tile vazio; ao atingir o limite troca o provedor.
                try { adiamento.Complete(); } catch { }
                if (_politica.RegistrarFalha()) Recarregar();
            }
        }

        private async void OnVista(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var v = JsonSerializer.Deserialize<Vista>(e.WebMessageAsJson, _json)!;
            _bbox = new BboxCalculator.BboxLatLon(v.MinLon, v.MinLat, v.MaxLon, v.MaxLat);
            _zoom = v.Zoom;
            await AtualizarCamadasAsync();
        }

        /// <summary>
        /// Busca cada camada marcada (a partir do ZoomMinimo dela) para as UFs do centro da vista e
        /// manda o GeoJSON mesclado à página; as demais são removidas. Uma nova vista cancela a anterior.
        /// </summary>
        private async Task AtualizarCamadasAsync()
        {
            if (!IsLoaded || WebView.CoreWebView2 == null) return;
            _cts?.Cancel();
            var cts = _cts = new CancellationTokenSource();
            var b = _bbox;
            var ufs = UfDetector.DetectarTodasPorLatLon((b.MinLat + b.MaxLat) / 2, (b.MinLon + b.MaxLon) / 2);
            foreach (var c in CamadasWmsRegistry.Todas)
            {
                string? geojson = null;
                bool ativa = _ativas.Contains(c.Id) && _zoom >= c.ZoomMinimo;
                // Sem endpoint (limite municipal) a página busca sozinha: só recebe se está ativa.
                bool mouse = ativa && string.IsNullOrEmpty(c.Endpoint);
                if (ativa && !mouse)
                {
                    TxtStatus.Text = "Buscando " + c.Nome + "...";
                    var partes = new List<string>();
                    foreach (var uf in ufs)
                    {
                        var gj = await WfsFeatureService.BuscarAsync(c.Id, b.MinLon, b.MinLat, b.MaxLon, b.MaxLat, uf, cts.Token);
                        if (gj != null) partes.Add(gj);
                    }
                    geojson = WfsFeatureService.MesclarGeoJson(partes);
                }
                if (cts.IsCancellationRequested) return;
                WebView.CoreWebView2.PostWebMessageAsJson("{\"id\":" + WfsFeatureService.JsonStr(c.Id) +
                    ",\"cor\":" + WfsFeatureService.JsonStr(c.Cor) + ",\"mouse\":" + (mouse ? "true" : "false") +
                    ",\"geojson\":" + (geojson ?? "null") + "}");
            }
            TxtStatus.Text = "Provedor: " + _politica.Atual;
        }

        private void CmbModo_Changed(object sender, SelectionChangedEventArgs e)
        {
            _modo = (CamadaMapa)CmbModo.SelectedItem;
            Recarregar();
        }

        private async void ChkCamada_Click(object sender, RoutedEventArgs e)
        {
            var chk = (CheckBox)sender;
            if (chk.IsChecked == true) _ativas.Add((string)chk.Tag);
            else _ativas.Remove((string)chk.Tag);
            await AtualizarCamadasAsync();
        }

        private void BtnConfig_Click(object sender, RoutedEventArgs e)
        {
            // Settings read now, so the dialog's save keeps what other windows wrote meanwhile.
            var atuais = PluginSettings.Carregar();
            var janela = new ConfigMapaFundoWindow(atuais) { Owner = this };
            if (janela.ShowDialog() != true) return;
            _settings.ProvedorMapaPreferido = atuais.ProvedorMapaPreferido;
            _settings.ProvedorMapaFallback = atuais.ProvedorMapaFallback;
            _politica = CriarPolitica();
            Recarregar();
        }

        protected override void OnClosed(EventArgs e)
        {
            _cts?.Cancel();
            // Relido do disco para não sobrescrever o que outras janelas gravaram entretanto.
            var s = PluginSettings.Carregar();
            s.UltimoModoCamada = _modo.ToString().ToLowerInvariant();
            s.CamadasWmsAtivas = _ativas.ToArray();
            s.UltimoBboxVisualizador = new[] { _bbox.MinLon, _bbox.MinLat, _bbox.MaxLon, _bbox.MaxLat };
            s.Salvar();
            try { WebView?.Dispose(); } catch { }
            base.OnClosed(e);
        }
    }
}
