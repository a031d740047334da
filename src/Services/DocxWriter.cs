/*
 * Writes Word documents (.docx) from the paragraph model in OoxmlWriter.cs or from raw
 * WordprocessingML body fragments (w:p and w:tbl elements with the w: prefix). A plain save builds
 * a minimal package: [Content_Types].xml, _rels/.rels, word/document.xml, word/styles.xml and
 * word/_rels/document.xml.rels, with an A4 page and Arial 11 pt as defaults. A template save copies
 * every part of the letterhead .docx unchanged except the main document, whose body content is
 * replaced while its final w:sectPr is kept, so headers, footers, margins and page size survive.
 * The whole package is built in memory and written to disk in one call, so a failure never leaves
 * a half-written file behind. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TopoSuite.Services;

/// <summary>
/// Gera .docx (WordprocessingML) a partir de <see cref="DocxParagraph"/> ou de XML de corpo cru,
/// com ou sem papel timbrado (template .docx).
/// </summary>
internal static class DocxWriter
{
    private const string NsW = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string NsR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string NsPkgRels = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string RelOfficeDocument = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
    private static readonly XNamespace W = NsW;

    // A4 (11906 x 16838 twips) com margens ABNT: 3 cm superior/esquerda, 2 cm inferior/direita.
    private const string DefaultSectPr =
        "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/>" +
        "<w:pgMar w:top=\"1701\" w:right=\"1134\" w:bottom=\"1134\" w:left=\"1701\" w:header=\"709\" w:footer=\"709\" w:gutter=\"0\"/>" +
        "</w:sectPr>";

    // ================================================================
    //  API
    // ================================================================

    public static void Save(List<DocxParagraph> paragraphs, string path)
    {
        SaveRaw(RenderBody(paragraphs), path);
    }

    public static void SaveWithTemplate(List<DocxParagraph> paragraphs, string path, string letterheadDocx)
    {
        SaveRawWithTemplate(RenderBody(paragraphs), path, letterheadDocx);
    }

    /// <summary>
    /// bodyXml is a sequence of w:p / w:tbl fragments using the w: prefix; it is parsed first, so
    /// malformed XML throws before anything is written.
    /// </summary>
    public static void SaveRaw(string bodyXml, string path)
    {
        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
            new XElement(W + "document",
                new XAttribute(XNamespace.Xmlns + "w", NsW),
                new XAttribute(XNamespace.Xmlns + "r", NsR),
                new XElement(W + "body", ParseBody(bodyXml).Nodes(), XElement.Parse(WrapW(DefaultSectPr)).Elements())));

        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteText(zip, "[Content_Types].xml", ContentTypesXml);
            WriteText(zip, "_rels/.rels", RootRelsXml);
            WriteXml(zip, "word/document.xml", doc);
            WriteText(zip, "word/_rels/document.xml.rels", DocumentRelsXml);
            WriteText(zip, "word/styles.xml", StylesXml);
        }
        File.WriteAllBytes(path, ms.ToArray());
    }

    /// <summary>
    /// Copia o template e troca apenas o conteudo do corpo do documento principal; o ultimo
    /// w:sectPr do corpo (cabecalho, rodape, margens) e todas as outras partes sao mantidos.
    /// </summary>
    public static void SaveRawWithTemplate(string bodyXml, string path, string template)
    {
        XElement newBody = ParseBody(bodyXml);

        using var ms = new MemoryStream();
        using (var src = ZipFile.OpenRead(template))
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            string mainPart = FindMainPart(src);
            bool mainFound = false;
            foreach (ZipArchiveEntry entry in src.Entries)
            {
                if (entry.FullName.Equals(mainPart, StringComparison.OrdinalIgnoreCase))
                {
                    XDocument doc;
                    using (Stream s = entry.Open())
                        doc = XDocument.Load(s, LoadOptions.PreserveWhitespace);
                    XElement body = doc.Root?.Element(W + "body")
                        ?? throw new InvalidDataException($"Template sem w:body: {template}");
                    // Only the body-level sectPr (last section) is kept; section breaks inside the
                    // template's own paragraphs go away with those paragraphs.
                    XElement sectPr = body.Elements(W + "sectPr").LastOrDefault()
                        ?? XElement.Parse(WrapW(DefaultSectPr)).Elements().First();
                    sectPr.Remove();
                    body.RemoveNodes();
                    body.Add(newBody.Nodes(), sectPr);
                    WriteXml(zip, entry.FullName, doc);
                    mainFound = true;
                }
                else if (entry.FullName == "[Content_Types].xml")
                {
                    // A .dotx letterhead declares the template content type; the output is a .docx.
                    string ct = ReadText(entry).Replace(
                        "wordprocessingml.template.main+xml", "wordprocessingml.document.main+xml");
                    WriteText(zip, entry.FullName, ct);
                }
                else
                {
                    ZipArchiveEntry dst = zip.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                    using Stream from = entry.Open();
                    using Stream to = dst.Open();
                    from.CopyTo(to);
                }
            }
            if (!mainFound)
                throw new InvalidDataException($"Template sem documento principal ({mainPart}): {template}");
        }
        File.WriteAllBytes(path, ms.ToArray());
    }

    /// <summary>
    /// Monta o w:p de um paragrafo: alinhamento, espacamento (pt -> twips), recuo de primeira
    /// linha, entrelinha, filete inferior, quebra de pagina e os runs (negrito, italico, realce
    /// amarelo, sublinhado, tamanho em meios-pontos).
    /// </summary>
    public static string RenderParagraphXml(DocxParagraph p)
    {
        var sb = new StringBuilder("<w:p><w:pPr>");

        // Element order inside w:pPr follows the schema: pBdr, spacing, ind, jc.
        if (p.BottomBorder)
            sb.Append("<w:pBdr><w:bottom w:val=\"single\" w:sz=\"6\" w:space=\"1\" w:color=\"auto\"/></w:pBdr>");

        // -1 (or any negative) leaves the style default; LineSpacingSingle wins over LineSpacing15.
        var spacing = new StringBuilder();
        if (p.SpacingBeforePt >= 0) spacing.Append($" w:before=\"{p.SpacingBeforePt * 20}\"");
        if (p.SpacingAfterPt >= 0) spacing.Append($" w:after=\"{p.SpacingAfterPt * 20}\"");
        if (p.LineSpacingSingle) spacing.Append(" w:line=\"240\" w:lineRule=\"atLeast\"");
        else if (p.LineSpacing15) spacing.Append(" w:line=\"360\" w:lineRule=\"atLeast\"");
        if (spacing.Length > 0) sb.Append("<w:spacing").Append(spacing).Append("/>");

        // NoFirstLineIndent wins over FirstLineIndentTwips; both negative/false keep the style.
        if (p.NoFirstLineIndent) sb.Append("<w:ind w:firstLine=\"0\"/>");
        else if (p.FirstLineIndentTwips >= 0) sb.Append($"<w:ind w:firstLine=\"{p.FirstLineIndentTwips}\"/>");

        string jc = p.Centered ? "center" : p.Justified ? "both" : "left";
        sb.Append($"<w:jc w:val=\"{jc}\"/></w:pPr>");

        if (p.IsPageBreak) sb.Append("<w:r><w:br w:type=\"page\"/></w:r>");

        foreach (DocxRun run in p.Runs)
        {
            sb.Append("<w:r><w:rPr>");
            // Element order inside w:rPr follows the schema: b, i, sz, highlight, u.
            if (run.Bold) sb.Append("<w:b/><w:bCs/>");
            if (run.Italic) sb.Append("<w:i/><w:iCs/>");
            if (run.FontSizePt > 0)
            {
                string hp = (run.FontSizePt * 2).ToString(CultureInfo.InvariantCulture);
                sb.Append($"<w:sz w:val=\"{hp}\"/><w:szCs w:val=\"{hp}\"/>");
            }
            if (run.Highlight) sb.Append("<w:highlight w:val=\"yellow\"/>");
            if (run.Underline) sb.Append("<w:u w:val=\"single\"/>");
            sb.Append("</w:rPr>");
            AppendText(sb, run.Text ?? "");
            sb.Append("</w:r>");
        }

        sb.Append("</w:p>");
        return sb.ToString();
    }

    /// <summary>
    /// Escapa texto para XML (&amp; &lt; &gt; aspas) e descarta caracteres de controle que o XML
    /// 1.0 nao aceita, exceto tab, CR e LF.
    /// </summary>
    public static string Escape(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            switch (c)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '"': sb.Append("&quot;"); break;
                case '\'': sb.Append("&apos;"); break;
                default:
                    if ((c >= 0x20 && c != '\uFFFE' && c != '\uFFFF') || c is '\t' or '\n' or '\r')
                        sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    // ================================================================
    //  Internos
    // ================================================================

    private static string RenderBody(List<DocxParagraph> paragraphs)
    {
        var sb = new StringBuilder();
        foreach (DocxParagraph p in paragraphs) sb.Append(RenderParagraphXml(p));
        return sb.ToString();
    }

    /// <summary>
    /// Line breaks in a run become w:br and tabs w:tab; every w:t keeps its spaces.
    /// </summary>
    private static void AppendText(StringBuilder sb, string text)
    {
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0) sb.Append("<w:br/>");
            string[] parts = lines[i].Split('\t');
            for (int j = 0; j < parts.Length; j++)
            {
                if (j > 0) sb.Append("<w:tab/>");
                if (parts[j].Length > 0)
                    sb.Append("<w:t xml:space=\"preserve\">").Append(Escape(parts[j])).Append("</w:t>");
            }
        }
    }

    private static string WrapW(string innerXml) =>
        $"<w:body xmlns:w=\"{NsW}\" xmlns:r=\"{NsR}\">{innerXml}</w:body>";

    /// <summary>
    /// Parses the fragments inside a w:body that declares the w and r prefixes. A body ending in a
    /// table gets an empty closing paragraph, as Word itself always writes one.
    /// </summary>
    private static XElement ParseBody(string bodyXml)
    {
        XElement body = XElement.Parse(WrapW(bodyXml ?? ""), LoadOptions.PreserveWhitespace);
        if (body.Elements().LastOrDefault()?.Name == W + "tbl")
            body.Add(new XElement(W + "p"));
        return body;
    }

    /// <summary>
    /// The main part is the target of the officeDocument relationship in _rels/.rels; it is
    /// word/document.xml in files saved by Word and LibreOffice.
    /// </summary>
    private static string FindMainPart(ZipArchive zip)
    {
        ZipArchiveEntry? rels = zip.GetEntry("_rels/.rels");
        if (rels != null)
        {
            XDocument x;
            using (Stream s = rels.Open()) x = XDocument.Load(s);
            string? target = x.Root?.Elements(XName.Get("Relationship", NsPkgRels))
                .FirstOrDefault(e => (string?)e.Attribute("Type") == RelOfficeDocument)
                ?.Attribute("Target")?.Value;
            if (!string.IsNullOrEmpty(target)) return target.TrimStart('/');
        }
        return "word/document.xml";
    }

    private static string ReadText(ZipArchiveEntry entry)
    {
        using var r = new StreamReader(entry.Open(), Encoding.UTF8);
        return r.ReadToEnd();
    }

    private static void WriteText(ZipArchive zip, string name, string text)
    {
        using Stream s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        byte[] bytes = new UTF8Encoding(false).GetBytes(text);
        s.Write(bytes, 0, bytes.Length);
    }

    private static void WriteXml(ZipArchive zip, string name, XDocument doc)
    {
        // UTF-8 without BOM and without indentation, like the fixed parts.
        using Stream s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        using var xw = XmlWriter.Create(s, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false });
        doc.Save(xw);
    }

    // ================================================================
    //  Partes fixas do pacote (save sem template)
    // ================================================================

    private const string ContentTypesXml =
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
        "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
        "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
        "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
        "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>" +
        "<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/>" +
        "</Types>";

    private const string RootRelsXml =
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
        "<Relationships xmlns=\"" + NsPkgRels + "\">" +
        "<Relationship Id=\"rId1\" Type=\"" + RelOfficeDocument + "\" Target=\"word/document.xml\"/>" +
        "</Relationships>";

    private const string DocumentRelsXml =
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
        "<Relationships xmlns=\"" + NsPkgRels + "\">" +
        "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>" +
        "</Relationships>";

    // Padroes do documento: Arial 11 pt, pt-BR, 6 pt depois do paragrafo e entrelinha 1,5
    // (line=360 auto), sem recuo de primeira linha. Tabelas sem estilo usam TableNormal.
    private const string StylesXml =
        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
        "<w:styles xmlns:w=\"" + NsW + "\">" +
        "<w:docDefaults>" +
        "<w:rPrDefault><w:rPr><w:rFonts w:ascii=\"Arial\" w:hAnsi=\"Arial\" w:eastAsia=\"Arial\" w:cs=\"Arial\"/>" +
        "<w:sz w:val=\"22\"/><w:szCs w:val=\"22\"/><w:lang w:val=\"pt-BR\" w:eastAsia=\"en-US\" w:bidi=\"ar-SA\"/></w:rPr></w:rPrDefault>" +
        "<w:pPrDefault><w:pPr><w:spacing w:before=\"0\" w:after=\"120\" w:line=\"360\" w:lineRule=\"auto\"/></w:pPr></w:pPrDefault>" +
        "</w:docDefaults>" +
        "<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/><w:qFormat/></w:style>" +
        "<w:style w:type=\"character\" w:default=\"1\" w:styleId=\"DefaultParagraphFont\"><w:name w:val=\"Default Paragraph Font\"/><w:uiPriority w:val=\"1\"/><w:semiHidden/><w:unhideWhenUsed/></w:style>" +
        "<w:style w:type=\"table\" w:default=\"1\" w:styleId=\"TableNormal\"><w:name w:val=\"Normal Table\"/><w:uiPriority w:val=\"99\"/><w:semiHidden/><w:unhideWhenUsed/>" +
        "<w:tblPr><w:tblInd w:w=\"0\" w:type=\"dxa\"/><w:tblCellMar><w:top w:w=\"0\" w:type=\"dxa\"/><w:left w:w=\"108\" w:type=\"dxa\"/>" +
        "<w:bottom w:w=\"0\" w:type=\"dxa\"/><w:right w:w=\"108\" w:type=\"dxa\"/></w:tblCellMar></w:tblPr></w:style>" +
        "</w:styles>";
}
