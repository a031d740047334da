/*
 * Fetches features for a lon/lat rectangle from one of three sources and returns them as a GeoJSON
 * FeatureCollection string. BuscarAsync dispatches on the layer id. SIGEF parcel objects are
 * serialised directly, settlement GML2 is converted through ExtrairGeometriaGeoJson and
 * CoordsParaAnelJson, and the CAR JSON is passed through after a light check. Every fetcher logs
 * failures and returns null instead of throwing. MesclarGeoJson can then merge several results
 * into one collection. All output JSON is assembled by hand, with JsonStr escaping each string
 * value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace TopoSuite.Services.Mapa
{
    // Busca dados vetoriais das camadas SIGEF, assentamentos (INCRA) e CAR e devolve um
    // GeoJSON (FeatureCollection) para o mapa.
    //   SIGEF: via SigefSearchService.
    //   Assentamentos: WFS 1.0.0 do Acervo Fundiário INCRA (tema=assentamentos_<uf>), GML2 EPSG:4326.
    //   CAR: WFS 2.0.0 do geoserver do CAR (sicar:sicar_imoveis_<uf>), saída JSON em CRS84.
    public static class WfsFeatureService
    {
        /// <summary>
        /// One client shared by every request this class makes; its 30-second timeout applies to
        /// each request separately.
        /// </summary>
        private static readonly HttpClient _http = CriarHttp();

        internal static HttpClient CriarHttp()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 (Windows NT 10.0; Win64; x64) TopoSuite/1.0");
            return http;
        }

        /// <summary>
        /// Busca as features da camada dentro da área e monta um GeoJSON.
        /// Retorna null se a UF estiver vazia, se a camada não for conhecida ou se a busca falhar.
        /// </summary>
        public static async Task<string?> BuscarAsync(string camadaId,
            double minLon, double minLat, double maxLon, double maxLat, string uf, CancellationToken ct)
        {
            // The state code becomes part of the layer name in both WFS requests, so a blank one
            // would name no layer.
            if (string.IsNullOrWhiteSpace(uf)) return null;
            // An unknown layer id yields null without making any request.
            return camadaId switch
            {
                "sigef_part" => await BuscarSigefAsync(minLon, minLat, maxLon, maxLat, uf),
                "assentamentos" => await BuscarAssentamentosAsync(minLon, minLat, maxLon, maxLat, uf),
                "car" => await BuscarCarAsync(minLon, minLat, maxLon, maxLat, uf, ct),
                _ => null,
            };
        }

        // ── INCRA SIGEF ───────────────────────────────────────────────────────────────
        private static async Task<string?> BuscarSigefAsync(
            double minLon, double minLat, double maxLon, double maxLat, string uf)
        {
            try
            {
                // Any exception from the search is caught below, so the caller receives null
                // rather than an error.
                var parcelas = await SigefSearchService.BuscarPorBbox(minLon, minLat, maxLon, maxLat, uf);
                return SigefParcelasParaGeoJson(parcelas);
            }
            catch (Exception ex)
            {
                PluginLogger.Erro("WfsFeatureService.BuscarSigef falhou", ex);
                return null;
            }
        }

        // Converte as SigefParcela em FeatureCollection GeoJSON com os atributos da parcela.
        internal static string SigefParcelasParaGeoJson(List<Models.SigefParcela> parcelas)
        {
            var sb = new StringBuilder();
            sb.Append("{\"type\":\"FeatureCollection\",\"features\":[");
            bool primeiro = true;
            foreach (var p in parcelas)
            {
                // Parcels with a null vertex list or fewer than three vertices cannot form a ring
                // and are dropped without any log entry.
                if (p.Vertices == null || p.Vertices.Count < 3) continue;
                // SigefParcela.Vertices é (lat, lon) — GeoJSON é [lon, lat].
                var anel = new List<(double lon, double lat)>();
                foreach (var (lat, lon) in p.Vertices)
                    anel.Add((lon, lat));
                // Garante ring fechado (primeira = última).
                if (anel[0].lon != anel[anel.Count - 1].lon || anel[0].lat != anel[anel.Count - 1].lat)
                    anel.Add(anel[0]);

                // The comma goes before every feature except the first written one, so skipped
                // parcels never leave a stray comma.
                if (!primeiro) sb.Append(',');
                primeiro = false;
                sb.Append("{\"type\":\"Feature\",\"properties\":{");
                sb.Append("\"camada\":\"sigef\"");
                sb.Append(",\"nome\":").Append(JsonStr(p.NomeArea));
                sb.Append(",\"parcela_codigo\":").Append(JsonStr(p.ParcelaCodigo));
                sb.Append(",\"status\":").Append(JsonStr(p.Status));
                sb.Append(",\"situacao\":").Append(JsonStr(p.SituacaoImovel));
                sb.Append(",\"matricula\":").Append(JsonStr(p.RegistroMatricula));
                sb.Append(",\"rt\":").Append(JsonStr(p.Rt));
                sb.Append(",\"data_aprovacao\":").Append(JsonStr(p.DataAprovacao));
                sb.Append(",\"codigo_imovel\":").Append(JsonStr(p.CodigoImovel));
                // Each parcel becomes a polygon with a single outer ring and no holes.
                sb.Append("},\"geometry\":{\"type\":\"Polygon\",\"coordinates\":[[");
                for (int i = 0; i < anel.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('[')
                      .Append(anel[i].lon.ToString("0.#######", CultureInfo.InvariantCulture))
                      .Append(',')
                      .Append(anel[i].lat.ToString("0.#######", CultureInfo.InvariantCulture))
                      .Append(']');
                }
                sb.Append("]]}}");
            }
            // With no usable parcels the result is an empty FeatureCollection, not null.
            sb.Append("]}");
            return sb.ToString();
        }

        // ── INCRA Acervo Fundiário (Assentamentos) ────────────────────────────────────────────
        private static readonly XNamespace _gml = "http://www.opengis.net/gml";
        /// <summary>
        /// Namespace of msGeometry and of every property element; the lookups below find only
        /// elements in this namespace.
        /// </summary>
        private static readonly XNamespace _ms  = "http://www.omsug.ca/osgis2004";

        private static async Task<string?> BuscarAssentamentosAsync(
            double minLon, double minLat, double maxLon, double maxLat, string uf)
        {
            try
            {
                // The lowercased code is used both as the theme parameter and as the type name.
                string layer = "assentamentos_" + uf.ToLowerInvariant();
                // Invariant culture keeps the decimal point; under a comma-decimal locale, -48.3
                // would print as -48,3 and break the comma-separated bbox.
                var bbox = string.Format(CultureInfo.InvariantCulture,
                    "{0},{1},{2},{3}", minLon, minLat, maxLon, maxLat);
                // v1.0.0 retorna GML2 EPSG:4326 — coordenadas em ordem lon,lat (padrão WFS 1.0).
                string url =
                    "https://acervofundiario.incra.gov.br/i3geo/ogc.php?tema=" + layer +
                    "&SERVICE=WFS&VERSION=1.0.0&REQUEST=GetFeature" +
                    $"&TYPENAME={layer}&BBOX={bbox}&MAXFEATURES=300" +
                    "&OUTPUTFORMAT=GML2&SRS=EPSG:4326";

                // No cancellation token is passed here, so this request ends only on completion,
                // on failure or at the client timeout.
                using var resp = await _http.GetAsync(url);
                // The body is read before the status check so that an error response can be logged
                // with its first 300 characters.
                var body = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    PluginLogger.Erro($"WFS assentamentos HTTP {(int)resp.StatusCode}: {Trecho(body)}", null);
                    return null;
                }
                return AssentamentosGmlParaGeoJson(body);
            }
            catch (OperationCanceledException ex)
            {
                PluginLogger.Erro("WfsFeatureService.BuscarAssentamentos excedeu o tempo limite", ex);
                return null;
            }
            catch (Exception ex)
            {
                PluginLogger.Erro("WfsFeatureService.BuscarAssentamentos falhou", ex);
                return null;
            }
        }

        // Converte o body GML2 do WFS 1.0.0 → GeoJSON FeatureCollection.
        // Cada gml:featureMember tem um elemento-feature com ms:msGeometry e os atributos.
        // GML2 usa <gml:coordinates>x,y x,y ...</gml:coordinates> (com vírgula separando lon,lat).
        internal static string AssentamentosGmlParaGeoJson(string gml)
        {
            // The opening is written before parsing, so a body that is not XML still yields a
            // valid empty collection.
            var sb = new StringBuilder("{\"type\":\"FeatureCollection\",\"features\":[");
            XDocument doc;
            // A parse failure yields an empty collection, not null, so callers cannot tell it
            // apart from an area with no features.
            try { doc = XDocument.Parse(gml); }
            catch { sb.Append("]}"); return sb.ToString(); }

            bool primeiro = true;
            // Only the first child element of each featureMember is taken as the feature; an empty
            // featureMember yields null, which the loop skips.
            var cands = doc.Descendants(_gml + "featureMember").Select(fm => fm.Elements().FirstOrDefault()).ToList();
            foreach (var feat in cands)
            {
                if (feat == null) continue;
                var msGeom = feat.Element(_ms + "msGeometry");
                // Features without msGeometry, or whose geometry yields no ring of at least three
                // points, are dropped.
                if (msGeom == null) continue;

                // Extrai todos os gml:Polygon dentro do msGeometry (cobre MultiPolygon e Polygon).
                var geoJson = ExtrairGeometriaGeoJson(msGeom);
                if (geoJson == null) continue;

                // Reads a property by local name in the ms namespace; a missing element or null
                // value becomes an empty string, so every property below is emitted as a string.
                string Prop(string n) => feat.Element(_ms + n)?.Value?.Trim() ?? "";
                var nome = Prop("nome_projeto");
                var sipra = Prop("cd_sipra");
                var municipio = Prop("municipio");
                // Colunas podem variar de nome (area_calc_ha vs area_hectare_declarada,
                // descricao_fase vs fase). Tentar ambas.
                var areaHaStr = Prop("area_calc_ha");
                if (string.IsNullOrEmpty(areaHaStr)) areaHaStr = Prop("area_hectare_declarada");
                var fase = Prop("descricao_fase");
                if (string.IsNullOrEmpty(fase)) fase = Prop("fase");
                var numFamilias = Prop("num_familias");
                var capacidade = Prop("capacidade");
                var dataCriacao = Prop("data_de_criacao");
                var forma = Prop("forma_obtencao");

                if (!primeiro) sb.Append(',');
                primeiro = false;
                sb.Append("{\"type\":\"Feature\",\"properties\":{");
                sb.Append("\"camada\":\"assentamento\"");
                sb.Append(",\"nome\":").Append(JsonStr(nome));
                sb.Append(",\"municipio\":").Append(JsonStr(municipio));
                sb.Append(",\"cd_sipra\":").Append(JsonStr(sipra));
                // area_ha / num_familias / capacidade vão como string, como vieram do servidor.
                sb.Append(",\"area_ha\":").Append(JsonStr(areaHaStr));
                sb.Append(",\"num_familias\":").Append(JsonStr(numFamilias));
                sb.Append(",\"capacidade\":").Append(JsonStr(capacidade));
                sb.Append(",\"fase\":").Append(JsonStr(fase));
                sb.Append(",\"data_criacao\":").Append(JsonStr(dataCriacao));
                sb.Append(",\"forma_obtencao\":").Append(JsonStr(forma));
                // The geometry is already a complete JSON object, so it is appended raw without
                // escaping.
                sb.Append("},\"geometry\":").Append(geoJson);
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // Procura polígonos GML dentro de um msGeometry e devolve GeoJSON Polygon ou MultiPolygon.
        private static string? ExtrairGeometriaGeoJson(XElement msGeom)
        {
            // Encontra todos os gml:Polygon descendentes — independente do wrapper (MultiPolygon, Surface, etc.).
            var polyElems = msGeom.Descendants(_gml + "Polygon").ToList();
            // No Polygon descendants means no geometry, and the caller drops the feature.
            if (polyElems.Count == 0) return null;

            var poligonos = new List<string>();
            foreach (var poly in polyElems)
            {
                var rings = new List<string>();
                // outerBoundaryIs = anel exterior; innerBoundaryIs = buracos.
                foreach (var ringWrapper in poly.Elements(_gml + "outerBoundaryIs")
                                                .Concat(poly.Elements(_gml + "innerBoundaryIs")))
                {
                    // Only the first coordinates element inside each boundary is read.
                    var coordsElem = ringWrapper.Descendants(_gml + "coordinates").FirstOrDefault();
                    var anel = CoordsParaAnelJson(coordsElem?.Value);
                    if (anel != null) rings.Add(anel);
                }
                // A polygon whose rings all failed to parse is left out instead of emitting an
                // empty coordinate array.
                if (rings.Count > 0)
                    poligonos.Add("[" + string.Join(",", rings) + "]");
            }
            if (poligonos.Count == 0) return null;
            // One surviving polygon becomes a Polygon and two or more become a MultiPolygon, so a
            // GML MultiPolygon with a single member comes out as a plain Polygon.
            return poligonos.Count == 1
                ? "{\"type\":\"Polygon\",\"coordinates\":" + poligonos[0] + "}"
                : "{\"type\":\"MultiPolygon\",\"coordinates\":[" + string.Join(",", poligonos) + "]}";
        }

        // Converte "lon,lat lon,lat ..." do gml:coordinates em "[[lon,lat],[lon,lat]]" GeoJSON.
        // Garante fechamento do anel (primeiro=último).
        private static string? CoordsParaAnelJson(string? coords)
        {
            if (string.IsNullOrWhiteSpace(coords)) return null;
            // Espaços separam os pares; vírgula separa lon,lat dentro do par.
            var pares = coords.Split(new char[] { ' ', '\n', '\r', '\t' },
                StringSplitOptions.RemoveEmptyEntries);
            var pts = new List<(double lon, double lat)>();
            foreach (var p in pares)
            {
                var parts = p.Split(',');
                // A pair that does not parse as two numbers is dropped silently, and any third
                // value after a second comma is ignored.
                if (parts.Length >= 2 &&
                    double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out double lon) &&
                    double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out double lat))
                    pts.Add((lon, lat));
            }
            // The three-point minimum is checked before closing, e.g. "0,0 1,0 1,1" passes and
            // becomes [[0,0],[1,0],[1,1],[0,0]].
            if (pts.Count < 3) return null;
            if (pts[0].lon != pts[pts.Count - 1].lon || pts[0].lat != pts[pts.Count - 1].lat)
                pts.Add(pts[0]);
            var sb = new StringBuilder("[");
            for (int i = 0; i < pts.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('[')
                  .Append(pts[i].lon.ToString("0.#######", CultureInfo.InvariantCulture))
                  .Append(',')
                  .Append(pts[i].lat.ToString("0.#######", CultureInfo.InvariantCulture))
                  .Append(']');
            }
            sb.Append(']');
            return sb.ToString();
        }

        // ── CAR ──────────
        private static async Task<string?> BuscarCarAsync(
            double minLon, double minLat, double maxLon, double maxLat, string uf,
            CancellationToken ct)
        {
            try
            {
                // The state code is inserted as passed in, without lowercasing.
                string typeNames = $"sicar:sicar_imoveis_{uf}";
                var bbox = string.Format(CultureInfo.InvariantCulture,
                    "{0},{1},{2},{3},urn:ogc:def:crs:OGC:1.3:CRS84",
                    minLon, minLat, maxLon, maxLat);

                var url = "https://geoserver.car.gov.br/geoserver/sicar/wfs"
                    + "?service=WFS&version=2.0.0&request=GetFeature"
                    + "&typeNames=" + Uri.EscapeDataString(typeNames)
                    + "&outputFormat=application/json"
                    + "&srsName=urn:ogc:def:crs:OGC:1.3:CRS84"
                    + "&count=800"
                    + "&bbox=" + Uri.EscapeDataString(bbox);

                // Unlike the settlement request, this one honours ct; cancellation surfaces as
                // OperationCanceledException and becomes null below, while a client timeout is
                // logged like any other failure.
                using var resp = await _http.GetAsync(url, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);

                if (!resp.IsSuccessStatusCode)
                {
                    PluginLogger.Erro($"WFS CAR HTTP {(int)resp.StatusCode}: {Trecho(body)}", null);
                    return null;
                }
                // A success status can still carry a non-JSON body, such as an XML exception
                // report, so only text starting with '{' is accepted.
                if (!body.TrimStart().StartsWith("{"))
                {
                    PluginLogger.Erro("WFS CAR não-JSON: " + Trecho(body), null);
                    return null;
                }
                // The body is returned unchanged; its structure is checked only later, if it
                // passes through MesclarGeoJson.
                return body;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
            catch (Exception ex)
            {
                PluginLogger.Erro("WfsFeatureService.BuscarCar falhou", ex);
                return null;
            }
        }

        /// <summary>
        /// Each input is parsed, and only the elements of its top-level features array are copied
        /// verbatim; blank inputs, invalid JSON and inputs without that array contribute nothing,
        /// and no input at all gives an empty collection. Features are not deduplicated across
        /// inputs.
        /// </summary>
        public static string MesclarGeoJson(IEnumerable<string> colecoes)
        {
            // Concatena as features de várias FeatureCollection numa só.
            var sb = new StringBuilder();
            sb.Append("{\"type\":\"FeatureCollection\",\"features\":[");
            bool primeiro = true;
            foreach (var gj in colecoes)
            {
                if (string.IsNullOrWhiteSpace(gj)) continue;
                try
                {
                    using var doc = JsonDocument.Parse(gj);
                    if (!doc.RootElement.TryGetProperty("features", out var feats) ||
                        feats.ValueKind != JsonValueKind.Array) continue;
                    foreach (var f in feats.EnumerateArray())
                    {
                        if (!primeiro) sb.Append(',');
                        primeiro = false;
                        sb.Append(f.GetRawText());
                    }
                }
                catch { /* coleção inválida: ignora */ }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Caps logged response bodies at 300 characters, and a null or empty body logs as a
        /// placeholder.
        /// </summary>
        private static string Trecho(string? s)
            => string.IsNullOrEmpty(s) ? "(vazio)" : s.Substring(0, Math.Min(s.Length, 300));

        /// <summary>
        /// Builds a quoted JSON string literal and escapes only quote, backslash and control
        /// characters; other characters, including non-ASCII ones, are copied as they are. Null or
        /// empty input gives "", so missing values never become JSON null.
        /// </summary>
        internal static string JsonStr(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "\"\"";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
