/*
 * Lets the user choose where each converted point takes its values: north, east and elevation from
 * the block position or an attribute tag, the name generated or from a tag, the description from a
 * tag or none. The constructor fills each combo with its fixed options followed by the tags in
 * their given order, then PreSelecionarTag guesses a tag by name. BtnConverter_Click maps the
 * chosen indexes back to tags by subtracting each combo's count of fixed options, so the item
 * order in every combo must match those offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TopoSuite.Views
{
    public partial class MapeamentoAtributosWindow : Window
    {
        // Opções especiais dos combos: posição do bloco, cota zero, nome automático ou nenhum
        private const string OPT_POSICAO_BLOCO_N = "Posicao do bloco (Y)";
        private const string OPT_POSICAO_BLOCO_E = "Posicao do bloco (X)";
        private const string OPT_POSICAO_Z = "Posicao do bloco (Z)";
        private const string OPT_COTA_ZERO = "(Nenhum — cota zero)";
        private const string OPT_NOME_AUTO = "(Gerar automaticamente)";
        private const string OPT_NENHUM = "(Nenhum)";

        /// <summary>
        /// Kept in the same order as the combo items, so a combo index minus its fixed-option count
        /// is an index into this list.
        /// </summary>
        private readonly List<string> _tags;
        /// <summary>
        /// The Tag properties stay null when a fixed option is chosen; only BtnConverter_Click sets
        /// them.
        /// </summary>
        public string? TagNorte { get; private set; }
        public string? TagEste { get; private set; }
        public string? TagCota { get; private set; }
        /// <summary>
        /// True only when the block Z option is picked; with this false and TagCota null, the
        /// elevation is zero.
        /// </summary>
        public bool UsarPosicaoZ { get; private set; }
        public string? TagNome { get; private set; }
        public string? TagDescricao { get; private set; }

        public MapeamentoAtributosWindow(List<string> tags, int qtdBlocos)
        {
            InitializeComponent();
            _tags = tags;

            TxtInfo.Text = $"{qtdBlocos} bloco(s) selecionado(s).\nAtributos encontrados: {string.Join(", ", tags)}";

            // Norte — opção espelho da posição do bloco (Y) ou uma tag
            CmbNorte.Items.Add(OPT_POSICAO_BLOCO_N);
            foreach (var t in tags) CmbNorte.Items.Add(t);
            CmbNorte.SelectedIndex = 0;

            // Este — opção espelho da posição do bloco (X) ou uma tag
            CmbEste.Items.Add(OPT_POSICAO_BLOCO_E);
            foreach (var t in tags) CmbEste.Items.Add(t);
            CmbEste.SelectedIndex = 0;

            // Cota — opções: posição Z do bloco, cota zero ou tag
            CmbCota.Items.Add(OPT_COTA_ZERO);
            CmbCota.Items.Add(OPT_POSICAO_Z);
            foreach (var t in tags) CmbCota.Items.Add(t);
            CmbCota.SelectedIndex = 0;

            // Nome (auto ou tag) - seleciona a primeira tag quando houver
            CmbNome.Items.Add(OPT_NOME_AUTO);
            foreach (var t in tags) CmbNome.Items.Add(t);
            // With at least one tag the name defaults to the first tag at index 1; with none, only
            // the automatic option exists.
            CmbNome.SelectedIndex = tags.Count > 0 ? 1 : 0;

            // Descrição
            CmbDescricao.Items.Add(OPT_NENHUM);
            foreach (var t in tags) CmbDescricao.Items.Add(t);
            CmbDescricao.SelectedIndex = 0;

            // Runs after the defaults so a name match overrides them; each offset equals that
            // combo's count of fixed options, which is 2 for elevation.
            PreSelecionarTag(CmbNorte, new[] { "NORTE", "NORTH", "N", "Y", "NORTHING" }, 1);
            PreSelecionarTag(CmbEste, new[] { "ESTE", "EAST", "E", "X", "EASTING" }, 1);
            PreSelecionarTag(CmbCota, new[] { "COTA", "ELEV", "ELEVATION", "Z", "ALTITUDE" }, 2);
            PreSelecionarTag(CmbNome, new[] { "PONTO", "NOME", "NAME", "POINT", "NUM", "NUMERO", "PT" }, 1); // offset 1 pula o "(Gerar automaticamente)"
            PreSelecionarTag(CmbDescricao, new[] { "DESC", "DESCRICAO", "DESCRIPTION", "OBS" }, 1);
        }

        /// <summary>
        /// Tries the candidates in array order (their priority), each against every tag in list
        /// order, taking the first tag that equals or contains it; the tag is upper-cased and the
        /// candidates are already upper case. Example for north with tags PONTO, NORTE, ESTE: NORTE
        /// matches the second tag before the one-letter N is tried, so index 1 plus offset 1
        /// selects item 2. With no match the earlier selection stays.
        /// </summary>
        private void PreSelecionarTag(ComboBox cmb, string[] candidatos, int offset)
        {
            foreach (var cand in candidatos)
            {
                for (int i = 0; i < _tags.Count; i++)
                {
                    var t = _tags[i].ToUpperInvariant();
                    if (t == cand || t.Contains(cand))
                    {
                        cmb.SelectedIndex = i + offset;
                        return;
                    }
                }
            }
        }

        private void BtnConverter_Click(object sender, RoutedEventArgs e)
        {
            // Norte — 0 = posição do bloco (Y), 1+ = tag do atributo
            if (CmbNorte.SelectedIndex >= 1)
                TagNorte = _tags[CmbNorte.SelectedIndex - 1];

            // Este — 0 = posição do bloco (X), 1+ = tag do atributo
            if (CmbEste.SelectedIndex >= 1)
                TagEste = _tags[CmbEste.SelectedIndex - 1];

            // Cota — 0 = cota zero, 1 = posição Z do bloco, 2+ = tag do atributo
            if (CmbCota.SelectedIndex == 1)
                UsarPosicaoZ = true;
            else if (CmbCota.SelectedIndex >= 2)
                TagCota = _tags[CmbCota.SelectedIndex - 2];

            // Nome — 0 = gerar auto, 1+ = tag do atributo
            if (CmbNome.SelectedIndex >= 1)
                TagNome = _tags[CmbNome.SelectedIndex - 1];

            // Descrição — 0 = nenhum, 1+ = tag
            if (CmbDescricao.SelectedIndex >= 1)
                TagDescricao = _tags[CmbDescricao.SelectedIndex - 1];

            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
