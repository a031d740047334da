/*
 * Hosts a template editor in which the WPF side owns the template files, the variable tree and the
 * level state, while a WebView2 page renders the template text as coloured chips in a
 * contenteditable area. Loading reads a .tmpl file and passes it escaped into the page's
 * setContent. Saving pulls getContent back as JSON and writes it under a "// Nome:" header line.
 * Double-clicking a tree item calls insertChip, insertBlock or insertConditional in the page.
 * Double-clicking a composite chip posts a "dblclick:" message back, which switches both the tree
 * and the page to a sub-template level. Every script call waits for _webReady, which is set only
 * after WebView2 initialisation succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using MessageBox = System.Windows.MessageBox;
using TopoSuite.Services;

namespace TopoSuite.Views
{
    public partial class TemplateEditorV2Window : Window
    {
        /// <summary>
        /// The member names must match the keys of AllVariables exactly, because CarregarVariaveis
        /// looks the list up with nivel.ToString(); a renamed member would find no key, and the
        /// tree would be left empty.
        /// </summary>
        private enum EditLevel { Principal, Memorial, Confrontante }
        /// <summary>
        /// Tracks which sub-template the page is editing, so that BtnVoltarNivel knows how far to
        /// step back; it is changed only alongside the matching enterSubEditor or exitSubEditor
        /// script call.
        /// </summary>
        private EditLevel _nivel = EditLevel.Principal;

        /// <summary>
        /// Read by the caller after the dialog closes; it is set only by BtnGerar_Click, together
        /// with GerarSolicitado and DialogResult = true.
        /// </summary>
        public string? TemplateSelecionadoCaminho { get; private set; }
        /// <summary>
        /// Stays false when the window is closed with Fechar or the title bar, so the caller can
        /// tell a generate request apart from a plain close.
        /// </summary>
        public bool GerarSolicitado { get; private set; }

        /// <summary>
        /// Kept index-aligned with CmbTemplate's items, since the combo is bound to the names of
        /// this same list; every handler maps SelectedIndex straight into it.
        /// </summary>
        private List<(string nome, string caminho)> _templates = new();
        /// <summary>
        /// Raised while CarregarTemplates rebinds the combo, so that the SelectionChanged events
        /// from setting ItemsSource and SelectedIndex do not load a template into the editor
        /// mid-refresh.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Guards every ExecuteScriptAsync call: scripts run only after initialisation succeeded
        /// and the editor page has been navigated to.
        /// </summary>
        private bool _webReady;

        // Mapa de variáveis: AllVariables[nível] = lista de (token, displayName, categoria, composto)
        private static readonly Dictionary<string, List<(string token, string display, string cat, bool comp)>> AllVariables = new()
        {
            ["Principal"] = new()
            {
                ("imovel.Nome", "Nome do Imóvel", "imovel", false),
                ("imovel.NaturezaServico", "Natureza Serviço", "imovel", false),
                ("imovel.Situacao", "Situação", "imovel", false),
                ("imovel.NaturezaArea", "Natureza Área", "imovel", false),
                ("imovel.TipoDocumento", "Tipo Documento", "imovel", false),
                ("imovel.Matricula", "Nº Documento/Matrícula", "imovel", false),
                ("imovel.CnsCartorio", "CNS Cartório", "imovel", false),
                ("imovel.Comarca", "Comarca", "imovel", false),
                ("imovel.Ccir", "CCIR", "imovel", false),
                ("imovel.Municipio", "Município", "imovel", false),
                ("imovel.UF", "UF", "imovel", false),
                ("imovel.NumeroArt", "ART", "imovel", false),
                ("prop.Nome", "Nome", "prop", false),
                ("prop.Cpf", "CPF", "prop", false),
                ("prop.Rg", "RG", "prop", false),
                ("prop.Nacionalidade", "Nacionalidade", "prop", false),
                ("prop.Profissao", "Profissão", "prop", false),
                ("prop.EstadoCivil", "Estado Civil", "prop", false),
                ("prop.RegimeBens", "Regime de Bens", "prop", false),
                ("prop.Endereco", "Endereço", "prop", false),
                ("prop.NomePai", "Nome do Pai", "prop", false),
                ("prop.NomeMae", "Nome da Mãe", "prop", false),
                ("prop.Tipo", "Tipo (PF/PJ)", "prop", false),
                ("prop.Falecido", "Falecido", "prop", false),
                ("conj.Nome", "Nome Cônjuge", "conj", false),
                ("conj.Cpf", "CPF Cônjuge", "conj", false),
                ("conj.Rg", "RG Cônjuge", "conj", false),
                ("conj.Nacionalidade", "Nacionalidade Cônjuge", "conj", false),
                ("conj.Profissao", "Profissão Cônjuge", "conj", false),
                ("conj.NomePai", "Pai Cônjuge", "conj", false),
                ("conj.NomeMae", "Mãe Cônjuge", "conj", false),
                ("pj.RazaoSocial", "Razão Social", "pj", false),
                ("pj.Cnpj", "CNPJ", "pj", false),
                ("pj.RepresentanteLegal", "Representante Legal", "pj", false),
                ("pj.CpfRepresentante", "CPF Representante", "pj", false),
                ("pj.RgRepresentante", "RG Representante", "pj", false),
                ("pj.CargoRepresentante", "Cargo Representante", "pj", false),
                ("pj.NacionalidadeRepresentante", "Nacionalidade Rep.", "pj", false),
                ("pj.ProfissaoRepresentante", "Profissão Rep.", "pj", false),
                ("pj.EstadoCivilRepresentante", "Estado Civil Rep.", "pj", false),
                ("pj.EnderecoRepresentante", "Endereço Rep.", "pj", false),
                ("espolio.TipoRepresentacao", "Tipo Representação", "espolio", false),
                ("espolio.NomeRep", "Nome Rep. Espólio", "espolio", false),
                ("espolio.CpfRep", "CPF Rep. Espólio", "espolio", false),
                ("espolio.RgRep", "RG Rep. Espólio", "espolio", false),
                ("espolio.NacionalidadeRep", "Nacionalidade Rep.", "espolio", false),
                ("espolio.ProfissaoRep", "Profissão Rep.", "espolio", false),
                ("espolio.EstadoCivilRep", "Estado Civil Rep.", "espolio", false),
                ("espolio.EnderecoRep", "Endereço Rep.", "espolio", false),
                ("conf.NomeImovel", "Nome Confrontante", "conf", false),
                ("conf.NumeroRegistro", "Nº Registro Conf.", "conf", false),
                ("conf.TipoRegistro", "Tipo Registro Conf.", "conf", false),
                ("conf.CnsCartorio", "CNS Cartório Conf.", "conf", false),
                ("conf.Comarca", "Comarca Conf.", "conf", false),
                ("conf.NumeroCcir", "CCIR Conf.", "conf", false),
                ("conf.CodigoSigef", "Código SIGEF Conf.", "conf", false),
                ("conf.AreaSgl", "Área SGL Conf.", "conf", false),
                ("conf.prop.Nome", "Nome Prop. Conf.", "conf", false),
                ("conf.prop.Cpf", "CPF Prop. Conf.", "conf", false),
                ("conf.prop.Falecido", "Falecido (Conf.)", "conf", false),
                ("conf.prop.TipoRepresentacao", "Tipo Rep. Conf.", "conf", false),
                ("conf.prop.NomeRepEspolio", "Inventariante Conf.", "conf", false),
                ("conf.prop.CpfRepEspolio", "CPF Inventariante Conf.", "conf", false),
                ("rt.EmpresaRazaoSocial", "Empresa", "rt", false),
                ("rt.EmpresaCnpj", "CNPJ Empresa", "rt", false),
                ("rt.EmpresaEndereco", "Endereço Empresa", "rt", false),
                ("rt.EmpresaTelefone", "Telefone Empresa", "rt", false),
                ("rt.Nome", "Nome RT", "rt", false),
                ("rt.Cpf", "CPF RT", "rt", false),
                ("rt.Rg", "RG RT", "rt", false),
                ("rt.ConselhoTipo", "Tipo Conselho", "rt", false),
                ("rt.ConselhoNumero", "Nº Conselho", "rt", false),
                ("rt.CredencialSigef", "Credencial SIGEF", "rt", false),
                ("gleba.Nome", "Nome da Gleba", "gleba", false),
                ("gleba.CodigoSigef", "Código SIGEF", "gleba", false),
                ("gleba.AreaSgl", "Área SGL", "gleba", false),
                ("gleba.PerimetroSgl", "Perímetro SGL", "gleba", false),
                ("gleba.MeridianoCentral", "Meridiano Central", "gleba", false),
                ("gleba.Hemisferio", "Hemisfério", "gleba", false),
                ("gleba.TipoLado", "Tipo de Lado", "gleba", false),
                ("gleba.Proprietarios", "Proprietários", "gleba", true),
                ("gleba.Memorial", "Memorial Descritivo", "gleba", true),
                ("c3d.ParcelName", "Nome da Parcela", "c3d", false),
                ("c3d.ParcelArea", "Área UTM (m²)", "c3d", false),
                ("c3d.ParcelAreaHa", "Área UTM (ha)", "c3d", false),
                ("c3d.ParcelPerimeter", "Perímetro UTM (m)", "c3d", false),
                ("c3d.ParcelStyle", "Estilo da Parcela", "c3d", false),
                ("c3d.ParcelNumber", "Número da Parcela", "c3d", false),
                ("c3d.SiteName", "Nome do Site", "c3d", false),
                ("doc.DataGeracao", "Data de Geração", "doc", false),
                ("doc.SistemaGeodesico", "Sistema Geodésico", "doc", false),
                ("doc.TipoCoordenadas", "Tipo Coordenadas", "doc", false),
                ("doc.NotaTecnica", "Nota Técnica", "doc", false),
            },
            ["Memorial"] = new()
            {
                ("seg.De", "Vértice (De)", "seg", false),
                ("seg.Para", "Vértice (Para)", "seg", false),
                ("seg.DeLatitude", "Latitude (De)", "seg", false),
                ("seg.DeLongitude", "Longitude (De)", "seg", false),
                ("seg.DeAltitude", "Altitude (De)", "seg", false),
                ("seg.ParaLatitude", "Latitude (Para)", "seg", false),
                ("seg.ParaLongitude", "Longitude (Para)", "seg", false),
                ("seg.ParaAltitude", "Altitude (Para)", "seg", false),
                ("seg.Azimute", "Azimute", "seg", false),
                ("seg.Distancia", "Distância", "seg", false),
                ("seg.TipoLimite", "Tipo de Limite", "seg", false),
                ("seg.Confrontante", "Confrontante", "seg", true),
            },
            ["Confrontante"] = new()
            {
                ("seg.ConfCns", "CNS", "conf", false),
                ("seg.ConfMatricula", "Matrícula", "conf", false),
                ("seg.ConfDescritivo", "Descritivo", "conf", false),
            },
        };

        /// <summary>
        /// Maps a category key to the header shown in the tree; CarregarVariaveis falls back to the
        /// upper-cased key for any category missing here.
        /// </summary>
        private static readonly Dictionary<string, string> CatDisplayNames = new()
        {
            ["imovel"] = "IMÓVEL", ["prop"] = "PROPRIETÁRIO (PF)",
            ["conj"] = "CÔNJUGE", ["pj"] = "PESSOA JURÍDICA",
            ["espolio"] = "ESPÓLIO", ["conf"] = "CONFRONTANTE",
            ["rt"] = "RESPONSÁVEL TÉCNICO", ["gleba"] = "GLEBA",
            ["seg"] = "SEGMENTO", ["doc"] = "DOCUMENTO", ["c3d"] = "CIVIL 3D",
        };

        /// <summary>
        /// Each id becomes the block name written into the page by insertBlock, and then into the
        /// saved template as an opening and closing block tag, e.g. proprietarios gives a
        /// "#proprietarios" and "/proprietarios" pair.
        /// </summary>
        private static readonly List<(string id, string nome)> BlockItems = new()
        {
            ("proprietarios", "Bloco: Proprietários"),
            ("glebas", "Bloco: Glebas"),
            ("confrontantes", "Bloco: Confrontantes"),
        };

        /// <summary>
        /// The template list and the Principal variables are loaded at once, but nothing reaches
        /// the editor page until WebView2 finishes initialising and the page has loaded.
        /// </summary>
        public TemplateEditorV2Window()
        {
            InitializeComponent();
            // WebView2 setup is deferred to Loaded and awaited there; the constructor cannot
            // await, and the control needs to be in a live window.
            Loaded += async (_, _) =>
            {
                try
                {
                    // A dedicated user-data folder under the roaming AppData folder keeps this
                    // editor's browser profile apart from any other WebView2 in the process.
                    var wv2Data = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "TopoSuite", "WebView2_Editor");
                    // CreateDirectory returns quietly when the folder already exists, so this is
                    // safe to repeat on every open.
                    System.IO.Directory.CreateDirectory(wv2Data);
                    // A null browser folder makes WebView2 use the installed Evergreen runtime.
                    var env = await CoreWebView2Environment.CreateAsync(
                        browserExecutableFolder: null, userDataFolder: wv2Data);
                    // Completing this raises CoreWebView2InitializationCompleted, which is where
                    // the editor page is actually built and shown.
                    await WebEditor.EnsureCoreWebView2Async(env);
                }
                catch (Exception ex)
                {
                    // On failure the window stays open with an empty editor; _webReady stays
                    // false, so save, load and insert all do nothing.
                    MessageBox.Show($"Erro ao inicializar WebView2:\n{ex.Message}", "Erro",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            CarregarTemplates();
            CarregarVariaveis(EditLevel.Principal);
        }

        /// <summary>
        /// Runs once WebView2 has its core ready; only here does CoreWebView2 exist, so settings,
        /// the message hook and navigation must all wait for this point.
        /// </summary>
        private void WebEditor_InitCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // With a failed initialisation _webReady stays false, which turns every later
            // script-dependent handler into a no-op.
            if (!e.IsSuccess)
            {
                _webReady = false;
                return;
            }
            _webReady = true;
            // Turning off the browser context menu and status bar makes the page behave like an
            // embedded editor, not a browser tab.
            WebEditor.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            WebEditor.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Subscribes to the messages the page posts from chipDblClick when a composite chip is
            // double-clicked.
            WebEditor.CoreWebView2.WebMessageReceived += OnWebMessage;
            // The whole page, including the variable map, comes from BuildEditorHtml as one
            // string, so no HTML file needs to ship alongside the assembly.
            WebEditor.NavigateToString(BuildEditorHtml());
            // setContent exists only after the page script has loaded, so the template selected
            // during construction is loaded here, once navigation completes, and not earlier.
            WebEditor.NavigationCompleted += (_, _) =>
            {
                // When no template files exist, or nothing is selected, the editor stays empty.
                if (_templates.Count > 0 && CmbTemplate.SelectedIndex >= 0)
                {
                    CarregarTemplateNoEditor();
                }
            };
        }

        // =====================================================
        // Mensagens do WebView2
        // =====================================================

        private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // A missing message becomes an empty string, which matches none of the prefixes and is
            // ignored.
            var msg = e.TryGetWebMessageAsString() ?? "";

            // Only double-click messages are handled; the page posts these for the three composite
            // tokens, each of which opens a matching sub-editor.
            if (msg.StartsWith("dblclick:"))
            {
                // For "dblclick:gleba.Memorial" this yields "gleba.Memorial".
                var varName = msg.Substring("dblclick:".Length);
                if (varName == "gleba.Memorial")
                {
                    // The tree switches to the segment variables and the page saves the main HTML
                    // before showing the memorial sub-template.
                    _nivel = EditLevel.Memorial;
                    CarregarVariaveis(EditLevel.Memorial);
                    TbNivel.Text = "gleba.Memorial";
                    BtnVoltarNivel.Visibility = Visibility.Visible;
                    WebEditor.ExecuteScriptAsync("enterSubEditor('memorial')");
                }
                else if (varName == "seg.Confrontante")
                {
                    // Entered from inside the memorial sub-editor, where seg.Confrontante is the
                    // composite chip; Voltar later steps back to Memorial.
                    _nivel = EditLevel.Confrontante;
                    CarregarVariaveis(EditLevel.Confrontante);
                    TbNivel.Text = "seg.Confrontante";
                    BtnVoltarNivel.Visibility = Visibility.Visible;
                    WebEditor.ExecuteScriptAsync("enterSubEditor('confrontante')");
                }
                else if (varName == "gleba.Proprietarios")
                {
                    // Proprietarios reuses the Principal variable list but records the level as
                    // Memorial, so Voltar takes the branch that returns straight to the main
                    // template and hides the button.
                    _nivel = EditLevel.Memorial;
                    CarregarVariaveis(EditLevel.Principal);
                    TbNivel.Text = "gleba.Proprietarios";
                    BtnVoltarNivel.Visibility = Visibility.Visible;
                    WebEditor.ExecuteScriptAsync("enterSubEditor('proprietario')");
                }
            }
        }

        // =====================================================
        // HTML do editor JS — string pura (NÃO passa pelo XAML)
        // =====================================================

        private string BuildEditorHtml()
        {
            // Builds the entries of the page's VAR_MAP object from every level's variables, so
            // chips for any token can be rendered at any level.
            var sb = new StringBuilder();
            foreach (var (_, vars) in AllVariables)
            {
                foreach (var (token, display, cat, comp) in vars)
                {
                    // Display names go inside single-quoted JavaScript strings, so an apostrophe
                    // is escaped as \' to keep the literal closed; tokens and category keys are
                    // written unescaped.
                    var displayEsc = display.Replace("'", "\\'");
                    // One line per token, e.g. 'prop.Cpf': {d:'CPF', c:'prop', comp:false}. In a
                    // JavaScript object literal a repeated key keeps its last value, so a token
                    // listed twice takes the display text of its final entry.
                    sb.Append($"'{token}': {{d:'{displayEsc}', c:'{cat}', comp:{(comp ? "true" : "false")}}},\n");
                }
            }

            // The page script keeps mainContent and subContents as HTML. setContent cuts the
            // memorial, confrontante and proprietario sections out of the template text and
            // converts each section with tmplToHtml. getContent converts them back with
            // nodeToTmplFromEl and appends each non-empty section after the main text. The
            // memorial's three parts travel as one sub-template, joined by ---TRECHO--- and
            // ---FECHAMENTO--- marker lines and split on those markers when saving. Text inside
            // this verbatim interpolated string doubles every brace, so what the page receives is
            // the double-brace template syntax.
            return $@"<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<style>
    * {{ margin: 0; padding: 0; box-sizing: border-box; }}
    body {{
        font-family: 'Segoe UI', sans-serif;
        font-size: 12px;
        color: #E0E0E0;
        background: #1E1E2E;
        padding: 12px;
    }}
    #editor {{
        min-height: 400px;
        outline: none;
        line-height: 1.8;
        white-space: pre-wrap;
    }}
    .chip {{
        display: inline-block;
        color: white;
        border-radius: 10px;
        padding: 1px 8px;
        margin: 0 2px;
        font-size: 11px;
        cursor: default;
        user-select: none;
        vertical-align: baseline;
    }}
    .chip.imovel   {{ background: #0078D4; }}
    .chip.prop     {{ background: #107C10; }}
    .chip.conj     {{ background: #2D7D2D; }}
    .chip.pj       {{ background: #4B0082; }}
    .chip.espolio  {{ background: #8B0000; }}
    .chip.rt       {{ background: #B8860B; }}
    .chip.gleba    {{ background: #E65100; }}
    .chip.seg      {{ background: #C62828; }}
    .chip.conf     {{ background: #6A1B9A; }}
    .chip.doc      {{ background: #546E7A; }}
    .chip.c3d      {{ background: #795548; }}
    .chip.composto {{ background: #FF6F00; border: 2px solid #FFA000; cursor: pointer; }}
    .chip.composto:hover {{ background: #FFA000; }}
    .block-start, .block-end {{
        display: block;
        background: #2D2D3D;
        border: 1px dashed #555;
        border-radius: 4px;
        padding: 2px 8px;
        margin: 4px 0;
        font-size: 10px;
        color: #888;
        font-style: italic;
    }}
    .block-start {{ border-color: #4CAF50; color: #81C784; }}
    .block-end   {{ border-color: #F44336; color: #E57373; }}
    .cond-start, .cond-end {{
        display: inline-block;
        background: #37474F;
        border: 1px dashed #FF9800;
        border-radius: 4px;
        padding: 0 6px;
        margin: 0 2px;
        font-size: 10px;
        color: #FFB74D;
        font-style: italic;
        user-select: none;
    }}
    #toolbar {{
        border-bottom: 1px solid #333;
        padding: 6px 0;
        margin-bottom: 10px;
    }}
    #toolbar button {{
        background: #333;
        color: #E0E0E0;
        border: 1px solid #555;
        border-radius: 4px;
        padding: 4px 10px;
        margin-right: 4px;
        cursor: pointer;
        font-size: 11px;
    }}
    #toolbar button:hover {{ background: #444; }}
    #sub-editor-bar {{
        display: none;
        background: #2A2A3A;
        border: 1px solid #FF6F00;
        border-radius: 4px;
        padding: 6px 10px;
        margin-bottom: 8px;
        color: #FFA000;
        font-size: 11px;
    }}
</style>
</head>
<body>
    <div id='toolbar'>
        <button onclick=""fmt('bold')"" title='Negrito'><b>N</b></button>
        <button onclick=""fmt('italic')"" title='Italico'><i>I</i></button>
        <button onclick=""fmt('underline')"" title='Sublinhado'><u>S</u></button>
        <button onclick=""highlight()"" title='Destaque Amarelo'>Destaque</button>
        <span style='margin: 0 6px; color:#666'>|</span>
        <button onclick=""fmt('justifyLeft')"" title='Alinhar Esquerda'>Esq</button>
        <button onclick=""fmt('justifyCenter')"" title='Centralizar'>Centro</button>
        <button onclick=""fmt('justifyFull')"" title='Justificar'>Just</button>
    </div>
    <div id='sub-editor-bar'>
        Editando sub-template: <span id='sub-name'></span>
    </div>
    <div id='editor' contenteditable='true'>
    </div>

<script>
    // Mapa de variaveis: token -> {{ display, categoria, composto }}
    const VAR_MAP = {{
        {sb}
    }};

    // Estado
    let mainContent = '';
    let subContents = {{ memorial: '', confrontante: '' }};
    let currentLevel = 'main';

    function fmt(cmd) {{ document.execCommand(cmd, false, null); }}

    function highlight() {{
        let sel = window.getSelection();
        if (!sel.rangeCount) return;
        let parent = sel.anchorNode.parentElement;
        if (parent && parent.style.backgroundColor === 'rgb(255, 235, 59)') {{
            document.execCommand('hiliteColor', false, 'transparent');
        }} else {{
            document.execCommand('hiliteColor', false, '#FFEB3B');
        }}
    }}

    // =====================================================
    // Inserir chip / bloco
    // =====================================================

    function insertChip(varName, displayName, category, isComposto) {{
        let cls = 'chip ' + category;
        if (isComposto) cls += ' composto';
        let dbl = isComposto ? ` ondblclick=""chipDblClick('${{varName}}')"" ` : '';
        let html = `<span class='${{cls}}' data-var='${{varName}}' contenteditable='false'${{dbl}}>${{displayName}}</span>&nbsp;`;
        document.execCommand('insertHTML', false, html);
        document.getElementById('editor').focus();
    }}

    function insertBlock(blockName) {{
        let html = `<div class='block-start' data-block='${{blockName}}' contenteditable='false'>Inicio: ${{blockName}}</div><p><br></p><div class='block-end' data-block='${{blockName}}' contenteditable='false'>Fim: ${{blockName}}</div>`;
        document.execCommand('insertHTML', false, html);
    }}

    function insertConditional(varName, displayName) {{
        let sel = window.getSelection();
        let selectedText = sel.rangeCount > 0 ? sel.toString() : '';
        let html = `<span class='cond-start' data-cond='${{varName}}' contenteditable='false'>SE ${{displayName}}</span>${{selectedText || '...'}}<span class='cond-end' data-cond='${{varName}}' contenteditable='false'>/SE</span>`;
        document.execCommand('insertHTML', false, html);
    }}

    function chipDblClick(varName) {{
        window.chrome.webview.postMessage('dblclick:' + varName);
    }}

    // =====================================================
    // Sub-editor
    // =====================================================

    function enterSubEditor(subName) {{
        if (currentLevel === 'main') {{
            mainContent = document.getElementById('editor').innerHTML;
        }} else {{
            subContents[currentLevel] = document.getElementById('editor').innerHTML;
        }}
        currentLevel = subName;
        document.getElementById('sub-editor-bar').style.display = 'block';
        document.getElementById('sub-name').textContent = subName;
        document.getElementById('editor').innerHTML = subContents[subName] || '';
    }}

    function exitSubEditor() {{
        subContents[currentLevel] = document.getElementById('editor').innerHTML;
        currentLevel = 'main';
        document.getElementById('sub-editor-bar').style.display = 'none';
        document.getElementById('editor').innerHTML = mainContent;
    }}

    // =====================================================
    // tmplToHtml — converte texto .tmpl em HTML visual
    // =====================================================

    function makeChipHtml(varName) {{
        let info = VAR_MAP[varName];
        if (!info) {{
            // Variavel desconhecida: mostra como chip cinza
            return `<span class='chip doc' data-var='${{varName}}' contenteditable='false'>${{varName}}</span>`;
        }}
        let cls = 'chip ' + info.c;
        if (info.comp) cls += ' composto';
        let dbl = info.comp ? ` ondblclick=""chipDblClick('${{varName}}')"" ` : '';
        return `<span class='${{cls}}' data-var='${{varName}}' contenteditable='false'${{dbl}}>${{info.d}}</span>`;
    }}

    function tmplToHtml(tmpl) {{
        // Remover linha de comentario (// Nome: ...)
        if (tmpl.startsWith('//')) {{
            let nl = tmpl.indexOf('\n');
            if (nl > 0) tmpl = tmpl.substring(nl + 1);
        }}

        let html = escapeHtml(tmpl);

        // Blocos repetiveis: {{{{#block}}}} ... {{{{/block}}}}
        html = html.replace(/\{{\{{#(\w+)\}}\}}/g, function(m, name) {{
            return `<div class='block-start' data-block='${{name}}' contenteditable='false'>Inicio: ${{name}}</div>`;
        }});
        html = html.replace(/\{{\{{\/(\w+)\}}\}}/g, function(m, name) {{
            return `<div class='block-end' data-block='${{name}}' contenteditable='false'>Fim: ${{name}}</div>`;
        }});

        // Condicionais: {{{{#se cat.campo}}}} ... {{{{/se}}}}
        html = html.replace(/\{{\{{#se\s+(\w+(?:\.\w+)+)\}}\}}/g, function(m, varName) {{
            let info = VAR_MAP[varName];
            let display = info ? info.d : varName;
            return `<span class='cond-start' data-cond='${{varName}}' contenteditable='false'>SE ${{display}}</span>`;
        }});
        html = html.replace(/\{{\{{\/se\}}\}}/g, function() {{
            return `<span class='cond-end' contenteditable='false'>/SE</span>`;
        }});

        // Variaveis: {{{{cat.campo}}}}
        html = html.replace(/\{{\{{(\w+(?:\.\w+)+)\}}\}}/g, function(m, varName) {{
            return makeChipHtml(varName);
        }});

        // Newlines -> <br> ou <p>
        html = html.replace(/\n/g, '<br>');

        return html;
    }}

    function escapeHtml(text) {{
        let div = document.createElement('div');
        div.appendChild(document.createTextNode(text));
        let result = div.innerHTML;
        // Restaurar {{{{ e }}}} que foram escapadas
        // Na verdade, as chaves nao sao entidades HTML, entao nao precisa restaurar
        return result;
    }}

    // =====================================================
    // htmlToTmpl — converte HTML visual de volta para .tmpl
    // =====================================================

    function htmlToTmpl() {{
        let editor = document.getElementById('editor');
        return nodeToTmpl(editor).trim();
    }}

    function nodeToTmpl(node) {{
        let result = '';
        for (let child of node.childNodes) {{
            if (child.nodeType === Node.TEXT_NODE) {{
                result += child.textContent;
            }}
            else if (child.nodeType === Node.ELEMENT_NODE) {{
                let el = child;
                let tag = el.tagName.toLowerCase();

                // Chip de variavel
                if (el.classList.contains('chip') && el.dataset.var) {{
                    result += '{{{{'+ el.dataset.var + '}}}}';
                }}
                // Inicio de bloco
                else if (el.classList.contains('block-start') && el.dataset.block) {{
                    result += '{{{{#' + el.dataset.block + '}}}}';
                }}
                // Fim de bloco
                else if (el.classList.contains('block-end') && el.dataset.block) {{
                    result += '{{{{/' + el.dataset.block + '}}}}';
                }}
                // Inicio de condicional
                else if (el.classList.contains('cond-start') && el.dataset.cond) {{
                    result += '{{{{#se ' + el.dataset.cond + '}}}}';
                }}
                // Fim de condicional
                else if (el.classList.contains('cond-end')) {{
                    result += '{{{{/se}}}}';
                }}
                // <br> -> newline
                else if (tag === 'br') {{
                    result += '\n';
                }}
                // <div> ou <p> -> newline + conteudo
                else if (tag === 'div' || tag === 'p') {{
                    let inner = nodeToTmpl(el);
                    if (inner.trim() !== '' || el.querySelector('br')) {{
                        if (result.length > 0 && !result.endsWith('\n')) result += '\n';
                        result += inner;
                    }}
                }}
                // Qualquer outro elemento -> processar filhos
                else {{
                    result += nodeToTmpl(el);
                }}
            }}
        }}
        return result;
    }}

    // =====================================================
    // setContent / getContent — interface C# ↔ JS
    // =====================================================

    function setContent(tmplText) {{
        // Extrair sub-templates antes de converter
        subContents = {{ memorial: '', confrontante: '', proprietario: '' }};

        // Extrair {{@memorial:inicio}}...{{/@memorial}}
        var memMatch = tmplText.match(/\{{\{{@memorial:inicio\}}\}}([\s\S]*?)\{{\{{@memorial:trecho\}}\}}([\s\S]*?)\{{\{{@memorial:fechamento\}}\}}([\s\S]*?)\{{\{{\/\@memorial\}}\}}/);
        if (memMatch) {{
            // Guardar os 3 blocos como HTML para o sub-editor do memorial
            var memAll = memMatch[1].trim() + '\n---TRECHO---\n' + memMatch[2].trim() + '\n---FECHAMENTO---\n' + memMatch[3].trim();
            subContents.memorial = tmplToHtml(memAll);
            tmplText = tmplText.replace(memMatch[0], '').trim();
        }}

        // Extrair {{@confrontante}}...{{/@confrontante}}
        var confMatch = tmplText.match(/\{{\{{@confrontante\}}\}}([\s\S]*?)\{{\{{\/\@confrontante\}}\}}/);
        if (confMatch) {{
            subContents.confrontante = tmplToHtml(confMatch[1].trim());
            tmplText = tmplText.replace(confMatch[0], '').trim();
        }}

        // Extrair {{@proprietario}}...{{/@proprietario}}
        var propMatch = tmplText.match(/\{{\{{@proprietario\}}\}}([\s\S]*?)\{{\{{\/\@proprietario\}}\}}/);
        if (propMatch) {{
            subContents.proprietario = tmplToHtml(propMatch[1].trim());
            tmplText = tmplText.replace(propMatch[0], '').trim();
        }}

        mainContent = tmplToHtml(tmplText);
        currentLevel = 'main';
        document.getElementById('sub-editor-bar').style.display = 'none';
        document.getElementById('editor').innerHTML = mainContent;
    }}

    var memorialSemTrecho = false;
    function getContent() {{
        memorialSemTrecho = false;
        // Garante que o nivel atual esta salvo
        if (currentLevel !== 'main') {{
            subContents[currentLevel] = document.getElementById('editor').innerHTML;
        }} else {{
            mainContent = document.getElementById('editor').innerHTML;
        }}

        // Converte o editor principal de volta para .tmpl
        let tempDiv = document.createElement('div');
        tempDiv.innerHTML = mainContent || document.getElementById('editor').innerHTML;
        let result = nodeToTmplFromEl(tempDiv).trim();

        // Serializar sub-templates de volta ao .tmpl
        if (subContents.memorial) {{
            let memDiv = document.createElement('div');
            memDiv.innerHTML = subContents.memorial;
            let memTmpl = nodeToTmplFromEl(memDiv).trim();
            // Separar os 3 blocos pelo marcador ---TRECHO--- e ---FECHAMENTO---
            let parts = memTmpl.split(/---TRECHO---/);
            if (parts.length >= 2) {{
                let afterTrecho = parts[1].split(/---FECHAMENTO---/);
                let inicio = parts[0].trim();
                let trecho = afterTrecho[0] ? afterTrecho[0].trim() : '';
                let fechamento = afterTrecho[1] ? afterTrecho[1].trim() : '';
                result += '\n\n{{{{@memorial:inicio}}}}\n' + inicio;
                result += '\n{{{{@memorial:trecho}}}}\n' + trecho;
                result += '\n{{{{@memorial:fechamento}}}}\n' + fechamento;
                result += '\n{{{{/@memorial}}}}';
            }} else if (memTmpl) {{
                // Without the marker the parts cannot be told apart; the save reports it.
                memorialSemTrecho = true;
            }}
        }}

        if (subContents.confrontante) {{
            let confDiv = document.createElement('div');
            confDiv.innerHTML = subContents.confrontante;
            let confTmpl = nodeToTmplFromEl(confDiv).trim();
            if (confTmpl) {{
                result += '\n\n{{{{@confrontante}}}}\n' + confTmpl + '\n{{{{/@confrontante}}}}';
            }}
        }}

        if (subContents.proprietario) {{
            let propDiv = document.createElement('div');
            propDiv.innerHTML = subContents.proprietario;
            let propTmpl = nodeToTmplFromEl(propDiv).trim();
            if (propTmpl) {{
                result += '\n\n{{{{@proprietario}}}}\n' + propTmpl + '\n{{{{/@proprietario}}}}';
            }}
        }}

        return result;
    }}

    // MutationObserver: feedback visual nos chips (negrito/italico/sublinhado)
    document.addEventListener('DOMContentLoaded', function() {{
        var editorEl = document.getElementById('editor');
        if (editorEl) {{
            new MutationObserver(function() {{
                document.querySelectorAll('.chip').forEach(function(chip) {{
                    var parent = chip.parentElement;
                    var isBold = false, isItalic = false, isUnderline = false;
                    while (parent && parent.id !== 'editor') {{
                        var tag = parent.tagName.toLowerCase();
                        if (tag === 'b' || tag === 'strong') isBold = true;
                        if (tag === 'i' || tag === 'em') isItalic = true;
                        if (tag === 'u') isUnderline = true;
                        parent = parent.parentElement;
                    }}
                    chip.style.fontWeight = isBold ? 'bold' : '';
                    chip.style.fontStyle = isItalic ? 'italic' : '';
                    chip.style.textDecoration = isUnderline ? 'underline' : '';
                }});
            }}).observe(editorEl, {{childList: true, subtree: true, characterData: true}});
        }}
    }});

    function nodeToTmplFromEl(node) {{
        let result = '';
        for (let child of node.childNodes) {{
            if (child.nodeType === Node.TEXT_NODE) {{
                result += child.textContent;
            }}
            else if (child.nodeType === Node.ELEMENT_NODE) {{
                let el = child;
                let tag = el.tagName.toLowerCase();
                if (el.classList.contains('chip') && el.dataset.var) {{
                    result += '{{{{'+ el.dataset.var + '}}}}';
                }}
                else if (el.classList.contains('block-start') && el.dataset.block) {{
                    result += '{{{{#' + el.dataset.block + '}}}}';
                }}
                else if (el.classList.contains('block-end') && el.dataset.block) {{
                    result += '{{{{/' + el.dataset.block + '}}}}';
                }}
                else if (el.classList.contains('cond-start') && el.dataset.cond) {{
                    result += '{{{{#se ' + el.dataset.cond + '}}}}';
                }}
                else if (el.classList.contains('cond-end')) {{
                    result += '{{{{/se}}}}';
                }}
                else if (tag === 'br') {{
                    result += '\n';
                }}
                else if (tag === 'div' || tag === 'p') {{
                    let inner = nodeToTmplFromEl(el);
                    if (inner.trim() !== '' || el.querySelector('br')) {{
                        if (result.length > 0 && !result.endsWith('\n')) result += '\n';
                        result += inner;
                    }}
                }}
                else {{
                    result += nodeToTmplFromEl(el);
                }}
            }}
        }}
        return result;
    }}
</script>
</body>
</html>";
        }

        // =====================================================
        // Carregar variáveis na TreeView
        // =====================================================

        private void CarregarVariaveis(EditLevel nivel)
        {
            // The tree is rebuilt from scratch on each level change, which discards any expansion
            // or selection state.
            TvVariaveis.Items.Clear();
            // The level name doubles as the dictionary key, e.g. EditLevel.Memorial looks up
            // "Memorial".
            string nivelKey = nivel.ToString();
            // An unknown level leaves the tree empty, without the BLOCOS group.
            if (!AllVariables.ContainsKey(nivelKey)) return;

            // Blocos e Condicional no nível principal
            if (nivel == EditLevel.Principal)
            {
                // Blocks and the conditional are offered only at the main level; sub-template
                // levels show just their variables.
                var blocksGroup = new TreeViewItem { Header = "BLOCOS", Foreground = System.Windows.Media.Brushes.White, IsExpanded = true };
                foreach (var (id, nome) in BlockItems)
                {
                    // The tag has the same four-part tuple shape as a variable, so the
                    // double-click pattern match accepts it; the "__block__:" prefix is what
                    // routes it to insertBlock.
                    blocksGroup.Items.Add(new TreeViewItem
                    {
                        Header = nome,
                        Tag = ($"__block__:{id}", nome, "block", false),
                        Foreground = System.Windows.Media.Brushes.LightGreen
                    });
                }
                // The "__conditional__" sentinel token asks the user for a variable and wraps the
                // current selection in a SE … /SE pair.
                var condItem = new TreeViewItem
                {
                    Header = "Condicional (SE)",
                    Tag = ("__conditional__", "Condicional", "cond", false),
                    Foreground = System.Windows.Media.Brushes.Orange
                };
                blocksGroup.Items.Add(condItem);
                TvVariaveis.Items.Add(blocksGroup);
            }

            // The earlier ContainsKey check guarantees this lookup succeeds.
            var vars = AllVariables[nivelKey];
            // GroupBy keeps groups in the order their category first appears in the list, so the
            // tree follows the declaration order of AllVariables.
            var grupos = vars.GroupBy(v => v.cat);
            foreach (var g in grupos)
            {
                var cat = g.Key;
                // Unknown categories are shown upper-cased, e.g. "abc" becomes "ABC".
                var catNome = CatDisplayNames.TryGetValue(cat, out var n) ? n : cat.ToUpperInvariant();
                var catItem = new TreeViewItem { Header = catNome, Foreground = System.Windows.Media.Brushes.White, IsExpanded = false };
                foreach (var (token, display, catV, comp) in g)
                {
                    catItem.Items.Add(new TreeViewItem
                    {
                        Header = display,
                        Tag = (token, display, catV, comp),
                        Foreground = System.Windows.Media.Brushes.LightGray
                    });
                }
                TvVariaveis.Items.Add(catItem);
            }
        }

        /// <summary>
        /// Double-clicking a leaf sends the matching insert call to the page at its caret; group
        /// headers carry no Tag, so they fail the pattern match and are ignored.
        /// </summary>
        private async void TvVariaveis_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Before the page exists there is nothing to insert into, so the click is dropped.
            if (!_webReady) return;
            // Deconstructs the tuple stored in Tag; any item whose Tag is not this exact
            // four-string-and-bool shape is skipped.
            if (TvVariaveis.SelectedItem is TreeViewItem { Tag: (string token, string display, string cat, bool comp) } tagged)
            {
                if (token.StartsWith("__block__:"))
                {
                    // Strips the prefix with a range, e.g. "__block__:glebas" becomes "glebas".
                    var blockName = token["__block__:".Length..];
                    await WebEditor.ExecuteScriptAsync($"insertBlock('{blockName}')");
                }
                else if (token == "__conditional__")
                {
                    // The typed token is looked up so the SE marker can show its display name;
                    // when no match is found, the raw token is shown instead.
                    var varName = PromptTexto("Condicional", "Token da variável (ex: prop.RegimeBens):");
                    if (string.IsNullOrWhiteSpace(varName)) return;
                    var displayName = varName;
                    // Searches every level in dictionary order and stops at the first match, so a
                    // token defined at several levels takes its first entry's display name.
                    foreach (var kvp in AllVariables)
                    {
                        var found = kvp.Value.FirstOrDefault(v => v.token == varName);
                        // FirstOrDefault yields a tuple of nulls and false when nothing matches;
                        // comparing it against default tells a real hit from no hit.
                        if (found != default) { displayName = found.display; break; }
                    }
                    // The display text is single-quoted in the script, so apostrophes are escaped;
                    // the typed token itself is inserted as entered.
                    var displayEsc = displayName.Replace("'", "\\'");
                    await WebEditor.ExecuteScriptAsync($"insertConditional('{varName}', '{displayEsc}')");
                }
                else
                {
                    // Same quoting rule as BuildEditorHtml, so the chip shows the same text the
                    // tree shows.
                    var displayEsc = display.Replace("'", "\\'");
                    var compBool = comp ? "true" : "false";
                    // For prop.Cpf this produces insertChip('prop.Cpf', 'CPF', 'prop', false); the
                    // boolean decides whether the chip gets the composto class and its
                    // double-click hook.
                    var js = $"insertChip('{token}', '{displayEsc}', '{cat}', {compBool})";
                    await WebEditor.ExecuteScriptAsync(js);
                }
                // Marks the double-click handled so it stops routing past this handler.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Steps back one sub-template level, keeping the tree, the level label and the page's
        /// currentLevel in step.
        /// </summary>
        private async void BtnVoltarNivel_Click(object sender, RoutedEventArgs e)
        {
            if (!_webReady) return;
            // From Confrontante the tree returns to the segment variables and the button stays
            // visible, because one more step leads back to the main template.
            if (_nivel == EditLevel.Confrontante)
            {
                _nivel = EditLevel.Memorial;
                CarregarVariaveis(EditLevel.Memorial);
                TbNivel.Text = "gleba.Memorial";
                await WebEditor.ExecuteScriptAsync("exitSubEditor(); enterSubEditor('memorial')");
            }
            else if (_nivel == EditLevel.Memorial)
            {
                // From Memorial the tree, label and button return to the main-template state set
                // up in the constructor.
                _nivel = EditLevel.Principal;
                CarregarVariaveis(EditLevel.Principal);
                TbNivel.Text = "Template Principal";
                BtnVoltarNivel.Visibility = Visibility.Collapsed;
                // exitSubEditor stores the sub-editor's HTML in subContents and puts mainContent
                // back into the editor, so the edits survive until getContent saves them.
                await WebEditor.ExecuteScriptAsync("exitSubEditor()");
            }
        }

        // =====================================================
        // Carregar e salvar templates
        // =====================================================

        private void CarregarTemplates()
        {
            // Suppresses CmbTemplate_Changed while the list is rebound, so a refresh does not load
            // into the editor as it happens.
            _loading = true;
            // Replaces the list, so indexes taken before this call no longer point at the same
            // entries.
            _templates = TemplateRenderer.ListarTemplates();
            // The combo shows only names; _templates keeps the paths at the same indexes.
            CmbTemplate.ItemsSource = _templates.Select(t => t.nome).ToList();
            // An empty template folder leaves SelectedIndex at -1, which every handler treats as
            // nothing selected.
            if (_templates.Count > 0)
                CmbTemplate.SelectedIndex = 0;
            _loading = false;
        }

        /// <summary>
        /// Loads the chosen template into the editor whenever the user changes the selection,
        /// except during a refresh.
        /// </summary>
        private void CmbTemplate_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            CarregarTemplateNoEditor();
        }

        /// <summary>
        /// Reads the selected file and sends it to the page's setContent, then resets the tree and
        /// level to the main template, since setContent always shows the main level.
        /// </summary>
        private async void CarregarTemplateNoEditor()
        {
            int idx = CmbTemplate.SelectedIndex;
            // A stale or -1 index, for example just after a refresh emptied the list, is ignored.
            if (idx < 0 || idx >= _templates.Count) return;
            // Calls made before the page is ready are dropped; the NavigationCompleted handler
            // loads the selection later.
            if (!_webReady || WebEditor.CoreWebView2 == null) return;

            var caminho = _templates[idx].caminho;
            // Backslashes are escaped first, so the backslashes added for quotes and newlines are
            // not doubled. Carriage returns are dropped and newlines become \n, keeping the
            // JavaScript literal on one line. A file holding "a'b", CR, LF, "c" is sent as
            // a\'b\nc.
            var conteudo = File.ReadAllText(caminho, Encoding.UTF8)
                .Replace("\\", "\\\\").Replace("'", "\\'")
                .Replace("\r", "").Replace("\n", "\\n");
            // setContent also resets subContents, so sub-template edits from the previous template
            // are discarded.
            await WebEditor.ExecuteScriptAsync($"setContent('{conteudo}')");
            // Brings the host side back to the main level, matching the page after setContent.
            _nivel = EditLevel.Principal;
            CarregarVariaveis(EditLevel.Principal);
            TbNivel.Text = "Template Principal";
            BtnVoltarNivel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Saves the page's current content, converted back to template text, over the selected
        /// template's file.
        /// </summary>
        private async void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            if (!_webReady)
            {
                MessageBox.Show("Editor não inicializado.", "Erro");
                return;
            }

            // With nothing selected there is no file to write, so the click is ignored.
            int idx = CmbTemplate.SelectedIndex;
            if (idx < 0 || idx >= _templates.Count) return;

            try
            {
                // getContent first stores the level being edited, so edits in an open sub-editor
                // are included without leaving it.
                var contentJson = await WebEditor.ExecuteScriptAsync("getContent()");
                // ExecuteScriptAsync returns the result as JSON, so the string arrives quoted and
                // escaped and has to be deserialised to get the raw template text.
                var html = JsonSerializer.Deserialize<string>(contentJson) ?? "";
                var nome = _templates[idx].nome;
                // The "// Nome:" header is added here because tmplToHtml strips a leading comment
                // line on load; the name therefore survives the round trip without showing in the
                // editor.
                var tmpl = $"// Nome: {nome}\n{html}";
                // Writes UTF-8, the same encoding CarregarTemplateNoEditor reads with.
                File.WriteAllText(_templates[idx].caminho, tmpl, Encoding.UTF8);
                if (await WebEditor.ExecuteScriptAsync("memorialSemTrecho") == "true")
                    MessageBox.Show("Template salvo sem o memorial: falta a linha ---TRECHO--- que separa início, trecho e fechamento.",
                        "Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
                else
                    MessageBox.Show("Template salvo!", "Editor", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao salvar:\n{ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Records the selected template's path for the caller and closes the dialog with a true
        /// result; the window does not generate anything itself.
        /// </summary>
        private void BtnGerar_Click(object sender, RoutedEventArgs e)
        {
            int idx = CmbTemplate.SelectedIndex;
            if (idx < 0 || idx >= _templates.Count) return;
            // The path, not the name, is handed back, so the caller does not need the list.
            TemplateSelecionadoCaminho = _templates[idx].caminho;
            GerarSolicitado = true;
            // Setting DialogResult closes a window opened with ShowDialog and makes ShowDialog
            // return true.
            DialogResult = true;
        }

        /// <summary>
        /// A false result leaves GerarSolicitado false and TemplateSelecionadoCaminho unset.
        /// </summary>
        private void BtnFechar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Creates a template file holding only a name header in the folder of the existing
        /// templates, then reloads the list and selects it.
        /// </summary>
        private void BtnNovo_Click(object sender, RoutedEventArgs e)
        {
            var nome = PromptTexto("Novo Template", "Nome do template:");
            if (string.IsNullOrWhiteSpace(nome)) return;
            // The folder comes from the first listed template; with an empty list FirstOrDefault
            // gives a null path, GetDirectoryName returns null and dir becomes empty.
            var dir = Path.GetDirectoryName(_templates.FirstOrDefault().caminho) ?? "";
            // With no existing template there is no known folder, so nothing is created.
            if (string.IsNullOrEmpty(dir)) return;
            // Spaces become underscores in the file name only, e.g. "Memorial Rural" gives
            // Memorial_Rural.tmpl, while the header keeps the typed name.
            var path = Path.Combine(dir, nome.Replace(" ", "_") + ".tmpl");
            // File.WriteAllText replaces any existing file of that name.
            File.WriteAllText(path, $"// Nome: {nome}\n\n", Encoding.UTF8);
            CarregarTemplates();
            // Finds the new file by full path, since indexes changed in the reload; selecting it
            // raises CmbTemplate_Changed and loads it into the editor, except at index 0, which is
            // already selected and so is loaded directly.
            var idx = _templates.FindIndex(t => t.caminho == path);
            if (idx >= 0) CmbTemplate.SelectedIndex = idx;
            if (idx == 0) CarregarTemplateNoEditor();
        }

        /// <summary>
        /// Copies the selected template's file under a new name, rewriting its name header, then
        /// reloads and selects the copy.
        /// </summary>
        private void BtnDuplicar_Click(object sender, RoutedEventArgs e)
        {
            int idx = CmbTemplate.SelectedIndex;
            if (idx < 0 || idx >= _templates.Count) return;
            var nome = PromptTexto("Duplicar Template", "Nome da cópia:");
            if (string.IsNullOrWhiteSpace(nome)) return;
            // The copy goes into the same folder as the source template.
            var dir = Path.GetDirectoryName(_templates[idx].caminho) ?? "";
            var path = Path.Combine(dir, nome.Replace(" ", "_") + ".tmpl");
            var content = File.ReadAllText(_templates[idx].caminho, Encoding.UTF8);
            // Only a file that starts with the header gets it rewritten; any other file is copied
            // unchanged.
            if (content.StartsWith("// Nome:"))
            {
                var nl = content.IndexOf('\n');
                // Substring keeps everything from the first newline on, e.g. "// Nome: A\nx" with
                // new name B becomes "// Nome: B\nx"; a header-only file without a newline becomes
                // just the new header.
                content = "// Nome: " + nome + (nl > 0 ? content.Substring(nl) : "");
            }
            File.WriteAllText(path, content, Encoding.UTF8);
            CarregarTemplates();
            var newIdx = _templates.FindIndex(t => t.caminho == path);
            if (newIdx >= 0) CmbTemplate.SelectedIndex = newIdx;
            if (newIdx == 0) CarregarTemplateNoEditor();
        }

        /// <summary>
        /// Deletes the selected template's file after a Yes confirmation, then reloads the list.
        /// </summary>
        private void BtnExcluir_Click(object sender, RoutedEventArgs e)
        {
            int idx = CmbTemplate.SelectedIndex;
            if (idx < 0 || idx >= _templates.Count) return;
            // Any answer other than Yes, including closing the box, cancels the delete.
            if (MessageBox.Show($"Excluir o template \"{_templates[idx].nome}\"?", "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // Any exception from the delete is caught, and the list is reloaded either way, so it
            // always shows what is on disk.
            try { File.Delete(_templates[idx].caminho); } catch { }
            // The reload selects the first remaining template; _loading suppresses the change
            // event, so that template is loaded into the editor explicitly.
            CarregarTemplates();
            CarregarTemplateNoEditor();
        }

        // =====================================================
        // Helpers
        // =====================================================

        private static string? PromptTexto(string titulo, string mensagem)
        {
            // Builds a small modal input box in code, with no XAML; it returns the typed text only
            // when OK is pressed.
            var win = new Window { Title = titulo, Width = 350, Height = 140, ResizeMode = System.Windows.ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = System.Windows.Media.Brushes.Black, Foreground = System.Windows.Media.Brushes.White };
            var panel = new StackPanel { Margin = new Thickness(15) };
            panel.Children.Add(new TextBlock { Text = mensagem, Margin = new Thickness(0, 0, 0, 8) });
            var txt = new TextBox { Margin = new Thickness(0, 0, 0, 10) };
            panel.Children.Add(txt);
            var btn = new Button { Content = "OK", Width = 80, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            // Setting DialogResult closes the dialog with true; closing it any other way leaves
            // the result false or null.
            btn.Click += (_, _) => { win.DialogResult = true; };
            panel.Children.Add(btn);
            win.Content = panel;
            txt.Focus();
            // ShowDialog blocks until the box closes; an empty entry still returns an empty
            // string, which callers reject with IsNullOrWhiteSpace.
            return win.ShowDialog() == true ? txt.Text : null;
        }
    }
}
