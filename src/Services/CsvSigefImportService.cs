/*
 * Turns exported survey CSV files and a PDF memorial into one OdsImportData holding the property,
 * owners, neighbours and a list of glebas with their vertices. ClassificarArquivos sorts the
 * selected paths by extension and CSV header, then ParearCsvs matches each boundary file to the
 * vertex file sharing the most vertex codes. Ler runs the PDF text through an external Python
 * script once and fills property and owner fields. It then parses each pair's vertices and
 * boundaries, copies boundary type and neighbour data onto the vertices, and attaches the PDF
 * parcel whose vertex codes overlap. All methods are static and share no state between calls.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using TopoSuite.Models;

namespace TopoSuite.Services;

/// <summary>
/// Importacao de CSV exportado do SIGEF: par de arquivos (vertices + limites) + memorial PDF.
/// </summary>
public static class CsvSigefImportService
{
    /// <summary>
    /// Result of ClassificarCsv; Desconhecido covers both unreadable files and headers with none of
    /// the expected column names.
    /// </summary>
    public enum TipoCsv { Vertice, Limite, Desconhecido }

    /// <summary>
    /// Decides the file kind from the header line alone. Vertex keywords are tested first, so a
    /// header holding words from both lists counts as Vertice. Any read error is swallowed and
    /// yields Desconhecido.
    /// </summary>
    public static TipoCsv ClassificarCsv(string caminho)
    {
        try
        {
            using var reader = new StreamReader(caminho, Encoding.UTF8);
            var primeiraLinha = reader.ReadLine();
            if (string.IsNullOrEmpty(primeiraLinha))
                return TipoCsv.Desconhecido;

            // Upper-casing makes the keyword match case-insensitive.
            var upper = primeiraLinha.ToUpperInvariant();
            if (upper.Contains("SIGMA") || upper.Contains("ALTITUDE") || upper.Contains("WKT_GEOMETRY"))
                return TipoCsv.Vertice;
            if (upper.Contains("DO_VERTICE") || upper.Contains("AO_VERTICE") || upper.Contains("CONFRONTANTE"))
                return TipoCsv.Limite;
        }
        catch { }
        return TipoCsv.Desconhecido;
    }

    /// <summary>
    /// One gleba's input: a vertex CSV and the boundary CSV paired with it.
    /// </summary>
    public record ParCsv(string CaminhoVertice, string CaminhoLimite);

    /// <summary>
    /// Classifica CSVs em pares e identifica o PDF. Aceita multiplos CSVs de vertice + multiplos de limite.
    /// </summary>
    public static (List<ParCsv> Pares, string? CaminhoPdf, List<string> Erros) ClassificarArquivos(string[] caminhos)
    {
        // Errors collected here don't stop the method; the caller still gets whatever pairs could
        // be built, even when the PDF is missing.
        var erros = new List<string>();
        string? pdf = null;
        var csvVertices = new List<string>();
        var csvLimites = new List<string>();

        foreach (var caminho in caminhos)
        {
            var ext = Path.GetExtension(caminho).ToLowerInvariant();
            // Only the first PDF is kept; every further PDF adds one error message and is
            // otherwise ignored.
            if (ext == ".pdf")
            {
                if (pdf != null) erros.Add("Mais de 1 PDF selecionado. Selecione apenas o memorial.");
                else pdf = caminho;
            }
            else if (ext == ".csv")
            {
                // A CSV with an unrecognised header goes to the errors and takes no part in
                // pairing.
                var tipo = ClassificarCsv(caminho);
                if (tipo == TipoCsv.Vertice) csvVertices.Add(caminho);
                else if (tipo == TipoCsv.Limite) csvLimites.Add(caminho);
                else erros.Add($"CSV não reconhecido: {Path.GetFileName(caminho)}");
            }
            else
                erros.Add($"Arquivo ignorado (extensão não suportada): {Path.GetFileName(caminho)}");
        }

        // A missing PDF only adds a message; pairing still runs and its pairs are still returned.
        if (pdf == null) erros.Add("Memorial PDF não selecionado. O PDF é obrigatório.");

        var pares = ParearCsvs(csvVertices, csvLimites, erros);

        return (pares, pdf, erros);
    }

    /// <summary>
    /// Greedy pairing. Column 1 holds the vertex code in a vertex file and the from-vertex code in
    /// a boundary file, so both sets can be intersected directly. For each boundary file, the
    /// unused vertex file with the largest overlap wins; ties keep the first candidate met because
    /// the test is strictly greater. Once taken, a vertex file can't be claimed again, so a
    /// boundary file handled earlier may take a vertex file that a later one matched better. Files
    /// left over are reported as unpaired.
    /// </summary>
    private static List<ParCsv> ParearCsvs(List<string> csvVertices, List<string> csvLimites, List<string> erros)
    {
        var pares = new List<ParCsv>();

        // Pre-carregar codigos de vertice de cada CSV de vertice
        var verticesCodigos = new Dictionary<string, HashSet<string>>();
        foreach (var v in csvVertices)
        {
            verticesCodigos[v] = LerCodigosDoCsv(v, colunaIndice: 1);
        }

        var limitesCodigos = new Dictionary<string, HashSet<string>>();
        foreach (var l in csvLimites)
        {
            limitesCodigos[l] = LerCodigosDoCsv(l, colunaIndice: 1);
        }

        // Parear: para cada limite, encontrar vertice com maior intersecao
        var verticesUsados = new HashSet<string>();
        var limitesUsados = new HashSet<string>();

        foreach (var (limite, limiteCodigos) in limitesCodigos)
        {
            string? melhor = null;
            int melhorCont = 0;
            foreach (var (vertice, codigosVertice) in verticesCodigos)
            {
                // Each vertex file belongs to at most one pair.
                if (verticesUsados.Contains(vertice)) continue;
                int cont = limiteCodigos.Count(c => codigosVertice.Contains(c));
                if (cont > melhorCont)
                {
                    melhorCont = cont;
                    melhor = vertice;
                }
            }

            // A zero overlap never forms a pair, even when there is exactly one vertex file and
            // one boundary file; both are then reported as unpaired.
            if (melhor != null && melhorCont > 0)
            {
                pares.Add(new ParCsv(melhor, limite));
                verticesUsados.Add(melhor);
                limitesUsados.Add(limite);
            }
        }

        // Avisar de orfaos
        foreach (var v in csvVertices.Where(v => !verticesUsados.Contains(v)))
            erros.Add($"CSV de vértice sem par: {Path.GetFileName(v)}");
        foreach (var l in csvLimites.Where(l => !limitesUsados.Contains(l)))
            erros.Add($"CSV de limite sem par: {Path.GetFileName(l)}");

        // A general message is added on top of the per-file messages when files of both kinds
        // existed but none matched.
        if (pares.Count == 0 && csvVertices.Count > 0 && csvLimites.Count > 0)
            erros.Add("Não foi possível parear os CSVs de vértice com os de limite.");

        return pares;
    }

    /// <summary>
    /// Collects the non-empty values of one semicolon-separated column, skipping the header line
    /// and blank lines. The set ignores case, so "ab-1" and "AB-1" count once. A read failure
    /// returns an empty set, which leaves the file unpaired.
    /// </summary>
    private static HashSet<string> LerCodigosDoCsv(string caminho, int colunaIndice)
    {
        var codigos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var lines = File.ReadAllLines(caminho, Encoding.UTF8);
            for (int i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var partes = lines[i].Split(';');
                if (partes.Length > colunaIndice)
                {
                    var codigo = partes[colunaIndice].Trim();
                    if (!string.IsNullOrEmpty(codigo)) codigos.Add(codigo);
                }
            }
        }
        catch { }
        return codigos;
    }

    /// <summary>
    /// Processa multiplos pares de CSV + memorial PDF. Retorna dados consolidados.
    /// </summary>
    public static OdsImportData Ler(List<ParCsv> pares, string? caminhoPdf)
    {
        // PDF problems become a warning in AvisoPdf instead of stopping the import.
        var dados = new OdsImportData { OrigemCsvSigef = true };

        // 1. Extrair dados do memorial PDF (uma vez)
        PdfData? pdfData = null;
        try
        {
            // ErroPython is set when no interpreter was found. Any exception thrown during
            // extraction becomes a generic warning and leaves pdfData null, so the PDF-dependent
            // steps below are skipped.
            pdfData = ExtrairDadosPdf(caminhoPdf);
            if (pdfData.ErroPython)
                dados.AvisoPdf = "Python não encontrado (sistema nem LibreOffice). Dados do memorial não foram extraídos.";
            else if (pdfData.Parcelas.Count == 0 && string.IsNullOrEmpty(pdfData.Denominacao))
                dados.AvisoPdf = "Não foi possível extrair dados do memorial PDF.";
        }
        catch
        {
            dados.AvisoPdf = "Erro ao processar o memorial PDF.";
        }

        // 2. Normalizar dados do imovel do PDF
        if (pdfData != null)
            PreencherImovelDoPdf(dados, pdfData);

        // 3. Processar cada par (gleba)
        int ordem = 0;
        // Each pair becomes one gleba; ordem numbers them from 0 in pair order and gives the
        // default names "Gleba 1", "Gleba 2" and so on.
        foreach (var par in pares)
        {
            // Ler CSVs
            var vertices = LerVertices(par.CaminhoVertice);
            // Read errors in either CSV file aren't caught here and end the whole import.
            var limites = LerLimites(par.CaminhoLimite);

            // Preencher TipoLimite nos vertices
            foreach (var lim in limites)
            {
                // Each boundary row is attached to its from-vertex, matched by code ignoring case.
                // If several rows start at the same vertex, the last one's type and neighbour
                // values win; vertices with no starting row keep their defaults.
                var v = vertices.FirstOrDefault(v => string.Equals(v.Codigo, lim.DoVertice, StringComparison.OrdinalIgnoreCase));
                if (v != null)
                {
                    v.TipoLimite = lim.Tipo;
                    // Neighbour text is split into CNS, registry number and description; text not
                    // in the "CNS: | Mat. |" layout lands whole in DescritivoConf.
                    var (cns, mat, desc) = ParseConfrontacaoDesc(lim.ConfrontanteDesc);
                    v.CnsConf = cns;
                    v.MatriculaConf = mat;
                    v.DescritivoConf = desc;
                }
            }

            // Extrair confrontantes
            var confrontantes = ExtrairConfrontantes(limites);
            foreach (var c in confrontantes)
            {
                // Neighbours are merged across all glebas, skipping any already present with the
                // same name, CNS and registry number, compared ignoring case.
                if (!dados.Confrontantes.Any(e =>
                    string.Equals(e.NomeImovel, c.NomeImovel, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(e.CnsCartorio, c.CnsCartorio, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(e.NumeroRegistro, c.NumeroRegistro, StringComparison.OrdinalIgnoreCase)))
                {
                    dados.Confrontantes.Add(c);
                }
            }

            // Calcular gleba
            string meridiano = "-45";
            string hemisferio = "Sul";
            if (vertices.Count > 0)
            {
                double lonMedia = vertices.Average(v => v.Longitude);
                // Gives the central meridian of the 6-degree zone holding the mean longitude:
                // floor((lon + 180) / 6) * 6 - 180, plus 3. For a mean of -47.5: 132.5 / 6 floors
                // to 22, 22 * 6 - 180 = -48, and -48 + 3 = -45. The int is concatenated with "" to
                // give the string "-45". With no vertices the defaults "-45" and "Sul" stay.
                meridiano = (((int)Math.Floor((lonMedia + 180) / 6)) + 1 - 1) * 6 - 180 + 3 + "";
                // A mean latitude of exactly 0 counts as Norte.
                hemisferio = vertices.Average(v => v.Latitude) < 0 ? "Sul" : "Norte";
            }

            var gleba = new Gleba
            {
                NomeGleba = $"Gleba {ordem + 1}",
                MeridianoCentral = meridiano,
                Hemisferio = hemisferio,
                TipoLado = vertices.FirstOrDefault()?.TipoLimite?.Contains("INTERNO") == true ? "Interno" : "Externo",
                Ordem = ordem,
            };

            // Obter dados da parcela do PDF correspondentes a esta gleba
            if (pdfData != null)
            {
                // The chosen PDF parcel is the first that shares at least one vertex code with
                // this gleba, so two glebas can pick the same parcel. A gleba with no shared code
                // keeps its defaults.
                var codigosVertice = new HashSet<string>(vertices.Select(v => v.Codigo), StringComparer.OrdinalIgnoreCase);
                var parcelaPdf = pdfData.Parcelas.FirstOrDefault(p =>
                    p.CodigosVertice.Any(c => codigosVertice.Contains(c)));

                if (parcelaPdf != null)
                {
                    // Each PDF value replaces the default only when it is non-empty.
                    if (!string.IsNullOrEmpty(parcelaPdf.Denominacao))
                        gleba.NomeGleba = parcelaPdf.Denominacao;
                    if (!string.IsNullOrEmpty(parcelaPdf.AreaSgl))
                        gleba.AreaSgl = parcelaPdf.AreaSgl;
                    if (!string.IsNullOrEmpty(parcelaPdf.Certificacao))
                        gleba.CodigoSigef = parcelaPdf.Certificacao;
                }
            }

            // Glebas are stored as tuples with their vertex lists, in pair order.
            dados.Glebas.Add((gleba, vertices));
            ordem++;
        }

        return dados;
    }

    /// <summary>
    /// Processa um par unico de CSV. Sem memorial PDF, le apenas os CSVs.
    /// </summary>
    public static OdsImportData Ler(string caminhoVertice, string caminhoLimite, string? caminhoPdf)
    {
        // Without a PDF, the single pair is processed inline with the same vertex, neighbour,
        // meridian and hemisphere steps as the multi-pair Ler but without any parcel lookup. With
        // a PDF it delegates to that overload, which is the only path that uses pares.
        var pares = new List<ParCsv> { new(caminhoVertice, caminhoLimite) };
        if (string.IsNullOrEmpty(caminhoPdf))
        {
            var dados = new OdsImportData { OrigemCsvSigef = true };
            var vertices = LerVertices(caminhoVertice);
            var limites = LerLimites(caminhoLimite);

            // Preencher TipoLimite nos vertices
            foreach (var lim in limites)
            {
                var vertice = vertices.FirstOrDefault(v => string.Equals(v.Codigo, lim.DoVertice, StringComparison.OrdinalIgnoreCase));
                if (vertice != null)
                {
                    vertice.TipoLimite = lim.Tipo;
                    var (cns, mat, desc) = ParseConfrontacaoDesc(lim.ConfrontanteDesc);
                    vertice.CnsConf = cns;
                    vertice.MatriculaConf = mat;
                    vertice.DescritivoConf = desc;
                }
            }

            // With only one pair, the neighbour list is taken as is instead of merged.
            dados.Confrontantes = ExtrairConfrontantes(limites);

            string meridiano = "-45";
            string hemisferio = "Sul";
            if (vertices.Count > 0)
            {
                double lonMedia = vertices.Average(v => v.Longitude);
                meridiano = (((int)Math.Floor((lonMedia + 180) / 6)) + 1 - 1) * 6 - 180 + 3 + "";
                hemisferio = vertices.Average(v => v.Latitude) < 0 ? "Sul" : "Norte";
            }

            var gleba = new Gleba
            {
                NomeGleba = "Gleba 1",
                MeridianoCentral = meridiano,
                Hemisferio = hemisferio,
                TipoLado = vertices.FirstOrDefault()?.TipoLimite?.Contains("INTERNO") == true ? "Interno" : "Externo",
                Ordem = 0,
            };

            dados.Glebas.Add((gleba, vertices));
            return dados;
        }
        return Ler(pares, caminhoPdf);
    }

    /// <summary>
    /// Copies the memorial header fields into dados.Imovel and adds at most one owner; fields
    /// missing from the PDF leave the existing values untouched.
    /// </summary>
    private static void PreencherImovelDoPdf(OdsImportData dados, PdfData pdfData)
    {
        if (!string.IsNullOrEmpty(pdfData.Denominacao))
        {
            // Drops a trailing part suffix so all parts share one property name: "Fazenda Alfa -
            // Parte 2" becomes "Fazenda Alfa".
            var nome = Regex.Replace(pdfData.Denominacao, @"\s*-\s*Parte\s*\d+\s*$", "", RegexOptions.IgnoreCase).Trim();
            dados.Imovel.NomeImovel = nome;
        }

        if (!string.IsNullOrEmpty(pdfData.Municipio))
        {
            // Splits on every hyphen: "Cidade - XY" gives Municipio "Cidade" and UF "XY". A name
            // that itself contains a hyphen keeps only the text before the first one, and with no
            // hyphen the UF isn't set.
            var partes = pdfData.Municipio.Split('-');
            dados.Imovel.Municipio = partes[0].Trim();
            if (partes.Length > 1)
                dados.Imovel.UF = partes[^1].Trim();
        }

        if (!string.IsNullOrEmpty(pdfData.Matricula))
        {
            // Removes a trailing parenthesised note: "1234 (livro 2)" becomes "1234".
            var numero = Regex.Replace(pdfData.Matricula, @"\s*\(.*\)\s*$", "").Trim();
            dados.Imovel.NumeroDocumento = numero;
            dados.Imovel.TipoDocumento = "Matrícula";
        }

        if (!string.IsNullOrEmpty(pdfData.CnsCartorio))
            dados.Imovel.CnsCartorio = pdfData.CnsCartorio;
        if (!string.IsNullOrEmpty(pdfData.Comarca))
            dados.Imovel.ComarcaCartorio = pdfData.Comarca;
        // Stored as ddd.ddd.ddd.ddd-d when exactly 13 digits are present.
        if (!string.IsNullOrEmpty(pdfData.CodigoIncra))
            dados.Imovel.NumeroCcir = FormatarCodigoIncra(pdfData.CodigoIncra);
        if (!string.IsNullOrEmpty(pdfData.Art))
            dados.Imovel.NumeroArt = pdfData.Art;
        if (!string.IsNullOrEmpty(pdfData.NaturezaArea))
            dados.Imovel.NaturezaArea = pdfData.NaturezaArea;

        if (!string.IsNullOrEmpty(pdfData.Proprietario))
        {
            // The owner is marked as responsible at position 0. Tipo is PJ whenever a CNPJ was
            // found, and ExtrairDadosPdf has then already cleared Cpf, so Cpf becomes empty.
            var prop = new Proprietario
            {
                Nome = pdfData.Proprietario,
                Cpf = pdfData.Cpf ?? "",
                Tipo = string.IsNullOrEmpty(pdfData.Cnpj) ? "PF" : "PJ",
                Responsavel = true,
                Ordem = 0,
            };
            if (!string.IsNullOrEmpty(pdfData.Cnpj))
                prop.Cnpj = pdfData.Cnpj;
            dados.Proprietarios.Add(prop);
        }
    }

    // --- Parsers CSV ---------------------------------------------------------

    private static List<VerticeGleba> LerVertices(string caminho)
    {
        // Parses a semicolon-separated vertex CSV whose first line is a header. The columns used
        // are 1 code, 2 method, 4 to 6 sigmas, 8 order, 9 and 10 coordinates, 11 altitude and 12
        // WKT point. Rows with fewer than 12 columns are skipped, and a file read error propagates
        // to the caller.
        var vertices = new List<VerticeGleba>();
        var lines = File.ReadAllLines(caminho, Encoding.UTF8);
        if (lines.Length < 2) return vertices;

        // The coordinate format is decided from the first data row alone and then applied to every
        // row. A column-9 value with no spaces that parses above 10000 means easting and northing;
        // anything else is read as degrees, minutes and seconds.
        var primeira = lines[1].Split(';');
        bool utm = false;
        if (primeira.Length >= 10)
        {
            var e = primeira[9].Trim();
            if (!e.Contains(' ') && double.TryParse(e.Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double eVal))
                utm = eVal > 10000;
        }

        // The first row's WKT point fixes the zone and hemisphere used for UTM rows; longitude
        // -47.5 gives floor(132.5 / 6) + 1 = 23. Without a usable point, where 0 counts as
        // missing, zone 23 south is assumed.
        double lonRef = 0, latRef = 0;
        if (primeira.Length >= 13)
            ParseWkt(primeira[12], out lonRef, out latRef);

        int fusoRef = 23;
        bool isSulRef = true;
        if (lonRef != 0)
        {
            fusoRef = (int)Math.Floor((lonRef + 180.0) / 6.0) + 1;
            isSulRef = latRef < 0;
        }

        for (int i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var parts = lines[i].Split(';');
            if (parts.Length < 12) continue;

            var v = new VerticeGleba();
            v.Codigo    = parts[1].Trim();
            v.Metodo    = parts[2].Trim();
            v.SigmaE    = ParseDecimalVirgula(parts[4]);
            v.SigmaN    = ParseDecimalVirgula(parts[5]);
            v.SigmaH    = ParseDecimalVirgula(parts[6]);
            // A missing or non-numeric order falls back to the line index, which is 1 for the
            // first data row.
            v.Ordem     = int.TryParse(parts[8].Trim(), out int ord) ? ord : i;

            if (utm)
            {
                v.Este  = ParseDecimalVirgula(parts[9]);
                v.Norte = ParseDecimalVirgula(parts[10]);
                // In UTM mode every row uses the zone taken from the first row, not a zone of its
                // own.
                var (lat, lon) = CoordConverter.UtmParaLatLon(v.Este, v.Norte, fusoRef, isSulRef);
                v.Latitude  = lat;
                v.Longitude = lon;
            }
            else
            {
                v.Longitude = OdsImportService.ParseGms(parts[9].Trim());
                v.Latitude  = OdsImportService.ParseGms(parts[10].Trim());
                // In degree mode Este and Norte are set after the loop, in the zone of the mean.
            }

            // Altitude defaults to 0 when blank or unparseable.
            v.Altitude = double.TryParse(parts[11].Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double alt)
                ? alt : 0;

            // When both coordinates ended up exactly 0, the row's own WKT point supplies latitude
            // and longitude; in UTM mode Este and Norte are not recomputed.
            if (v.Latitude == 0 && v.Longitude == 0 && parts.Length >= 13)
            {
                ParseWkt(parts[12], out double lon, out double lat);
                v.Latitude  = lat;
                v.Longitude = lon;
            }

            vertices.Add(v);
        }

        // In degree mode the callers give the parcel the zone and hemisphere of the mean position,
        // so every vertex is projected again in that zone, also near a zone boundary.
        if (!utm && vertices.Count > 0)
        {
            int fusoMedio = (int)Math.Floor((vertices.Average(v => v.Longitude) + 180.0) / 6.0) + 1;
            bool sulMedio = vertices.Average(v => v.Latitude) < 0;
            foreach (var v in vertices)
                (v.Este, v.Norte) = CoordConverter.LatLonParaUtm(v.Latitude, v.Longitude, fusoMedio, sulMedio);
        }

        return vertices;
    }

    /// <summary>
    /// One row of the boundary CSV: from and to vertex codes, normalised type, azimuth, length, raw
    /// neighbour text and index.
    /// </summary>
    private record LimiteRow(
        string DoVertice,
        string AoVertice,
        string Tipo,
        double Azimute,
        double Comprimento,
        string ConfrontanteDesc,
        int Indice
    );

    /// <summary>
    /// Reads the boundary CSV with the same layout rules: the header is skipped, fields are split
    /// on semicolons, and rows with fewer than 8 columns are dropped. Columns 1 to 7 map in order
    /// onto the record fields, and a missing index falls back to the line number. Read errors
    /// propagate.
    /// </summary>
    private static List<LimiteRow> LerLimites(string caminho)
    {
        var rows = new List<LimiteRow>();
        var lines = File.ReadAllLines(caminho, Encoding.UTF8);

        for (int i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var parts = lines[i].Split(';');
            if (parts.Length < 8) continue;

            var tipoRaw = parts[3].Trim();
            var tipo = NormalizarTipoLimite(tipoRaw);

            rows.Add(new LimiteRow(
                DoVertice: parts[1].Trim(),
                AoVertice: parts[2].Trim(),
                Tipo: tipo,
                Azimute: ParseDecimalVirgula(parts[4]),
                Comprimento: ParseDecimalVirgula(parts[5]),
                ConfrontanteDesc: parts[6].Trim(),
                Indice: int.TryParse(parts[7].Trim(), out int idx) ? idx : i
            ));
        }

        return rows;
    }

    /// <summary>
    /// Extrai confrontantes unicos a partir dos limites.
    /// </summary>
    private static List<Confrontante> ExtrairConfrontantes(List<LimiteRow> limites)
    {
        // The key combines description, CNS and registry, so a neighbour named on several boundary
        // rows appears once; rows with blank neighbour text are skipped.
        var resultado = new List<Confrontante>();
        var unicos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var lim in limites)
        {
            if (string.IsNullOrWhiteSpace(lim.ConfrontanteDesc)) continue;
            var (cns, mat, desc) = ParseConfrontacaoDesc(lim.ConfrontanteDesc);
            var chave = $"{desc}|{cns}|{mat}".ToLowerInvariant();
            if (unicos.Contains(chave)) continue;
            unicos.Add(chave);
            resultado.Add(new Confrontante
            {
                NomeImovel = desc,
                CnsCartorio = cns,
                NumeroRegistro = mat,
            });
        }

        return resultado;
    }

    /// <summary>
    /// Desmembra confrontacaoDesc no formato "CNS: cns | Mat. matricula | nome_imovel".
    /// </summary>
    public static (string Cns, string Matricula, string Desc) ParseConfrontacaoDesc(string desc)
    {
        // Blank input gives three empty strings.
        if (string.IsNullOrWhiteSpace(desc)) return ("", "", "");

        // "CNS: 111 | Mat. 222 | Sitio A" gives ("111", "222", "Sitio A"). The first two groups
        // are lazy and stop at the first pipe, while the last takes the rest, pipes included. Any
        // other text comes back trimmed as the description, with empty CNS and registry.
        var m = Regex.Match(desc, @"^CNS:\s*(.+?)\s*\|\s*Mat\.\s*(.+?)\s*\|\s*(.+)$");
        if (m.Success)
            return (m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim(), m.Groups[3].Value.Trim());

        return ("", "", desc.Trim());
    }

    /// <summary>
    /// Normaliza o campo Tipo do CSV de limites.
    /// </summary>
    private static string NormalizarTipoLimite(string tipoRaw)
    {
        if (string.IsNullOrWhiteSpace(tipoRaw)) return "";
        // Keeps only the text after the last colon, upper-cased, and accepts it only when it
        // starts with LA or LN: "Tipo: la1" gives "LA1", while any other code gives "".
        var partes = tipoRaw.Split(':');
        var sigla = partes[^1].Trim().ToUpperInvariant();
        if (sigla.StartsWith("LA") || sigla.StartsWith("LN"))
            return sigla;
        return "";
    }

    // --- Parser PDF ----------------------------------------------------------

    /// <summary>
    /// Formata codigo INCRA/SNCR de 13 digitos para xxx.xxx.xxx.xxx-x.
    /// </summary>
    public static string FormatarCodigoIncra(string codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo)) return "";
        var digits = Regex.Replace(codigo.Trim(), @"[^\d]", "");
        if (digits.Length != 13) return codigo.Trim();
        return $"{digits.Substring(0, 3)}.{digits.Substring(3, 3)}.{digits.Substring(6, 3)}.{digits.Substring(9, 3)}-{digits[12]}";
    }

    /// <summary>
    /// One parcel section of the memorial; Ler uses CodigosVertice to link it to a gleba.
    /// </summary>
    public class PdfParcelaData
    {
        public string? Denominacao { get; set; }
        public string? AreaSgl { get; set; }
        public string? Perimetro { get; set; }
        public string? Certificacao { get; set; }
        public List<string> CodigosVertice { get; set; } = new();
    }

    /// <summary>
    /// Memorial header fields as read from the PDF text, null when their label isn't found.
    /// ErroPython marks that no interpreter was available, and Parcelas holds one entry per parcel
    /// section.
    /// </summary>
    public class PdfData
    {
        public string? Denominacao { get; set; }
        public string? Proprietario { get; set; }
        public string? Cpf { get; set; }
        public string? Cnpj { get; set; }
        public string? Matricula { get; set; }
        public string? Municipio { get; set; }
        public string? CnsCartorio { get; set; }
        public string? Comarca { get; set; }
        public string? CodigoIncra { get; set; }
        public string? Art { get; set; }
        public string? NaturezaArea { get; set; }
        public bool ErroPython { get; set; }
        public List<PdfParcelaData> Parcelas { get; set; } = new();
    }

    /// <summary>
    /// Extrai dados do memorial PDF via Python embutido (sem dependencias).
    /// </summary>
    public static PdfData ExtrairDadosPdf(string caminhoPdf)
    {
        var dadosPdf = new PdfData();
        var texto = ExtrairTextoPdf(caminhoPdf);
        // ExtrairTextoPdf returns "__NO_PYTHON__" when no interpreter exists and an empty string
        // on failure; both cases return a PdfData with every field null.
        if (texto == "__NO_PYTHON__") { dadosPdf.ErroPython = true; return dadosPdf; }
        if (string.IsNullOrEmpty(texto)) return dadosPdf;

        // Each pattern captures from its label up to the line end or the next label that may share
        // the line. Dots in the labels match any one character, and {1,2} allows one or two, so
        // accented letters match however they were decoded. A missing label gives null.
        dadosPdf.Denominacao  = MatchField(texto, @"Denomina.{1,2}o:\s*(.+?)(?:\n|Natureza)");
        dadosPdf.Proprietario = MatchField(texto, @"Propriet.rio\(a\):\s*(.+?)(?:\n|CPF|CNPJ)");
        dadosPdf.Cpf          = MatchField(texto, @"CPF:\s*([\d.\-/]+)");
        dadosPdf.Matricula    = MatchField(texto, @"Matr.cula do im.vel:\s*(.+?)(?:\n|Munic)");
        dadosPdf.Municipio    = MatchField(texto, @"Munic.pio/UF:\s*(.+?)(?:\n|Respons)");
        dadosPdf.Art          = MatchField(texto, @"Documento de RT:\s*(.+?)(?:\n|Coordenadas)");
        dadosPdf.NaturezaArea = MatchField(texto, @"Natureza da .rea:\s*(.+?)(?:\n|CPF|CNPJ)");
        dadosPdf.CodigoIncra  = MatchField(texto, @"C.digo INCRA/SNCR:\s*(.+?)(?:\n|Cart)");

        var cartorioRaw = MatchField(texto, @"Cart.rio\s*\(CNS\):\s*(.+?)(?:\n|Conselho)");
        if (!string.IsNullOrEmpty(cartorioRaw))
        {
            // Expects "(cns) comarca" with an optional trailing " - XY" dropped: "(111) Cidade -
            // XY" gives CnsCartorio "111" and Comarca "Cidade". Text that doesn't fit is kept
            // whole as the CNS.
            var m = Regex.Match(cartorioRaw, @"\(([^)]+)\)\s*(.+?)(?:\s*-\s*\w{2})?\s*$");
            if (m.Success)
            {
                dadosPdf.CnsCartorio = m.Groups[1].Value.Trim();
                dadosPdf.Comarca     = m.Groups[2].Value.Trim();
            }
            else dadosPdf.CnsCartorio = cartorioRaw;
        }

        // When a CNPJ is found, any CPF read earlier is cleared, so the owner carries only the
        // CNPJ.
        var cnpj = MatchField(texto, @"CNPJ:\s*([\d.\-/]+)");
        if (!string.IsNullOrEmpty(cnpj))
        {
            dadosPdf.Cnpj = cnpj;
            dadosPdf.Cpf  = null;
        }

        dadosPdf.Parcelas = ExtrairSecoesParcela(texto);
        return dadosPdf;
    }

    private static List<PdfParcelaData> ExtrairSecoesParcela(string texto)
    {
        var parcelas = new List<PdfParcelaData>();
        // Splits the text before each parcel heading. The lookahead keeps the heading at the start
        // of each block, and the check below drops the text before the first heading.
        var blocos = Regex.Split(texto, @"(?=DESCRI..O DA PARCELA)", RegexOptions.IgnoreCase);
        foreach (var bloco in blocos)
        {
            if (string.IsNullOrWhiteSpace(bloco) || !Regex.IsMatch(bloco, @"DESCRI..O DA PARCELA", RegexOptions.IgnoreCase))
                continue;

            var p = new PdfParcelaData();
            p.Denominacao = MatchField(bloco, @"Denomina.{1,2}o:\s*(.+?)(?:\n|Natureza)");
            // The area is captured up to " ha" or the line end, and its dots become commas:
            // "12.3456" becomes "12,3456".
            var area = MatchField(bloco, @".rea\s*\(Sistema Geod.sico Local\):\s*(.+?)(?:\s*ha|\n)");
            if (!string.IsNullOrEmpty(area))
                p.AreaSgl = area.Trim().Replace('.', ',');
            p.Perimetro = MatchField(bloco, @"Per.metro\s*\(m\):\s*(.+?)(?:\s*m|\n|Azimutes)");
            // The certification must be 36 characters of hex letters, digits and hyphens, the
            // shape of a GUID.
            p.Certificacao = MatchField(bloco, @"CERTIFICA..O:\s*([a-f0-9\-]{36})");

            // Vertex codes are taken as 2 to 5 letters, a hyphen, one letter, a hyphen and 3 to 6
            // digits, such as "ABC-M-1234"; duplicates are removed ignoring case.
            var verticesMatches = Regex.Matches(bloco, @"\b([A-Z]{2,5}-[A-Z]-\d{3,6})\b");
            var codigos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match vm in verticesMatches)
                codigos.Add(vm.Groups[1].Value);
            p.CodigosVertice = codigos.ToList();

            // Blocks with neither vertex codes nor a certification are dropped.
            if (p.CodigosVertice.Count > 0 || !string.IsNullOrEmpty(p.Certificacao))
                parcelas.Add(p);
        }
        return parcelas;
    }

    private static string? MatchField(string texto, string pattern)
    {
        // Because '.' doesn't match a newline, lazy captures stay within one line; the trimmed
        // first group is returned, or null when nothing matches.
        var m = Regex.Match(texto, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// Runs an embedded Python script on the PDF and returns its standard output. The script is
    /// written to a uniquely named temp file and launched with the script and PDF paths as separate
    /// arguments, so spaces need no quoting. The temp file is deleted in finally whether or not the
    /// run succeeded, and any failure to start or read gives an empty string.
    /// </summary>
    private static string ExtrairTextoPdf(string caminho)
    {
        var pythonPath = EncontrarPython();
        if (string.IsNullOrEmpty(pythonPath)) return "__NO_PYTHON__";

        // The script reads the PDF as latin-1 text and decodes each stream ending in "~>" as
        // ASCII85, then zlib. It collects the strings shown by Tj and TJ operators, one per line
        // (a backslash escape such as \( or \) stays inside its string), and skips streams that
        // fail to decode. Octal escapes become characters and escaped parentheses are unescaped
        // before the result is written as UTF-8, matching StandardOutputEncoding.
        const string pythonCode = """
import sys,re,zlib,base64
with open(sys.argv[1],'rb') as f: data=f.read()
raw=data.decode('latin-1')
matches=list(re.finditer(r'>>\s*stream\s*\n(.*?~>)',raw,re.DOTALL))
texts=[]
for m in matches:
 try:
  d=base64.a85decode(m.group(1).encode('latin-1'),adobe=True)
  t=zlib.decompress(d).decode('latin-1',errors='replace')
  for tj in re.finditer(r'\(((?:\\.|[^\\)])*)\)\s*Tj',t): texts.append(tj.group(1))
  for tja in re.finditer(r'\[([^\]]*)\]\s*TJ',t):
   for inner in re.finditer(r'\(((?:\\.|[^\\)])*)\)',tja.group(1)): texts.append(inner.group(1))
 except: pass
r='\n'.join(texts)
r=re.sub(r'\\(\d{3})',lambda m:chr(int(m.group(1),8)),r)
r=r.replace('\\(','(').replace('\\)',')')
sys.stdout.buffer.write(r.encode('utf-8'))
""";

        var tempScript = Path.Combine(Path.GetTempPath(), $"sigef_pdf_{Guid.NewGuid():N}.py");
        File.WriteAllText(tempScript, pythonCode, Encoding.UTF8);

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName               = pythonPath,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            psi.ArgumentList.Add(tempScript);
            psi.ArgumentList.Add(caminho);

            using var proc = Process.Start(psi);
            if (proc == null) return "";
            // The output is read while the script runs, so a script that stalls is stopped after
            // 15 seconds and gives no text.
            var output = proc.StandardOutput.ReadToEndAsync();
            if (!proc.WaitForExit(15000)) { try { proc.Kill(); } catch { } return ""; }
            return output.Result;
        }
        catch
        {
            return "";
        }
        finally
        {
            try { File.Delete(tempScript); } catch { }
        }
    }

    /// <summary>
    /// Returns "python" when that command runs from PATH and exits with code 0 within 3 seconds.
    /// Otherwise it looks for python.exe in the folder named by a registry key, falling back to a
    /// fixed Program Files folder. An empty string means none was found.
    /// </summary>
    private static string? EncontrarPython()
    {
        try
        {
            var psi = new ProcessStartInfo("python", "--version")
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            p?.WaitForExit(3000);
            // If the process is still running after 3 seconds, reading ExitCode throws and the
            // catch moves on to the registry lookup.
            if (p?.ExitCode == 0) return "python";
        }
        catch { }

        try
        {
            string? pastaLibreOffice = null;
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LibreOffice\UNO\InstallPath");
            // The key's default value holds the program folder.
            pastaLibreOffice = key?.GetValue(null)?.ToString();
            if (string.IsNullOrEmpty(pastaLibreOffice))
                pastaLibreOffice = @"C:\Program Files\LibreOffice\program";
            var py = Path.Combine(pastaLibreOffice, "python.exe");
            if (File.Exists(py)) return py;
        }
        catch { }
        return "";
    }

    // --- Helpers de parse ----------------------------------------------------

    internal static double ParseDecimalVirgula(string s)
    {
        // Accepts a decimal comma: " 1,5 " gives 1.5. Blank or unparseable text gives 0, as does a
        // value with both separators such as "1.234,5", which becomes "1.234.5".
        if (string.IsNullOrWhiteSpace(s)) return 0;
        return double.TryParse(s.Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out double val) ? val : 0;
    }

    private static void ParseWkt(string wkt, out double lon, out double lat)
    {
        // Reads "POINT (x y)" with x as longitude and y as latitude. Both outputs stay 0 when the
        // text is blank or not a point, and callers treat 0 as missing.
        lon = 0; lat = 0;
        if (string.IsNullOrWhiteSpace(wkt)) return;
        var m = Regex.Match(wkt, @"POINT\s*\(\s*([\-\d.]+)\s+([\-\d.]+)\s*\)");
        if (!m.Success) return;
        double.TryParse(m.Groups[1].Value,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out lon);
        double.TryParse(m.Groups[2].Value,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out lat);
    }
}
