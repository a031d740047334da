/*
 * Holds the perimeter-table settings: mode switches, paper text size with the drawing scale
 * denominator, decimal places per column, azimuth and area formats, altitude column, projection
 * parameters and splitting into blocks.
 */
namespace TopoSuite.Models;

/// <summary>
/// Configuração da TABELA DE PERIMETRO (AutoCAD Table nativa).
///
/// Textos em MM (papel) + EscalaDenominador.
/// Cálculo derivado: altura no modelo = TamanhoTextoMm × EscalaDenominador/1000.
/// Ex: TamanhoTextoMm=2 e EscalaDenominador=1000 → 2 unidades no modelo.
///     TamanhoTextoMm=2 e EscalaDenominador=500  → 1 unidade no modelo.
/// </summary>
public class OpcoesTabelaPerimetro
{
    public bool ModoSgl { get; set; }
    public bool CoordGeografica { get; set; }
    public double TamanhoTextoMm { get; set; } = 2.0;
    public int EscalaDenominador { get; set; } = 1000;
    /// <summary>
    /// This is recomputed on every read, so changing either input takes effect at once. For
    /// example, 2.5 mm at 250 gives 0.625. A denominator of 0 gives 0, and nothing here rejects
    /// zero or negative values.
    /// </summary>
    public double AlturaTextoModel => TamanhoTextoMm * EscalaDenominador / 1000.0;
    /// <summary>
    /// Each decimal-place count defaults to 2 with no range check.
    /// </summary>
    public int CasasDecimaisDistancia { get; set; } = 2;
    public int CasasDecimaisCoord { get; set; } = 2;
    public int CasasDecimaisAltitude { get; set; } = 2;
    /// <summary>true = azimute em ddd°mm'ss,ss"; false = decimal ddd,dddddd°.</summary>
    public bool AzimutComSegundos { get; set; }
    /// <summary>true = área em hectares (gleba rural). false = m² (urbano).</summary>
    public bool AreaEmHectares { get; set; }
    /// <summary>true = inclui coluna Altitude. false = omite (ganha largura).</summary>
    public bool IncluirAltitude { get; set; } = true;

    /// <summary>
    /// Meridiano central usado na projeção TM (ex: "-45"). Default: -45.
    /// </summary>
    public string MeridianoCentral { get; set; } = "-45";

    /// <summary>"Sul" ou "Norte".</summary>
    public string Hemisferio { get; set; } = "Sul";

    /// <summary>
    /// Com esta opção ligada, a tabela é dividida em BLOCOS de vértices,
    /// cada um com seu título, um abaixo do outro.
    /// </summary>
    public bool QuebrarEmBlocos { get; set; }
}
