/*
 * Builds one Word document per property that holds a boundary-acknowledgement letter for every
 * neighbouring property sharing at least one linked vertex. GerarCartas walks the neighbours and
 * collects their boundary segments from every parcel. It calls BuildBodyCarta once per letter, and
 * that method appends raw WordprocessingML to one shared StringBuilder by rendering DocxParagraph
 * objects and hand-written table XML. Letters are separated by page breaks, and the buffer is
 * saved once at the end, with or without the letterhead template. Failures are reported as warning
 * strings in the result rather than thrown, so one bad neighbour does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    /// <summary>
    /// Geração de cartas de anuência no padrão VELDEVIA: minuta Word (.docx) com a qualificação dos
    /// proprietários, o trecho de confrontação (tabela de vértices ou texto resumido), a declaração
    /// do profissional responsável, local e data, tabela de assinaturas e papel timbrado opcional
    /// via template. A ART/TRT/RRT entra na declaração quando o imóvel tem o número cadastrado.
    /// </summary>
    public static class CartaAnuenciaService
    {
        /// <summary>
        /// First-line indent shared by the justified body paragraphs, in twips: 1.25 cm is about
        /// 0.492 in, and 0.492 × 1440 gives roughly 708.
        /// </summary>
        private const int _firstLineIndent = 708; // 1,25 cm em twips
        private const string _corCinzaHeader = "D9D9D9";

        /// <summary>
        /// Settings read by GerarCartas and passed unchanged down to every builder, so each letter
        /// in one document uses the same formatting choices.
        /// </summary>
        public sealed class Opcoes
        {
            public int CasasDecimaisDistancia { get; set; } = 2;
            /// <summary>
            /// A negative value means automatic and is resolved once in GerarCartas to 3 decimals
            /// for UTM or 8 for geographic coordinates.
            /// </summary>
            public int DecCoordenadas { get; set; } = -1; // -1 = auto;
            public int DecCota { get; set; } = 2;
            public DateTime Data { get; set; } = DateTime.Today;
            /// <summary>
            /// Changes the letter in three places: the qualification switches to the two-owner
            /// wording, the declaration and closing become plural, and the signature table gains
            /// the retificando owner's column.
            /// </summary>
            public bool IncluirProprietarioRetificando { get; set; } = true;
            public bool IncluirResponsavelTecnico { get; set; } = true;
            public bool UsarUtm { get; set; }
            public bool AzimuteComSegundos { get; set; }
            /// <summary>
            /// Passed only to the geographic segment builder; it is ignored when UsarUtm is true.
            /// </summary>
            public bool FonteUtm { get; set; }
            /// <summary>
            /// Path to a template document; it is used only when the string is non-empty and the
            /// file exists, otherwise the document is saved without it and no warning is added.
            /// </summary>
            public string? PapelTimbrado { get; set; }
            /// <summary>
            /// Controls both the spouse clause in the qualification text and the spouse signature
            /// cells; PJ owners never get a spouse, and deceased owners without an estate
            /// representative get none either.
            /// </summary>
            public bool IncluirConjuges { get; set; }
            public bool IncluirNomeImovelConfrontante { get; set; } = true;
            /// <summary>
            /// When true, the seven-column vertex table is replaced by one paragraph giving the
            /// first and last vertex, the total length and the segment count.
            /// </summary>
            public bool TrechoResumido { get; set; }
        }

        /// <summary>
        /// Geradas counts letters written into the single output file; Arquivos holds at most that
        /// one path, and both are empty or zero when saving fails, even if letters were built.
        /// </summary>
        public sealed record Resultado(int Geradas, List<string> Avisos, List<string> Arquivos);

        // ----------------------------------------------------------------
        //   Orquestração por imóvel: gera 1 .docx com N cartas (1 por confrontante)
        // ----------------------------------------------------------------
        public static Resultado GerarCartas(
            Imovel imovel,
            List<Proprietario> proprietariosImovel,
            List<(Gleba gleba, List<VerticeGleba> vertices)> glebasComVertices,
            List<Confrontante> confrontantes,
            PerfilProfissional? perfil,
            string caminhoArquivo,
            Opcoes opcoes)
        {
            // Warnings accumulate across all neighbours and the save step and are always returned,
            // including in the early-exit cases.
            var avisos = new List<string>();
            var arquivos = new List<string>();

            // Proprietário do imóvel (para a coluna direita da assinatura)
            Proprietario? propImovel = proprietariosImovel.FirstOrDefault(p => p.Responsavel)
                                    ?? proprietariosImovel.FirstOrDefault();
            // Without any owner of the main property no letter can be signed, so the method stops
            // before touching the database or the neighbours.
            if (propImovel is null)
            {
                avisos.Add("Imóvel sem proprietários cadastrados. Nenhuma carta gerada.");
                return new Resultado(0, avisos, arquivos);
            }

            // One buffer receives the body XML of every letter in sequence; it is handed to
            // DocxWriter only after the loop, so nothing is written to disk while letters are
            // built.
            var body = new StringBuilder();
            int geradas = 0;
            // Worked example: UsarUtm true with DecCoordenadas −1 gives 3 decimals, UsarUtm false
            // with −1 gives 8, and an explicit 4 is used as is in either mode.
            int casasCoord = opcoes.DecCoordenadas >= 0 ? opcoes.DecCoordenadas : (opcoes.UsarUtm ? 3 : 8);

            // Each neighbour is handled inside its own try, so an exception adds a warning for
            // that neighbour and the loop moves on to the next one.
            foreach (var confrontante in confrontantes)
            {
                try
                {
                    // Coleta segmentos do confrontante ao longo de TODAS as glebas do imóvel
                    var segmentos = new List<MemorialDescritivoService.Segmento>();
                    // Ends up holding the first parcel that contains a vertex of this neighbour;
                    // BuildBodyCarta reads its central meridian and hemisphere for the datum and
                    // zone line.
                    Gleba? glebaAtual = null;
                    foreach (var (gleba, vertices) in glebasComVertices)
                    {
                        // Parcels with null or fewer than three vertices are skipped, and no
                        // segments are built for them.
                        if (vertices is null || vertices.Count < 3) continue;
                        (List<MemorialDescritivoService.Segmento> segsGleba, _, _) = opcoes.UsarUtm
                            ? MemorialDescritivoService.MontarSegmentosUtm(gleba, vertices,
                                opcoes.AzimuteComSegundos, opcoes.CasasDecimaisDistancia, casasCoord, opcoes.DecCota)
                            : MemorialDescritivoService.MontarSegmentosGeo(gleba, vertices,
                                opcoes.AzimuteComSegundos, opcoes.CasasDecimaisDistancia, casasCoord, opcoes.DecCota, opcoes.FonteUtm);

                        // The vertex index is used directly as the segment index, so the code
                        // relies on segsGleba having an entry for every vertex position, in the
                        // same order as the vertex list.
                        for (int i = 0; i < vertices.Count; i++)
                        {
                            if (vertices[i].ConfrontanteId == confrontante.Id)
                            {
                                // Segments are appended in parcel order and then vertex order, so
                                // a neighbour bordering two parcels gets one combined list, and
                                // the first and last entries of that list become the start and end
                                // of the summary text.
                                segmentos.Add(segsGleba[i]);
                                // ??= keeps the first parcel found; later parcels with vertices of
                                // the same neighbour add segments but do not change it.
                                glebaAtual ??= gleba;
                            }
                        }
                    }

                    // A neighbour with no linked vertices produces a warning and no letter; the
                    // counter and the page-break logic are untouched.
                    if (segmentos.Count == 0)
                    {
                        avisos.Add($"Confrontante \"{confrontante.NomeImovel}\" não tem vértices vinculados nas glebas do imóvel — vincule na janela da gleba antes de gerar a carta.");
                        continue;
                    }

                    // Database lookup of all owners of this neighbour; the full list is passed on
                    // to BuildBodyCarta, while the principal is chosen below.
                    var todosPropsConfrontante = DatabaseService.ListarConfrontanteProprietarios(confrontante.Id);
                    if (todosPropsConfrontante.Count == 0)
                    {
                        avisos.Add($"Confrontante \"{confrontante.NomeImovel}\" sem proprietários cadastrados. Carta não gerada.");
                        continue;
                    }

                    // The owner flagged Responsavel wins; otherwise the first in the returned list
                    // is used, the same rule applied to the main property's owners.
                    var propConfPrincipal = todosPropsConfrontante.FirstOrDefault(p => p.Responsavel)
                                         ?? todosPropsConfrontante.First();

                    // A page break goes before every letter except the first, so N letters are
                    // separated by N−1 breaks and the document never starts with a blank page.
                    if (geradas > 0)
                        body.Append(DocxWriter.RenderParagraphXml(DocxParagraph.PageBreak()));

                    // glebaAtual is non-null here because a non-empty segment list means the
                    // assignment at the matching vertex ran at least once.
                    BuildBodyCarta(body, imovel, propImovel, confrontante,
                                   propConfPrincipal, todosPropsConfrontante,
                                   glebaAtual!, segmentos, perfil, opcoes);
                    // Incremented only after the body was appended, so it counts finished letters
                    // and drives the page-break test above.
                    geradas++;
                }
                catch (Exception ex)
                {
                    // The message names the neighbour; the logger call is wrapped so a logging
                    // failure cannot escape the catch and stop the loop.
                    avisos.Add($"Erro ao gerar carta de \"{confrontante.NomeImovel}\": {ex.Message}");
                    try { PluginLogger.Erro($"[CartaAnuencia] Erro {confrontante.NomeImovel}", ex); } catch { }
                }
            }

            // No letter means no file at all; the warnings explain why, and Arquivos stays empty.
            if (geradas == 0) return new Resultado(0, avisos, arquivos);

            try
            {
                // The buffer holds body-level XML only (paragraphs and tables); the writer methods
                // wrap it into a complete document.
                string innerXml = body.ToString();
                // The template path is checked for existence here, so a missing template falls
                // back silently to the plain save.
                if (!string.IsNullOrEmpty(opcoes.PapelTimbrado) && File.Exists(opcoes.PapelTimbrado))
                    DocxWriter.SaveRawWithTemplate(innerXml, caminhoArquivo, opcoes.PapelTimbrado);
                else
                    DocxWriter.SaveRaw(innerXml, caminhoArquivo);
                arquivos.Add(caminhoArquivo);
            }
            catch (Exception ex)
            {
                avisos.Add($"Erro ao salvar o DOCX: {ex.Message}");
                try { PluginLogger.Erro("[CartaAnuencia] Erro ao salvar", ex); } catch { }
                // On a save error the result reports zero letters and no file, even though the
                // letters were built in memory.
                return new Resultado(0, avisos, arquivos);
            }

            return new Resultado(geradas, avisos, arquivos);
        }

        // ----------------------------------------------------------------
        //   Corpo da carta
        // ----------------------------------------------------------------
        private static void BuildBodyCarta(
            StringBuilder body,
            Imovel imovel,
            Proprietario propImovel,
            Confrontante confrontante,
            ConfrontanteProprietario propConfPrincipal,
            List<ConfrontanteProprietario> todosPropsConfrontante,
            Gleba gleba,
            List<MemorialDescritivoService.Segmento> segmentos,
            PerfilProfissional? perfil,
            Opcoes opcoes)
        {
            // 1. Título
            var tituloPar = new DocxParagraph
            {
                Centered = true, Justified = false, SpacingBeforePt = 12, SpacingAfterPt = 12,
                NoFirstLineIndent = true
            };
            // The title is 14 pt bold and centred; the body text uses 11 pt throughout.
            tituloPar.Add("DECLARAÇÃO DE RECONHECIMENTO DE LIMITES", bold: true, italic: false, underline: false, sz: 14);
            body.Append(DocxWriter.RenderParagraphXml(tituloPar));

            // 2. Qualificação — parágrafo único justificado combinando ambos os
            //    proprietários.
            body.Append(DocxWriter.RenderParagraphXml(
                BuildQualificacaoDupla(imovel, propImovel, confrontante, propConfPrincipal, opcoes)));

            // Subtítulo "Descrição do trecho de confrontação:" (acima dos vértices).
            var sub = new DocxParagraph
            {
                Centered = true, Justified = false, SpacingBeforePt = 12, SpacingAfterPt = 4,
                NoFirstLineIndent = true
            };
            sub.Add("Descrição do trecho de confrontação:", bold: true, italic: false, underline: false, sz: 11);
            body.Append(DocxWriter.RenderParagraphXml(sub));

            // Linha de cabeçalho dos pontos (datum + fuso) — acima da tabela.
            int zona = CoordConverter.ZonaDeMeridianoCentral(gleba.MeridianoCentral);
            // Any hemisphere value other than "Sul" in any letter case is printed as N.
            string zonaHem = gleba.Hemisferio.Equals("Sul", StringComparison.OrdinalIgnoreCase) ? "S" : "N";
            // Strips the leading minus so a negative meridian string such as "-51" prints as 51
            // before the literal °W suffix.
            string meridiano = gleba.MeridianoCentral.TrimStart('-');
            var dadosPar = new DocxParagraph
            {
                Centered = true, Justified = false, SpacingAfterPt = 6,
                NoFirstLineIndent = true
            };
            // Header line above the boundary description giving the reference system, the zone
            // number with its hemisphere letter and the central meridian of the parcel chosen in
            // GerarCartas.
            dadosPar.Add($"VELDEVIA — SIRGAS2000 · Fuso {zona}{zonaHem} (MC {meridiano}°W)", bold: true, italic: false, underline: false, sz: 11);
            body.Append(DocxWriter.RenderParagraphXml(dadosPar));

            // 3. Tabela de vértices (7 colunas) OU trecho resumido (toggle)
            if (opcoes.TrechoResumido)
                body.Append(DocxWriter.RenderParagraphXml(BuildTrechoResumido(segmentos, opcoes.UsarUtm, opcoes.CasasDecimaisDistancia)));
            else
                body.Append(BuildTabelaVertices(segmentos, opcoes.UsarUtm, opcoes.CasasDecimaisDistancia));

            // 4. Declaração de reconhecimento + Profissional + ART/RRT (num único
            //    parágrafo justificado).
            bool temConjugeConfrontante = opcoes.IncluirConjuges
                                       && !propConfPrincipal.Falecido
                                       && propConfPrincipal.Tipo != "PJ"
                                       && !string.IsNullOrWhiteSpace(propConfPrincipal.NomeConjuge);
            // Plural wording is needed when more than one person declares: the retificando owner
            // signs too, or the neighbour's spouse is included. Example: retificando excluded,
            // neighbour a living individual with a spouse and spouses enabled gives true; a PJ
            // neighbour gives false.
            bool declaracaoPlural = (opcoes.IncluirProprietarioRetificando) || temConjugeConfrontante;
            body.Append(DocxWriter.RenderParagraphXml(
                BuildDeclaracaoProfissional(perfil, imovel, declaracaoPlural)));

            // 6. Fecho fixo
            var fecho = new DocxParagraph
            {
                Justified = true, SpacingBeforePt = 6, SpacingAfterPt = 6, LineSpacingSingle = true, FirstLineIndentTwips = _firstLineIndent
            };
            // The closing sentence follows the same plural flag as the declaration, so "we" and
            // "I" never mix within one letter.
            if (declaracaoPlural)
                fecho.Add("Concordamos com essa demarcação, expressa na planta e no memorial descritivo, ambos em anexo, e reconhecemos esta descrição como o limite legal entre nossas propriedades.", false, false, false, 11);
            else
                fecho.Add("Concordo com essa demarcação, expressa na planta e no memorial descritivo, ambos em anexo, e reconheço esta descrição como o limite legal entre os imóveis.", false, false, false, 11);
            body.Append(DocxWriter.RenderParagraphXml(fecho));

            // 7. Local e data
            string cidade = Fmt(!string.IsNullOrWhiteSpace(imovel.Municipio)
                         ? imovel.Municipio
                         : (!string.IsNullOrWhiteSpace(imovel.ComarcaCartorio)
                            ? imovel.ComarcaCartorio : ""));
            // Town falls back from municipality to registry district and then to an empty string;
            // the state is trimmed and upper-cased, so Municipio "cuiabá" with UF " mt" becomes
            // "<formatted town> - MT".
            string local = string.IsNullOrWhiteSpace(imovel.UF)
                ? cidade
                : $"{cidade} - {imovel.UF.Trim().ToUpperInvariant()}";
            // Produces day, month name and year in Portuguese, with the day not zero-padded.
            string dataExt = FormatarDataPorExtenso(opcoes.Data);

            var localData = new DocxParagraph
            {
                Centered = true, Justified = false, SpacingBeforePt = 24, SpacingAfterPt = 36,
                NoFirstLineIndent = true
            };
            // Final line reads town, state, then the written date, followed by a full stop.
            localData.Add($"{local}, {dataExt}.", false, false, false, 11);
            body.Append(DocxWriter.RenderParagraphXml(localData));

            // 8. Tabela de assinaturas
            string propRetDoc = !string.IsNullOrWhiteSpace(imovel.NumeroDocumento)
                ? $"{Fmt(imovel.TipoDocumento)} nº {imovel.NumeroDocumento}" : "";
            // The registry text is shown under the neighbour's signature only when a number
            // exists; the type alone is never printed.
            string confDoc = !string.IsNullOrWhiteSpace(confrontante.NumeroRegistro)
                ? $"{Fmt(confrontante.TipoRegistro)} nº {confrontante.NumeroRegistro}" : "";

            // Both sides go through the same rules: an estate with a representative signs through
            // that representative, and the spouse name is blank unless spouses are enabled.
            var infoPR   = MontarInfoAssinatura(propImovel, "Proprietário(a) do Imóvel Retificando", opcoes.IncluirConjuges);
            var infoConf = MontarInfoAssinatura(propConfPrincipal, "Proprietário(a) do Imóvel Confrontante", opcoes.IncluirConjuges);

            // The retificando column appears only when that owner is included; the spouse strings
            // decide whether a second row or a side cell is added.
            body.Append(BuildTabelaAssinaturas(
                incluirProprietarioRet: opcoes.IncluirProprietarioRetificando,
                propRetNome: infoPR.Nome,
                propRetLegenda: infoPR.Legenda,
                propRetDoc: propRetDoc,
                propRetConjuge: infoPR.ConjugeNome,
                propRetConjugeLegenda: infoPR.ConjugeLegenda,
                confNome: infoConf.Nome,
                confLegenda: infoConf.Legenda,
                confDoc: confDoc,
                confConjuge: infoConf.ConjugeNome,
                confConjugeLegenda: infoConf.ConjugeLegenda));

            // 9. Responsável técnico (centralizado) — bloco simples abaixo da
            //    tabela de assinaturas. A ART/TRT/RRT por extenso vai
            //    dentro da declaração do profissional.
            if (opcoes.IncluirResponsavelTecnico && perfil != null && !string.IsNullOrWhiteSpace(perfil.Nome))
                body.Append(BuildAssinaturaRT(perfil));
        }

        // ----------------------------------------------------------------
        //   Helpers
        // ----------------------------------------------------------------
        private static string Fmt(string? s) => MemorialDescritivoService.FormatarNomeProprio(s);

        /// <summary>
        /// Calcula Nome, Legenda, ConjugeNome e ConjugeLegenda a exibir na tabela de
        /// assinaturas, considerando o caso especial de espólio.
        /// </summary>
        private static InfoAssinatura MontarInfoAssinatura(
            Proprietario prop,
            string legendaPadrao,
            bool incluirConjuges)
        {
            // Caso especial espólio: assinam o inventariante e o cônjuge do inventariante.
            if (prop.Falecido && !string.IsNullOrWhiteSpace(prop.NomeRepEspolio))
            {
                // Defaults the representation type to Inventariante when none is recorded, so the
                // legend always names a role.
                string tipoRep = Fmt(string.IsNullOrWhiteSpace(prop.TipoRepresentacao) ? "Inventariante" : prop.TipoRepresentacao);
                // For an estate the representative signs, the deceased is named only in the
                // legend, and the spouse of the representative (not of the deceased) fills the
                // second cell.
                return new InfoAssinatura(
                    Nome: Fmt(prop.NomeRepEspolio),
                    Legenda: $"{tipoRep} do Espólio de {Fmt(prop.Nome)}",
                    ConjugeNome: incluirConjuges ? Fmt(prop.ConjugeRepEspolio ?? "") : "",
                    ConjugeLegenda: $"Cônjuge do(a) {tipoRep}");
            }

            // A PJ or deceased owner never gets a spouse name, so BuildTabelaAssinaturas sees an
            // empty string and omits that cell.
            return new InfoAssinatura(
                Nome: Fmt(prop.Nome),
                Legenda: legendaPadrao,
                ConjugeNome: incluirConjuges && !prop.Falecido && prop.Tipo != "PJ"
                    ? Fmt(prop.NomeConjuge ?? "") : "",
                ConjugeLegenda: "Cônjuge do Proprietário");
        }

        /// <summary>
        /// Same rules as the overload above, applied to a neighbour's owner record; only the fixed
        /// spouse legend differs.
        /// </summary>
        private static InfoAssinatura MontarInfoAssinatura(
            ConfrontanteProprietario prop,
            string legendaPadrao,
            bool incluirConjuges)
        {
            // The estate branch applies only when a representative name exists; a deceased owner
            // without one falls through and signs under their own name with no spouse.
            if (prop.Falecido && !string.IsNullOrWhiteSpace(prop.NomeRepEspolio))
            {
                string tipoRep = Fmt(string.IsNullOrWhiteSpace(prop.TipoRepresentacao) ? "Inventariante" : prop.TipoRepresentacao);
                return new InfoAssinatura(
                    Nome: Fmt(prop.NomeRepEspolio),
                    Legenda: $"{tipoRep} do Espólio de {Fmt(prop.Nome)}",
                    ConjugeNome: incluirConjuges ? Fmt(prop.ConjugeRepEspolio ?? "") : "",
                    ConjugeLegenda: $"Cônjuge do(a) {tipoRep}");
            }

            // Identical to the retificando case except for the spouse legend text.
            return new InfoAssinatura(
                Nome: Fmt(prop.Nome),
                Legenda: legendaPadrao,
                ConjugeNome: incluirConjuges && !prop.Falecido && prop.Tipo != "PJ"
                    ? Fmt(prop.NomeConjuge ?? "") : "",
                ConjugeLegenda: "Cônjuge do Confrontante");
        }

        // ----------------------------------------------------------------
        //   Helpers de conteúdo
        // ----------------------------------------------------------------

        /// <summary>
        /// Gera o parágrafo único de qualificação dos dois proprietários.
        /// Variações conforme toggles:
        /// - IncluirProprietarioRetificando = false: "Eu, [prop confrontante], ...
        ///   proprietário(a) do imóvel rural denominado [CONFRONTANTE], ..., declaro
        ///   não existir nenhuma disputa ou discordância sobre os limites comuns existentes
        ///   entre o meu imóvel e o imóvel rural denominado [RETIFICANDO], de
        ///   propriedade de [prop retificando], ..."
        /// - IncluirProprietarioRetificando = true: "Eu, [prop retificando], ...,
        ///   proprietário(a) do imóvel rural denominado [RETIFICANDO], ..., e eu,
        ///   [prop confrontante], ..., proprietário(a) do imóvel rural denominado
        ///   [CONFRONTANTE], ..., declaramos não existir nenhuma disputa ou discordância
        ///   sobre os limites comuns existentes entre os citados imóveis."
        /// </summary>
        private static DocxParagraph BuildQualificacaoDupla(
            Imovel imovel,
            Proprietario propImovel,
            Confrontante confrontante,
            ConfrontanteProprietario propConf,
            Opcoes opcoes)
        {
            // One justified paragraph holds the whole qualification, built run by run so names can
            // be bold inside running text.
            var par = new DocxParagraph
            {
                Justified = true,
                SpacingBeforePt = 6,
                LineSpacingSingle = true,
                FirstLineIndentTwips = _firstLineIndent
            };

            // Bloco da parte do confrontante: opcionalmente com nome do imóvel.
            void AppendParteConfrontante(bool temConjuge)
            {
                // The plural owner word is chosen from whether the spouse clause was just written,
                // so "proprietários" only follows a married couple.
                par.Add(", " + PalavraProprietario(temConjuge) + " ", false, false, false, 11);
                if (opcoes.IncluirNomeImovelConfrontante)
                {
                    par.Add("do imóvel rural denominado ", false, false, false, 11);
                    // An empty property name prints as a dash so the sentence still reads as
                    // complete.
                    par.Add(string.IsNullOrWhiteSpace(confrontante.NomeImovel) ? "—" : Fmt(confrontante.NomeImovel),
                            bold: true, italic: false, underline: false, sz: 11);
                }
                else
                {
                    // With the name option off, the neighbour's land is referred to generically,
                    // but its registry data is still appended after it.
                    par.Add("de imóvel rural confrontante", false, false, false, 11);
                }
                AppendDadosConfrontante(par, confrontante);
            }

            // Two-owner variant: both owners qualify themselves in turn and the verb is always
            // plural.
            if (opcoes.IncluirProprietarioRetificando)
            {
                // "Eu, [PR], [CPF/RG][, cônjuge...], proprietário(a) do
                //  imóvel rural denominado [RET][, dados do imóvel],
                //  e eu, [CONF][, cônjuge...], proprietário(a) do
                //  imóvel rural denominado [CONF][, dados do conf], declaramos
                //  não existir nenhuma disputa ou discordância sobre os
                //  limites comuns existentes entre os citados imóveis."
                par.Add("Eu, ", false, false, false, 11);
                // Returns true only when a spouse clause was written, which drives the plural
                // owner word on the next line.
                bool temConjugePR = AppendProprietarioResumido(par, propImovel, opcoes.IncluirConjuges);
                par.Add(", " + PalavraProprietario(temConjugePR) + " do imóvel rural denominado ", false, false, false, 11);
                par.Add(string.IsNullOrWhiteSpace(imovel.NomeImovel) ? "—" : Fmt(imovel.NomeImovel),
                        bold: true, italic: false, underline: false, sz: 11);
                // Registry, district and rural-registry code are appended only when present, each
                // prefixed with a comma.
                AppendDadosImovel(par, imovel);
                par.Add(", e eu, ", false, false, false, 11);
                // The neighbour's qualification reuses the same helper shape; its return value
                // feeds AppendParteConfrontante.
                bool temConjugeConf = AppendConfrontanteProprietarioResumido(par, propConf, opcoes.IncluirConjuges);
                AppendParteConfrontante(temConjugeConf);
                par.Add(", declaramos não existir nenhuma disputa ou discordância sobre os limites comuns existentes entre os citados imóveis.", false, false, false, 11);
            }
            else
            {
                // "Eu, [CONF][, cônjuge...], proprietário(a) do imóvel rural
                //  denominado [CONF][, dados do conf], declaro não existir nenhuma
                //  disputa ou discordância sobre os limites comuns existentes entre o
                //  meu imóvel e o imóvel rural denominado [RET], de propriedade de
                //  [PR][, dados do imóvel]."
                par.Add("Eu, ", false, false, false, 11);
                // Single-declarant variant: only the neighbour (and possibly the spouse) speaks,
                // and the main property is described in the third person.
                bool temConjugeConf = AppendConfrontanteProprietarioResumido(par, propConf, opcoes.IncluirConjuges);
                AppendParteConfrontante(temConjugeConf);
                // Plural quando o cônjuge também declara.
                string verboEu = temConjugeConf ? "declaramos" : "declaro";
                // Example: a neighbour with a spouse clause uses "declaramos", one without uses
                // "declaro", while the sentence still says "meu imóvel".
                par.Add($", {verboEu} não existir nenhuma disputa ou discordância sobre os limites comuns existentes entre o meu imóvel e o imóvel rural denominado ", false, false, false, 11);
                par.Add(string.IsNullOrWhiteSpace(imovel.NomeImovel) ? "—" : Fmt(imovel.NomeImovel),
                        bold: true, italic: false, underline: false, sz: 11);
                par.Add(", de propriedade de ", false, false, false, 11);
                // In this variant the main owner appears by formatted name only, without document
                // numbers, followed by the property data.
                par.Add(Fmt(propImovel.Nome), bold: true, italic: false, underline: false, sz: 11);
                AppendDadosImovel(par, imovel);
                par.Add(".", false, false, false, 11);
            }

            return par;
        }

        /// <summary>Plural "proprietários" se há cônjuge no mesmo bloco, senão "proprietário(a)".</summary>
        private static string PalavraProprietario(bool plural)
            => plural ? "proprietários" : "proprietário(a)";

        /// <summary>Anexa "[matrícula|transcrição] nº Y, da comarca de X e cadastrado no INCRA sob o código nº Z".</summary>
        private static void AppendDadosImovel(DocxParagraph par, Imovel imovel)
        {
            // Each fragment starts with a comma so any subset can be appended after the property
            // name without doubled punctuation.
            if (!string.IsNullOrWhiteSpace(imovel.NumeroDocumento))
                par.Add($", {Fmt(imovel.TipoDocumento)} nº {imovel.NumeroDocumento}", false, false, false, 11);
            if (!string.IsNullOrWhiteSpace(imovel.ComarcaCartorio))
                par.Add($", da comarca de {Fmt(imovel.ComarcaCartorio)}", false, false, false, 11);
            if (!string.IsNullOrWhiteSpace(imovel.NumeroCcir))
                par.Add($", cadastrado no INCRA sob o código nº {imovel.NumeroCcir}", false, false, false, 11);
        }

        /// <summary>Mesmo padrão acima, mas em cima de um confrontante do banco.</summary>
        private static void AppendDadosConfrontante(DocxParagraph par, Confrontante c)
        {
            // Same order and punctuation as AppendDadosImovel, reading the neighbour's own
            // registry fields.
            if (!string.IsNullOrWhiteSpace(c.NumeroRegistro))
                par.Add($", {Fmt(c.TipoRegistro)} nº {c.NumeroRegistro}", false, false, false, 11);
            if (!string.IsNullOrWhiteSpace(c.Comarca))
                par.Add($", da comarca de {Fmt(c.Comarca)}", false, false, false, 11);
            if (!string.IsNullOrWhiteSpace(c.NumeroCcir))
                par.Add($", cadastrado no INCRA sob o código nº {c.NumeroCcir}", false, false, false, 11);
        }

        /// <summary>
        /// Forma resumida da qualificação do proprietário do imóvel retificando:
        /// nome em negrito + CPF/RG (quando PF) ou CNPJ + representante legal
        /// (quando PJ). Não inclui endereço.
        /// </summary>
        private static bool AppendProprietarioResumido(
            DocxParagraph par, Proprietario prop, bool incluirConjuge)
        {
            string nome = MemorialDescritivoService.FormatarNomeProprio(prop.Nome);

            // Companies get CNPJ and legal representative; the method returns false, so a PJ owner
            // is never treated as a couple.
            if (prop.Tipo == "PJ")
            {
                par.Add(prop.Nome, true, false, false, 11);
                if (!string.IsNullOrWhiteSpace(prop.Cnpj))
                    par.Add($", CNPJ nº {prop.Cnpj}", false, false, false, 11);
                if (!string.IsNullOrWhiteSpace(prop.RepresentanteLegal))
                {
                    par.Add(", representada por ", false, false, false, 11);
                    par.Add(MemorialDescritivoService.FormatarNomeProprio(prop.RepresentanteLegal), true, false, false, 11);
                    if (!string.IsNullOrWhiteSpace(prop.CpfRepresentante))
                        par.Add($", CPF nº {prop.CpfRepresentante}", false, false, false, 11);
                    if (!string.IsNullOrWhiteSpace(prop.RgRepresentante))
                        par.Add($" e RG nº {prop.RgRepresentante}", false, false, false, 11);
                }
                return false;
            }

            // Espólio de falecido → "Espólio de [Falecido], CPF nº, representado por inventariante"
            if (prop.Falecido)
            {
                // A deceased owner is written as the estate of that person, optionally
                // represented; no spouse clause is possible in this branch and false is returned.
                par.Add("Espólio de ", false, false, false, 11);
                par.Add(nome, true, false, false, 11);
                if (!string.IsNullOrWhiteSpace(prop.Cpf))
                    par.Add($", CPF nº {prop.Cpf}", false, false, false, 11);
                if (!string.IsNullOrWhiteSpace(prop.NomeRepEspolio))
                {
                    string tipoRep = string.IsNullOrWhiteSpace(prop.TipoRepresentacao)
                        ? "Inventariante" : prop.TipoRepresentacao;
                    // The representation type is lower-cased to fit mid-sentence, e.g.
                    // "Inventariante" becomes "inventariante".
                    par.Add($", representado(a) por seu(sua) {tipoRep.ToLowerInvariant()} ", false, false, false, 11);
                    par.Add(MemorialDescritivoService.FormatarNomeProprio(prop.NomeRepEspolio), true, false, false, 11);
                    if (!string.IsNullOrWhiteSpace(prop.CpfRepEspolio))
                        par.Add($", CPF nº {prop.CpfRepEspolio}", false, false, false, 11);
                    if (!string.IsNullOrWhiteSpace(prop.RgRepEspolio))
                        par.Add($" e RG nº {prop.RgRepEspolio}", false, false, false, 11);
                }
                return false;
            }

            // Living individual: bold name, then CPF and RG when present, joined so both appear as
            // ", CPF nº X e RG nº Y".
            par.Add(nome, true, false, false, 11);
            if (!string.IsNullOrWhiteSpace(prop.Cpf))
                par.Add($", CPF nº {prop.Cpf}", false, false, false, 11);
            if (!string.IsNullOrWhiteSpace(prop.Rg))
                par.Add($" e RG nº {prop.Rg}", false, false, false, 11);

            // Cônjuge (apenas se toggle ligado)
            if (incluirConjuge && !string.IsNullOrWhiteSpace(prop.NomeConjuge))
            {
                par.Add(", casado(a) com ", false, false, false, 11);
                par.Add(MemorialDescritivoService.FormatarNomeProprio(prop.NomeConjuge), true, false, false, 11);
                var partes = new List<string>();
                if (!string.IsNullOrWhiteSpace(prop.CpfConjuge)) partes.Add($"CPF nº {prop.CpfConjuge}");
                if (!string.IsNullOrWhiteSpace(prop.RgConjuge))  partes.Add($"RG nº {prop.RgConjuge}");
                // The spouse documents are listed in parentheses only if at least one exists: CPF
                // alone gives "(CPF nº X)", both give "(CPF nº X e RG nº Y)".
                if (partes.Count > 0) par.Add($" ({string.Join(" e ", partes)})", false, false, false, 11);
                if (!string.IsNullOrWhiteSpace(prop.RegimeBens))
                    par.Add($", sob o regime de {prop.RegimeBens.ToLowerInvariant()}", false, false, false, 11);
                // True tells the caller the block now names two people, so the owner word and
                // possibly the verb become plural.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Mesmo padrão do método acima, mas para um Confrontante do banco.
        /// </summary>
        private static bool AppendConfrontanteProprietarioResumido(
            DocxParagraph par, ConfrontanteProprietario prop, bool incluirConjuge)
        {
            string nome = MemorialDescritivoService.FormatarNomeProprio(prop.Nome);

            // Same structure as AppendProprietarioResumido, applied to a neighbour's owner record;
            // the returned flag has the same meaning.
            if (prop.Tipo == "PJ")
            {
                par.Add(prop.Nome, true, false, false, 11);
                if (!string.IsNullOrWhiteSpace(prop.Cnpj))
                    par.Add($", CNPJ nº {prop.Cnpj}", false, false, false, 11);
                if (!string.IsNullOrWhiteSpace(prop.RepresentanteLegal))
                {
                    par.Add(", representada por ", false, false, false, 11);
                    par.Add(MemorialDescritivoService.FormatarNomeProprio(prop.RepresentanteLegal), true, false, false, 11);
                    if (!string.IsNullOrWhiteSpace(prop.CpfRepresentante))
                        par.Add($", CPF nº {prop.CpfRepresentante}", false, false, false, 11);
                    if (!string.IsNullOrWhiteSpace(prop.RgRepresentante))
                        par.Add($" e RG nº {prop.RgRepresentante}", false, false, false, 11);
                }
                return false;
            }

            // Estate of a deceased neighbour owner; always singular.
            if (prop.Falecido)
            {
                par.Add("Espólio de ", false, false, false, 11);
                par.Add(nome, true, false, false, 11);
                if (!string.IsNullOrWhiteSpace(prop.Cpf))
                    par.Add($", CPF nº {prop.Cpf}", false, false, false, 11);
                if (!string.IsNullOrWhiteSpace(prop.NomeRepEspolio))
                {
                    string tipoRep = string.IsNullOrWhiteSpace(prop.TipoRepresentacao)
                        ? "Inventariante" : prop.TipoRepresentacao;
                    par.Add($", representado(a) por seu(sua) {tipoRep.ToLowerInvariant()} ", false, false, false, 11);
                    par.Add(MemorialDescritivoService.FormatarNomeProprio(prop.NomeRepEspolio), true, false, false, 11);
                    if (!string.IsNullOrWhiteSpace(prop.CpfRepEspolio))
                        par.Add($", CPF nº {prop.CpfRepEspolio}", false, false, false, 11);
                    if (!string.IsNullOrWhiteSpace(prop.RgRepEspolio))
                        par.Add($" e RG nº {prop.RgRepEspolio}", false, false, false, 11);
                }
                return false;
            }

            par.Add(nome, true, false, false, 11);
            if (!string.IsNullOrWhiteSpace(prop.Cpf))
                par.Add($", CPF nº {prop.Cpf}", false, false, false, 11);
            if (!string.IsNullOrWhiteSpace(prop.Rg))
                par.Add($" e RG nº {prop.Rg}", false, false, false, 11);

            // The spouse clause for the neighbour; returning true also switches the verb to plural
            // in the single-declarant qualification.
            if (incluirConjuge && !string.IsNullOrWhiteSpace(prop.NomeConjuge))
            {
                par.Add(", casado(a) com ", false, false, false, 11);
                par.Add(MemorialDescritivoService.FormatarNomeProprio(prop.NomeConjuge), true, false, false, 11);
                var partes = new List<string>();
                if (!string.IsNullOrWhiteSpace(prop.CpfConjuge)) partes.Add($"CPF nº {prop.CpfConjuge}");
                if (!string.IsNullOrWhiteSpace(prop.RgConjuge))  partes.Add($"RG nº {prop.RgConjuge}");
                if (partes.Count > 0) par.Add($" ({string.Join(" e ", partes)})", false, false, false, 11);
                if (!string.IsNullOrWhiteSpace(prop.RegimeBens))
                    par.Add($", sob o regime de {prop.RegimeBens.ToLowerInvariant()}", false, false, false, 11);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Parágrafo único combinando: declaração inicial do(s) reconhecedor(es) +
        /// identificação do profissional + ART/TRT/RRT por extenso + sua
        /// indicação das demarcações. Tudo em texto corrido justificado.
        ///
        /// - Singular ("Declaro"): só o confrontante declara.
        /// - Plural ("Declaramos"): declaram também o proprietário do imóvel
        ///   retificando e/ou o cônjuge do confrontante.
        /// - Se perfil == null, só monta a parte da declaração (sem qualificação
        ///   do profissional nem ART).
        /// </summary>
        private static DocxParagraph BuildDeclaracaoProfissional(PerfilProfissional? perfil, Imovel imovel, bool plural)
        {
            // Second body paragraph: the declarants confirm that the professional indicated the
            // boundary, naming the professional when a profile exists.
            var par = new DocxParagraph
            {
                Justified = true,
                SpacingBeforePt = 6, SpacingAfterPt = 6,
                LineSpacingSingle = true,
                FirstLineIndentTwips = _firstLineIndent
            };

            // All three wordings follow the same flag, so verb, pronoun and object stay
            // consistent: "Declaramos … nos indicou … nossas propriedades" versus "Declaro … me
            // indicou … os imóveis".
            string verbo = plural ? "Declaramos" : "Declaro";
            string reflexivo = plural ? "nos" : "me";
            string demarcacoes = plural
                ? "as demarcações do limite entre as nossas propriedades"
                : "as demarcações do limite entre os imóveis";

            // Caso sem perfil profissional: monta só a declaração simples.
            if (perfil is null || string.IsNullOrWhiteSpace(perfil.Nome))
            {
                // Without a usable profile the professional stays anonymous and no document,
                // council or responsibility-record data is printed.
                par.Add($"{verbo} ainda que o profissional responsável pelo levantamento {reflexivo} indicou {demarcacoes}, tanto no campo como nas suas representações gráficas.",
                        false, false, false, 11);
                return par;
            }

            par.Add(verbo + " ainda que o profissional ", false, false, false, 11);
            // The professional's name is printed as stored here, while the technical signature
            // block formats it.
            par.Add(perfil.Nome, bold: true, italic: false, underline: false, sz: 11);

            var docs = new List<string>();
            if (!string.IsNullOrWhiteSpace(perfil.Cpf)) docs.Add($"CPF nº {perfil.Cpf}");
            if (!string.IsNullOrWhiteSpace(perfil.Rg))  docs.Add($"RG nº {perfil.Rg}");
            // CPF and RG are grouped in parentheses after the name only when at least one is
            // present.
            if (docs.Count > 0)
                par.Add($" ({string.Join(" e ", docs)})", false, false, false, 11);

            // The council registration is printed only when both its type and number exist.
            if (!string.IsNullOrWhiteSpace(perfil.ConselhoTipo) && !string.IsNullOrWhiteSpace(perfil.ConselhoNumero))
                par.Add($", registrado no {perfil.ConselhoTipo} sob nº {perfil.ConselhoNumero}", false, false, false, 11);

            if (!string.IsNullOrWhiteSpace(perfil.CredencialSigef))
                par.Add($", credenciado pelo INCRA sob o código nº {perfil.CredencialSigef}", false, false, false, 11);

            if (!string.IsNullOrWhiteSpace(imovel.NumeroArt))
            {
                // The record type follows the council type, matched case-insensitively: CREA gives
                // ART, CFT gives TRT, CAU gives RRT, and any other or null type falls back to ART.
                string tipo = perfil.ConselhoTipo?.ToUpperInvariant() switch
                {
                    "CREA" => "ART",
                    "CFT"  => "TRT",
                    "CAU"  => "RRT",
                    _      => "ART"
                };
                par.Add($", com a emissão da {tipo} nº {imovel.NumeroArt}", false, false, false, 11);
            }

            // The closing clause is the same whether or not council, credential or record data
            // were added before it.
            par.Add($", {reflexivo} indicou {demarcacoes}, tanto no campo como nas suas representações gráficas.", false, false, false, 11);

            return par;
        }

        private static DocxParagraph BuildTrechoResumido(
            List<MemorialDescritivoService.Segmento> segs,
            bool usarUtm,
            int casasDist)
        {
            var par = new DocxParagraph
            {
                Justified = true,
                SpacingBeforePt = 4, SpacingAfterPt = 6,
                LineSpacingSingle = true,
                FirstLineIndentTwips = _firstLineIndent
            };

            // The caller only reaches here with a non-empty list, since GerarCartas skips
            // neighbours without segments.
            var primeiro = segs[0];
            var ultimo = segs[segs.Count - 1];
            // Distances are rounded before summing so the total matches the displayed values: with
            // 2 decimals, 10.004 + 10.004 gives 20.00, not the 20.01 of rounding the raw sum.
            double extensao = segs.Sum(s => Math.Round(s.DistNum, casasDist));
            // Brazilian grouping and decimal separators are used, so 1234.5 with 2 decimals prints
            // as 1.234,50.
            string extensaoFmt = extensao.ToString($"N{casasDist}", CultureInfo.GetCultureInfo("pt-BR"));

            par.Add("A confrontação entre os imóveis tem início no vértice ", false, false, false, 11);
            par.Add(primeiro.DeCod, bold: true, italic: false, underline: false, sz: 11);

            // UTM mode labels the two values E and N and adds metres; geographic mode prints them
            // as latitude then longitude, as preformatted by the segment builder.
            if (usarUtm)
            {
                par.Add(", de coordenadas E ", false, false, false, 11);
                par.Add(primeiro.Coord1 + " m", bold: true, italic: false, underline: false, sz: 11);
                par.Add(" e N ", false, false, false, 11);
                par.Add(primeiro.Coord2 + " m", bold: true, italic: false, underline: false, sz: 11);
            }
            else
            {
                par.Add(", de coordenadas Lat ", false, false, false, 11);
                par.Add(primeiro.Coord1, bold: true, italic: false, underline: false, sz: 11);
                par.Add(", Lon ", false, false, false, 11);
                par.Add(primeiro.Coord2, bold: true, italic: false, underline: false, sz: 11);
            }

            par.Add(" e altitude ", false, false, false, 11);
            par.Add(primeiro.AltFmt + "m", bold: true, italic: false, underline: false, sz: 11);
            // The end point is the target vertex of the last segment, so its coordinates come from
            // the Prox fields rather than Coord1 and Coord2.
            par.Add(", e término no vértice ", false, false, false, 11);
            par.Add(ultimo.ParaCod, bold: true, italic: false, underline: false, sz: 11);

            if (usarUtm)
            {
                par.Add(", de coordenadas E ", false, false, false, 11);
                par.Add(ultimo.ProxCoord1 + " m", bold: true, italic: false, underline: false, sz: 11);
                par.Add(" e N ", false, false, false, 11);
                par.Add(ultimo.ProxCoord2 + " m", bold: true, italic: false, underline: false, sz: 11);
            }
            else
            {
                par.Add(", de coordenadas Lat ", false, false, false, 11);
                par.Add(ultimo.ProxCoord1, bold: true, italic: false, underline: false, sz: 11);
                par.Add(", Lon ", false, false, false, 11);
                par.Add(ultimo.ProxCoord2, bold: true, italic: false, underline: false, sz: 11);
            }

            par.Add(" e altitude ", false, false, false, 11);
            par.Add(ultimo.ProxAltFmt + "m", bold: true, italic: false, underline: false, sz: 11);

            // The singular wording is used only for exactly one segment.
            string qtdeSeg = segs.Count == 1 ? "1 segmento" : $"{segs.Count} segmentos";
            par.Add(", perfazendo uma extensão total de ", false, false, false, 11);
            par.Add(extensaoFmt + " m", bold: true, italic: false, underline: false, sz: 11);
            par.Add(" distribuída em " + qtdeSeg + ".", false, false, false, 11);

            return par;
        }

        // ----------------------------------------------------------------
        //   Tabela de vértices (7 colunas)
        //   Layout: De Para Azimute Distância(m) E(X)/Latitude N(Y)/Longitude Altitude
        //   Larguras: 1250 twips (2,2 cm), 1250 (2,2 cm), 983 (1,7 cm), 1843 (3,2 cm),
        //             1418 (2,5 cm), 1417 (2,5 cm), 839 (1,5 cm) = soma 9000 (15,9 cm)
        // ----------------------------------------------------------------
        private static readonly int[] _colLargurasTwips = new[] { 1250, 1250, 983, 1843, 1418, 1417, 839 };

        /// <summary>
        /// Returns raw table XML with fixed column widths summing to 9000 twips; the first row
        /// shows the starting vertex and each following row ends at the segment's target vertex.
        /// </summary>
        private static string BuildTabelaVertices(
            List<MemorialDescritivoService.Segmento> segs,
            bool usarUtm,
            int casasDist)
        {
            int totalTwips = _colLargurasTwips.Sum();
            var sb = new StringBuilder();

            sb.Append("<w:tbl>");
            sb.Append("<w:tblPr>");
            // dxa means twentieths of a point, so the table width matches the sum of the grid
            // columns exactly.
            sb.Append($"<w:tblW w:w=\"{totalTwips}\" w:type=\"dxa\"/>");
            sb.Append("<w:jc w:val=\"center\"/>");
            sb.Append("<w:tblBorders>");
            sb.Append("<w:top     w:val=\"single\" w:sz=\"4\" w:color=\"000000\"/>");
            sb.Append("<w:left    w:val=\"single\" w:sz=\"4\" w:color=\"000000\"/>");
            sb.Append("<w:bottom  w:val=\"single\" w:sz=\"4\" w:color=\"000000\"/>");
            sb.Append("<w:right   w:val=\"single\" w:sz=\"4\" w:color=\"000000\"/>");
            sb.Append("<w:insideH w:val=\"single\" w:sz=\"4\" w:color=\"000000\"/>");
            sb.Append("<w:insideV w:val=\"single\" w:sz=\"4\" w:color=\"000000\"/>");
            sb.Append("</w:tblBorders>");
            // A fixed layout stops Word from resizing columns to their content, keeping the widths
            // listed in _colLargurasTwips.
            sb.Append("<w:tblLayout w:type=\"fixed\"/>");
            // Tight cell margins (20 twips vertical, 40 horizontal) keep the 8 pt text within the
            // narrow columns.
            sb.Append("<w:tblCellMar>");
            sb.Append("<w:top w:w=\"20\" w:type=\"dxa\"/>");
            sb.Append("<w:bottom w:w=\"20\" w:type=\"dxa\"/>");
            sb.Append("<w:left w:w=\"40\" w:type=\"dxa\"/>");
            sb.Append("<w:right w:w=\"40\" w:type=\"dxa\"/>");
            sb.Append("</w:tblCellMar>");
            sb.Append("</w:tblPr>");

            sb.Append("<w:tblGrid>");
            foreach (int w in _colLargurasTwips) sb.Append($"<w:gridCol w:w=\"{w}\"/>");
            sb.Append("</w:tblGrid>");

            // Cabeçalho — labels das colunas de coordenadas adaptam-se ao toggle UTM
            string coord1Label = usarUtm ? "E(X) m" : "Latitude";
            string coord2Label = usarUtm ? "N(Y) m" : "Longitude";
            string[] cabecalho = { "De", "Para", "Azimute", "Distância (m)", coord1Label, coord2Label, "Altitude" };
            // Header labels follow the UTM option so they match the coordinate order of the data
            // rows, and the header row gets the grey fill.
            sb.Append(LinhaTabela(cabecalho, cabecalho: true, negrito: false, cinza: true));

            // Linha do vértice inicial (visual: sem rumo nem distância, mas coords + altitude do INÍCIO)
            var primeiro = segs[0];
            // The starting-vertex row has dashes for the origin, azimuth and distance and carries
            // the start coordinates, since every segment row shows only its end point.
            string[] primeiroSeg =
            {
                "—", primeiro.DeCod,
                "—", "—",
                primeiro.Coord1, primeiro.Coord2, primeiro.AltFmt
            };
            sb.Append(LinhaTabela(primeiroSeg, negrito: false, cinza: false));

            // Linhas dos segmentos
            double extensao = 0;
            foreach (var s in segs)
            {
                // Each segment row lists origin, target, azimuth, distance and the target vertex's
                // coordinates and altitude.
                string[] r =
                {
                    s.DeCod, s.ParaCod,
                    s.AzFmt, s.DistFmt,
                    s.ProxCoord1, s.ProxCoord2, s.ProxAltFmt
                };
                sb.Append(LinhaTabela(r, negrito: false, cinza: false));
                // Uses the same rounding as the summary paragraph, so table and summary totals
                // agree for the same input.
                extensao += Math.Round(s.DistNum, casasDist);
            }

            // Linha de total
            string extensaoFmt = extensao.ToString($"N{casasDist}", CultureInfo.GetCultureInfo("pt-BR"));
            // The total row reports the segment count in the first column and the summed length
            // under the distance column, bold and grey.
            string[] total =
            {
                $"Total: {segs.Count}", "", "", $"Somatória: {extensaoFmt} m", "", "", ""
            };
            sb.Append(LinhaTabela(total, negrito: true, cinza: true));

            sb.Append("</w:tbl>");
            return sb.ToString();
        }

        private static string LinhaTabela(string[] celulas, bool cabecalho = false, bool negrito = false, bool cinza = false)
        {
            var sb = new StringBuilder();
            sb.Append("<w:tr>");
            for (int i = 0; i < celulas.Length; i++)
            {
                // A null cell becomes an empty string so the paragraph renderer always gets text.
                string c = celulas[i] ?? "";
                // Nomes de vértice com hífen normal (-) são trocados por hífen
                // não-separável (U+2011) SOMENTE em células cujo valor é um código
                // de vértice: colunas "De" (idx 0) e "Para" (idx 1) nas linhas
                // de dados (cabecalho == false). Na linha de cabeçalho preservamos
                // o texto original porque ali são os rótulos fixos "De" e "Para",
                // que não contêm hífen nem devem ser alterados.
                if ((i == 0 || i == 1) && !cabecalho)
                    c = c.Replace('-', '\u2011');
                // Any cell beyond the seven defined columns falls back to 1200 twips.
                int w = i < _colLargurasTwips.Length ? _colLargurasTwips[i] : 1200;
                sb.Append("<w:tc>");
                sb.Append("<w:tcPr>");
                sb.Append($"<w:tcW w:w=\"{w}\" w:type=\"dxa\"/>");
                // Grey fill matches the colour used for the header and total rows.
                if (cinza) sb.Append($"<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"{_corCinzaHeader}\"/>");
                sb.Append("<w:vAlign w:val=\"center\"/>");
                sb.Append("</w:tcPr>");
                var par = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, SpacingBeforePt = 0, LineSpacingSingle = true, NoFirstLineIndent = true };
                // Header cells are always bold; the negrito flag makes other rows bold, as used
                // for the total row.
                par.Add(c, bold: cabecalho || negrito, italic: false, underline: false, sz: 8);
                sb.Append(DocxWriter.RenderParagraphXml(par));
                sb.Append("</w:tc>");
            }
            sb.Append("</w:tr>");
            return sb.ToString();
        }

        // ----------------------------------------------------------------
        //   Tabela de assinaturas: 1 ou 2 colunas, célula vazia ao lado quando
        //   não há cônjuge desse lado
        // ----------------------------------------------------------------
        private static string BuildTabelaAssinaturas(
            bool incluirProprietarioRet,
            string propRetNome, string propRetLegenda, string propRetDoc,
            string propRetConjuge, string propRetConjugeLegenda,
            string confNome, string confLegenda, string confDoc,
            string confConjuge, string confConjugeLegenda)
        {
            // A retificando spouse counts only when that owner's block is shown at all.
            bool temConjugeRet = incluirProprietarioRet && !string.IsNullOrWhiteSpace(propRetConjuge);
            bool temConjugeConf = !string.IsNullOrWhiteSpace(confConjuge);

            // Bloco do retificando só entra quando ele também assina a carta.
            bool incluirBlocoPR = incluirProprietarioRet;

            // Sem o bloco do retificando, o cônjuge do confrontante assina ao lado dele, na mesma linha.
            bool conjugeConfAoLado = !incluirProprietarioRet && temConjugeConf;

            var sb = new StringBuilder();

            sb.Append("<w:tbl>");
            sb.Append("<w:tblPr>");
            // pct widths are in fiftieths of a percent: 5000 fills the full width, while a lone
            // signature uses 3000 (60%) and is centred.
            if (incluirBlocoPR || temConjugeConf)
                sb.Append("<w:tblW w:w=\"5000\" w:type=\"pct\"/>");
            else
            {
                sb.Append("<w:tblW w:w=\"3000\" w:type=\"pct\"/>");
                sb.Append("<w:jc w:val=\"center\"/>");
            }
            sb.Append("<w:tblLayout w:type=\"autofit\"/>");
            sb.Append("</w:tblPr>");

            // Linha 1: bloco do retificando e/ou da parte confrontante
            sb.Append("<w:tr>");
            // Row layouts: with the retificando included there are two columns, retificando then
            // neighbour; without it the neighbour sits alone or beside the spouse cell.
            if (incluirBlocoPR)
                sb.Append(CelulaAssinatura(propRetNome, propRetLegenda, propRetDoc));
            sb.Append(CelulaAssinatura(confNome, confLegenda, confDoc));
            if (conjugeConfAoLado)
                sb.Append(CelulaAssinatura(confConjuge, confConjugeLegenda, ""));
            sb.Append("</w:tr>");

            // Linha 2 (se algum lado tem cônjuge): nome + legenda do cônjuge nas colunas de cima,
            // sem CPF/RG (a Carta VELDEVIA não traz CPF do cônjuge; só do contratante).
            if (!conjugeConfAoLado && (temConjugeRet || temConjugeConf))
            {
                // The second row appears only for spouses not already placed beside the neighbour,
                // and it keeps the same columns as the first row.
                sb.Append("<w:tr>");
                if (incluirBlocoPR)
                    sb.Append(temConjugeRet ? CelulaAssinatura(propRetConjuge, propRetConjugeLegenda, "") : CelulaVazia());
                sb.Append(temConjugeConf ? CelulaAssinatura(confConjuge, confConjugeLegenda, "") : CelulaVazia());
                sb.Append("</w:tr>");
            }

            sb.Append("</w:tbl>");
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same cell margins as CelulaAssinatura, so an empty slot has the same height as
        /// a signature cell.
        /// </summary>
        private static string CelulaVazia()
        {
            var sb = new StringBuilder();
            sb.Append("<w:tc>");
            sb.Append("<w:tcPr>");
            sb.Append("<w:tcMar><w:top w:w=\"600\" w:type=\"dxa\"/><w:bottom w:w=\"0\" w:type=\"dxa\"/><w:left w:w=\"100\" w:type=\"dxa\"/><w:right w:w=\"100\" w:type=\"dxa\"/></w:tcMar>");
            sb.Append("</w:tcPr>");
            var par = new DocxParagraph { Justified = true, SpacingAfterPt = 0, LineSpacingSingle = true, NoFirstLineIndent = true };
            sb.Append(DocxWriter.RenderParagraphXml(par));
            sb.Append("</w:tc>");
            return sb.ToString();
        }

        /// <summary>
        /// Each signature cell is a bordered empty paragraph (the line to sign on) followed by the
        /// centred name, the legend and the optional document text.
        /// </summary>
        private static string CelulaAssinatura(string nome, string legenda, string doc)
{
    var sb = new StringBuilder();
    sb.Append("<w:tc>");
    sb.Append("<w:tcPr>");
    // The 600-twip top margin leaves blank space above the line for the handwritten signature.
    sb.Append("<w:tcMar><w:top w:w=\"600\" w:type=\"dxa\"/><w:bottom w:w=\"0\" w:type=\"dxa\"/><w:left w:w=\"100\" w:type=\"dxa\"/><w:right w:w=\"100\" w:type=\"dxa\"/></w:tcMar>");
    sb.Append("</w:tcPr>");
    // The paragraph's bottom border draws the signature line across the cell width.
    var linha = new DocxParagraph { Justified = true, BottomBorder = true, SpacingAfterPt = 0, LineSpacingSingle = true, NoFirstLineIndent = true };
    sb.Append(DocxWriter.RenderParagraphXml(linha));
    var pNome = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, SpacingBeforePt = 0, LineSpacingSingle = true, NoFirstLineIndent = true };
    pNome.Add(nome, bold: true, italic: false, underline: false, sz: 10);
    sb.Append(DocxWriter.RenderParagraphXml(pNome));
    var pLeg = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, SpacingBeforePt = 0, LineSpacingSingle = true, NoFirstLineIndent = true };
    pLeg.Add(legenda, bold: false, italic: false, underline: false, sz: 9);
    sb.Append(DocxWriter.RenderParagraphXml(pLeg));
    // The document line is omitted for spouses, since callers pass an empty string for them.
    if (!string.IsNullOrWhiteSpace(doc))
    {
        var pDoc = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, SpacingBeforePt = 0, LineSpacingSingle = true, NoFirstLineIndent = true };
        pDoc.Add(doc, bold: false, italic: false, underline: false, sz: 9);
        sb.Append(DocxWriter.RenderParagraphXml(pDoc));
    }
    sb.Append("</w:tc>");
    return sb.ToString();
}


        /// <summary>
        /// Centred block for the technical lead, placed after the owners' table: signature line,
        /// formatted name, council number and credential when present.
        /// </summary>
        private static string BuildAssinaturaRT(PerfilProfissional perfil)
        {
            // Linha de assinatura + nome (negrito) + conselho + credencial INCRA.
            var sb = new StringBuilder();
            // An empty paragraph with 24 pt before it separates this block from the owners'
            // signature table.
            var spacing = new DocxParagraph { Justified = false, SpacingBeforePt = 24, SpacingAfterPt = 0 };
            sb.Append(DocxWriter.RenderParagraphXml(spacing));

            sb.Append("<w:tbl>");
            sb.Append("<w:tblPr>");
            // A single column 60% wide, centred, matching the single-signature width of the
            // owners' table.
            sb.Append("<w:tblW w:w=\"3000\" w:type=\"pct\"/>");
            sb.Append("<w:jc w:val=\"center\"/>");
            sb.Append("<w:tblLayout w:type=\"autofit\"/>");
            sb.Append("</w:tblPr>");

            sb.Append("<w:tr>");
            sb.Append("<w:tc>");
            // Same cell margins as CelulaAssinatura, so this line sits at the same distance below
            // its top edge.
            sb.Append("<w:tcPr><w:tcMar><w:top w:w=\"600\" w:type=\"dxa\"/><w:bottom w:w=\"0\" w:type=\"dxa\"/><w:left w:w=\"100\" w:type=\"dxa\"/><w:right w:w=\"100\" w:type=\"dxa\"/></w:tcMar></w:tcPr>");
            var linha = new DocxParagraph { Justified = true, BottomBorder = true, SpacingAfterPt = 0, LineSpacingSingle = true, NoFirstLineIndent = true };
            sb.Append(DocxWriter.RenderParagraphXml(linha));

            var pNome = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, SpacingBeforePt = 0, LineSpacingSingle = true, NoFirstLineIndent = true };
            pNome.Add(MemorialDescritivoService.FormatarNomeProprio(perfil.Nome), bold: true, italic: false, underline: false, sz: 10);
            sb.Append(DocxWriter.RenderParagraphXml(pNome));

            // The council line needs both type and number, the same condition used in the
            // declaration text.
            if (!string.IsNullOrWhiteSpace(perfil.ConselhoTipo) && !string.IsNullOrWhiteSpace(perfil.ConselhoNumero))
            {
                var pRT = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, SpacingBeforePt = 0, LineSpacingSingle = true, NoFirstLineIndent = true };
                pRT.Add($"{perfil.ConselhoTipo} nº {perfil.ConselhoNumero}", bold: false, italic: false, underline: false, sz: 9);
                sb.Append(DocxWriter.RenderParagraphXml(pRT));
            }
            if (!string.IsNullOrWhiteSpace(perfil.CredencialSigef))
            {
                var pSigef = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, SpacingBeforePt = 0, LineSpacingSingle = true, NoFirstLineIndent = true };
                pSigef.Add("Credencial INCRA nº " + perfil.CredencialSigef, bold: false, italic: false, underline: false, sz: 9);
                sb.Append(DocxWriter.RenderParagraphXml(pSigef));
            }

            sb.Append("</w:tc>");
            sb.Append("</w:tr>");
            sb.Append("</w:tbl>");

            return sb.ToString();
        }

        // ----------------------------------------------------------------
        //   Datas e nomes de arquivo
        // ----------------------------------------------------------------
        private static string FormatarDataPorExtenso(DateTime data)
        {
            // MonthNames is zero-based, so month 3 reads index 2; pt-BR month names are lower
            // case, which fits "5 de março de …" style dates.
            var ptBR = CultureInfo.GetCultureInfo("pt-BR");
            string mesNome = ptBR.DateTimeFormat.MonthNames[data.Month - 1];
            return $"{data.Day} de {mesNome} de {data.Year}";
        }

        /// <summary>Troca caracteres inválidos em nomes de arquivo e espaços por "_".</summary>
        private static string SanitizarNomeArquivo(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return "sem_nome";
            char[] invalidos = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(nome.Length);
            foreach (char c in nome)
                sb.Append(invalidos.Contains(c) ? '_' : c);
            return sb.ToString().Trim().Replace(' ', '_');
        }

        /// <summary>
        /// Values shown in one side's signature cells: the signer's name and caption, plus the
        /// spouse's name and caption, where an empty spouse name means no spouse cell.
        /// </summary>
        private sealed record InfoAssinatura(string Nome, string Legenda, string ConjugeNome, string ConjugeLegenda);
    }
}
