/*
 * Edits or creates a parcel record (Gleba): its name, the linked Civil 3D parcel stored by handle,
 * and its projection settings. Both constructors load the drawing's parcels first, and the editing
 * constructor then fills the text box and combos from the existing record. The parcel can be
 * chosen from the list or by clicking it in the drawing. Salvar builds a new Gleba in Resultado
 * that keeps the original's identity fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Models;
using TopoSuite.Services;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;

namespace TopoSuite.Views
{
    public partial class GlebaWindow : Window
    {
        public Gleba Resultado { get; private set; }
        /// <summary>
        /// Supplies Id, ImovelId, Ordem and the saved handle; it is an empty Gleba when creating a
        /// new record.
        /// </summary>
        private readonly Gleba _original;
        private List<ParcelItem> _parcelItems = new();

        public GlebaWindow()
        {
            InitializeComponent();
            _original = new Gleba { };
            CarregarParcels();
        }

        public GlebaWindow(Gleba existente)
        {
            InitializeComponent();
            _original = existente;
            CarregarParcels();
            PreencherFormulario();
        }

        private void CarregarParcels()
        {
            // Any failure while reading the drawing is swallowed, leaving the previous list and
            // selection in place.
            try
            {
                // Each item keeps the parcel's ObjectId, used to match drawing picks, and its
                // handle, which is what gets saved.
                _parcelItems = CivilReader.ListarParcelsComHandle()
                    .Select(p => new ParcelItem { Id = p.Id, Nome = p.Nome, Handle = p.Handle })
                    .ToList();
                CmbParcelCivil.ItemsSource = _parcelItems;
                CmbParcelCivil.DisplayMemberPath = "Nome";

                // Seleciona pelo handle salvo
                if (!string.IsNullOrEmpty(_original.DwgHandle))
                {
                    // Reselection always uses the saved handle, so Atualizar discards a selection
                    // made since opening and returns to the stored parcel.
                    var sel = _parcelItems.FirstOrDefault(p => p.Handle == _original.DwgHandle);
                    if (sel != null) CmbParcelCivil.SelectedItem = sel;
                }
            }
            catch { }
        }

        private void BtnAtualizarParcels_Click(object sender, RoutedEventArgs e)
            => CarregarParcels();

        private void BtnSelecionarParcela_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var ed = doc.Editor;

                // Oculta a janela temporariamente para o usuário clicar no AutoCAD
                this.Hide();

                // The dialog is hidden while the editor waits for a pick, and AddAllowedClass with
                // exactMatch true accepts only Parcel entities.
                var opts = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(
                    "\nClique na parcela (ESC para cancelar): ");
                opts.SetRejectMessage("\nObjeto não é uma parcela.");
                opts.AddAllowedClass(typeof(Autodesk.Civil.DatabaseServices.Parcel), true);

                var res = ed.GetEntity(opts);

                // Restaura a janela
                this.Show();
                // The dialog is shown again before the status check, so ESC or a failed pick also
                // restores it.
                this.Activate();

                if (res.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

                // The match is by ObjectId against the loaded list, so a parcel created after
                // loading is not found until Atualizar reloads the list.
                var found = _parcelItems.FirstOrDefault(p => p.Id == res.ObjectId);
                if (found != null)
                    CmbParcelCivil.SelectedItem = found;
                else
                    MessageBox.Show("Parcela não encontrada na lista.", "SIGEF",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Restores the dialog when the pick throws, since it may still be hidden at that
                // point.
                this.Show();
                this.Activate();
                MessageBox.Show($"Erro: {ex.Message}", "SIGEF",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PreencherFormulario()
        {
            TxtNomeGleba.Text = _original.NomeGleba;
            SelecionarComboItem(CmbMeridianoCentral, _original.MeridianoCentral);
            SelecionarComboItem(CmbHemisferio, _original.Hemisferio);
            SelecionarComboItem(CmbTipoLado, _original.TipoLado);
        }

        /// <summary>
        /// Selects the item whose text equals valor, otherwise the first item; an empty
        /// MeridianoCentral therefore shows "-33" rather than the XAML default "-45".
        /// </summary>
        private static void SelecionarComboItem(ComboBox cmb, string valor)
        {
            foreach (ComboBoxItem item in cmb.Items)
            {
                if (item.Content?.ToString() == valor)
                {
                    cmb.SelectedItem = item;
                    return;
                }
            }
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
        }

        private void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtNomeGleba.Text))
            {
                MessageBox.Show("Informe o nome da gleba.", "SIGEF",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // With no parcel selected, an empty handle is saved and the record is no longer linked
            // to a drawing parcel.
            var parcelSel = CmbParcelCivil.SelectedItem as ParcelItem;
            // The fallback values apply only when a combo has no selection, and Trim strips
            // surrounding spaces from the name.
            Resultado = new Gleba
            {
                Id                 = _original.Id,
                ImovelId           = _original.ImovelId,
                Ordem              = _original.Ordem,
                NomeGleba          = TxtNomeGleba.Text.Trim(),
                DwgHandle          = parcelSel?.Handle ?? "",
                MeridianoCentral   = (CmbMeridianoCentral.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "-45",
                Hemisferio         = (CmbHemisferio.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Sul",
                TipoLado           = (CmbTipoLado.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Externo"
            };
            DialogResult = true;
            Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
