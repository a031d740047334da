/*
 * Checks the docx writer by saving a file, opening it as a zip and reading word/document.xml with
 * LINQ to XML. Documento first asserts that the content-types and relationships parts exist, so a
 * package missing them fails before any XML is parsed. The first test covers formatted paragraphs
 * and a page break, and the second covers raw body XML built with Escape.
 */
using System.IO.Compression;
using System.Xml.Linq;
using TopoSuite.Services;

namespace TopoSuite.Tests;

public class DocxTests
{
    /// <summary>
    /// Element and attribute names must be qualified with the WordprocessingML main namespace, or
    /// the lookups find nothing.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    private static XDocument Documento(string docx)
    {
        using var zip = ZipFile.OpenRead(docx);
        Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
        Assert.NotNull(zip.GetEntry("_rels/.rels"));
        using var s = zip.GetEntry("word/document.xml")!.Open();
        return XDocument.Load(s);
    }

    [Fact]
    public void Save_GravaParagrafosComFormatacao()
    {
        var caminho = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        var titulo = new DocxParagraph { Centered = true }.Add("MEMORIAL <A & B> Área", bold: true, size: 14);
        var corpo = new DocxParagraph().Add("Confrontante", underline: true);
        DocxWriter.Save([titulo, DocxParagraph.PageBreak(), corpo], caminho);

        var ps = Documento(caminho).Descendants(W + "p").ToList();
        Assert.Equal("center", ps[0].Descendants(W + "jc").Single().Attribute(W + "val")!.Value);
        var r = ps[0].Descendants(W + "r").Single();
        Assert.NotNull(r.Descendants(W + "b").SingleOrDefault());
        // w:sz is measured in half-points, so size 14 is written as 28.
        Assert.Equal("28", r.Descendants(W + "sz").Single().Attribute(W + "val")!.Value);
        // Reading the text back unescaped shows that <, & and accented letters in a run survive
        // the round trip.
        Assert.Equal("MEMORIAL <A & B> Área", r.Element(W + "t")!.Value);
        Assert.Equal("page", ps[1].Descendants(W + "br").Single().Attribute(W + "type")!.Value);
        Assert.Equal("single", ps[2].Descendants(W + "u").Single().Attribute(W + "val")!.Value);
        File.Delete(caminho);
    }

    [Fact]
    public void SaveRaw_AceitaFragmentosETabela()
    {
        var caminho = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        // SaveRaw writes the fragment as given, so text placed inside it must go through Escape
        // first.
        var corpo = "<w:tbl><w:tr><w:tc><w:p><w:r><w:t>" + DocxWriter.Escape("V-01 & <x>") + "</w:t></w:r></w:p></w:tc></w:tr></w:tbl>";
        DocxWriter.SaveRaw(corpo, caminho);
        var doc = Documento(caminho);
        Assert.Equal("V-01 & <x>", doc.Descendants(W + "tbl").Single().Descendants(W + "t").Single().Value);
        // Only &, < and > become entities; non-ASCII letters such as ç pass through unchanged.
        Assert.Equal("a &amp; &lt;b&gt; ç", DocxWriter.Escape("a & <b> ç"));
        File.Delete(caminho);
    }
}
