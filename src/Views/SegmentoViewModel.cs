/*
 * Holds one boundary segment of a gleba as a grid row. Geometry (start and end vertices, distance,
 * azimuth and arc data) is set through plain properties. The user-editable text fields raise
 * PropertyChanged so two-way grid bindings stay in sync. The formatted columns are worked out from
 * the geometric values on every read rather than stored.
 */
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    /// <summary>
    /// ViewModel de um segmento para exibição na grade do painel.
    /// Mantém o estado editável de um segmento da gleba em memória.
    /// </summary>
    public class SegmentoViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private int _descritivoModo;

        /// <summary>ID do 1º imóvel urbano confrontante (atravessamento de rua).</summary>
        public int ConfrontanteUrbanoId { get; set; }

        // ── Dados geométricos ─────────────────────────────────────────────────

        public VerticeGleba? VerticeInicio { get; set; }
        public VerticeGleba? VerticeFim { get; set; }

        /// <summary>
        /// Gives an empty string instead of null when a vertex is missing, so the bound column
        /// shows a blank cell.
        /// </summary>
        public string VerticeInicioCodigo => VerticeInicio?.Codigo ?? "";
        public string VerticeFimCodigo    => VerticeFim?.Codigo    ?? "";

        /// <summary>
        /// Handle do DBCONFRONTANTE no DWG.
        /// </summary>
        public string ConfrontanteDwgHandle { get; set; } = "";

        public double Distancia  { get; set; }
        public double AzimuteDeg { get; set; }

        /// <summary>
        /// When IsArco is true the segment is shown by its radius instead of its azimuth; Bulge and
        /// SentidoHorario are carried along but not read here.
        /// </summary>
        public bool   IsArco      { get; set; }
        public double Bulge       { get; set; }
        public double Raio        { get; set; }
        public bool   SentidoHorario { get; set; }

        // ── Informações formatadas (somente leitura) ──────────────────────────

        private static string FmtBr(double v, int casas = 2) =>
            System.Math.Round(v, casas, System.MidpointRounding.AwayFromZero)
                .ToString($"F{casas}", System.Globalization.CultureInfo.InvariantCulture)
                .Replace('.', ',');

        /// <summary>
        /// FmtBr rounds half away from zero, prints with invariant culture and then swaps the dot
        /// for a comma, so 1234.5678 becomes "1234,57"; no thousands separator is added.
        /// </summary>
        public string DistanciaFormatada => FmtBr(Distancia, 2);
        /// <summary>
        /// Arcs show "ARCO R=" plus the radius, so Raio 15.256 gives "ARCO R=15,26m"; straight
        /// segments are formatted by MemorialDescritivoService.FormatarAzimute with its second
        /// argument true.
        /// </summary>
        public string AzimutFormatado    =>
            IsArco ? $"ARCO R={FmtBr(Raio, 2)}m"
                   : MemorialDescritivoService.FormatarAzimute(AzimuteDeg, true);

        // ── Campos editáveis pelo usuário ─────────────────────────────────────

        private string _tipo = "FRENTE";
        public  string Tipo
        {
            get => _tipo;
            // Each editable setter raises PropertyChanged on every assignment, even when the value
            // is unchanged.
            set { _tipo = value; Notify(nameof(Tipo)); }
        }

        private string _confrontante = "";
        public  string Confrontante
        {
            get => _confrontante;
            set { _confrontante = value; Notify(nameof(Confrontante)); }
        }

        /// <summary>CNS do imóvel do confrontante.</summary>
        private string _cns = "";
        public  string Cns
        {
            get => _cns;
            set { _cns = value; Notify(nameof(Cns)); }
        }

        /// <summary>Número da matrícula do imóvel do confrontante.</summary>
        private string _matricula = "";
        public  string Matricula
        {
            get => _matricula;
            set { _matricula = value; Notify(nameof(Matricula)); }
        }

        private string _descritivo = "";
        public  string Descritivo
        {
            get => _descritivo;
            set { _descritivo = value; Notify(nameof(Descritivo)); }
        }

        public int DescritivoModo
        {
            get => _descritivoModo;
            set { _descritivoModo = value; Notify(nameof(DescritivoModo)); }
        }

        // ── INotifyPropertyChanged ────────────────────────────────────────────

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Handlers get this instance as sender; nothing is raised when no one is subscribed.
        /// </summary>
        private void Notify(string prop) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(prop));
    }
}
