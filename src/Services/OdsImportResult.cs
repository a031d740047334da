/*
 * Holds the counts, vertex conflicts and summary text from importing a spreadsheet into the
 * project; every property starts at zero, false or empty.
 */
using System.Collections.Generic;

namespace TopoSuite.Services
{
    /// <summary>
    /// Resultado estruturado da importacao de um ODS para o projeto.
    /// Usado pelo Explorer para exibir relatorio comparativo.
    /// </summary>
    public class OdsImportResult
    {
        public int CogoPointsCriados { get; set; }
        public int CogoPointsReusados { get; set; }
        public int GlebasSalvas { get; set; }
        public int ParcelasCriadas { get; set; }
        public int PolylinesTipoLimite { get; set; }
        public bool ParcelaCriadaComFallback { get; set; }
        /// <summary>
        /// Starts empty so callers can add conflicts without a null check.
        /// </summary>
        public List<CogoPointDedupService.ConflitoVertice> Conflitos { get; set; } = new();
        public string Resumo { get; set; } = "";
    }
}
