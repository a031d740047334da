/*
 * Builds the TopoSuite ribbon tab with three panels of text buttons, each button running one TP_
 * command when clicked. CriarAba removes any existing copy by its id and then adds a fresh tab, so
 * it can be called again, as RibbonLifecycle does on a workspace change; RemoverAba undoes it.
 * CriarPanelComGrade wraps each panel's buttons into rows of a fixed column count. Every button
 * made by CriarBotao shares one transparent image and the single RibbonCommandHandler, which sends
 * the button's command to the active drawing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

namespace TopoSuite.Services;

internal static class RibbonBuilder
{
    /// <summary>
    /// NomeAba is both the visible title and the Name of the tab, while IdAba is the key RemoverAba
    /// searches for, so creation and removal both depend on it staying the same.
    /// </summary>
    public const string NomeAba = "TopoSuite";
    public const string IdAba = "TopoSuite_Tab";

    private const string IdPanelSigef = "TopoSuite_Panel_Sigef";
    private const string IdPanelLoteUrbano = "TopoSuite_Panel_LoteUrbano";
    private const string IdPanelLoteamento = "TopoSuite_Panel_Loteamento";
    private const string IdPanelUtilitarios = "TopoSuite_Panel_Utilitarios";

    /// <summary>
    /// Built once when the class is first used and shared by every button; CriarImagemTransparente
    /// explains why buttons need an image at all.
    /// </summary>
    private static readonly ImageSource _imagemTransparente16 = CriarImagemTransparente(16);

    /// <summary>
    /// Builds the whole tab from scratch on every call. It does nothing while the ribbon does not
    /// exist yet, a case RibbonLifecycle handles by retrying on idle.
    /// </summary>
    public static void CriarAba()
    {
        var ribbon = ComponentManager.Ribbon;
        if (ribbon == null)
        {
            return;
        }

        // Remove aba anterior (caso exista) para reconstruir com as versoes atuais dos botoes
        RemoverAba();

        // The order of the Add calls is the left-to-right order of the panels on the tab: SIGEF,
        // Lote Urbano, Utilitários.
        var tab = CriarTab();
        tab.Panels.Add(CriarPanelSigef());
        tab.Panels.Add(CriarPanelLoteUrbano());
        tab.Panels.Add(CriarPanelUtilitarios());

        ribbon.Tabs.Add(tab);
    }

    /// <summary>
    /// Removes only the tab whose Id matches IdAba, leaving other tabs untouched; a missing tab or
    /// a missing ribbon is a no-op.
    /// </summary>
    public static void RemoverAba()
    {
        var ribbon = ComponentManager.Ribbon;
        if (ribbon == null)
        {
            return;
        }

        // FirstOrDefault removes at most one match per call, which is enough because CriarAba
        // always removes before adding.
        var tab = ribbon.Tabs.FirstOrDefault(t => t.Id == IdAba);
        if (tab != null)
        {
            ribbon.Tabs.Remove(tab);
        }
    }

    private static RibbonTab CriarTab() => new()
    {
        Id = IdAba,
        Title = NomeAba,
        Name = NomeAba,
    };

    // =====================================================================
    // SIGEF — 7 botoes (LoteUrbano movido para painel proprio).
    // =====================================================================
    private static RibbonPanel CriarPanelSigef()
    {
        // Ordem de criacao (= flat). Flat 1-indexed:
        // 1 SIGEF, 2 CriarPonto, 3 ImportarPontos
        // 4 RenomearVertices, 5 AplicarPropertySets, 6 AplicarEstilos, 7 TabelaCoordenadas
        var botoes = new[]
        {
            CriarBotao("TopoSuite_Btn_Sigef",
                       "SIGEF",
                       "Abre a janela de Georreferenciamento rural SIGEF.",
                       "TP_SIGEF "),
            CriarBotao("TopoSuite_Btn_CriarPonto",
                       "Criar Ponto",
                       "Cria CogoPoint (intermediário, interseção ou offset).",
                       "TP_CRIARPONTO "),
            CriarBotao("TopoSuite_Btn_ImportarPontos",
                       "Importar Pontos",
                       "Importa CogoPoints a partir de arquivo TXT com sigma.",
                       "TP_IMPORTARPONTOS "),
            CriarBotao("TopoSuite_Btn_RenomearVertices",
                       "Renomear Vértices",
                       "Renomeia vértices de parcelas no padrão SIGEF.",
                       "TP_RENOMEARVERTICES "),
            CriarBotao("TopoSuite_Btn_AplicarPropertySets",
                       "Aplicar PSets Rurais",
                       "Cria/atualiza os PropertySets rurais (SIGEF, DADOS DO IMOVEL, PROPRIETÁRIO_PF, PROPRIETÁRIO_PJ) e aplica em todas as parcelas e CogoPoints.",
                       "TP_APLICARPROPERTYSETS "),
            CriarBotao("TopoSuite_Btn_AplicarEstilos",
                       "Aplicar Estilos SIGEF",
                       "Aplica estilos de ponto, label e layer nos CogoPoints SIGEF.",
                       "TP_APLICARESTILOS "),
            CriarBotao("TopoSuite_Btn_TabelaCoord",
                       "Tabela do Perímetro",
                       "Gera tabela de coordenadas do perímetro (De/Lat/Lon/Alt/Para/Azim/Dist) como bloco no Model. Suporta quebra automática em vários blocos.",
                       "TP_TABELACOORD "),
        };

        // Seven buttons in three columns give rows of 3, 3 and 1, with breaks after the 3rd and
        // 6th button.
        return CriarPanelComGrade(IdPanelSigef, "SIGEF", botoes, colunas: 3);
    }

    // =====================================================================
    // LOTE URBANO — painel proprio com 3 botoes (Lote + Utilitarios Urbanos).
    // =====================================================================
    private static RibbonPanel CriarPanelLoteUrbano()
    {
        var botoes = new[]
        {
            CriarBotao("TopoSuite_Btn_LoteUrbano",
                       "Lote Urbano",
                       "Abre a janela de Memorial de Lote Urbano (1 lote por vez, flat).",
                       "TP_LOTEURBANO "),
            CriarBotao("TopoSuite_Btn_CriarPontosParcelas",
                       "Criar Pontos nas Parcelas",
                       "Cria CogoPoints nos vértices de parcelas de loteamento.",
                       "TP_CRIARPONTOSPARCELAS "),
            CriarBotao("TopoSuite_Btn_AplicarPropertySetsUrbano",
                       "Aplicar PSets Urbanos",
                       "Cria/atualiza os PropertySets urbanos (DADOS DO IMOVEL URBANO, PROPRIETÁRIO_PF_URBANO, PROPRIETÁRIO_PJ_URBANO) e aplica em todas as parcelas.",
                       "TP_APLICARPROPERTYSETSURBANO "),
        };
        // One column puts a row break after each button except the last, so the three buttons
        // stack vertically.
        return CriarPanelComGrade(IdPanelLoteUrbano, "Lote Urbano", botoes, colunas: 1);
    }

    // =====================================================================
    // LOTEAMENTO — painel nao incluido na aba em CriarAba().
    // =====================================================================
    private static RibbonPanel CriarPanelLoteamento()
    {
        var botoes = new[]
        {
            CriarBotao("TopoSuite_Btn_Loteamento",
                       "Loteamento",
                       "Abre a janela de gestão hierárquica de loteamento (Quadras/Lotes em massa, geração em lote).",
                       "TP_LOTEAMENTO "),
            CriarBotao("TopoSuite_Btn_LimparPropertySets",
                       "Limpar PropertySets",
                       "Limpa PropertySets (rurais / urbanos / ambos) das parcelas. Opcionalmente remove também as definições do DWG.",
                       "TP_LIMPARPROPERTYSETS "),
        };
        return CriarPanelComGrade(IdPanelLoteamento, "Loteamento", botoes, colunas: 1);
    }

    // =====================================================================
    // UTILITARIOS
    // =====================================================================
    private static RibbonPanel CriarPanelUtilitarios()
    {
        // Ordem de criacao = ordem flat. 1-indexed:
        // 1 BlocoParaCogoPoint, 2 CogoPointParaTxt, 3 LigarPontos
        // 4 Malha, 5 ShapeKml, 6 EscalaGrafica
        // 7 RotacionarLabel, 8 Sobre, 9 Visualizador
        var botoes = new[]
        {
            CriarBotao("TopoSuite_Btn_BlocoParaCogoPoint",
                       "Blocos → Pontos",
                       "Converte BlockReferences em CogoPoints nativos do Civil 3D.",
                       "TP_BLOCOPARACOGOPOINT "),
            CriarBotao("TopoSuite_Btn_CogoPointParaTxt",
                       "Pontos → TXT",
                       "Exporta CogoPoints para arquivo TXT customizável.",
                       "TP_COGOPOINTPARATXT "),
            CriarBotao("TopoSuite_Btn_LigarPontos",
                       "Ligar Pontos",
                       "Liga CogoPoints com Polyline 2D ou Polyline 3D (loop).",
                       "TP_LIGARPONTOS "),
            CriarBotao("TopoSuite_Btn_Malha",
                       "Malha de Coordenadas",
                       "Cria malha de coordenadas dentro de polyline fechada.",
                       "TP_MALHA "),
            CriarBotao("TopoSuite_Btn_ShapeKml",
                       "Shape / KML",
                       "Importa e exporta Shapefile (.shp) e KML/KMZ.",
                       "TP_SHAPEKML "),
            CriarBotao("TopoSuite_Btn_EscalaGrafica",
                       "Escala Gráfica",
                       "Insere escala gráfica xadrez no Model.",
                       "TP_ESCALAGRAFICA "),
            CriarBotao("TopoSuite_Btn_RotacionarLabel",
                       "Rotacionar Label",
                       "Rotaciona labels de CogoPoints (direção ou esquadro).",
                       "TP_ROTACIONARLABEL "),
            CriarBotao("TopoSuite_Btn_Sobre",
                       "Sobre",
                       "Mostra a versão instalada do plugin e informações de contato.",
                       "TP_SOBRE "),
            CriarBotao("TopoSuite_Btn_Visualizador",
                       "Visualizador Mapa",
                       "Abre o visualizador de mapa com satélite e ruas, com enquadramento automático do projeto ativo.",
                       "TP_VISUALIZADOR "),
        };

        // Nine buttons in three columns fill three full rows; no break follows the ninth because
        // it is the last.
        return CriarPanelComGrade(IdPanelUtilitarios, "Utilitários", botoes, colunas: 3);
    }

    // =====================================================================
    // HELPERS
    // =====================================================================
    private static RibbonPanel CriarPanelComGrade(
        string id,
        string titulo,
        IReadOnlyList<RibbonButton> botoes,
        int colunas)
    {
        // Lays out the buttons in reading order inside one row panel, using RibbonRowBreak to
        // start a new row every colunas items. The Source holds the content, and the returned
        // RibbonPanel only wraps it.
        var source = new RibbonPanelSource
        {
            Id = id,
            Title = titulo,
            Name = titulo,
        };

        // All buttons go into a single RibbonRowPanel; the breaks inside it, not separate panels,
        // are what make the rows.
        var linha = new RibbonRowPanel();
        for (var i = 0; i < botoes.Count; i++)
        {
            linha.Items.Add(botoes[i]);

            var ehUltimo = i == botoes.Count - 1;
            // (i + 1) % colunas == 0 marks the last button of a full row, and colunas is the
            // divisor, so callers pass a positive count. Skipping the break after the final button
            // avoids an empty trailing row: with 9 buttons and 3 columns, breaks go only after
            // indexes 2 and 5.
            if ((i + 1) % colunas == 0 && !ehUltimo)
            {
                linha.Items.Add(new RibbonRowBreak());
            }
        }
        source.Items.Add(linha);

        return new RibbonPanel { Source = source };
    }

    private static RibbonButton CriarBotao(string id, string texto, string descricao, string comandoTp)
    {
        // Every button shares the single RibbonCommandHandler instance and carries its command
        // text in CommandParameter, so adding a button only needs a new id, text, description and
        // command string. The command strings end in a space, which AutoCAD reads as Enter; the
        // handler also adds one if it is missing.
        var b = new RibbonButton
        {
            Id = id,
            Text = texto,
            Name = texto,
            ShowText = true,
            ShowImage = true,
            // Imagem transparente no lugar do icone
            Image = _imagemTransparente16,
            Size = RibbonItemSize.Standard,
            Orientation = Orientation.Horizontal,
            // MinWidth = 140px garante ~2 palavras por linha no texto wrapped.
            MinWidth = 140d,
            Description = descricao,
            ToolTip = new RibbonToolTip
            {
                Title = texto,
                Content = descricao,
            },
            CommandHandler = RibbonCommandHandler.Instance,
            CommandParameter = comandoTp, // RibbonCommandItem.CommandParameter
        };

        return b;
    }

    // Cria uma ImageSource 100% transparente (todos pixels com alpha 0).
    // Necessaria porque o tema STR_365_DARK do AutoCAD desenha um fallback de icone
    // generico (cubo) quando o botao nao tem Image. Atribuir transparente evita o cubo.
    private static BitmapSource CriarImagemTransparente(int tamanho)
    {
        // Bgra32 takes 4 bytes per pixel, so a 16-pixel row is 64 bytes and the whole image 1024
        // bytes.
        var stride = tamanho * 4;
        // A new byte array is zero-filled, so every pixel has alpha 0 and is fully transparent.
        var pixels = new byte[tamanho * stride];
        // 96 dpi on both axes; the null palette is allowed because Bgra32 is not an indexed
        // format.
        return BitmapSource.Create(
            tamanho, tamanho, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            pixels,
            stride);
    }
}
