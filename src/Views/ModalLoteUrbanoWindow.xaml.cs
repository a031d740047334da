/*
 * Row model for a parcel selection list. Each row carries the parcel's ObjectId, its names and its
 * vertex count. It raises PropertyChanged so that bound views refresh when the selected flag or
 * the pick order changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using TopoSuite.Models;
using TopoSuite.Services;

using ADoc = Autodesk.AutoCAD.ApplicationServices.Document;

namespace TopoSuite.Views
{
    public class ParcelaSelecaoViewModel : INotifyPropertyChanged
    {
        public Autodesk.AutoCAD.DatabaseServices.ObjectId Id { get; set; }
        public string Nome { get; set; } = "";
        public int    QtdVertices { get; set; }
        public string SiteName    { get; set; } = "";
        public string ParcelName  { get; set; } = "";
        public string NomeExibicao { get; set; } = "";

        private bool _selecionada;
        public bool Selecionada
        {
            get => _selecionada;
            // Raises the change notification on every assignment, even when the value is the same.
            set { _selecionada = value; Notify(nameof(Selecionada)); Notify(nameof(OrdemFmt)); }
        }

        private int _ordem;
        public int Ordem
        {
            get => _ordem;
            // Also notifies OrdemFmt, the display text derived from the order.
            set { _ordem = value; Notify(nameof(Ordem)); Notify(nameof(OrdemFmt)); }
        }

        /// <summary>
        /// Empty unless the parcel is selected and has a positive order; for example, a selected
        /// row with Ordem 3 shows "3", and one with Ordem 0 shows nothing.
        /// </summary>
        public string OrdemFmt => _selecionada && _ordem > 0 ? _ordem.ToString() : "";

        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string prop) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
