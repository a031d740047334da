/*
 * Queries INCRA's public WFS endpoint for private certified parcels of one state inside a
 * longitude/latitude box, parses the GML2 reply into SigefParcela objects with their attributes
 * and vertex lists, and can also pick a state code from a point. BuscarPorBbox builds the request
 * for a layer named after the state, and ParseGml2 walks each featureMember. LerCampo reads the
 * attributes, while ExtrairVertices or ParsePosList read the geometry. InferirUf and ListaUfs
 * supply the lowercase state codes that the layer name needs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    /// <summary>
    /// Busca parcelas certificadas SIGEF no INCRA.
    /// Usa WFS 1.0.0 (GML2) — suportado pelo endpoint ogc.php.
    /// </summary>
    public static class SigefSearchService
    {
        /// <summary>
        /// One HttpClient is shared by all searches, and its 45 s timeout applies to each request.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(45)
        };

        private static readonly XNamespace NsGml = "http://www.opengis.net/gml";
        private static readonly XNamespace NsWfs = "http://www.opengis.net/wfs";
        /// <summary>
        /// Attribute and msGeometry elements are looked up in this namespace first; LerCampo falls
        /// back to matching by local name when this namespace does not match.
        /// </summary>
        private static readonly XNamespace NsMs  = "http://www.omsug.ca/osgis2004";

        // ── Bboxes por UF ─────────────────────────────────────────────────────
        // (UF, LatMin, LatMax, LonMin, LonMax)
        private static readonly (string uf, double south, double north, double west, double east)[] _ufBboxes =
        {
            ("ac",-11.15, -7.11,-73.99,-66.63), ("al",-10.50, -8.81,-37.94,-35.15),
            ("am", -9.82,  2.25,-73.79,-56.10), ("ap", -1.23,  4.44,-54.87,-49.88),
            ("ba",-18.35, -8.53,-46.62,-37.34), ("ce", -7.86, -2.78,-41.42,-37.25),
            ("df",-16.05,-15.50,-48.29,-47.31), ("es",-21.30,-17.89,-41.88,-39.66),
            ("go",-19.50,-12.39,-53.25,-45.91), ("ma",-10.27, -1.05,-48.77,-41.80),
            ("mg",-22.92,-14.23,-51.05,-39.86), ("ms",-24.07,-17.17,-57.65,-53.26),
            ("mt",-18.04, -7.35,-61.63,-50.22), ("pa", -9.84,  2.59,-58.90,-46.06),
            ("pb", -8.31, -6.02,-38.76,-34.79), ("pe", -9.49, -7.33,-41.36,-34.86),
            ("pi",-10.93, -2.74,-45.99,-40.37), ("pr",-26.72,-22.51,-54.62,-48.02),
            ("rj",-23.37,-20.76,-44.89,-40.96), ("rn", -6.98, -4.83,-37.26,-34.95),
            ("ro",-13.69, -7.97,-66.62,-59.77), ("rr",  0.00,  5.27,-64.83,-58.88),
            ("rs",-33.75,-27.08,-57.65,-49.69), ("sc",-29.39,-25.95,-53.84,-48.55),
            ("se",-11.57, -9.51,-38.25,-36.39), ("sp",-25.31,-19.78,-53.11,-44.16),
            ("to",-13.47, -5.17,-50.73,-45.73),
        };

        /// <summary>Lista de UFs para o ComboBox e detecção automática.</summary>
        public static readonly (string cod, string nome)[] ListaUfs =
        {
            ("ac","Acre"),            ("al","Alagoas"),       ("am","Amazonas"),
            ("ap","Amapá"),           ("ba","Bahia"),         ("ce","Ceará"),
            ("df","Distrito Federal"),("es","Espírito Santo"),("go","Goiás"),
            ("ma","Maranhão"),        ("mg","Minas Gerais"),  ("ms","Mato Grosso do Sul"),
            ("mt","Mato Grosso"),     ("pa","Pará"),          ("pb","Paraíba"),
            ("pe","Pernambuco"),      ("pi","Piauí"),         ("pr","Paraná"),
            ("rj","Rio de Janeiro"),  ("rn","Rio Grande do Norte"),("ro","Rondônia"),
            ("rr","Roraima"),         ("rs","Rio Grande do Sul"),("sc","Santa Catarina"),
            ("se","Sergipe"),         ("sp","São Paulo"),     ("to","Tocantins"),
        };

        /// <summary>
        /// Busca parcelas do SIGEF na UF indicada dentro do bbox.
        /// </summary>
        public static async Task<List<SigefParcela>> BuscarPorBbox(
            double west, double south, double east, double north, string uf)
        {
            // Lowercasing lets codes from the ComboBox or from InferirUf form the layer name; for
            // example " MG" becomes certificada_sigef_particular_mg. A null uf throws here.
            uf = uf.ToLowerInvariant().Trim();
            var layer = $"certificada_sigef_particular_{uf}";
            // The invariant culture forces dot decimals. Under a Brazilian culture, -45.5 would
            // print as -45,5 and break the comma-separated BBOX.
            var bboxStr = string.Format(CultureInfo.InvariantCulture,
                "{0},{1},{2},{3}", west, south, east, north);
            // The box is sent in west,south,east,north order in EPSG:4326. MAXFEATURES caps each
            // reply at 200 parcels, so a wide box may return only some of them.
            var url = $"https://acervofundiario.incra.gov.br/i3geo/ogc.php?" +
                      $"tema={layer}&SERVICE=WFS&VERSION=1.0.0&REQUEST=GetFeature" +
                      $"&TYPENAME={layer}&BBOX={bboxStr}&MAXFEATURES=200" +
                      $"&OUTPUTFORMAT=GML2" +
                      $"&SRS=EPSG:4326";

            var resp = await Http.GetAsync(url);
            // A non-success HTTP status throws HttpRequestException to the caller, whereas
            // malformed XML makes ParseGml2 return an empty list.
            resp.EnsureSuccessStatusCode();
            var xml = await resp.Content.ReadAsStringAsync();
            return ParseGml2(xml, uf);
        }

        /// <summary>
        /// Each gml:featureMember wraps one feature element, whose children are the parcel's
        /// attributes and geometry; the state code is stored in uppercase.
        /// </summary>
        internal static List<SigefParcela> ParseGml2(string xml, string uf)
        {
            var lista = new List<SigefParcela>();
            XDocument doc;
            try { doc = XDocument.Parse(xml); }
            catch { return lista; }

            foreach (var featureMember in doc.Descendants(NsGml + "featureMember"))
            {
                var feature = featureMember.Elements().FirstOrDefault();
                if (feature == null) continue;

                var p = new SigefParcela { Uf = uf.ToUpperInvariant() };

                p.ParcelaCodigo    = LerCampo(feature, "parcela_codigo");
                p.NomeArea         = LerCampo(feature, "nome_area");
                p.Status           = LerCampo(feature, "status");
                p.SituacaoImovel   = LerCampo(feature, "situacao_informada");
                p.CodigoImovel     = LerCampo(feature, "codigo_imovel");
                p.DataAprovacao    = LerCampo(feature, "data_aprovacao");
                p.RegistroMunicipio = LerCampo(feature, "codigo_municipio");
                p.Rt               = LerCampo(feature, "rt");
                p.RegistroMatricula = LerCampo(feature, "registro_matricula");

                p.Vertices = ExtrairVertices(feature);

                // A feature with neither vertices nor a parcel code is dropped without notice.
                if (p.Vertices.Count > 0 || !string.IsNullOrEmpty(p.ParcelaCodigo))
                    lista.Add(p);
            }

            return lista;
        }

        /// <summary>
        /// Tries the NsMs-qualified child first, then any child with the same local name ignoring
        /// case. A missing field returns an empty string, never null.
        /// </summary>
        private static string LerCampo(XElement feature, string nome)
        {
            var el = feature.Element(NsMs + nome);
            if (el != null) return el.Value.Trim();
            el = feature.Elements()
                .FirstOrDefault(e => e.Name.LocalName.Equals(nome,
                    StringComparison.OrdinalIgnoreCase));
            return el?.Value.Trim() ?? "";
        }

        /// <summary>
        /// Searches msGeometry when present, otherwise the whole feature. Only the first
        /// gml:coordinates element is used, so a geometry with several rings or parts contributes
        /// only the points of that first element.
        /// </summary>
        private static List<(double lat, double lon)> ExtrairVertices(XElement feature)
        {
            var vertices = new List<(double, double)>();

            var msGeometry = feature.Element(NsMs + "msGeometry");
            var container = msGeometry ?? feature;

            // Formato GML2: <gml:coordinates>lon,lat lon,lat ...</gml:coordinates>
            var coords = container.Descendants(NsGml + "coordinates").FirstOrDefault();
            if (coords != null)
            {
                var text = coords.Value.Trim();
                // Tuples are separated by whitespace, and each tuple is lon,lat. For example,
                // "-47.1,-15.8 -47.2,-15.9" yields (lat -15.8, lon -47.1) and then (lat -15.9, lon
                // -47.2). Unparsable tuples are skipped, and any third value is ignored.
                var pares = text.Split(new[] { ' ', '\n', '\r', '\t' },
                    StringSplitOptions.RemoveEmptyEntries);

                foreach (var par in pares)
                {
                    var cols = par.Split(',');
                    if (cols.Length >= 2 &&
                        double.TryParse(cols[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon) &&
                        double.TryParse(cols[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat))
                        vertices.Add((lat, lon));
                }
                // Returns even when no tuple parsed, so posList is tried only when no coordinates
                // element exists at all.
                return vertices;
            }

            // Fallback: <gml:posList>
            var posList = container.Descendants(NsGml + "posList").FirstOrDefault();
            if (posList != null)
                vertices = ParsePosList(posList.Value);

            return vertices;
        }

        /// <summary>
        /// Reads the tokens in pairs, storing the first of each pair as latitude and the second as
        /// longitude. A trailing odd token is dropped, and a pair with an unparsable token is
        /// skipped as a whole.
        /// </summary>
        private static List<(double lat, double lon)> ParsePosList(string text)
        {
            var vertices = new List<(double, double)>();
            var tokens = text.Trim().Split(new[] { ' ', '\n', '\r', '\t' },
                StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i + 1 < tokens.Length; i += 2)
            {
                if (double.TryParse(tokens[i],   NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) &&
                    double.TryParse(tokens[i+1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
                    vertices.Add((lat, lon));
            }
            return vertices;
        }

        /// <summary>
        /// Infere a UF pelo bbox mais próximo das coordenadas.
        /// Usa distância ao centro do bbox para desempate em fronteiras.
        /// </summary>
        public static string InferirUf(double lat, double lon)
        {
            // Returned only when no distance compares smaller, for example when lat or lon is NaN.
            string melhorUf = "mg";
            double melhorDist = double.MaxValue;

            // Table order settles overlaps: the first box that contains the point wins. For
            // example, (-16, -42) lies in both the ba and mg boxes and returns ba, because ba is
            // listed first.
            foreach (var (uf, south, north, west, east) in _ufBboxes)
            {
                // Coordenada dentro do bbox: candidato preferido
                if (lat >= south && lat <= north && lon >= west && lon <= east)
                    return uf;

                // Distância ao centro do bbox como desempate
                var latCentro = (south + north) / 2.0;
                var lonCentro = (west  + east)  / 2.0;
                // latCentro is the box's mid-latitude and lonCentro its mid-longitude. The squared distance in
                // degrees is compared without a square root, since only the ordering matters.
                var dist = (lat - latCentro) * (lat - latCentro) + (lon - lonCentro) * (lon - lonCentro);
                if (dist < melhorDist) { melhorDist = dist; melhorUf = uf; }
            }

            return melhorUf;
        }
    }
}
