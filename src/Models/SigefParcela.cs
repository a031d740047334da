/*
 * Represents one parcel from a public registry: text fields, plus a boundary as a list of
 * coordinate pairs. Only Selecionada raises PropertyChanged, so a bound selection check box stays
 * current. Edits to the other fields are not announced.
 */
using System.ComponentModel;
using System.Collections.Generic;

namespace TopoSuite.Models
{
    public class SigefParcela : INotifyPropertyChanged
    {
        public string ParcelaCodigo { get; set; } = "";
        public string NomeArea { get; set; } = "";
        public string Status { get; set; } = "";
        public string SituacaoImovel { get; set; } = "";
        public string CodigoImovel { get; set; } = "";
        /// <summary>
        /// Kept as text with no parsing, so any date logic must parse it itself.
        /// </summary>
        public string DataAprovacao { get; set; } = "";
        public string RegistroMunicipio { get; set; } = "";
        public string Uf { get; set; } = "";
        public string Rt { get; set; } = "";
        public string RegistroMatricula { get; set; } = "";
        /// <summary>
        /// Latitude comes first in each pair, so code that needs x,y order must swap them. The list
        /// starts empty rather than null.
        /// </summary>
        public List<(double lat, double lon)> Vertices { get; set; } = new List<(double lat, double lon)>();

        private bool _selecionada;
        public bool Selecionada { get => _selecionada; set { _selecionada = value; OnPropertyChanged(nameof(Selecionada)); } }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
