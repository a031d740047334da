/*
 * Shows urban lots in a checkable grid, pre-checking those whose boundary segments are ready, then
 * turns the grid and option controls into one OpcoesMemorialUrbano when Gerar is pressed.
 * Generation runs over the checked lots in grid order; for each lot it reloads owners and segments
 * from DatabaseService and calls MemorialUrbanoAdapter.GerarDocx once. Failures for one lot are
 * counted and listed without stopping the batch, and a summary box caps the list at 15 lines. Both
 * output paths write separate DOCX files: the single-file path only changes the folder, the
 * file-name prefix and which files get signatures.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class MemoriaisLoteWindow : Window
    {
        /// <summary>Item da lista (wrapper para checkbox).</summary>
        public class ItemImovel : INotifyPropertyChanged
        {
            /// <summary>
            /// Quadra, Lote and Status raise no change notification, so they are set once when the
            /// row is built and never change afterwards.
            /// </summary>
            public ImovelUrbano Imovel { get; set; } = null!;
            public string Quadra { get; set; } = "";
            public string Lote { get; set; }      = "";
            public string Status { get; set; }    = "";

            private bool _selecionado;
            public bool Selecionado
            {
                get => _selecionado;
                set { _selecionado = value; Notify(nameof(Selecionado)); }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            private void Notify(string n) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        /// <summary>
        /// Backing list for the grid; the counter, the bulk buttons and Gerar all read and write
        /// selection through these wrappers.
        /// </summary>
        private readonly ObservableCollection<ItemImovel> _itens = new();

        /// <summary>
        /// Construtor.
        /// </summary>
        /// <param name="candidatos">
        /// Lista de imóveis pré-filtrados (normalmente: todos os urbanos
        /// com vértices cadastrados).
        /// </param>
        public MemoriaisLoteWindow(IEnumerable<ImovelUrbano> candidatos)
        {
            InitializeComponent();
            GridImoveis.ItemsSource = _itens;

            // One database query per candidate, so opening the window costs as many segment
            // lookups as there are candidate lots.
            foreach (var im in candidatos.OrderBy(NaturalKey))
            {
                var segs = DatabaseService.ListarSegmentosLoteUrbano(im.Id);
                // A lot counts as ready only if it has segments and at least one of them has a
                // non-blank Tipo; for example, three segments all with blank Tipo give "sem
                // lados", while no segments give "sem vértices".
                bool pronto = segs.Count > 0
                              && segs.Any(s => !string.IsNullOrWhiteSpace(s.Tipo));

                _itens.Add(new ItemImovel
                {
                    Imovel      = im,
                    Selecionado = pronto,    // pré-marca os que estão prontos
                    Quadra      = im.SiteName,
                    Lote        = im.NomeParcela,
                    Status      = pronto ? "✓ pronto"
                                         : segs.Count == 0 ? "⚠ sem vértices"
                                                            : "⚠ sem lados",
                });
            }

            // Sets the counter once after filling, because pre-checking through the initializer
            // raises no checkbox event.
            AtualizarContador();
        }

        private static string NaturalKey(ImovelUrbano im)
        {
            // Rebuilds the string, turning every run of digits into one number padded to six
            // characters: "A12" becomes "A000012".
            static string PadDigitos(string? s)
            {
                var sb = new StringBuilder();
                string t = s ?? "";
                for (int i = 0; i < t.Length; i++)
                {
                    if (!char.IsDigit(t[i])) { sb.Append(t[i]); continue; }
                    int j = i;
                    while (j < t.Length && char.IsDigit(t[j])) j++;
                    sb.Append(t.Substring(i, j - i).PadLeft(6, '0'));
                    i = j - 1;
                }
                return sb.ToString();
            }
            // Quadra is compared before Lote because it comes first in the key, and the separator
            // keeps the two parts from running into each other.
            return PadDigitos(im.SiteName) + "|" + PadDigitos(im.NomeParcela);
        }

        private void ChkImovel_Changed(object sender, RoutedEventArgs e)
            => AtualizarContador();

        private void AtualizarContador()
        {
            // Recounts the whole list each time rather than tracking a running total, so the
            // figure cannot drift from the actual selection.
            int total = _itens.Count;
            int marc  = _itens.Count(i => i.Selecionado);
            TxtContador.Text = $"{marc} de {total} selecionados";
        }

        private void BtnMarcarTodos_Click(object sender, RoutedEventArgs e)
        {
            foreach (var i in _itens) i.Selecionado = true;
            // Forces the rows to redraw after the bulk change; the counter is then updated by
            // hand, because setting Selecionado from code goes through no checkbox handler.
            GridImoveis.Items.Refresh();
            AtualizarContador();
        }

        private void BtnDesmarcarTodos_Click(object sender, RoutedEventArgs e)
        {
            foreach (var i in _itens) i.Selecionado = false;
            GridImoveis.Items.Refresh();
            AtualizarContador();
        }

        private void RbSaida_Changed(object sender, RoutedEventArgs e)
        {
            // Checked fires while InitializeComponent parses the default IsChecked="True" radio,
            // before the panel declared below it exists, so the field can still be null.
            if (PanelOpcoesArquivoUnico == null) return;
            PanelOpcoesArquivoUnico.IsEnabled =
                RbArquivoUnico.IsChecked == true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnGerar_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the grid order, which is the sorted order from the constructor, so files are
            // produced in that sequence.
            var selecionados = _itens.Where(i => i.Selecionado)
                                      .Select(i => i.Imovel).ToList();
            if (selecionados.Count == 0)
            {
                MessageBox.Show("Nenhum imóvel selecionado.",
                    "Gerar Memoriais",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Monta as opções a partir da UI
            int modo = RbModoEnxuto.IsChecked == true ? 0
                       : RbModoIntermediario.IsChecked == true ? 1
                       : 2;
            // Mode 1 differs from mode 2 only by the coordinate and geodesic-reference flags, and
            // ModoEnxuto is true only for mode 0; precision, seconds in azimuth and no altitude
            // are fixed here.
            bool arqUnico = RbArquivoUnico.IsChecked == true;

            // The single-file flags are ANDed with arqUnico so that checkbox states left over in
            // the disabled panel never reach separate-file generation.
            var opcoes = new OpcoesMemorialUrbano
            {
                ModoEnxuto                = (modo == 0),
                AzimutComSegundos         = true,
                CasasDecimaisDistancia    = 2,
                CasasDecimaisCoordenadas  = 2,
                CasasDecimaisAreaPerimetro = 2,

                IncluirCoordenadas               = (modo == 2),
                IncluirAltitude                  = false,
                IncluirReferenciaGeodesica       = (modo == 2),
                IncluirAssinaturas               = ChkIncluirAssinaturas.IsChecked == true,
                IncluirConfrontantesNaAssinatura = ChkIncluirConfrontantes.IsChecked == true,
                RenumerarVerticesLocal           = ChkRenumerar.IsChecked == true,
                PrefixoRenumeracao               = string.IsNullOrWhiteSpace(TxtPrefixoRenum.Text)
                                                    ? "V-" : TxtPrefixoRenum.Text.Trim(),

                // Para arquivo único:
                ArquivoUnico               = arqUnico,
                QuebraPaginaEntreMemoriais = arqUnico && ChkQuebraPagina.IsChecked == true,
                AssinaturaUnicaNoFim       = arqUnico && ChkAssinaturaUnica.IsChecked == true,
            };

            // Per-lot errors are caught inside the generators, so this catch only sees failures of
            // dialogs, profile loading or folder creation; the window stays open after the
            // message.
            try
            {
                if (arqUnico)
                    GerarArquivoUnico(selecionados, opcoes);
                else
                    GerarArquivosSeparados(selecionados, opcoes);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro: " + ex.Message,
                    "Gerar Memoriais",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ==================================================================
        //  MODO ARQUIVOS SEPARADOS
        // ==================================================================
        //  Gera um DOCX por imóvel na pasta escolhida pelo usuário.
        // ==================================================================
        private void GerarArquivosSeparados(List<ImovelUrbano> imoveis,
                                              OpcoesMemorialUrbano opcoes)
        {
            // An open-file dialog serves as a folder picker: with CheckFileExists and
            // ValidateNames off, the user can accept the placeholder name, and only its directory
            // is used.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title            = "Escolha uma pasta (selecione qualquer arquivo dentro dela)",
                FileName         = "Selecione_a_pasta",
                CheckFileExists  = false,
                CheckPathExists  = true,
                ValidateNames    = false,
                Filter           = "Pasta (clique em Abrir)|*.none",
            };
            // Cancelling the dialog returns without closing, so the user can change options and
            // press Gerar again.
            if (dlg.ShowDialog() != true) return;

            string pasta = Path.GetDirectoryName(dlg.FileName) ?? "";
            if (!Directory.Exists(pasta))
            {
                MessageBox.Show("Pasta inválida.", "Gerar Memoriais",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int gerados = 0, comProblema = 0;
            var listaPbs = new List<string>();

            // Loaded once and shared by every lot in the batch.
            var perfil = PerfilService.Carregar();
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var imovel in imoveis)
            {
                try
                {
                    var proprietarios = DatabaseService.ListarProprietariosUrbanos(imovel.Id);
                    // Reloaded here rather than taken from the constructor, so the document uses
                    // the data as it is at generation time.
                    var segmentos     = DatabaseService.ListarSegmentosLoteUrbano(imovel.Id);

                    // Only lots with no segments are skipped; lots marked "sem lados" still go to
                    // GerarDocx.
                    if (segmentos.Count == 0)
                    {
                        comProblema++;
                        listaPbs.Add($"{imovel.DisplayNome} — sem vértices");
                        continue;
                    }

                    // The name comes only from quadra and lote; when two lots' sanitized names
                    // match, later ones get a numeric suffix.
                    string nomeBase =
                        $"Memorial_{SanitizarNome(imovel.SiteName)}_{SanitizarNome(imovel.NomeParcela)}";
                    string nomeArquivo = nomeBase + ".docx";
                    for (int n = 2; !usados.Add(nomeArquivo); n++)
                        nomeArquivo = $"{nomeBase}_{n}.docx";
                    string caminhoFinal = Path.Combine(pasta, nomeArquivo);

                    MemorialUrbanoAdapter.GerarDocx(
                        imovel, proprietarios, segmentos, perfil,
                        opcoes, caminhoFinal);

                    gerados++;
                }
                catch (Exception ex)
                {
                    comProblema++;
                    listaPbs.Add($"{imovel.DisplayNome} — {ex.Message}");
                }
            }

            var msg = new StringBuilder();
            msg.AppendLine($"✓ {gerados} memorial(is) gerado(s) em:");
            msg.AppendLine(pasta);
            if (comProblema > 0)
            {
                msg.AppendLine();
                msg.AppendLine($"⚠ {comProblema} com problemas:");
                // Example: 20 problems list the first 15 followed by "... e mais 5.".
                foreach (var p in listaPbs.Take(15))
                    msg.AppendLine($"  • {p}");
                if (listaPbs.Count > 15)
                    msg.AppendLine($"  ... e mais {listaPbs.Count - 15}.");
            }

            MessageBox.Show(msg.ToString(), "Gerar Memoriais em Lote",
                MessageBoxButton.OK, MessageBoxImage.Information);

            // Closes with a positive result even when nothing was generated, so a caller cannot
            // use DialogResult alone to tell whether any file was written.
            DialogResult = true;
            Close();
        }

        // ==================================================================
        //  ARQUIVO ÚNICO — gera os DOCX numa pasta temporária ao lado do
        //  arquivo escolhido e explica como juntá-los via
        //  Inserir > Objeto > Texto de arquivo.
        // ==================================================================
        private void GerarArquivoUnico(List<ImovelUrbano> imoveis,
                                         OpcoesMemorialUrbano opcoes)
        {
            // The chosen name is used only for its folder; every DOCX is written into a new
            // subfolder next to it.
            var sfd = new SaveFileDialog
            {
                Title  = "Salvar Memoriais em Arquivo Único",
                Filter = "Documento Word (*.docx)|*.docx",
                FileName = $"Memoriais_Lote_{DateTime.Now:yyyyMMdd_HHmm}.docx",
            };
            if (sfd.ShowDialog() != true) return;

            var perfil = PerfilService.Carregar();

            // Gerar em pasta temporária; depois o usuário pode unir manualmente.
            string pasta = Path.Combine(Path.GetDirectoryName(sfd.FileName)!,
                $"memoriais_temp_{DateTime.Now:HHmmss}");
            // The subfolder name carries hours, minutes and seconds, and CreateDirectory does not
            // fail if that folder already exists.
            Directory.CreateDirectory(pasta);

            int gerados = 0, comProblema = 0;
            var listaPbs = new List<string>();
            Action? assinarUltimo = null;

            foreach (var imovel in imoveis)
            {
                try
                {
                    var proprietarios = DatabaseService.ListarProprietariosUrbanos(imovel.Id);
                    var segmentos     = DatabaseService.ListarSegmentosLoteUrbano(imovel.Id);

                    if (segmentos.Count == 0)
                    {
                        comProblema++;
                        listaPbs.Add($"{imovel.DisplayNome} — sem vértices");
                        continue;
                    }

                    // Starts as the same shared object; it is cloned before any change so that
                    // disabling signatures for one lot does not switch them off for the later
                    // lots, including the last.
                    var opcoesCopia = opcoes;
                    // The current lot is compared with the list's last element, so only that lot
                    // keeps signatures when AssinaturaUnicaNoFim is set; if it is not generated,
                    // the last generated file is rewritten with signatures after the loop.
                    bool ultimo = imovel == imoveis.Last();
                    if (opcoes.AssinaturaUnicaNoFim && !ultimo)
                    {
                        // Não emitir assinaturas até o último
                        opcoesCopia = ClonarOpcoes(opcoes);
                        opcoesCopia.IncluirAssinaturas = false;
                    }

                    // The prefix uses the success counter, so numbering has no gaps and the
                    // zero-padding keeps alphabetical order equal to generation order: the first
                    // file gets 0000, the thirteenth 0012.
                    string nomeArquivo =
                        $"{gerados:D4}_{SanitizarNome(imovel.SiteName)}_{SanitizarNome(imovel.NomeParcela)}.docx";
                    string caminhoFinal = Path.Combine(pasta, nomeArquivo);

                    MemorialUrbanoAdapter.GerarDocx(
                        imovel, proprietarios, segmentos, perfil,
                        opcoesCopia, caminhoFinal);
                    assinarUltimo = ReferenceEquals(opcoesCopia, opcoes) ? null
                        : () => MemorialUrbanoAdapter.GerarDocx(
                            imovel, proprietarios, segmentos, perfil, opcoes, caminhoFinal);

                    gerados++;
                }
                catch (Exception ex)
                {
                    comProblema++;
                    listaPbs.Add($"{imovel.DisplayNome} — {ex.Message}");
                }
            }

            if (assinarUltimo != null)
            {
                try { assinarUltimo(); }
                catch (Exception ex)
                {
                    comProblema++;
                    listaPbs.Add($"Assinaturas — {ex.Message}");
                }
            }

            var msg = new StringBuilder();
            msg.AppendLine($"⚠ Limitação atual: o arquivo único único ainda não é fundido automaticamente.");
            msg.AppendLine($"Foram gerados {gerados} DOCX separados na pasta:");
            msg.AppendLine(pasta);
            msg.AppendLine();
            msg.AppendLine("Para juntá-los manualmente no Word:");
            msg.AppendLine("  1. Abra um Word em branco");
            msg.AppendLine("  2. Inserir → Objeto → Texto de arquivo");
            msg.AppendLine("  3. Selecione todos os arquivos da pasta acima");
            msg.AppendLine();
            msg.AppendLine("A fusão automática chegará em versão futura.");

            if (comProblema > 0)
            {
                msg.AppendLine();
                msg.AppendLine($"⚠ {comProblema} com problemas:");
                foreach (var p in listaPbs.Take(15))
                    msg.AppendLine($"  • {p}");
                if (listaPbs.Count > 15)
                    msg.AppendLine($"  ... e mais {listaPbs.Count - 15}.");
            }

            MessageBox.Show(msg.ToString(), "Gerar Memoriais em Lote (Arquivo Único)",
                MessageBoxButton.OK, MessageBoxImage.Information);

            // Abrir explorer na pasta
            try { System.Diagnostics.Process.Start("explorer.exe", $"\"{pasta}\""); }
            catch { }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Copies every property by hand; a property added to OpcoesMemorialUrbano but not listed
        /// here keeps its default in the copy. ConfrontanteUsarNomeProprietario, never set by
        /// Gerar, carries over whatever the options object holds.
        /// </summary>
        private static OpcoesMemorialUrbano ClonarOpcoes(OpcoesMemorialUrbano o) =>
            new OpcoesMemorialUrbano
            {
                ModoEnxuto                      = o.ModoEnxuto,
                AzimutComSegundos               = o.AzimutComSegundos,
                CasasDecimaisDistancia          = o.CasasDecimaisDistancia,
                CasasDecimaisCoordenadas        = o.CasasDecimaisCoordenadas,
                CasasDecimaisAreaPerimetro      = o.CasasDecimaisAreaPerimetro,
                IncluirCoordenadas              = o.IncluirCoordenadas,
                IncluirAltitude                 = o.IncluirAltitude,
                IncluirReferenciaGeodesica      = o.IncluirReferenciaGeodesica,
                IncluirAssinaturas              = o.IncluirAssinaturas,
                IncluirConjugesAssinatura       = o.IncluirConjugesAssinatura,
                IncluirConfrontantesNaAssinatura = o.IncluirConfrontantesNaAssinatura,
                RenumerarVerticesLocal          = o.RenumerarVerticesLocal,
                PrefixoRenumeracao              = o.PrefixoRenumeracao,
                ArquivoUnico                    = o.ArquivoUnico,
                QuebraPaginaEntreMemoriais      = o.QuebraPaginaEntreMemoriais,
                AssinaturaUnicaNoFim            = o.AssinaturaUnicaNoFim,
                ConfrontanteUsarNomeProprietario = o.ConfrontanteUsarNomeProprietario,
            };

        private static string SanitizarNome(string? s)
        {
            // Null or blank names become "sem_nome", so a lot without quadra gives
            // Memorial_sem_nome_... .
            if (string.IsNullOrWhiteSpace(s)) return "sem_nome";
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            // After invalid characters are replaced, spaces and both slashes become underscores as
            // well: "Quadra 3/A" becomes "Quadra_3_A".
            return s.Replace(' ', '_').Replace('/', '_').Replace('\\', '_');
        }
    }
}
