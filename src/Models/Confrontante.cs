/*
 * Holds one neighbouring property: fields that mirror a property record, keyed by registration
 * number or by CCIR, plus fields kept for this neighbour alone. The only computed member is
 * Resumo, which builds a one-line label from the name and the registration number.
 */
namespace TopoSuite.Models
{
    /// <summary>
    /// Representa um imóvel confrontante de uma confrontação periférica.
    /// Um confrontante pode ser identificado pela matrícula OU pelo número de CCIR.
    /// </summary>
    public class Confrontante
    {
        public int Id { get; set; }

        // Join com Imoveis (matricula)
        public int ImovelId { get; set; }
        public string NomeImovel { get; set; } = "";
        public string NumeroRegistro { get; set; } = "";
        /// <summary>
        /// Resumo always prints "Mat." whatever this field holds.
        /// </summary>
        public string TipoRegistro { get; set; } = "Matrícula";
        public string CnsCartorio { get; set; } = "";
        public string Comarca { get; set; } = "";

        // Join com Imoveis (CCIR)
        public string NumeroCcir { get; set; } = "";
        public string CodigoSigef { get; set; } = "";
        public string AreaSgl { get; set; } = "";

        // Campos específicos da confrontação
        public string DwgHandle { get; set; } = "";
        public bool NaoAssina { get; set; }
        public string Localidade { get; set; } = "";
        public string DescricaoAreaManual { get; set; } = "";

        /// <summary>
        /// Proprietários em uma linha, no formato "Nome (CPF ...), Nome (CPF ...)".
        /// Vazio quando o imóvel não tem proprietários cadastrados.
        /// </summary>
        public string ProprietariosResumo { get; set; } = "";

        /// <summary>
        /// Resumo: "NomeImovel (Mat. XXX)" se o imóvel tem nome cadastrado, senão "Mat. XXX".
        /// </summary>
        public string Resumo
        {
            get
            {
                // A whitespace-only name counts as absent; e.g. name "Fazenda A" with number 123
                // gives "Fazenda A (Mat. 123)", an empty name gives "Mat. 123", and an empty
                // number still gives "Mat. ".
                if (!string.IsNullOrWhiteSpace(NomeImovel))
                    return $"{NomeImovel} (Mat. {NumeroRegistro})";
                return $"Mat. {NumeroRegistro}";
            }
        }

        /// <summary>
        /// True se há pelo menos uma divergência desta matrícula contra o Imoveis.
        /// </summary>
        public bool TemDivergenciaPSet { get; set; }
    }
}
