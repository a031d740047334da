/*
 * Builds a plain-text description of a property: registry, owner and technical data, then a
 * fixed-width table of vertex coordinates and a count. GerarTxt only reads its input and the
 * clock. SalvarTxt writes that same text to a file.
 */
using System.IO;
using System.Text;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    public static class MemorialGenerator
    {
        /// <summary>
        /// Gera texto do memorial descritivo a partir dos dados do imóvel.
        /// </summary>
        public static string GerarTxt(DadosImovel dados)
        {
            var sb = new StringBuilder();

            sb.AppendLine("MEMORIAL DESCRITIVO");
            sb.AppendLine(new string('=', 60));
            sb.AppendLine();

            sb.AppendLine($"IMÓVEL: {dados.NomeImovel}");
            sb.AppendLine($"PROPRIETÁRIO: {dados.Proprietario}");
            sb.AppendLine($"CPF/CNPJ: {dados.CpfCnpj}");
            sb.AppendLine($"MUNICÍPIO/UF: {dados.Municipio} - {dados.UF}");
            sb.AppendLine($"COMARCA: {dados.Comarca}");
            sb.AppendLine($"MATRÍCULA: {dados.NumeroMatricula}");
            sb.AppendLine($"CARTÓRIO: {dados.CartorioRegistro}");
            sb.AppendLine($"ÁREA TOTAL: {dados.AreaHa:F4} ha");
            sb.AppendLine($"SISTEMA GEODÉSICO: {dados.SistemaGeodesico}");
            sb.AppendLine($"FUSO: {dados.Fuso}");
            sb.AppendLine();
            sb.AppendLine($"RESPONSÁVEL TÉCNICO: {dados.Responsavel}");
            sb.AppendLine($"ART/CREA: {dados.CreaArt}");
            sb.AppendLine();

            sb.AppendLine(new string('-', 60));
            sb.AppendLine("VÉRTICES");
            sb.AppendLine(new string('-', 60));
            // The column widths match the row format below: Código and Método are left-aligned in
            // 10 characters, and the coordinates and altitude are right-aligned in 15, 15 and 10.
            sb.AppendLine($"{"Código",-10} {"Este (m)",15} {"Norte (m)",15} {"Alt (m)",10} {"Método",-10}");
            sb.AppendLine(new string('-', 60));

            foreach (var v in dados.Vertices)
            {
                // Coordinates and altitude print with three decimals, using the current culture's
                // decimal separator.
                sb.AppendLine($"{v.Codigo,-10} {v.Este,15:F3} {v.Norte,15:F3} {v.Altitude,10:F3} {v.Metodo,-10}");
            }

            sb.AppendLine(new string('-', 60));
            sb.AppendLine();
            sb.AppendLine($"Total de vértices: {dados.Vertices.Count}");
            sb.AppendLine();
            // This uses local time when the text is built, so two calls with the same data can
            // give different text.
            sb.AppendLine($"Gerado em: {System.DateTime.Now:dd/MM/yyyy HH:mm}");

            return sb.ToString();
        }

        public static void SalvarTxt(DadosImovel dados, string caminhoArquivo)
        {
            var conteudo = GerarTxt(dados);
            // Encoding.UTF8 writes a byte-order mark before the text, and any existing file at the
            // path is overwritten.
            File.WriteAllText(caminhoArquivo, conteudo, Encoding.UTF8);
        }
    }
}
