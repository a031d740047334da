/*
 * Shows one urban lot's boundary sides in an editable grid, and reads and stores them through
 * DatabaseService and the Civil 3D readers. On load, saved segments become view models, which get
 * their distance, bearing and neighbour fields from AtualizarCamposCalculados. "Ler Vértices"
 * reads the linked parcel's vertices, area and neighbours, then builds one segment per side,
 * closing the ring. It saves and reloads those segments before rebuilding the grid. Each view
 * model wraps its stored segment, so grid edits and the side buttons write into the same objects.
 * Save turns grid values that differ from the resolved neighbour data into overrides.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TopoSuite.Models;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class LoteDetalheWindow : Window
    {
        /// <summary>
        /// The lot being edited; the parcel reader updates its area and perimeter, and Save updates
        /// its meridian and hemisphere.
        /// </summary>
        private readonly ImovelUrbano _imovel;
        /// <summary>
        /// The grid's item source: one view model per stored segment, in the order of
        /// _segmentosBanco.
        /// </summary>
        private readonly ObservableCollection<SegmentoViewModelUrbano> _segmentos = new();
        /// <summary>
        /// The segment rows as last read from the database; ReconstruirView builds the grid from
        /// this list.
        /// </summary>
        private List<SegmentoLoteUrbano> _segmentosBanco = new();

        public LoteDetalheWindow(ImovelUrbano imovel)
        {
            InitializeComponent();
            _imovel = imovel;
            GridSegmentos.ItemsSource = _segmentos;

            TxtTitulo.Text = "Vértices — " + imovel.DisplayNome;
            TxtMC.Text = imovel.MeridianoCentral;
            // Any hemisphere value other than "Norte" selects "Sul" (index 0).
            CmbHemisferio.SelectedIndex = imovel.Hemisferio == "Norte" ? 1 : 0;
            CmbDescritivo.SelectedIndex = 0;

            // Runs after the defaults above, so a saved descriptive mode replaces index 0.
            CarregarDoBanco();
        }

        // ---------------------------------------------------------
        // CARGA
        // ---------------------------------------------------------
        private void CarregarDoBanco()
        {
            _segmentosBanco = DatabaseService.ListarSegmentosLoteUrbano(_imovel.Id);
            if (_segmentosBanco.Count > 0)
            {
                // The mode of the first saved segment picks the combo entry, limited to the five
                // items, so a stored 7 selects index 4.
                CmbDescritivo.SelectedIndex = Math.Clamp(_segmentosBanco[0].DescritivoModo, 0, 4);
                ReconstruirView();
            }
            AtualizarResumo();
        }

        // ---------------------------------------------------------
        // LER VÉRTICES DO CIVIL 3D
        // ---------------------------------------------------------
        private void BtnLerVertices_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_imovel.DwgHandle))
            {
                MessageBox.Show("Este imóvel não está vinculado a uma parcela do Civil 3D.",
                    "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Localiza a parcela vinculada pelo handle
            var parcelaUrbana = CivilReaderUrbano.ListarParcelasComSite()
                .FirstOrDefault(p => p.Handle == _imovel.DwgHandle);

            // When no parcel carries the stored handle, this null Id check stops the read.
            if (parcelaUrbana.Id.IsNull)
            {
                MessageBox.Show("Parcela vinculada não encontrada no DWG.",
                    "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var (vertices, area, perimetro) = CivilReader.LerVerticesLoteUrbanoComBulge(parcelaUrbana.Id);
            if (vertices.Count == 0)
            {
                MessageBox.Show("Não foi possível ler os vértices da parcela.",
                    "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Area and perimetro are stored at once, before the segments, so the summary uses them
            // even if later steps stop.
            _imovel.AreaParcelM2 = area;
            _imovel.PerimetroParcelM = perimetro;
            DatabaseService.SalvarImovelUrbano(_imovel);

            var settings = PluginSettings.Carregar();
            var verticesXY = vertices.Select(v => (x: v.X, y: v.Y)).ToList();
            var confrontantes = CivilReaderUrbano.LerConfrontantesPorSegmentoUrbano(
                parcelaUrbana.Id, verticesXY, settings.OffsetBuscaAlinhamento);

            // Old rows are keyed by Ordem, so preserved edits follow position: if the vertex count
            // changes, side 3's edits land on whatever is now side 3.
            var existentes = _segmentosBanco.ToDictionary(s => s.Ordem, s => s);
            // The question is asked only when saved segments exist; otherwise the new rows replace
            // nothing.
            bool preservar = existentes.Count > 0 &&
                MessageBox.Show("Já existem segmentos salvos. Preservar edições manuais (CNS/Matrícula/Descritivo personalizado)?",
                    "Ler Vértices", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

            var registros = new List<SegmentoLoteUrbano>();
            int n = vertices.Count;
            int modoAtual = CmbDescritivo.SelectedIndex;

            for (int i = 0; i < n; i++)
            {
                // Wraps the last vertex back to the first, so with n = 4, side 3 runs from vertex
                // 3 to vertex 0 and the polygon closes.
                int j = (i + 1) % n;
                var vi = vertices[i];
                var vj = vertices[j];
                var (dist, az) = CivilReader.CalcularSegmentoUtm(vi.X, vi.Y, vj.X, vj.Y);

                // The bulge comes from the start vertex, so an arc belongs to the side that leaves
                // that vertex.
                var seg = new SegmentoLoteUrbano
                {
                    ImovelUrbanoId = _imovel.Id,
                    Ordem = i,
                    VerticeInicio = vi.Codigo,
                    VerticeFim = vj.Codigo,
                    EsteInicio = vi.X, NorteInicio = vi.Y, AltitudeInicio = vi.Altitude,
                    EsteFim = vj.X, NorteFim = vj.Y, AltitudeFim = vj.Altitude,
                    Bulge = vi.Bulge,
                    DescritivoModo = modoAtual
                };

                // Only user-owned fields are carried over; coordinates and neighbour data always
                // come from the new read.
                if (preservar && existentes.TryGetValue(i, out var antigo))
                {
                    seg.Tipo = antigo.Tipo;
                    seg.CnsOverride = antigo.CnsOverride;
                    seg.MatriculaOverride = antigo.MatriculaOverride;
                    seg.DescritivoOverride = antigo.DescritivoOverride;
                    seg.DescritivoModo = antigo.DescritivoModo;
                }

                if (confrontantes.TryGetValue(i, out var con))
                {
                    seg.ConfrontanteTipo = con.Tipo;
                    // Free text is kept only for alignments; for other neighbour types it is
                    // cleared.
                    seg.ConfrontanteTextoLivre = con.Tipo == "alinhamento" ? con.NomeAlinhamento : "";
                    if (con.Tipo == "parcela" && !string.IsNullOrWhiteSpace(con.DwgHandle))
                    {
                        var imovelVizinho = DatabaseService.ObterImovelUrbanoPorHandle(con.DwgHandle);
                        // A neighbour parcel with no record yet is saved as an external property,
                        // so the segment can point at its Id.
                        if (imovelVizinho == null)
                        {
                            imovelVizinho = new ImovelUrbano
                            {
                                DwgHandle = con.DwgHandle,
                                SiteName = "",
                                NomeParcela = con.ParcelName,
                                NomeImovel = con.ParcelName,
                                Externo = true
                            };
                            imovelVizinho.Id = DatabaseService.SalvarImovelUrbano(imovelVizinho);
                        }
                        seg.ConfrontanteImovelUrbanoId = imovelVizinho.Id;
                    }
                }

                registros.Add(seg);
            }

            // Replaces the lot's stored segments, then reads them back so the grid shows what the
            // database holds.
            DatabaseService.SalvarSegmentosLoteUrbano(_imovel.Id, registros);
            _segmentosBanco = DatabaseService.ListarSegmentosLoteUrbano(_imovel.Id);
            ReconstruirView();
            AtualizarResumo();
        }

        private void ReconstruirView()
        {
            // Clears the grid and rebuilds every view model from the stored rows, recalculating
            // each one.
            _segmentos.Clear();
            foreach (var seg in _segmentosBanco)
            {
                var vm = new SegmentoViewModelUrbano(seg);
                AtualizarCamposCalculados(vm);
                _segmentos.Add(vm);
            }
        }

        // ---------------------------------------------------------
        // CAMPOS CALCULADOS
        // ---------------------------------------------------------
        private void AtualizarCamposCalculados(SegmentoViewModelUrbano vm)
        {
            var s = vm.Segmento;
            // The straight azimuth and distance are always computed; the distance is replaced when
            // the side is an arc.
            var (dist, az) = CivilReader.CalcularSegmentoUtm(s.EsteInicio, s.NorteInicio, s.EsteFim, s.NorteFim);

            double distancia = dist;

            // Bulges smaller than the tolerance count as straight sides, so float noise does not
            // turn a line into an arc.
            if (Math.Abs(s.Bulge) > 0.000000001)
            {
                // Arco: comprimento e raio a partir do bulge da polilinha
                double ddE = s.EsteFim - s.EsteInicio;
                double ddN = s.NorteFim - s.NorteInicio;
                double corda = Math.Sqrt(ddE * ddE + ddN * ddN);
                // The bulge is the tangent of a quarter of the included angle. With bulge 1, ang =
                // π, a semicircle; a 10 m chord gives raio = 10 / (2·sin(π/2)) = 5 and distancia =
                // 5π ≈ 15,71.
                double ang = 4.0 * Math.Atan(Math.Abs(s.Bulge));
                double raio = corda / (2.0 * Math.Sin(ang / 2.0));
                distancia = raio * ang;
                vm.Azimute = $"ARCO R={raio:F2}m";
            }
            else
            {
                vm.Azimute = FormatarAzimute(az);
            }
            // The invariant format is used, then the point is swapped for a comma, so 12.5 shows
            // as "12,50" whatever the system culture.
            vm.Distancia = distancia.ToString("F2", CultureInfo.InvariantCulture).Replace('.', ',');

            var (cns, mat, desc) = ResolverDadosConfrontante(s);
            // A null override means "use the resolved value"; any non-null override, even an empty
            // one, wins.
            vm.Cns = s.CnsOverride ?? cns;
            vm.Matricula = s.MatriculaOverride ?? mat;
            vm.Descritivo = s.DescritivoOverride ?? desc;
        }

        private static string FormatarAzimute(double deg)
        {
            // Splits decimal degrees into degrees, minutes and rounded seconds. With 45.99999, min
            // is 59 and the seconds round to 60, then roll over twice to give "046°00'00\"". With
            // 123.5 the result is "123°30'00\"".
            int g = (int)Math.Floor(deg);
            double restGrau = (deg - g) * 60.0;
            int min = (int)Math.Floor(restGrau);
            int sec = (int)Math.Round((restGrau - min) * 60.0);
            if (sec == 60) { sec = 0; min++; }
            if (min == 60) { min = 0; g++; }
            return $"{g:D3}°{min:D2}'{sec:D2}\"";
        }

        private (string cns, string matricula, string descritivo) ResolverDadosConfrontante(SegmentoLoteUrbano s)
        {
            // Alignments and manual neighbours have no registry data, so only their free text is
            // returned, as the descriptive.
            if (s.ConfrontanteTipo == "alinhamento" || s.ConfrontanteTipo == "manual")
            {
                return ("", "", s.ConfrontanteTextoLivre);
            }
            if (s.ConfrontanteTipo == "parcela" && s.ConfrontanteImovelUrbanoId is int imovelId)
            {
                var imovelVizinho = DatabaseService.ObterImovelUrbano(imovelId);
                if (imovelVizinho == null) return ("", "", "");
                var proprietarios = DatabaseService.ListarProprietariosUrbanos(imovelVizinho.Id);
                // The owner marked Responsavel is preferred; otherwise the first owner is used,
                // and with none every name field is empty.
                var p = proprietarios.FirstOrDefault(x => x.Responsavel) ?? proprietarios.FirstOrDefault();
                string nome = p?.Nome ?? "";
                // PJ owners supply their CNPJ; every other type supplies its CPF.
                string doc = p?.Tipo == "PJ" ? (p.Cnpj ?? "") : (p?.Cpf ?? "");
                string nomeImovel = !string.IsNullOrWhiteSpace(imovelVizinho.NomeImovel)
                    ? imovelVizinho.NomeImovel
                    : imovelVizinho.NomeParcela;

                // The indexes follow CmbDescritivo's item order. Modes 1 to 3 fall back to the
                // owner's name when the property name or document is blank. For example, mode 3
                // with both present gives "property - owner".
                string descritivo = s.DescritivoModo switch
                {
                    1 => string.IsNullOrWhiteSpace(nomeImovel) ? nome : nomeImovel,
                    2 => string.IsNullOrWhiteSpace(doc) ? nome : $"{nome} - {doc}",
                    3 => string.IsNullOrWhiteSpace(nomeImovel) ? nome : $"{nomeImovel} - {nome}",
                    4 => "",
                    _ => nome
                };

                return (imovelVizinho.CnsCartorio ?? "", imovelVizinho.NumeroDocumento, descritivo);
            }
            return ("", "", "");
        }

        private void AtualizarResumo()
        {
            // With no rows, a prompt to read the vertices replaces the area/perimeter line.
            if (_segmentos.Count == 0)
            {
                TxtResumo.Text = "Sem vértices lidos — clique em Ler Vértices.";
                return;
            }
            TxtResumo.Text =
                $"Área: {_imovel.AreaParcelM2:F2} m²   Perímetro: {_imovel.PerimetroParcelM:F2} m   Vértices: {_segmentos.Count}";
        }

        // ---------------------------------------------------------
        // MODO DO DESCRITIVO
        // ---------------------------------------------------------
        private void BtnLado_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the side value, which must be one of TiposLado so the edit
            // combo can show it.
            if (sender is not Button btn || btn.Tag is not string lado) return;
            // Only selected rows change, and nothing reaches the database until Save.
            foreach (var sel in GridSegmentos.SelectedItems)
            {
                if (sel is SegmentoViewModelUrbano vm)
                {
                    vm.Tipo = lado;
                    vm.Segmento.Tipo = lado;
                }
            }
        }

        private void BtnAplicarDescritivo_Click(object sender, RoutedEventArgs e)
        {
            int modo = CmbDescritivo.SelectedIndex;
            int aplicados = 0, preservados = 0;
            foreach (var vm in _segmentos)
            {
                // Every row gets the new mode. Rows with a non-blank descriptive override keep
                // their text and are only counted.
                vm.Segmento.DescritivoModo = modo;
                if (!string.IsNullOrWhiteSpace(vm.Segmento.DescritivoOverride))
                    preservados++;
                else
                {
                    AtualizarCamposCalculados(vm);
                    aplicados++;
                }
            }
            MessageBox.Show($"Descritivo aplicado — recalculados: {aplicados}, preservados (override manual): {preservados}.",
                "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            foreach (var vm in _segmentos)
            {
                vm.Segmento.Tipo = vm.Tipo;
                // The mode is set before resolving, so the comparison below uses the mode being
                // saved.
                vm.Segmento.DescritivoModo = CmbDescritivo.SelectedIndex;
                var (cns, mat, desc) = ResolverDadosConfrontante(vm.Segmento);
                // Only values that differ from what the neighbour data gives become overrides. If
                // a cell is edited back to the resolved value, the override clears to null, and
                // later changes to the neighbour flow through again.
                vm.Segmento.CnsOverride = vm.Cns != cns ? vm.Cns : null;
                vm.Segmento.MatriculaOverride = vm.Matricula != mat ? vm.Matricula : null;
                vm.Segmento.DescritivoOverride = vm.Descritivo != desc ? vm.Descritivo : null;
            }

            _imovel.MeridianoCentral = TxtMC.Text.Trim();
            _imovel.Hemisferio = (CmbHemisferio.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Sul";
            DatabaseService.SalvarImovelUrbano(_imovel);

            // Saves the very segment objects the view models wrap, including Tipo and override
            // changes made above.
            DatabaseService.SalvarSegmentosLoteUrbano(_imovel.Id,
                _segmentos.Select(vm => vm.Segmento).ToList());

            MessageBox.Show("Salvo.", "Lote Urbano", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();
    }

    // ========== VIEW MODEL DO SEGMENTO ==========
    public class SegmentoViewModelUrbano : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        public TopoSuite.Models.SegmentoLoteUrbano Segmento { get; }
        /// <summary>
        /// The choices for the Lado edit combo; the empty string means no side assigned.
        /// </summary>
        public string[] TiposLado { get; } = { "", "FRENTE", "DIREITO", "FUNDO", "ESQUERDO", "LATERAL" };

        /// <summary>
        /// Distancia and Azimute are set by the window's calculation before the row is added to the
        /// grid; their setters raise no change notification.
        /// </summary>
        public string Distancia { get; set; } = "";
        public string Azimute { get; set; } = "";

        private string _tipo = "";
        private string _cns = "";
        private string _matricula = "";
        private string _descritivo = "";

        /// <summary>
        /// Only Tipo is copied from the segment. Cns, Matricula and Descritivo stay empty until the
        /// window fills them with resolved or override values.
        /// </summary>
        public SegmentoViewModelUrbano(TopoSuite.Models.SegmentoLoteUrbano s)
        {
            Segmento = s;
            _tipo = s.Tipo;
        }

        public string De => Segmento.VerticeInicio;
        public string Para => Segmento.VerticeFim;

        public string Tipo
        {
            get => _tipo;
            // Null becomes "", and the value is written through to the wrapped segment, so a combo
            // edit changes the stored side at once.
            set { _tipo = value ?? ""; Segmento.Tipo = _tipo; Notify(nameof(Tipo)); }
        }

        public string Cns
        {
            get => _cns;
            // Like the other editable text fields, null is stored as "" so Save compares strings,
            // never null.
            set { _cns = value ?? ""; Notify(nameof(Cns)); }
        }

        public string Matricula
        {
            get => _matricula;
            set { _matricula = value ?? ""; Notify(nameof(Matricula)); }
        }

        public string Descritivo
        {
            get => _descritivo;
            set { _descritivo = value ?? ""; Notify(nameof(Descritivo)); }
        }
    }
}
