/*
 * Manages the owner list of one urban property in a WPF window. The constructor binds the grid to
 * an in-memory ObservableCollection and fills it from the database. Every action (add, edit,
 * remove, import from the linked parcel's property set, copy from another property) changes that
 * shared collection, writes the whole list back through SalvarTodos, then reloads it with
 * Carregar. Ticking Responsável sets the flag on that owner and clears it on all others. Added or
 * copied owners are appended at the end and become responsible only when the list was empty.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class ProprietariosUrbanosWindow : Window
    {
        /// <summary>
        /// The property whose owners are listed. Its Id scopes every load and save, DwgHandle links
        /// it to a drawing parcel, and DisplayNome feeds the title.
        /// </summary>
        private readonly ImovelUrbano _imovel;
        /// <summary>
        /// Working copy shown in the grid. Handlers edit it first and then persist it as a whole,
        /// so it must hold the complete list for the property at save time.
        /// </summary>
        private readonly ObservableCollection<ProprietarioUrbano> _proprietarios = new();
        // Flag para evitar loop infinito na exclusividade de "Responsável".
        private bool _atualizandoResponsavel;

        public ProprietariosUrbanosWindow(ImovelUrbano imovel, bool mostrarImportarDeOutroImovel = true)
        {
            InitializeComponent();
            _imovel = imovel;
            // The grid is bound before Carregar runs, so the rows added during loading appear
            // through the collection's change notifications.
            GridProprietarios.ItemsSource = _proprietarios;
            TxtTitulo.Text = $"Proprietários — {imovel.DisplayNome}";
            // "Importar proprietários de outro imóvel" não faz sentido dentro do
            // cadastro de uma matrícula, pois um proprietário já pertence a uma
            // matrícula e cada matrícula é uma lista completa e independente.
            // Essa opção só faz sentido quando aberta de fora de qualquer
            // matrícula específica.
            if (!mostrarImportarDeOutroImovel)
                BtnImportarOutroImovel.Visibility = Visibility.Collapsed;
            Carregar();
        }

        private void Carregar()
        {
            // The collection is cleared and refilled rather than replaced, so the grid's
            // ItemsSource keeps pointing at the same instance.
            _proprietarios.Clear();
            foreach (var p in DatabaseService.ListarProprietariosUrbanos(_imovel.Id))
                _proprietarios.Add(p);
        }

        // ── Exclusividade de "Responsável" ─────────────────────────────────
        // Marcar um checkbox "Responsável" desmarca automaticamente todos os
        // outros. Usa a flag _atualizandoResponsavel para impedir que o evento
        // Checked disparado pelo código interno reentre em loop.
        private void ChkResponsavel_Checked(object sender, RoutedEventArgs e)
        {
            if (_atualizandoResponsavel) return;
            var cb = sender as CheckBox;
            // Inside the cell template the checkbox's DataContext is the row's owner object;
            // anything else is ignored.
            var itemAtual = cb?.DataContext as ProprietarioUrbano;
            if (itemAtual == null) return;

            _atualizandoResponsavel = true;
            try
            {
                foreach (var p in _proprietarios)
                    p.Responsavel = ReferenceEquals(p, itemAtual);
                // The new responsible owner is written immediately, without waiting for another
                // list action.
                SalvarTodos();
            }
            finally { _atualizandoResponsavel = false; }
        }

        /// <summary>
        /// Persiste a lista atual de proprietários no banco para o imóvel atual.
        /// Chamado sempre que a lista muda (Adicionar, Editar, Remover, Importar).
        /// </summary>
        private void SalvarTodos()
        {
            try
            {
                // The full list is sent on every call, not just the changed rows. Callers
                // therefore mutate _proprietarios first and save afterwards.
                DatabaseService.SalvarProprietariosUrbanos(_imovel.Id, _proprietarios.ToList());
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Erro ao salvar proprietários:\n{ex.Message}",
                    "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void GarantirUmResponsavel()
        {
            // An empty list has nobody to promote, so nothing is saved here.
            if (_proprietarios.Count == 0) return;
            // Used after a removal. If the removed owner held the flag, the owner now at index 0
            // takes it. For example, removing the responsible owner A from [A, B, C] leaves [B,
            // C], and B becomes responsible.
            if (!_proprietarios.Any(p => p.Responsavel))
            {
                _proprietarios[0].Responsavel = true;
                SalvarTodos();
            }
        }

        private void BtnAdicionar_Click(object sender, RoutedEventArgs e)
        {
            // Passing null opens the owner dialog for a new entry rather than for editing an
            // existing one.
            var win = new ProprietarioUrbanoWindow(null) { Owner = this };
            // ShowDialog returns a nullable bool, so both false and null (closed without
            // confirming) abort, as does a missing result.
            if (win.ShowDialog() != true || win.Resultado == null) return;

            var p = win.Resultado;
            p.ImovelUrbanoId = _imovel.Id;
            // Ordem is the count before adding, so with three owners (Ordem 0 to 2) the new one
            // gets 3.
            p.Ordem = _proprietarios.Count;
            // Only the first owner ever added to an empty list becomes responsible automatically.
            p.Responsavel = _proprietarios.Count == 0;
            _proprietarios.Add(p);
            SalvarTodos();
            // The list is reloaded from the database after saving, so the grid shows what was
            // stored rather than the dialog's objects.
            Carregar();
        }

        private void BtnImportarCivil_Click(object sender, RoutedEventArgs e)
        {
            // A blank handle means the property has no parcel link, so there is nothing to read.
            if (string.IsNullOrWhiteSpace(_imovel.DwgHandle))
            {
                MessageBox.Show("Este imóvel não está vinculado a nenhuma parcela do Civil 3D.",
                    "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Resolve o ObjectId a partir do handle salvo no imóvel
            var parcelas = CivilReader.ListarParcelsComHandle();
            // The saved handle string is matched against the third element of each parcel entry.
            // The first element is the ObjectId passed to the import.
            var alvo = parcelas.FirstOrDefault(p2 => p2.Item3 == _imovel.DwgHandle);
            // This relies on a miss producing an element whose first item is a null ObjectId,
            // which covers the case of a parcel that is no longer in the drawing.
            if (alvo.Item1.IsNull)
            {
                MessageBox.Show("Parcela vinculada não encontrada no desenho atual.",
                    "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var resultado = PropertySetUrbanoService.ImportarDoCivil(alvo.Item1);

            // Both a null result and an empty owner list show the same warning.
            if (resultado == null || resultado.Value.Item2.Count == 0)
            {
                MessageBox.Show(
                    "Nenhum proprietário encontrado no PropertySet urbano da parcela.\n" +
                    "Verifique se você preencheu os dados e rodou TP_APLICARPROPERTYSETSURBANO.",
                    "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Entries without a name are dropped. If every entry is unnamed, the method returns
            // without any message.
            var novos = resultado.Value.Item2.Where(p => !string.IsNullOrWhiteSpace(p.Nome)).ToList();
            if (novos.Count == 0) return;

            // Confirmação antes de sobrescrever
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Encontrado(s) {novos.Count} proprietário(s):\n");
            foreach (var p in novos)
            {
                // The summary shows CNPJ for type "PJ" and CPF for any other type, and omits the
                // label when the number is blank. For example, a PJ owner with an empty Cnpj is
                // listed as just "• Name".
                var doc = p.Tipo == "PJ"
                    ? (string.IsNullOrWhiteSpace(p.Cnpj) ? "" : $"  CNPJ: {p.Cnpj}")
                    : (string.IsNullOrWhiteSpace(p.Cpf)  ? "" : $"  CPF: {p.Cpf}");
                sb.AppendLine($"• {p.Nome}{doc}");
            }
            sb.AppendLine("\nImportar todos?");

            var confirm = MessageBox.Show(sb.ToString(), "Confirmar importação",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Imported owners are appended after the existing ones; nothing already in the list is
            // removed.
            foreach (var p in novos)
            {
                p.ImovelUrbanoId = _imovel.Id;
                p.Ordem = _proprietarios.Count;
                // Only the first imported entry can become responsible, and only if the list was
                // empty. After the first Add the count is no longer zero.
                p.Responsavel = _proprietarios.Count == 0;
                _proprietarios.Add(p);
            }
            SalvarTodos();
            Carregar();
        }

        // ── Importar proprietários de outro imóvel urbano ──────────────────
        private void BtnImportarOutroImovel_Click(object sender, RoutedEventArgs e)
        {
            // Busca todos os outros imóveis urbanos cadastrados
            var outrosImoveis = DatabaseService.ListarImoveisUrbanos(false)
                .Where(i => i.Id != _imovel.Id)
                .ToList();

            // With no other property there is nothing to copy from, so the dialog is not built.
            if (outrosImoveis.Count == 0)
            {
                MessageBox.Show("Nenhum outro imóvel urbano cadastrado neste DWG.",
                    "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The selection dialog is built in code. Its brushes come from FindResource on this
            // window, which throws if a key cannot be resolved.
            var win = new Window
            {
                Title = "Importar proprietários de outro imóvel",
                Width = 480, Height = 420,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background    = (System.Windows.Media.Brush)FindResource("BackgroundBrush"),
                Foreground    = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                FontFamily    = new System.Windows.Media.FontFamily("Segoe UI")
            };

            var panel = new StackPanel { Margin = new Thickness(16) };

            panel.Children.Add(new TextBlock
            {
                Text = "Selecione o imóvel de origem:",
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(0, 0, 0, 6)
            });

            var cmbImoveis = new ComboBox
            {
                DisplayMemberPath = "DisplayNome",
                ItemsSource = outrosImoveis,
                Margin = new Thickness(0, 0, 0, 12)
            };
            if (outrosImoveis.Count > 0)
                cmbImoveis.SelectedIndex = 0;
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

            // When the chosen source property changes, its owners are reloaded from the database.
            // Each one is shown as a checkbox that carries the owner in Tag.
            cmbImoveis.SelectionChanged += (s, ev) =>
            {
                listBox.Items.Clear();
                if (cmbImoveis.SelectedItem is ImovelUrbano selecionado)
                {
                    var props = DatabaseService.ListarProprietariosUrbanos(selecionado.Id);
                    foreach (var p in props)
                    {
                        var item = new CheckBox
                        {
                            Content    = $"{p.Nome} ({p.Tipo})" + (string.IsNullOrWhiteSpace(p.Cpf) ? "" : $" — CPF: {p.Cpf}"),
                            Tag        = p,
                            IsChecked  = true,
                            Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                            Margin     = new Thickness(0, 2, 0, 2)
                        };
                        listBox.Items.Add(item);
                    }
                }
            };
            // SelectedIndex was already 0 before the handler was attached, so setting 0 again
            // would raise no event. Going through -1 forces SelectionChanged and fills the list
            // for the first property.
            cmbImoveis.SelectedIndex = -1;
            cmbImoveis.SelectedIndex = 0;

            var btnRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };

            var btnOk = new Button
            {
                Content    = "Importar selecionados",
                Padding    = new Thickness(10, 7, 10, 7),
                Margin     = new Thickness(0, 0, 8, 0)
            };
            // In WPF, setting DialogResult on a modal window closes it and makes ShowDialog return
            // that value.
            btnOk.Click += (s, ev) => { win.DialogResult = true; };

            var btnCancelar = new Button
            {
                Content = "Cancelar",
                Padding = new Thickness(10, 7, 10, 7)
            };
            btnCancelar.Click += (s, ev) => { win.DialogResult = false; };

            btnRow.Children.Add(btnOk);
            btnRow.Children.Add(btnCancelar);
            panel.Children.Add(btnRow);

            win.Content = panel;

            // Cancel and the title-bar close both leave the method without copying anything.
            if (win.ShowDialog() != true) return;

            // Importa os selecionados
            int qtd = 0;
            // Import follows the checkbox ticks, not the ListBox selection, so highlighting a row
            // has no effect.
            foreach (var item in listBox.Items)
            {
                if (item is CheckBox cb && cb.IsChecked == true
                    && cb.Tag is ProprietarioUrbano proprietarioOrigem)
                {
                    // Cria uma cópia independente do proprietário para o imóvel atual
                    var novoProp = ClonarProprietario(proprietarioOrigem, _imovel.Id,
                        _proprietarios.Count + qtd,
                        responsavel: _proprietarios.Count == 0 && qtd == 0);

                    _proprietarios.Add(novoProp);
                    qtd++;
                }
            }

            // When nothing was ticked, nothing is saved and no message is shown.
            if (qtd > 0)
            {
                SalvarTodos();
                Carregar();
                MessageBox.Show($"{qtd} proprietário(s) importado(s) com sucesso!",
                    "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Builds a new owner from o for another property. Id is not copied and keeps its default,
        /// while property link, order and responsible flag come from the parameters. All person,
        /// company and estate fields are copied unchanged.
        /// </summary>
        private static ProprietarioUrbano ClonarProprietario(
            ProprietarioUrbano o, int imovelId, int ordem, bool responsavel)
        {
            return new ProprietarioUrbano
            {
                ImovelUrbanoId                       = imovelId,
                Tipo                                 = o.Tipo,
                Ordem                                = ordem,
                Responsavel                          = responsavel,
                // PF
                Nome                                 = o.Nome,
                Cpf                                  = o.Cpf,
                Rg                                   = o.Rg,
                Nacionalidade                        = o.Nacionalidade,
                Endereco                             = o.Endereco,
                EstadoCivil                          = o.EstadoCivil,
                Profissao                            = o.Profissao,
                NomePai                              = o.NomePai,
                NomeMae                              = o.NomeMae,
                RegimeBens                           = o.RegimeBens,
                NomeConjuge                          = o.NomeConjuge,
                CpfConjuge                           = o.CpfConjuge,
                RgConjuge                            = o.RgConjuge,
                NacionalidadeConjuge                 = o.NacionalidadeConjuge,
                ProfissaoConjuge                     = o.ProfissaoConjuge,
                NomePaiConjuge                       = o.NomePaiConjuge,
                NomeMaeConjuge                       = o.NomeMaeConjuge,
                // PJ
                Cnpj                                 = o.Cnpj,
                RepresentanteLegal                   = o.RepresentanteLegal,
                CpfRepresentante                     = o.CpfRepresentante,
                RgRepresentante                      = o.RgRepresentante,
                CargoRepresentante                   = o.CargoRepresentante,
                NacionalidadeRepresentante           = o.NacionalidadeRepresentante,
                ProfissaoRepresentante               = o.ProfissaoRepresentante,
                EstadoCivilRepresentante             = o.EstadoCivilRepresentante,
                EnderecoRepresentante                = o.EnderecoRepresentante,
                NomePaiRepresentante                 = o.NomePaiRepresentante,
                NomeMaeRepresentante                 = o.NomeMaeRepresentante,
                RegimeBensRepresentante              = o.RegimeBensRepresentante,
                ConjugeRepresentante                 = o.ConjugeRepresentante,
                CpfConjugeRepresentante              = o.CpfConjugeRepresentante,
                RgConjugeRepresentante               = o.RgConjugeRepresentante,
                NacConjugeRepresentante              = o.NacConjugeRepresentante,
                ProfConjugeRepresentante             = o.ProfConjugeRepresentante,
                NomePaiConjugeRep                    = o.NomePaiConjugeRep,
                NomeMaeConjugeRep                    = o.NomeMaeConjugeRep,
                // Espólio
                Falecido                             = o.Falecido,
                TipoRepresentacao                    = o.TipoRepresentacao,
                NomeRepEspolio                       = o.NomeRepEspolio,
                CpfRepEspolio                        = o.CpfRepEspolio,
                RgRepEspolio                         = o.RgRepEspolio,
                NacionalidadeRepEspolio              = o.NacionalidadeRepEspolio,
                ProfissaoRepEspolio                  = o.ProfissaoRepEspolio,
                EstadoCivilRepEspolio                = o.EstadoCivilRepEspolio,
                EnderecoRepEspolio                   = o.EnderecoRepEspolio,
                NomePaiRepEspolio                    = o.NomePaiRepEspolio,
                NomeMaeRepEspolio                    = o.NomeMaeRepEspolio,
                RegimeBensRepEspolio                 = o.RegimeBensRepEspolio,
                ConjugeRepEspolio                    = o.ConjugeRepEspolio,
                CpfConjugeRepEspolio                 = o.CpfConjugeRepEspolio,
                RgConjugeRepEspolio                  = o.RgConjugeRepEspolio,
                NacConjugeRepEspolio                 = o.NacConjugeRepEspolio,
                ProfConjugeRepEspolio                = o.ProfConjugeRepEspolio,
                NomePaiConjugeRepEspolio             = o.NomePaiConjugeRepEspolio,
                NomeMaeConjugeRepEspolio             = o.NomeMaeConjugeRepEspolio
            };
        }

        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            // With no row selected (for example a double-click on the header area) the edit does
            // nothing.
            if (GridProprietarios.SelectedItem is not ProprietarioUrbano sel) return;
            var win = new ProprietarioUrbanoWindow(sel) { Owner = this };
            if (win.ShowDialog() != true || win.Resultado == null) return;

            var editado = win.Resultado;
            // The dialog returns a new object, so the original's database id, property, order and
            // responsible flag are carried over. Without this, the edited row would lose its
            // identity and position.
            editado.Id = sel.Id;
            editado.ImovelUrbanoId = sel.ImovelUrbanoId;
            editado.Ordem = sel.Ordem;
            editado.Responsavel = sel.Responsavel;
            // The selected item comes from the bound collection, so its index is used to swap in
            // the edited object at the same position.
            var idx = _proprietarios.IndexOf(sel);
            _proprietarios[idx] = editado;
            SalvarTodos();
            Carregar();
        }

        private void BtnRemover_Click(object sender, RoutedEventArgs e)
        {
            if (GridProprietarios.SelectedItem is not ProprietarioUrbano sel) return;
            if (MessageBox.Show($"Remover \"{sel.Nome}\"?", "Confirmar",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            _proprietarios.Remove(sel);
            // The responsible flag is restored before saving, so the list written to the database
            // is never left without one after removing the flagged owner.
            GarantirUmResponsavel();
            SalvarTodos();
            Carregar();
        }

        /// <summary>
        /// Double-clicking a row opens the same edit flow as the Edit button.
        /// </summary>
        private void Grid_DoubleClick(object sender, MouseButtonEventArgs e) =>
            BtnEditar_Click(sender, e);

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
