/*
 * Holds one tract vertex with projected coordinates, geographic coordinates and their text forms.
 * It also carries positional precisions, survey method, limit type and this vertex's own neighbour
 * details. Properties that a grid edits raise PropertyChanged. Id, Este, Norte, Altitude, Latitude
 * and Longitude do not, so code changing them will not refresh a bound view. LatGMS and LonGMS are
 * not derived from Latitude and Longitude here, so whoever sets one must keep the other in step.
 */
using System.ComponentModel;

namespace TopoSuite.Models
{
    public class VerticeGleba : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string prop) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        public int Id { get; set; }
        public int GlebaId { get; set; }
        public int Ordem { get; set; }
        public string Codigo { get; set; } = "";

        public double Este { get; set; }
        public double Norte { get; set; }
        public double Altitude { get; set; }

        /// <summary>
        /// Plain values with no notification and no link to LatGMS or LonGMS.
        /// </summary>
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        private string _latGMS = "";
        public string LatGMS
        {
            get => _latGMS;
            set { _latGMS = value; Notify(nameof(LatGMS)); }
        }

        private string _lonGMS = "";
        public string LonGMS
        {
            get => _lonGMS;
            set { _lonGMS = value; Notify(nameof(LonGMS)); }
        }

        private int? _confrontanteId;
        /// <summary>
        /// Null means no neighbour is linked to this vertex.
        /// </summary>
        public int? ConfrontanteId
        {
            get => _confrontanteId;
            set { _confrontanteId = value; Notify(nameof(ConfrontanteId)); }
        }

        // Precisões posicionais do vertice.
        private double _sigmaE = 0.1;
        /// <summary>
        /// New vertices start with 0.1 for both horizontal sigmas and 0.3 for the vertical one. The
        /// setters accept any value, including zero or negative.
        /// </summary>
        public double SigmaE
        {
            get => _sigmaE;
            set { _sigmaE = value; Notify(nameof(SigmaE)); }
        }

        private double _sigmaN = 0.1;
        public double SigmaN
        {
            get => _sigmaN;
            set { _sigmaN = value; Notify(nameof(SigmaN)); }
        }

        private double _sigmaH = 0.3;
        public double SigmaH
        {
            get => _sigmaH;
            set { _sigmaH = value; Notify(nameof(SigmaH)); }
        }

        private string _metodo = "";
        public string Metodo
        {
            get => _metodo;
            set { _metodo = value; Notify(nameof(Metodo)); }
        }

        private string _tipoLimite = "";
        public string TipoLimite
        {
            get => _tipoLimite;
            set { _tipoLimite = value; Notify(nameof(TipoLimite)); }
        }

        // Confrontação individual deste vértice.
        private string _cnsConf = "";
        /// <summary>
        /// These per-vertex neighbour fields default to empty and are independent of
        /// ConfrontanteId.
        /// </summary>
        public string CnsConf
        {
            get => _cnsConf;
            set { _cnsConf = value; Notify(nameof(CnsConf)); }
        }

        private string _matriculaConf = "";
        public string MatriculaConf
        {
            get => _matriculaConf;
            set { _matriculaConf = value; Notify(nameof(MatriculaConf)); }
        }

        private string _descritivoConf = "";
        public string DescritivoConf
        {
            get => _descritivoConf;
            set { _descritivoConf = value; Notify(nameof(DescritivoConf)); }
        }

    }

}
