/*
 * Collects the switches for producing urban memorials: what content to include, how signatures are
 * laid out, decimal places for distances, coordinates and area or perimeter, vertex renumbering,
 * and file and page layout.
 */
namespace TopoSuite.Models;

public class OpcoesMemorialUrbano
{
    public bool ModoEnxuto { get; set; }
    public bool IncluirAltitude { get; set; }
    public bool IncluirConjugesAssinatura { get; set; }
    public bool RenumerarVerticesLocal { get; set; }
    public bool ArquivoUnico { get; set; }
    /// <summary>
    /// This defaults to true here, while OpcoesTabelaPerimetro leaves its own AzimutComSegundos
    /// false.
    /// </summary>
    public bool AzimutComSegundos { get; set; } = true;
    /// <summary>
    /// All three decimal-place counts default to 2 and are not range-checked in this class.
    /// </summary>
    public int CasasDecimaisDistancia { get; set; } = 2;
    public int CasasDecimaisCoordenadas { get; set; } = 2;
    public int CasasDecimaisAreaPerimetro { get; set; } = 2;
    public bool IncluirCoordenadas { get; set; } = true;
    public bool IncluirReferenciaGeodesica { get; set; } = true;
    public bool IncluirAssinaturas { get; set; } = true;
    public bool IncluirConfrontantesNaAssinatura { get; set; } = true;
    public bool AssinaturaUnicaNoFim { get; set; }
    /// <summary>
    /// Quando true, o nome do confrontante vem do nome do PROPRIETÁRIO
    /// principal cadastrado, e não do nome do imóvel confrontante.
    /// </summary>
    public bool ConfrontanteUsarNomeProprietario { get; set; }
    public string PrefixoRenumeracao { get; set; } = "V-";
    public bool QuebraPaginaEntreMemoriais { get; set; } = true;
}
