/*
 * Holds a paragraph as an ordered list of formatted text runs plus layout flags for generated
 * documents. Callers build it with Add or PageBreak and set the flags; all values are stored and
 * are not checked here.
 */
using System.Collections.Generic;

namespace TopoSuite.Services;

/// <summary>
/// Paragrafo simples com runs (texto + bold/italic).
/// </summary>
internal sealed class DocxParagraph
{
    public List<DocxRun> Runs { get; } = [];

    /// <summary>
    /// A page-break paragraph has no runs; only IsPageBreak is set.
    /// </summary>
    public static DocxParagraph PageBreak()
    {
        return new DocxParagraph { IsPageBreak = true };
    }

    /// <summary>
    /// Runs keep the order of the Add calls; the paragraph itself is returned so calls can be
    /// chained (new DocxParagraph { ... }.Add(...)). size and sz are aliases of fontSize, in points;
    /// when given they win over fontSize. A run can still be changed later through Runs.
    /// </summary>
    public DocxParagraph Add(string text, bool bold = false, bool italic = false, bool highlight = false, int fontSize = 11,
                             bool underline = false, int? size = null, int? sz = null)
    {
        DocxRun run = new() { Text = text, Bold = bold, Italic = italic, Highlight = highlight, FontSizePt = sz ?? size ?? fontSize, Underline = underline };
        Runs.Add(run);
        return this;
    }

    public bool Centered { get; set; }
    public bool Justified { get; set; } = true;
    /// <summary>
    /// Spacing values are in points; any value of 0 or more replaces the default.
    /// </summary>
    public int SpacingAfterPt { get; set; } = -1;  // -1 = usar default
    public int SpacingBeforePt { get; set; } = -1;
    public int FirstLineIndentTwips { get; set; } = -1; // -1 = nao alterar, 0+ = twips determinado
    public bool IsPageBreak { get; set; }

    /// <summary>Paragrafo com filete inferior (linha) abaixo do texto.</summary>
    public bool BottomBorder { get; set; }

    /// <summary>Forca firstLineIndent=0 (sem recuo de primeira linha), independente do default.</summary>
    public bool NoFirstLineIndent { get; set; }

    /// <summary>
    /// Forca linha simples (line=240, atLeast). Por padrao paragrafos usam 1,5 linhas (line=360).
    /// Usar para tabelas que precisam caber em 1 pagina.
    /// </summary>
    public bool LineSpacingSingle { get; set; }

    /// <summary>Forca 1,5 linhas (line=360, atLeast). Util para blocos de texto corridos.</summary>
    public bool LineSpacing15 { get; set; }

}

internal sealed class DocxRun
{
    public string Text { get; set; } = "";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Highlight { get; set; }      // w:highlight val="yellow"
    public bool Underline { get; set; }      // w:u val="single"
    /// <summary>
    /// Same default as the fontSize parameter of DocxParagraph.Add, so runs made either way start
    /// at 11 pt.
    /// </summary>
    public int FontSizePt { get; set; } = 11;    // tamanho da fonte em pontos
}
