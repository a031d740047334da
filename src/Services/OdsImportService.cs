/*
 * Reads an OpenDocument spreadsheet (.ods) and turns it into an OdsImportData holding the
 * property, its owner, one parcel per perimeter sheet with its vertices, and the neighbouring
 * properties named on those vertices. Ler opens the zip and loads content.xml. CarregarAbas and
 * ExtrairLinhas flatten every sheet into rows of up to 20 string cells, keyed by sheet name.
 * ParseIdentificacao then reads fixed row and column positions from the "identificacao" sheet.
 * ParsePerimetro reads each "perimetro_N" sheet in numeric order and converts degree-minute-second
 * coordinates to UTM through CoordConverter when the first vertex does not already look like UTM.
 * Missing cells always read as empty strings, so the parsers fall back to defaults rather than
 * failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    /// <summary>
    /// Dados extraídos de um ficheiro ODS.
    /// </summary>
    public class OdsImportData
    {
        /// <summary>
        /// Stays a default Imovel when the workbook has no "identificacao" sheet, because only
        /// ParseIdentificacao replaces it.
        /// </summary>
        public Imovel Imovel { get; set; } = new();
        public List<Proprietario> Proprietarios { get; set; } = new();

        /// <summary>Cada item é (Gleba, vértices da gleba).</summary>
        public List<(Gleba Gleba, List<VerticeGleba> Vertices)> Glebas { get; set; } = new();

        /// <summary>
        /// Confrontantes extraídos dos vértices — reconstruídos a partir dos campos
        /// CNS, Matrícula e Descrição que existem em cada linha do perímetro.
        /// </summary>
        public List<Confrontante> Confrontantes { get; set; } = new();

        /// <summary>Mapeamento ordinal → Tipo.</summary>
        public Dictionary<int, string> TiposConfrontantes { get; set; } = new();

        public int DescritivoConteudo { get; set; } = 0;

        public string? AvisoPdf { get; set; }

        public bool OrigemCsvSigef { get; set; } = false;
    }

    /// <summary>
    /// Holds no state between calls: each call to Ler builds its own data, and the helpers share
    /// only the namespace constants.
    /// </summary>
    public static class OdsImportService
    {
        /// <summary>
        /// ODF namespace URIs; element and attribute lookups only match when a local name is
        /// combined with one of these, e.g. NsTable + "table-row".
        /// </summary>
        private static readonly XNamespace NsTable  = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        private static readonly XNamespace NsOffice = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        private static readonly XNamespace NsText   = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

        // ── API pública ───────────────────────────────────────────────────────

        /// <summary>Abre e interpreta um ficheiro .ods.</summary>
        public static OdsImportData Ler(string caminhoOds)
        {
            // An .ods file is a zip archive whose sheet data lives in the content.xml entry; a
            // file without that entry throws instead of returning empty data.
            using var zip   = ZipFile.OpenRead(caminhoOds);
            var entry = zip.GetEntry("content.xml") ?? throw new InvalidOperationException("Arquivo ODS inválido — content.xml não encontrado.");
            using var stream = entry.Open();

            var doc     = XDocument.Load(stream);
            // Root is treated as non-null because XDocument.Load throws on a document that has no
            // root element.
            var content = doc.Root!;
            var tables  = CarregarAbas(content);
            var dados   = new OdsImportData();

            // Identificação
            if (tables.TryGetValue("identificacao", out var idRows))
                ParseIdentificacao(idRows, dados);

            // Glebas e vértices
            var sheetOrder = tables.Keys
                .Where(k => k.StartsWith("perimetro_", StringComparison.OrdinalIgnoreCase))
                .OrderBy(k => int.TryParse(k["perimetro_".Length..], out int n) ? n : int.MaxValue)
                .ToList();

            // Sheets are sorted by the number after "perimetro_", so perimetro_2 comes before
            // perimetro_10, and a non-numeric suffix sorts last through int.MaxValue. ordem
            // follows this sorted order and becomes each Gleba's Ordem.
            int ordem = 0;
            // Neighbours are already distinct within one sheet. The check below also drops a
            // neighbour from a later sheet when its CNS, registration number and description all
            // match an earlier one after trimming and ignoring case, so the first occurrence wins.
            foreach (var sheetName in sheetOrder)
            {
                // ordem++ passes the current value and then increments it, so the first sorted
                // sheet gets 0.
                var (gleba, vertices) = ParsePerimetro(tables[sheetName], ordem++);
                dados.Glebas.Add((gleba, vertices));

                // Extrai confrontantes distintos dos campos CNS/Matrícula/Descrição dos vértices
                foreach (var conf in ExtrairConfrontantes(vertices))
                {
                    // Evita CNS+Matrícula+Descrição duplicados
                    if (!dados.Confrontantes.Any(x =>
                        string.Equals(x.CnsCartorio?.Trim(),  conf.CnsCartorio?.Trim(),  StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.NumeroRegistro?.Trim(), conf.NumeroRegistro?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.NomeImovel?.Trim(),  conf.NomeImovel?.Trim(),  StringComparison.OrdinalIgnoreCase)))
                        dados.Confrontantes.Add(conf);
                }
            }

            return dados;
        }

        // ── Identificação ─────────────────────────────────────────────────────

        private static void ParseIdentificacao(List<string[]> rows, OdsImportData dados)
        {
            // Col 0 = KEY, Col 1 = VALUE
            dados.Imovel = new Imovel
            {
                NomeImovel      = Get(rows,  9, 1),
                NaturezaServico = NonEmpty(Get(rows,  1, 1), "Particular"),
                Situacao        = NonEmpty(Get(rows, 10, 1), "Imóvel Registrado"),
                NaturezaArea    = NonEmpty(Get(rows, 11, 1), "Particular"),
                NumeroCcir      = Get(rows, 12, 1),
                CnsCartorio     = Get(rows, 13, 1),
                TipoDocumento   = NonEmpty(Get(rows, 14, 0), "Matrícula"),
                NumeroDocumento = Get(rows, 14, 1),
                Municipio       = Get(rows, 15, 1),
            };

            // Proprietário (linhas 4–6, col 1 = tipo, nome/razão, CPF/CNPJ)
            string tipo    = Get(rows, 4, 1);
            string nomeRaz = Get(rows, 5, 1);
            string cpfCnpj = Get(rows, 6, 1);
            // Owner data sits in rows 4 to 6 of column 1; at most one owner is created, and only
            // when the name in row 5 is not blank.
            if (!string.IsNullOrWhiteSpace(nomeRaz))
            {
                var prop = new Proprietario { Responsavel = true, Ordem = 0 };
                // Any "J" in the type cell, in either case, makes the owner PJ with the document
                // stored as CNPJ; anything else, blank included, gives PF with the document stored
                // as CPF.
                if (tipo.Contains("J", StringComparison.OrdinalIgnoreCase))
                {
                    prop.Tipo = "PJ"; prop.Nome = nomeRaz; prop.Cnpj = cpfCnpj;
                }
                else
                {
                    prop.Tipo = "PF"; prop.Nome = nomeRaz; prop.Cpf = cpfCnpj;
                }
                dados.Proprietarios.Add(prop);
            }
        }

        // ── Perímetro (uma folha por gleba) ───────────────────────────────────

        private static (Gleba gleba, List<VerticeGleba> vertices) ParsePerimetro(List<string[]> rows, int ordem)
        {
            // Linhas da folha:
            //   2  = Nome da Gleba    → col 1
            //   4  = Tipo de lado     → col 1
            //   8  = Meridiano/Hemisf → col 3 (meridiano), col 5 (hemisfério)
            //  11+ = vértices        → col 0 (código), col 1 (Este/Long), col 3 (Norte/Lat), col 5 (Cota)
            //   col 2 = σE, col 4 = σN, col 6 = σH, col 7 = metodo
            //   col 8 = tipoLimite, col 9 = cns, col 10 = matricula, col 11 = descritivo

            var gleba = new Gleba
            {
                NomeGleba       = Get(rows,  2, 1),
                Ordem           = ordem,
                MeridianoCentral= NonEmpty(Get(rows, 8, 3), "-45"),
                Hemisferio      = NonEmpty(Get(rows, 8, 5), "Sul"),
                TipoLado        = NonEmpty(Get(rows, 4, 1), "Externo"),
            };

            // Detecta pelo primeiro vértice se as coordenadas são UTM
            bool modoUtm = false;
            // Only the first vertex row, row 11, decides the mode for the whole sheet: an east
            // value above 10000 means UTM, otherwise columns 1 and 3 are read as degrees. A blank
            // first code leaves modoUtm false, and the next loop then adds no vertices.
            for (int r = 11; r < rows.Count; r++)
            {
                string c0 = Get(rows, r, 0);
                if (string.IsNullOrWhiteSpace(c0)) break;
                // Se col 1 parece um número > 10000, é Este UTM
                modoUtm = ParseDouble(Get(rows, r, 1)) > 10000;
                break;
            }

            var vertices = new List<VerticeGleba>();
            // Vertex rows are read from row 11 up to the first blank code; any rows after that gap
            // are ignored.
            for (int r = 11; r < rows.Count; r++)
            {
                string codigo = Get(rows, r, 0);
                if (string.IsNullOrWhiteSpace(codigo)) break;

                // lat and lon stay 0 in UTM mode, because geographic coordinates are only known
                // when they are converted from degrees.
                double este, norte, lat = 0, lon = 0;

                if (modoUtm)
                {
                    // Coordenadas já são UTM
                    este  = ParseDouble(Get(rows, r, 1));
                    norte = ParseDouble(Get(rows, r, 3));
                }
                else
                {
                    // Coordenadas estão em GMS — converter para UTM
                    lon = ParseGms(Get(rows, r, 1));
                    lat = ParseGms(Get(rows, r, 3));
                    // The zone follows 6-degree bands counted from -180, e.g. longitude -47.5
                    // gives floor(132.5 / 6) + 1 = 23. Each vertex uses its own longitude here,
                    // and the southern flag comes from the sign of its latitude; after the loop the
                    // vertices are projected again in the parcel's zone and hemisphere.
                    int    fusoAuto = (int)Math.Floor((lon + 180.0) / 6.0) + 1;
                    bool   isSul    = lat < 0;
                    var utm = CoordConverter.LatLonParaUtm(lat, lon, fusoAuto, isSul);
                    este  = utm.Item1;
                    norte = utm.Item2;
                }

                // Ordem counts from 0 at row 11. Blank or unreadable sigma cells fall back to 0.1
                // for east and north and 0.3 for height, while a blank altitude becomes 0.
                vertices.Add(new VerticeGleba
                {
                    Ordem       = r - 11,
                    Codigo      = codigo,
                    Este        = este,
                    Norte       = norte,
                    Altitude    = ParseDouble(Get(rows, r, 5)),
                    Latitude    = lat,
                    Longitude   = lon,
                    SigmaE      = ParseDoubleDefault(Get(rows, r, 2), 0.1),
                    SigmaN      = ParseDoubleDefault(Get(rows, r, 4), 0.1),
                    SigmaH      = ParseDoubleDefault(Get(rows, r, 6), 0.3),
                    Metodo      = Get(rows, r, 7),
                    TipoLimite  = Get(rows, r, 8),
                    CnsConf     = Get(rows, r, 9),
                    MatriculaConf   = Get(rows, r, 10),
                    DescritivoConf  = Get(rows, r, 11),
                });
            }

            // Recalcula fuso a partir dos vértices se estava em GMS
            if (!modoUtm && vertices.Count > 0)
            {
                // In degree mode the sheet's meridian and hemisphere are replaced by values
                // derived from the mean position. Continuing the example, zone 23 gives (22 * 6) -
                // 180 + 3 = -45, and a negative mean latitude gives "Sul"; every vertex is then
                // projected in that zone and hemisphere. In UTM mode the row 8 values are kept, or
                // -45 and "Sul" when those cells are blank.
                double lonMed = vertices.Average(v => v.Longitude);
                double latMed = vertices.Average(v => v.Latitude);
                int fuso = (int)Math.Floor((lonMed + 180.0) / 6.0) + 1;
                int merid = ((fuso - 1) * 6) - 180 + 3;
                gleba.MeridianoCentral = merid.ToString();
                gleba.Hemisferio = latMed < 0 ? "Sul" : "Norte";
                foreach (var v in vertices)
                {
                    var utm = CoordConverter.LatLonParaUtm(v.Latitude, v.Longitude, fuso, latMed < 0);
                    v.Este  = utm.Item1;
                    v.Norte = utm.Item2;
                }
            }

            return (gleba, vertices);
        }

        // ── Confrontantes (reconstruídos dos vértices) ────────────────────────

        /// <summary>
        /// Extrai confrontantes distintos a partir dos campos CNS, Matrícula e Descrição
        /// que gravámos em cada linha de vértice.
        /// </summary>
        private static IEnumerable<Confrontante> ExtrairConfrontantes(List<VerticeGleba> vertices)
        {
            // Rows whose three neighbour fields are all blank are skipped. The rest are grouped on
            // the trimmed, upper-cased triple, so "abc " and "ABC" fall in one group. The first
            // vertex of each group supplies the untrimmed text, and the registration type is
            // always "Matrícula". The query is lazy and runs when Ler enumerates it.
            return vertices
                .Where(v =>
                    !string.IsNullOrWhiteSpace(v.CnsConf) ||
                    !string.IsNullOrWhiteSpace(v.MatriculaConf) ||
                    !string.IsNullOrWhiteSpace(v.DescritivoConf))
                .GroupBy(v => (
                    CNS:  (v.CnsConf       ?? "").Trim().ToUpperInvariant(),
                    Mat:  (v.MatriculaConf ?? "").Trim().ToUpperInvariant(),
                    Desc: (v.DescritivoConf ?? "").Trim().ToUpperInvariant()
                ))
                .Select(g =>
                {
                    var v = g.First();
                    return new Confrontante
                    {
                        NomeImovel     = v.DescritivoConf,
                        CnsCartorio    = v.CnsConf,
                        NumeroRegistro = v.MatriculaConf,
                        TipoRegistro   = "Matrícula",
                    };
                });
        }

        // ── Helpers ODS ───────────────────────────────────────────────────────

        private static Dictionary<string, List<string[]>> CarregarAbas(XElement content)
        {
            // Case-insensitive keys let Ler find "identificacao" or "Perimetro_1" whatever their
            // capitalisation; a later sheet whose name matches an earlier one, ignoring case,
            // overwrites it.
            var tables = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
            // When there is no office:spreadsheet element, tables are looked for directly under
            // the root.
            var spreadsheet = content.Descendants(NsOffice + "spreadsheet").FirstOrDefault() ?? content;
            foreach (var table in spreadsheet.Elements(NsTable + "table"))
            {
                string name = table.Attribute(NsTable + "name")?.Value ?? "";
                if (string.IsNullOrEmpty(name)) continue;
                tables[name] = ExtrairLinhas(table);
            }
            return tables;
        }

        private static List<string[]> ExtrairLinhas(XElement table)
        {
            // Each row keeps at most 20 columns and drops any cells beyond that; columns that are
            // never filled stay null, which Get reads as an empty string.
            const int MaxCols = 20;
            var rows = new List<string[]>();
            foreach (var node in table.Descendants(NsTable + "table-row"))
            {
                int repeats = 1;
                if (int.TryParse(node.Attribute(NsTable + "number-rows-repeated")?.Value, out int rr))
                    repeats = rr;

                var cells   = new string[MaxCols];
                int cellIdx = 0;

                foreach (var cell in node.Elements().Where(e => e.Name == NsTable + "table-cell" || e.Name == NsTable + "covered-table-cell"))
                {
                    if (cellIdx >= MaxCols) break;
                    int cellRep = 1;
                    // A repeated cell is capped so it cannot run past column 20; e.g. at cellIdx
                    // 18, a repeat count of 1000 writes only two cells.
                    if (int.TryParse(cell.Attribute(NsTable + "number-columns-repeated")?.Value, out int cr))
                        cellRep = Math.Min(cr, MaxCols - cellIdx);

                    string text = ObterValorCelula(cell);
                    for (int r = 0; r < cellRep && cellIdx < MaxCols; r++, cellIdx++)
                        cells[cellIdx] = text;
                }

                // Linha totalmente vazia com repeats>5 → repete 1×
                if (cells.All(c => string.IsNullOrEmpty(c)) && repeats > 5)
                    repeats = 1;

                // Fully empty rows repeated more than five times are kept only once, and any other
                // row repeats at most 200 times. Because the parsers address rows by fixed index,
                // this collapsing changes the index of every row that follows.
                repeats = Math.Min(repeats, 200);
                // The same cells array is added once per repeat, so repeated rows share one
                // instance.
                for (int i = 0; i < repeats; i++)
                    rows.Add(cells);
            }
            return rows;
        }

        /// <summary>Lê o valor de uma célula ODS (atributo office:value ou texto de text:p).</summary>
        private static string ObterValorCelula(XElement cell)
        {
            // office:value holds the plain machine value of a numeric cell rather than its display
            // text, so it is preferred. Other cells fall back to their text:p paragraphs, joined
            // with no separator.
            string attr = cell.Attribute(NsOffice + "value")?.Value;
            if (!string.IsNullOrEmpty(attr)) return attr;
            return string.Concat(
                cell.Descendants(NsText + "p").Select(p => p.Value));
        }

        /// <summary>
        /// An out-of-range row, an out-of-range column and a null cell all return an empty string,
        /// which lets the parsers read fixed positions on short sheets.
        /// </summary>
        private static string Get(List<string[]> rows, int rowIdx, int colIdx)
        {
            if (rowIdx < 0 || rowIdx >= rows.Count) return "";
            var row = rows[rowIdx];
            return colIdx >= 0 && colIdx < row.Length ? (row[colIdx] ?? "") : "";
        }

        private static string NonEmpty(string val, string fallback)
            => string.IsNullOrWhiteSpace(val) ? fallback : val.Trim();

        private static double ParseDouble(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // A comma becomes a decimal point, so "12,5" reads as 12.5; a value that still fails
            // to parse, such as "1.234,5" turned into "1.234.5", returns 0.
            s = s.Trim().Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        }

        private static double ParseDoubleDefault(string s, double fallback)
        {
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            // Same rules as ParseDouble, except that blank or unparseable input returns the
            // caller's fallback instead of 0.
            s = s.Trim().Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : fallback;
        }

        /// <summary>
        /// Converte string GMS com partes separadas por espaços (ex.: "8 6 52.9013 S") em decimal.
        /// Também aceita formato decimal puro (ex.: "-8.114693").
        /// </summary>
        public static double ParseGms(string s)
        {
            // Plain decimal text is returned first. Otherwise the text needs at least three
            // space-separated parts (degrees, minutes, seconds), and anything malformed yields 0.
            if (string.IsNullOrWhiteSpace(s)) return 0;
            s = s.Trim();

            // Se já é decimal puro, devolve diretamente
            if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double dec))
                return dec;

            // Formato GMS: D M S [H]
            var partes = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length < 3) return 0;

            if (!int.TryParse(partes[0], out int graus)) return 0;
            if (!int.TryParse(partes[1], out int minutos)) return 0;
            if (!double.TryParse(partes[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double segundos)) return 0;

            // e.g. "8 6 52.9013 S" gives 8 + 6/60 + 52.9013/3600 ≈ 8.114695, which the S then
            // negates to about -8.114695.
            double dd = Math.Abs(graus) + minutos / 60.0 + segundos / 3600.0;
            if (partes[0].StartsWith('-')) dd = -dd;

            // Hemisfério: última parte pode ser S/N/W/O/E
            if (partes.Length >= 4)
            {
                // Only the first letter of the fourth part counts: S, W or the Portuguese O (oeste)
                // negates the value, and any other letter leaves it positive. RemoveEmptyEntries
                // ensures the part is not empty, so indexing [0] cannot fail.
                char hemi = char.ToUpperInvariant(partes[3][0]);
                if (hemi == 'S' || hemi == 'W' || hemi == 'O') dd = -dd;
            }
            return dd;
        }
    }
}
