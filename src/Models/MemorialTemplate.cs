/*
 * A named template with its file path and text content; ToString returns Nome so list controls
 * show the name.
 */
namespace TopoSuite.Models;

public class MemorialTemplate
{
    public string Nome { get; set; } = "";
    public string FilePath { get; set; } = "";
    public bool IsBuiltIn { get; set; }
    public string Conteudo { get; set; } = "";

    public override string ToString() => Nome;
}
