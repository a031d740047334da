/*
 * Represents one Civil 3D COGO point in a renaming list. It holds the point's position, current
 * name and ObjectId, with a proposed new name and a flag saying whether to apply it. Only Tipo,
 * NomeNovo and Renomear notify.
 */
using System.ComponentModel;

namespace TopoSuite.Models
{
    public class VerticeRenomeado : INotifyPropertyChanged
    {
        public double Este { get; set; }
        public double Norte { get; set; }

        private string _tipo = "P";
        public string Tipo
        {
            get => _tipo;
            set { _tipo = value; OnPropertyChanged(nameof(Tipo)); }
        }

        private string _nomeNovo = "";
        public string NomeNovo
        {
            get => _nomeNovo;
            set { _nomeNovo = value; OnPropertyChanged(nameof(NomeNovo)); }
        }

        private bool _renomear = true;
        public bool Renomear
        {
            get => _renomear;
            // Also announces NomeNovo, so anything bound to NomeNovo reads it again when the flag
            // flips.
            set { _renomear = value; OnPropertyChanged(nameof(Renomear)); OnPropertyChanged(nameof(NomeNovo)); }
        }

        public string NomeAtual { get; set; } = "";
        /// <summary>
        /// An AutoCAD ObjectId holds only for the open drawing session it came from, so the entry
        /// must be used before that drawing closes.
        /// </summary>
        public Autodesk.AutoCAD.DatabaseServices.ObjectId CogoPointId { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The caller name is only a fallback, since every setter here passes nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string p = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
