/*
 * Holds the add-in's preferences as public properties whose initializers are the defaults, and
 * saves and loads the whole object as settings.json in the TopoSuite application-data folder with
 * System.Text.Json. Carregar returns a fresh default instance when the file is missing, unreadable
 * or invalid. Salvar writes the current values and silently ignores any failure. A property absent
 * from the file keeps its initializer value, because deserialization starts from the parameterless
 * constructor.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace TopoSuite.Services
{
    /// <summary>
    /// Configurações globais do plugin, guardadas em %APPDATA%\TopoSuite\settings.json
    /// </summary>
    public class PluginSettings
    {
        private static readonly string _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TopoSuite", "settings.json");

        // ── Propriedades persistidas ──────────────────────────────────
        public bool ModoGeografico     { get; set; }
        public int DecCoordenadas      { get; set; } = 2;
        public int DecCota             { get; set; } = 2;
        public int DecSigma            { get; set; } = 2;
        /// <summary>
        /// These defaults match the ones OdsImportService uses for a perimetro sheet whose meridian
        /// or hemisphere cells are blank.
        /// </summary>
        public string MeridianoCentralUltimo { get; set; } = "-45";
        public string HemisferioUltimo       { get; set; } = "Sul";
        public string CaminhoPapelTimbrado   { get; set; } = "";
        public int  DescritivoTemplate { get; set; } = 0;
        public string TemplatesFolder  { get; set; } = "";
        public string UltimoTemplate   { get; set; } = "";
        public string TemplatePadrao   { get; set; } = "padrao_toposuite.tmpl";

        /// <summary>Distância máxima (m) para procurar alinhamento mais próximo. Default 15m.</summary>
        public double OffsetBuscaAlinhamento { get; set; } = 15.0;

        /// <summary>Template de endereço. Variáveis: {rua} {quadra} {lote}</summary>
        public string TemplateEndereco { get; set; } = "{rua}, Quadra {quadra}, Lote {lote}";

        /// <summary>Nomes das layers DXF mapeadas como FRENTE. Default: FRENTE</summary>
        public string LayerFrente { get; set; } = "FRENTE";

        /// <summary>Nomes das layers DXF mapeadas como FUNDOS. Default: FUNDOS</summary>
        public string LayerFundos { get; set; } = "FUNDOS";

        // Preferencias de import TXT (memoria entre sessoes)
        /// <summary>Ordem customizada das colunas no import de TXT genérico.</summary>
        public string[] ImportTxtOrdemColunas { get; set; } = new[] { "Nome", "Este", "Norte", "Cota", "SigmaE", "SigmaN", "SigmaZ", "Descricao" };
        /// <summary>
        /// These two store an index, 0 by default, not a separator character.
        /// </summary>
        public int  ImportTxtSepColunaIdx  { get; set; } = 0;
        public int  ImportTxtSepDecimalIdx { get; set; } = 0;
        public bool ImportTxtPularCabecalho { get; set; } = false;

        /// <summary>Última versão que o utilizador optou por não ver aviso de update.</summary>
        public string VersaoIgnorada { get; set; } = "";

        // ── Mapas satélite ────────────────────────────────────────────

        /// <summary>Provedor principal de imagens de satélite. Padrão: "google".</summary>
        public string ProvedorMapaPreferido { get; set; } = "google";

        /// <summary>Provedor de fallback.</summary>
        public string ProvedorMapaFallback { get; set; } = "esri";

        /// <summary>Último modo da camada.</summary>
        public string UltimoModoCamada { get; set; } = "satelite";

        /// <summary>Camadas WMS activas no visualizador.</summary>
        public string[] CamadasWmsAtivas { get; set; } = Array.Empty<string>();

        /// <summary>Dias de validade do cache WMS.</summary>
        public int WmsCacheValidadeDias { get; set; } = 30;

        /// <summary>Último BBox do visualizador.</summary>
        public double[] UltimoBboxVisualizador { get; set; }

        /// <summary>
        /// Deserialization goes through this constructor and the property initializers, so a
        /// property with no initializer, such as UltimoBboxVisualizador, stays null until it is
        /// set.
        /// </summary>
        public PluginSettings() { }

        public static PluginSettings Carregar()
        {
            try
            {
                if (File.Exists(_path))
                {
                    string json = File.ReadAllText(_path);
                    // Default options match property names case-sensitively, so the names must
                    // have the casing Salvar writes. A JSON null literal deserializes to null and
                    // is replaced by a default instance.
                    return JsonSerializer.Deserialize<PluginSettings>(json) ?? new PluginSettings();
                }
            }
            catch { }
            return new PluginSettings();
        }

        public void Salvar()
        {
            try
            {
                string dir = Path.GetDirectoryName(_path)!;
                Directory.CreateDirectory(dir);
                var opts = new JsonSerializerOptions { WriteIndented = true };
                // The whole object is serialized on every save, so a Carregar followed by Salvar
                // keeps every property, including ones this session never touched.
                File.WriteAllText(_path, JsonSerializer.Serialize(this, opts));
            }
            catch { }
        }
    }
}
