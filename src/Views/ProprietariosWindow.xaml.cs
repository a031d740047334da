/*
 * Lists the owners of one property, keeps the grid and the database in step, and imports owners
 * either from linked drawing parcels or from another property. Every change follows the same
 * order: save through DatabaseService first, then touch the ObservableCollection, so the grid only
 * shows rows whose save did not throw. New rows get Ordem one above the highest listed (0 when
 * the list is empty), giving positions in insertion order. The responsible flag is kept to one owner by
 * ChkResponsavel_Checked, which rewrites every row. GarantirUmResponsavel re-marks the first row
 * after a removal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class ProprietariosWindow : Window
    {
        /// <summary>
        /// Property whose owners are shown; its Id is stamped on every owner added or imported.
        /// </summary>
        private readonly Imovel _imovel;
        /// <summary>
        /// Bound once as the grid's ItemsSource and only ever cleared and refilled, never replaced,
        /// so the binding keeps tracking it.
        /// </summary>
        private readonly ObservableCollection<Proprietario> _proprietarios = new();
        /// <summary>
        /// Re-entrancy guard, true while ChkResponsavel_Checked is rewriting the flags of every
        /// row.
        /// </summary>
        private bool _atualizandoResponsavel;

        public ProprietariosWindow(Imovel imovel)
        {
            // Must run before the lines below, because TxtTitulo and GridProprietarios are only
            // created by InitializeComponent.
            InitializeComponent();
            _imovel = imovel;
            GridProprietarios.ItemsSource = _proprietarios;
            TxtTitulo.Text = $"Proprietários — {imovel.NomeImovel}";
            // ItemsSource is already set, so the rows loaded here reach the grid through the
            // collection's change notifications.
            Carregar();
        }

        private void Carregar()
        {
            // Clearing the collection instead of assigning a new one is what lets the grid binding
            // set in the constructor keep working.
            _proprietarios.Clear();
            foreach (var p in DatabaseService.ListarProprietarios(_imovel.Id))
                _proprietarios.Add(p);
        }

        // Marcar um proprietário como responsável desmarca os demais.
        private void ChkResponsavel_Checked(object sender, RoutedEventArgs e)
        {
            // Flags rewritten through the two-way binding can raise Checked again while the loop
            // below runs, and this return ends those nested calls.
            if (_atualizandoResponsavel) return;
            // Only a checkbox whose row item is a Proprietario is handled; anything else is
            // ignored.
            if (sender is not CheckBox cb || cb.DataContext is not Proprietario alvo) return;
            _atualizandoResponsavel = true;
            try
            {
                // ReferenceEquals compares object instances, not data. Two rows with the same name
                // and CPF are still told apart, so only the clicked row stays true.
                foreach (var p in _proprietarios)
                    p.Responsavel = ReferenceEquals(p, alvo);
                // Every row is saved, not just the target, because the previous responsible owner
                // was also just switched off.
                SalvarResponsaveis();
            }
            finally { _atualizandoResponsavel = false; }
        }

        // One above the highest Ordem listed, or 0 for an empty list.
        private int ProximaOrdem() => _proprietarios.Count == 0 ? 0 : _proprietarios.Max(x => x.Ordem) + 1;

        private void SalvarResponsaveis()
        {
            foreach (var p in _proprietarios)
            {
                // Each save has its own try, so one failing row does not stop the rest from being
                // written.
                try { DatabaseService.SalvarProprietario(p); } catch { }
            }
        }

        // Lista nunca pode ficar sem um responsável quando ainda há pelo menos 1 registro.
        private void GarantirUmResponsavel()
        {
            // An empty list has no row to promote, so it is left as is.
            if (_proprietarios.Count == 0) return;
            if (!_proprietarios.Any(p => p.Responsavel))
            {
                // The first row by current grid order is promoted. It is the lowest remaining
                // position, not necessarily Ordem 0.
                _proprietarios[0].Responsavel = true;
                try { DatabaseService.SalvarProprietario(_proprietarios[0]); } catch { }
            }
        }

        // ── Adicionar ────────────────────────────────────────────
        private void BtnAdicionar_Click(object sender, RoutedEventArgs e)
        {
            var win = new ProprietarioWindow(null) { Owner = this };
            // The editor is opened with null, and a null Resultado or a dialog not closed with
            // true both end the action without saving.
            if (win.ShowDialog() != true || win.Resultado == null) return;

            var proprietario = win.Resultado;
            proprietario.ImovelId = _imovel.Id;
            // Example: with owners listed at Ordem 0 and 2, the new one gets Ordem 3, right after
            // the last.
            proprietario.Ordem = ProximaOrdem();
            proprietario.Responsavel = _proprietarios.Count == 0; // primeiro da lista vira responsável por padrão

            try
            {
                // The item is added to the list only after this call returns. If the save throws,
                // the grid stays unchanged and the error is shown.
                DatabaseService.SalvarProprietario(proprietario);
                _proprietarios.Add(proprietario);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao salvar: {ex.Message}", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Importar das parcelas do Civil 3D vinculadas (um proprietário por parcela) ──
        private void BtnImportarCivil_Click(object sender, RoutedEventArgs e)
        {
            // Only glebas with a non-empty DwgHandle can be matched to a parcel in the drawing.
            var glebasVinculadas = DatabaseService.ListarGlebas(_imovel.Id)
                .Where(g => !string.IsNullOrEmpty(g.DwgHandle))
                .ToList();

            if (glebasVinculadas.Count == 0)
            {
                MessageBox.Show(
                    "Nenhuma gleba com parcela vinculada encontrada neste imóvel.\nVincule uma gleba a um Parcel do Civil 3D antes de importar.",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Parcels are read once and then searched for every gleba, instead of reading the
            // drawing again per gleba.
            var todasParcels = CivilReader.ListarParcelsComHandle();
            var encontrados = new List<Proprietario>();

            foreach (var gleba in glebasVinculadas)
            {
                // Item3 holds the handle that is compared with the gleba's DwgHandle.
                var parcelInfo = todasParcels.FirstOrDefault(p => p.Item3 == gleba.DwgHandle);
                // When no parcel matches, FirstOrDefault yields the default tuple, and its Item1
                // reports IsNull, so this gleba is skipped.
                if (parcelInfo.Item1.IsNull) continue;

                Proprietario importado;
                // A parcel that fails to read is skipped, and the other glebas are still
                // processed.
                try { importado = CivilReader.LerProprietarioParcel(parcelInfo.Item1); }
                catch { continue; }

                // A result without a usable name is dropped and never offered for import.
                if (importado == null || string.IsNullOrWhiteSpace(importado.Nome)) continue;
                // evita duplicar proprietário já importado de uma parcela anterior desta mesma janela
                if (encontrados.Any(x => (!string.IsNullOrWhiteSpace(x.Cpf) && x.Cpf == importado.Cpf) ||
                                         (string.IsNullOrWhiteSpace(x.Cpf) && x.Nome == importado.Nome)))
                    continue;

                // Example of the duplicate check above: a first hit (Ana, 111) blocks a later hit
                // with CPF 111. A first hit (José, no CPF) blocks a later José.
                encontrados.Add(importado);
            }

            if (encontrados.Count == 0)
            {
                MessageBox.Show(
                    "Nenhum proprietário encontrado nos PropertySets das parcelas vinculadas.",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The confirmation text lists each found owner, with the CPF only when one exists, so
            // the user approves the exact set to be saved.
            var linhas = new System.Text.StringBuilder();
            linhas.AppendLine($"Encontrado(s) {encontrados.Count} proprietário(s):\n");
            foreach (var p in encontrados)
            {
                var cpfInfo = string.IsNullOrWhiteSpace(p.Cpf) ? "" : $"  CPF: {p.Cpf}";
                linhas.AppendLine($"• {p.Nome}{cpfInfo}");
            }
            linhas.AppendLine("\nImportar todos?");

            var confirm = MessageBox.Show(linhas.ToString(), "Confirmar importação",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                foreach (var p in encontrados)
                {
                    p.ImovelId = _imovel.Id;
                    // _proprietarios grows with each Add below, so the owners found get
                    // consecutive Ordem values after the highest existing one.
                    p.Ordem = ProximaOrdem();
                    // Only the first one saved becomes responsible, and only if the list was
                    // empty. Owners saved before an exception stay saved and listed.
                    p.Responsavel = _proprietarios.Count == 0;
                    DatabaseService.SalvarProprietario(p);
                    _proprietarios.Add(p);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao salvar: {ex.Message}", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Importar de outro imóvel neste DWG ──────────────────
        private void BtnImportarOutroImovel_Click(object sender, RoutedEventArgs e)
        {
            // The current property is left out, so it can never be its own import source.
            var outrosImoveis = DatabaseService.ListarImoveis()
                .Where(i => i.Id != _imovel.Id)
                .ToList();

            if (outrosImoveis.Count == 0)
            {
                MessageBox.Show("Nenhum outro imóvel cadastrado neste DWG.",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Dialogo de seleção de imóvel de origem
            var win = new Window
            {
                Title = "Importar proprietários de outro imóvel",
                Width = 480, Height = 420,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (System.Windows.Media.Brush)FindResource("BackgroundBrush"),
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI")
            };

            // The source-selection dialog is built in code: a combo of properties, a checkbox list
            // of their owners, and two buttons that set DialogResult.
            var panel = new StackPanel { Margin = new Thickness(16) };

            panel.Children.Add(new TextBlock
            {
                Text = "Selecione o imóvel de origem:",
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(0, 0, 0, 6)
            });

            // Shows each property's NomeImovel, while SelectedItem remains the Imovel object read
            // by the handler below.
            var cmbImoveis = new ComboBox
            {
                DisplayMemberPath = "NomeImovel",
                ItemsSource = outrosImoveis,
                Margin = new Thickness(0, 0, 0, 12)
            };
            // Runs before the SelectionChanged handler is attached, so no owners are loaded yet at
            // this point.
            if (outrosImoveis.Count > 0) cmbImoveis.SelectedIndex = 0;
            panel.Children.Add(cmbImoveis);

            panel.Children.Add(new TextBlock
            {
                Text = "Selecione os proprietários para importar:",
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(0, 0, 0, 6)
            });

            var listBox = new ListBox
            {
                Height = 180,
                SelectionMode = SelectionMode.Multiple,
                Background = (System.Windows.Media.Brush)FindResource("PanelBrush"),
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush")
            };
            panel.Children.Add(listBox);

            // Carrega proprietários do imóvel selecionado
            cmbImoveis.SelectionChanged += (_, _) =>
            {
                listBox.Items.Clear();
                // Each property change clears the list and reloads it, so checkboxes from a
                // previously chosen property never remain.
                if (cmbImoveis.SelectedItem is not Imovel imovSel) return;
                var proprietarios = DatabaseService.ListarProprietarios(imovSel.Id);
                foreach (var p in proprietarios)
                {
                    // Each owner becomes a checkbox whose Tag carries the Proprietario. It starts
                    // checked, so by default every owner of the source is imported.
                    var item = new CheckBox
                    {
                        Content = $"{p.Nome} ({p.Tipo})" + (string.IsNullOrWhiteSpace(p.Cpf) ? "" : $" — CPF: {p.Cpf}"),
                        Tag = p,
                        IsChecked = true,
                        Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                        Margin = new Thickness(0, 2, 0, 2)
                    };
                    listBox.Items.Add(item);
                }
            };
            // Dispara o evento inicial
            cmbImoveis.SelectedIndex = -1;
            // Index 0 was already selected before the handler existed. Going to -1 and back to 0
            // raises SelectionChanged, which fills the list for the first property.
            cmbImoveis.SelectedIndex = 0;

            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };

            var btnImportar = new Button
            {
                Content = "Importar selecionados",
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Setting DialogResult closes the window opened with ShowDialog, and that call then
            // returns this value.
            btnImportar.Click += (_, _) => { win.DialogResult = true; };

            var btnCancelar = new Button { Content = "Cancelar", Padding = new Thickness(10, 7, 10, 7) };
            btnCancelar.Click += (_, _) => { win.DialogResult = false; };

            btnPanel.Children.Add(btnImportar);
            btnPanel.Children.Add(btnCancelar);
            panel.Children.Add(btnPanel);

            win.Content = panel;

            // Cancelling, or closing the window any other way, ends the action with nothing
            // imported.
            if (win.ShowDialog() != true) return;

            // Executar importação dos selecionados
            int importados = 0;
            // The checkboxes stay readable after the dialog closes, so their checked state drives
            // the import.
            foreach (var item in listBox.Items)
            {
                if (item is not CheckBox cb) continue;
                if (!(cb.IsChecked ?? false)) continue;
                if (cb.Tag is not Proprietario original) continue;

                // A new object is built field by field instead of reusing the source, so the
                // source property's owner is left untouched. The copy gets this property's
                // ImovelId and its own Ordem and Responsavel.
                var copia = new Proprietario
                {
                    ImovelId        = _imovel.Id,
                    Tipo            = original.Tipo,
                    Ordem           = ProximaOrdem(),
                    Responsavel     = _proprietarios.Count == 0 && importados == 0,
                    Nome            = original.Nome,
                    Cpf             = original.Cpf,
                    Rg              = original.Rg,
                    Nacionalidade   = original.Nacionalidade,
                    Endereco        = original.Endereco,
                    EstadoCivil     = original.EstadoCivil,
                    Profissao       = original.Profissao,
                    NomePai         = original.NomePai,
                    NomeMae         = original.NomeMae,
                    RegimeBens      = original.RegimeBens,
                    NomeConjuge     = original.NomeConjuge,
                    CpfConjuge      = original.CpfConjuge,
                    RgConjuge       = original.RgConjuge,
                    NacionalidadeConjuge = original.NacionalidadeConjuge,
                    ProfissaoConjuge = original.ProfissaoConjuge,
                    NomePaiConjuge   = original.NomePaiConjuge,
                    NomeMaeConjuge   = original.NomeMaeConjuge,
                    Cnpj            = original.Cnpj,
                    RepresentanteLegal = original.RepresentanteLegal,
                    CpfRepresentante   = original.CpfRepresentante,
                    RgRepresentante    = original.RgRepresentante,
                    CargoRepresentante = original.CargoRepresentante,
                    NacionalidadeRepresentante = original.NacionalidadeRepresentante,
                    ProfissaoRepresentante     = original.ProfissaoRepresentante,
                    EstadoCivilRepresentante   = original.EstadoCivilRepresentante,
                    EnderecoRepresentante      = original.EnderecoRepresentante,
                    Falecido                   = original.Falecido,
                    TipoRepresentacao          = original.TipoRepresentacao,
                    NomeRepEspolio             = original.NomeRepEspolio,
                    CpfRepEspolio              = original.CpfRepEspolio,
                    RgRepEspolio               = original.RgRepEspolio,
                    NacionalidadeRepEspolio    = original.NacionalidadeRepEspolio,
                    ProfissaoRepEspolio        = original.ProfissaoRepEspolio,
                    EstadoCivilRepEspolio      = original.EstadoCivilRepEspolio,
                    EnderecoRepEspolio         = original.EnderecoRepEspolio,
                    NomePaiRepresentante       = original.NomePaiRepresentante,
                    NomeMaeRepresentante       = original.NomeMaeRepresentante,
                    RegimeBensRepresentante    = original.RegimeBensRepresentante,
                    ConjugeRepresentante       = original.ConjugeRepresentante,
                    CpfConjugeRepresentante    = original.CpfConjugeRepresentante,
                    RgConjugeRepresentante     = original.RgConjugeRepresentante,
                    NacConjugeRepresentante    = original.NacConjugeRepresentante,
                    ProfConjugeRepresentante   = original.ProfConjugeRepresentante,
                    NomePaiConjugeRep          = original.NomePaiConjugeRep,
                    NomeMaeConjugeRep          = original.NomeMaeConjugeRep,
                    NomePaiRepEspolio          = original.NomePaiRepEspolio,
                    NomeMaeRepEspolio          = original.NomeMaeRepEspolio,
                    RegimeBensRepEspolio       = original.RegimeBensRepEspolio,
                    ConjugeRepEspolio          = original.ConjugeRepEspolio,
                    CpfConjugeRepEspolio       = original.CpfConjugeRepEspolio,
                    RgConjugeRepEspolio        = original.RgConjugeRepEspolio,
                    NacConjugeRepEspolio       = original.NacConjugeRepEspolio,
                    ProfConjugeRepEspolio      = original.ProfConjugeRepEspolio,
                    NomePaiConjugeRepEspolio   = original.NomePaiConjugeRepEspolio,
                    NomeMaeConjugeRepEspolio   = original.NomeMaeConjugeRepEspolio
                };

                // A failing save skips that owner only. The importados counter then counts just
                // the copies that were saved and listed.
                try
                {
                    DatabaseService.SalvarProprietario(copia);
                    _proprietarios.Add(copia);
                    importados++;
                }
                catch { }
            }

            // No message and no CPF warning are shown when nothing was saved.
            if (importados > 0)
            {
                MessageBox.Show($"{importados} proprietário(s) importado(s) com sucesso!",
                    "SIGEF", MessageBoxButton.OK, MessageBoxImage.Information);

                // Aviso pós-importação (não bloqueia).
                var pessoasParaChecar = new List<(string Nome, string Cpf)>();
                // All listed owners are checked, not only the new ones, so earlier CPFs appear in
                // the warning too.
                foreach (var p in _proprietarios)
                {
                    if (!string.IsNullOrWhiteSpace(p.Cpf)) pessoasParaChecar.Add((p.Nome ?? "", p.Cpf));
                    // A spouse CPF is labelled with the owner's name plus "cônjuge", so the
                    // warning tells the two numbers apart.
                    if (!string.IsNullOrWhiteSpace(p.CpfConjuge)) pessoasParaChecar.Add((p.Nome + " — cônjuge", p.CpfConjuge));
                }
                // Runs after the success message, with the action name as caption and the
                // collected name and CPF pairs.
                CpfTextBoxBehavior.AvisarCpfsInvalidos("Importar de outro imóvel", pessoasParaChecar);
            }
        }

        // ── Editar ──────────────────────────────────────────────
        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            // Only acts when a row is selected, which also makes a double-click on empty grid
            // space do nothing.
            if (GridProprietarios.SelectedItem is not Proprietario selecionado) return;

            var win = new ProprietarioWindow(selecionado) { Owner = this };
            if (win.ShowDialog() != true || win.Resultado == null) return;

            var atualizado = win.Resultado;
            try
            {
                // The edited result is saved before the grid changes. If the save fails, the old
                // row stays in place.
                DatabaseService.SalvarProprietario(atualizado);
                // substitui na lista preservando posição
                var idx = _proprietarios.IndexOf(selecionado);
                // Replacing by index keeps the row's position. Example: editing the third row puts
                // the result back at index 2.
                _proprietarios[idx] = atualizado;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao atualizar: {ex.Message}", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Remover ─────────────────────────────────────────────
        private void BtnRemover_Click(object sender, RoutedEventArgs e)
        {
            if (GridProprietarios.SelectedItem is not Proprietario selecionado) return;

            var confirm = MessageBox.Show(
                $"Remover \"{selecionado.Nome}\"?",
                "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                // The database row is deleted before the list entry, so a failed delete leaves the
                // grid unchanged.
                DatabaseService.DeletarProprietario(selecionado.Id);
                _proprietarios.Remove(selecionado);
                // Example: removing the only responsible owner from three makes the new first row
                // responsible and saves it.
                GarantirUmResponsavel();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao remover: {ex.Message}", "SIGEF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Double-click para editar ─────────────────────────────
        private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
            => BtnEditar_Click(sender, e);

        // ── Fechar ───────────────────────────────────────────────
        private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
