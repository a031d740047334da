/*
 * Builds a boundary description document from a property, its owners, its parcels and their
 * vertices, an optional contractor profile and the neighbouring owners, then saves it as DOCX.
 * GerarDocx drives everything. It turns each parcel's vertices into segments with
 * MontarSegmentosGeo (MontarSegmentosUtm when UTM is asked for), which rounds coordinates to printed precision and derives azimuths,
 * distances, perimeter and local-plane area from those rounded values. It then appends headed
 * sections of DocxParagraph runs in a fixed order and hands the list to DocxWriter. Shared helpers
 * print numbers with a comma decimal separator. Template-based body builders and a standalone area
 * calculator reuse the same geodetic helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TopoSuite.Models;

namespace TopoSuite.Services;

/// <summary>
/// Stateless: every member is static and the only shared data are read-only tables and constants,
/// so the methods can be called in any order and from any thread.
/// </summary>
public static class MemorialDescritivoService
{
    // ── GRS80 ──────────────────────────────────────────────────────────────
    internal const double GrsA  = 6_378_137.000;
    /// <summary>
    /// Flattening of GRS80; VincentyAzimuth uses it directly through b = 1 − f to get reduced
    /// latitudes.
    /// </summary>
    internal const double GrsF  = 1.0 / 298.257222101;
    /// <summary>
    /// First eccentricity squared, e² = f(2 − f), computed once when the type loads; GeoParaEcef
    /// and EcefParaGeo both use it, so they invert each other on the same ellipsoid.
    /// </summary>
    internal static readonly double GrsE2 = GrsF * (2.0 - GrsF);

    // ── Mapa de tipos de limite (LAx / LNx → texto legal) ─────────────────
    private static readonly Dictionary<string, string> TipoLimiteMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LA1"] = "CERCA",
        ["LA2"] = "MURO",
        ["LA3"] = "ESTRADA",
        ["LA4"] = "VALA",
        ["LA5"] = "CANAL",
        ["LA6"] = "LINHA IDEAL",
        ["LA7"] = "LIMITE ARTIFICIAL NÃO TIPIFICADO",
        ["LN1"] = "CORPO D'ÁGUA OU CURSO D'ÁGUA",
        ["LN2"] = "LINHA DE CUMEADA",
        ["LN3"] = "GROTA",
        ["LN4"] = "CRISTA DE ENCOSTA",
        ["LN5"] = "PÉ DE ENCOSTA",
        ["LN6"] = "LIMITE NATURAL NÃO TIPIFICADO",
    };

    // ── Entrada pública ────────────────────────────────────────────────────
    public static void GerarDocx(Imovel imovel, List<Proprietario> proprietarios,
        List<(Gleba Glb, List<VerticeGleba> Verts)> glebas,
        bool azimutComSegundos, int casasDecimaisDistancia, bool usarUtm,
        string caminhoDestino,
        int decCoordenadas = -1, int decCota = 2, bool fonteUtm = false,
        PerfilProfissional? perfil = null,
        List<(Confrontante Conf, List<ConfrontanteProprietario> Proprietarios)>? confrontantes = null,
        string? descricaoAreaManual = null,
        bool incluirConjugesAssinatura = false,
        string? papelTimbrado = null,
        string? motivoGlebas = null)
    {
        // The document needs at least one parcel; a null or empty list stops here before any
        // paragraph is built or anything is written to caminhoDestino.
        if (glebas is null || glebas.Count == 0)
            throw new InvalidOperationException("Nenhuma gleba informada para o memorial.");

        // If this call throws, no file is produced, because the document is only saved at the very
        // end of the method.
        LicenseGuard.AssegurarPermissao();

        // Every section appends to this one list in reading order, so the order of the Add calls
        // is the order of the document; nothing touches disk until the list is handed to
        // DocxWriter.
        var paragraphs = new List<DocxParagraph>();

        // Padrão: UTM sempre 2 decimais; SGL usa 3 se não definido
        int decCoord = decCoordenadas < 0 ? (fonteUtm ? 2 : 3) : decCoordenadas;

        // Pré-processa segmentos de cada gleba
        var glebasSeg = new List<(Gleba Glb, List<VerticeGleba> Verts, List<Segmento> Segs, double areaHaSgl, double perimetro)>();
        // All parcels are processed up front so the identification section can sum their areas
        // before the per-parcel sections print them; the same segments, area and perimeter are
        // reused later, keeping the totals and the parcel figures consistent.
        foreach (var (glb, verts) in glebas)
        {
            // A polygon needs at least three vertices; this also guarantees that BuildCorpo always
            // finds a segs[0]. The message names the parcel so the user knows which one to fix.
            if (verts is null || verts.Count < 3)
                throw new InvalidOperationException($"Gleba \"{glb.NomeGleba}\" precisa de pelo menos 3 vértices.");

            // decCoord is the caller's value, or 2 for UTM sources and 3 otherwise when the caller
            // passed a negative number; the area comes back in square metres of the local plane
            // (of the UTM plane when usarUtm, whose segments carry E/N coordinates).
            var (segs, areaSgl, perimetro) = usarUtm
                ? MontarSegmentosUtm(glb, verts, azimutComSegundos, casasDecimaisDistancia, decCoord, decCota)
                : MontarSegmentosGeo(glb, verts, azimutComSegundos, casasDecimaisDistancia, decCoord, decCota, fonteUtm);
            // Converted to hectares by dividing by 10 000: 123 456.7 m² becomes 12.34567 ha, later
            // printed as 12,3457 with four decimals.
            glebasSeg.Add((glb, verts, segs, areaSgl / 10_000.0, perimetro));
        }

        // ══ seção 1: Identificação da área ════════════════════════════════
        var p1 = new DocxParagraph { Justified = false };
        p1.Add("1.  IDENTIFICAÇÃO DA ÁREA", bold: true, fontSize: 14);
        paragraphs.Add(p1);

        // Manual text replaces the whole generated identification, including the registered-area
        // line; the survey-area paragraph below is added in either case.
        if (!string.IsNullOrWhiteSpace(descricaoAreaManual))
        {
            // Texto manual: cada linha deve ter "Rótulo: valor".
            // Linha sem ':' (ou começando por texto livre) vira parágrafo justificado.
            // Linha em branco vira parágrafo vazio.
            foreach (var rawLine in descricaoAreaManual.Split('\n'))
            {
                // Removing '\r' and trimming handles both LF and CRLF text; a line of only spaces
                // counts as blank and becomes an empty paragraph.
                var line = rawLine.TrimEnd('\r').Trim();
                if (string.IsNullOrWhiteSpace(line))
                {
                    paragraphs.Add(new DocxParagraph { Justified = true });
                    continue;
                }

                int idx = line.IndexOf(':');
                // The colon must be past the first character and within the first 40 to count as a
                // label, so a sentence with a colon far along stays one justified paragraph.
                // Example: 'Matrícula: 1234' has idx 9, giving bold 'Matrícula: ' and plain
                // '1234'.
                if (idx > 0 && idx < 40)
                {
                    // The label keeps its colon plus one space and the value loses its leading
                    // spaces, so exactly one space separates them.
                    paragraphs.Add(AtribPar(line[..(idx + 1)] + " ", line[(idx + 1)..].TrimStart()));
                }
                else
                {
                    var p = new DocxParagraph { Justified = true };
                    p.Add(line, fontSize: 12);
                    paragraphs.Add(p);
                }
            }
        }
        else
        {
            var pID = new DocxParagraph { Justified = true };
            pID.Add("Imóvel denominado ", fontSize: 12);
            pID.Add(imovel.NomeImovel, fontSize: 12);
            // Falls back to the property name when no locality is stored; the municipality clause
            // sits inside this branch, so it only prints when some locality text exists.
            var localidadeImovel = !string.IsNullOrWhiteSpace(imovel.Localidade) ? imovel.Localidade : imovel.NomeImovel;
            if (!string.IsNullOrWhiteSpace(localidadeImovel))
            {
                pID.Add(", situado no local denominado " + localidadeImovel, fontSize: 12);
                if (!string.IsNullOrWhiteSpace(imovel.Municipio))
                {
                    // Municipality and state are joined with a hyphen when the state is set;
                    // without a state only the municipality is printed.
                    var ufStr = !string.IsNullOrWhiteSpace(imovel.UF) ? imovel.Municipio + "-" + imovel.UF : imovel.Municipio;
                    pID.Add(", Município de " + ufStr, fontSize: 12);
                }
            }
            // Registry district, document type and document number are always printed, even when
            // empty, unlike the optional clauses around them.
            pID.Add(", registrado no cartório de registro de imóveis da comarca de " + imovel.ComarcaCartorio, fontSize: 12);
            pID.Add(", sob " + imovel.TipoDocumento + " nº " + imovel.NumeroDocumento, fontSize: 12);
            // The CCIR clause is optional and only added when a number is stored.
            if (!string.IsNullOrWhiteSpace(imovel.NumeroCcir))
                pID.Add(", cadastrado no INCRA sob o código " + imovel.NumeroCcir, fontSize: 12);
            pID.Add(".", fontSize: 12);
            paragraphs.Add(pID);

            // The registered area is printed exactly as stored text, without reformatting.
            if (!string.IsNullOrWhiteSpace(imovel.AreaRegistro))
            {
                var pAr = new DocxParagraph { Justified = true };
                pAr.Add("Área registrada em cartório: ", bold: true, fontSize: 12);
                pAr.Add(imovel.AreaRegistro, fontSize: 12);
                paragraphs.Add(pAr);
            }
        }

        // Sum of unrounded per-parcel hectares; each parcel is printed rounded to four decimals,
        // so the printed parts can differ from the printed total in the last digit.
        double totalHa = glebasSeg.Sum(g => g.areaHaSgl);

        var pLev = new DocxParagraph { Justified = true };
        // One parcel gives a single sentence with the total; several parcels give the total, the
        // count in words, the reason and each parcel's own area.
        if (glebasSeg.Count == 1)
        {
            pLev.Add("Levantamento Topográfico: ", bold: true, fontSize: 12);
            pLev.Add($"Imóvel com área encontrada in loco de {NumBr(totalHa, 4)} ha.", fontSize: 12);
        }
        else
        {
            // Only reached with two or more parcels; NumeroExtenso spells out 2 to 10 and leaves
            // larger counts as digits.
            string numExtenso = NumeroExtenso(glebasSeg.Count);
            // Without a stated reason the text defaults to the split wording.
            string motivoTexto = !string.IsNullOrWhiteSpace(motivoGlebas) ? motivoGlebas : "desmembramento";
            pLev.Add("Levantamento Topográfico: ", bold: true, fontSize: 12);
            pLev.Add($"Imóvel com área encontrada in loco de {NumBr(totalHa, 4)} ha, "
                   + $"composto de {numExtenso} glebas em função de {motivoTexto}, sendo ", fontSize: 12);
            // Builds one running sentence: the first parcel has no separator, middle ones start
            // with a comma, and the last starts with ' e ' and ends with the period. With parcels
            // A, B and C: 'A com área de …, B com área de … e C com área de … ha.'
            for (int gi = 0; gi < glebasSeg.Count; gi++)
            {
                var (glb, _, _, areaHa, _) = glebasSeg[gi];
                string nomeGleba = glb.NomeGleba;
                string areaFmt = NumBr(areaHa, 4);
                // gi > 0 keeps the first parcel out of the closing branch; since this block runs
                // only with two or more parcels, the last one always reaches it.
                if (gi == glebasSeg.Count - 1 && gi > 0)
                    pLev.Add($" e {nomeGleba} com área de {areaFmt} ha.", fontSize: 12);
                else if (gi > 0)
                    pLev.Add($", {nomeGleba} com área de {areaFmt} ha", fontSize: 12);
                else
                    pLev.Add(nomeGleba + " com área de " + areaFmt + " ha", fontSize: 12);
            }
        }
        paragraphs.Add(pLev);

        // ══ seção 2: Proprietários ════════════════════════════════════════
        var p2 = new DocxParagraph { Justified = false };
        p2.Add("2.  IDENTIFICAÇÃO DOS PROPRIETÁRIOS", bold: true, fontSize: 14);
        paragraphs.Add(p2);

        // Every owner gets a full qualification paragraph in list order; an empty list leaves the
        // section with only its heading.
        foreach (var pi in proprietarios)
            paragraphs.Add(FormatarQualificacaoCompletaRich(pi));

        // ══ seção 3: Contratado (opcional) ═══════════════════════════════
        if (perfil is not null && !string.IsNullOrWhiteSpace(perfil.Nome))
        {
            // Section 3 is written only when a profile with a name is present; the same condition
            // later controls the technical signature block.
            var pH3 = new DocxParagraph { Justified = false };
            pH3.Add("3.  IDENTIFICAÇÃO DO CONTRATADO", bold: true, fontSize: 14);
            paragraphs.Add(pH3);

            var pRT = new DocxParagraph { Justified = true };
            // With a company name, the paragraph leads with the company and its CNPJ and then
            // names the professional as technical lead; otherwise it starts with the professional
            // directly.
            if (!string.IsNullOrWhiteSpace(perfil.EmpresaRazaoSocial))
            {
                var texto = perfil.EmpresaRazaoSocial;
                if (!string.IsNullOrWhiteSpace(perfil.EmpresaCnpj)) texto += ", CNPJ " + perfil.EmpresaCnpj;
                texto += " - Responsável Técnico: " + perfil.Nome;
                // The council number is appended whenever a council type is set, and the
                // credential clause only when a credential is stored.
                if (!string.IsNullOrWhiteSpace(perfil.ConselhoTipo))
                    texto += ", " + perfil.ConselhoTipo + " nº " + perfil.ConselhoNumero;
                if (!string.IsNullOrWhiteSpace(perfil.CredencialSigef))
                    texto += ", Credenciado no INCRA sob o código " + perfil.CredencialSigef;
                texto += ".";
                pRT.Add(texto, fontSize: 12);
            }
            else
            {
                var rtLinha = "Responsável Técnico: " + perfil.Nome;
                if (!string.IsNullOrWhiteSpace(perfil.ConselhoTipo))
                    rtLinha += ", " + perfil.ConselhoTipo + " nº " + perfil.ConselhoNumero;
                if (!string.IsNullOrWhiteSpace(perfil.CredencialSigef))
                    rtLinha += ", Credenciado no INCRA sob o código " + perfil.CredencialSigef;
                rtLinha += ".";
                pRT.Add(rtLinha, fontSize: 12);
            }
            paragraphs.Add(pRT);

            // The responsibility-registration line needs a number on the property. Its label comes
            // from the uppercased council type: 'CFT' gives TRT, 'CAU' gives RRT, and anything
            // else, including a null type, gives ART.
            if (!string.IsNullOrWhiteSpace(imovel.NumeroArt))
            {
                // Tipo de registro: CFT → TRT; CAU → RRT; demais (CREA, etc.) → ART.
                string tipoArt = perfil.ConselhoTipo?.ToUpperInvariant() switch
                {
                    "CFT" => "TRT",
                    "CAU" => "RRT",
                    _     => "ART"
                };
                var pTRT = new DocxParagraph { Justified = true };
                pTRT.Add(tipoArt + " vinculada ao serviço: ", bold: true, fontSize: 12);
                pTRT.Add(imovel.NumeroArt, fontSize: 12);
                paragraphs.Add(pTRT);
            }
        }
        // Parcel section numbers start at 4 and rise by one per parcel, whether or not section 3
        // was written.
        int si = 4;

        // ══ seções por gleba (cada uma em página separada) ════════════════
        bool primeiroGleba = true;
        // Each parcel gets its own section; a page break precedes every parcel except the first.
        foreach (var (glb, verts, segs, areaHa, perimetro) in glebasSeg)
        {
            if (!primeiroGleba) paragraphs.Add(DocxParagraph.PageBreak());
            primeiroGleba = false;

            // The title uses the trailing number of the parcel name, zero-padded to two digits:
            // 'Gleba 3' prints 03, and a name without trailing digits prints 01.
            int gNum = ExtrairNumero(glb.NomeGleba);
            string gNumStr = gNum.ToString("D2");

            var pSH = new DocxParagraph { Justified = false };
            pSH.Add($"{si}.  MEMORIAL DESCRITIVO GLEBA {gNumStr}", bold: true, fontSize: 14);
            paragraphs.Add(pSH);
            si++;

            string sistGeodesico = "SIRGAS 2000";
            // usarUtm changes the wording of these labels and the coordinate layout inside
            // BuildCorpo (its segments come from MontarSegmentosUtm); the system reference text is
            // fixed.
            string coordenadas = usarUtm ? "Coordenadas UTM e altitude geodésica" : "Latitude, longitude e altitude geodésicas";
            string areaLabel = usarUtm ? "Área (UTM): " : "Área (SGL): ";

            paragraphs.Add(AtribPar("Sistema Geodésico de referência: ", sistGeodesico));
            paragraphs.Add(AtribPar("Coordenadas: ", coordenadas));
            // Same hectare value and rounded-sum perimeter that close the boundary text, so the
            // header and the body agree.
            paragraphs.Add(AtribPar(areaLabel, NumBr(areaHa, 4) + " ha"));
            paragraphs.Add(AtribPar("Perímetro (m): ", NumBr(perimetro, 2) + " m"));

            // Proprietários vinculados a esta gleba
            var idsGleba = DatabaseService.ListarProprietariosGleba(glb.Id);
            var pLinkProp = new DocxParagraph { Justified = true };
            pLinkProp.Add("Proprietário(s): ", bold: true, fontSize: 11);
            // When owners are linked to this parcel they are picked from the owners passed in by
            // id; with no links the text refers back to section 2. Ids with no matching owner are
            // dropped, and if none match FormatarProprietarios prints a dash.
            if (idsGleba.Count > 0)
            {
                var propsDaGleba = proprietarios.Where(p => idsGleba.Contains(p.Id)).ToList();
                pLinkProp.Add(FormatarProprietarios(propsDaGleba), fontSize: 11);
            }
            else
            {
                pLinkProp.Add("Todos os proprietários qualificados no Item 2.", fontSize: 11);
            }
            paragraphs.Add(pLinkProp);

            // The SIGEF code line is optional and only printed when the parcel has a code.
            if (!string.IsNullOrWhiteSpace(glb.CodigoSigef))
            {
                var pSigef = new DocxParagraph { Justified = true };
                pSigef.Add("Esta gleba está certificada no SIGEF através do código: ", fontSize: 12);
                pSigef.Add(glb.CodigoSigef, fontSize: 12);
                paragraphs.Add(pSigef);
            }

            // Centred title with no space after it, so the boundary paragraph follows directly.
            var pDesc = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0 };
            pDesc.Add("Descrição dos limites e confrontações", bold: true, fontSize: 11);
            paragraphs.Add(pDesc);
            // The whole boundary description for the parcel is one justified paragraph.
            paragraphs.Add(BuildCorpo(segs, areaHa, perimetro, usarUtm));
        }

        // ══ Assinaturas ══════════════════════════════════════════════════
        paragraphs.Add(new DocxParagraph { Justified = true }); // respiro antes da data/assinaturas

        var pData = new DocxParagraph { Justified = true };
        // Uses the local clock at generation time in day/month/year form, preceded by the
        // property's municipality and state as stored.
        pData.Add($"{imovel.Municipio}, {imovel.UF} — {DateTime.Now:dd/MM/yyyy}", fontSize: 11);
        paragraphs.Add(pData);

        // The technical declaration and signature block use the same condition as section 3.
        if (perfil is not null && !string.IsNullOrWhiteSpace(perfil.Nome))
        {
            // ── Responsável técnico ───────────────────────────────────────
            var pRTh = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true };
            pRTh.Add("RESPONSÁVEL TÉCNICO:", bold: true, fontSize: 11);
            paragraphs.Add(pRTh);

            var pRTtxt = new DocxParagraph { Justified = true };
            pRTtxt.Add("Declaro, sob as penas da lei, que procedi pessoalmente à realização do levantamento topográfico desta área. A precisão dos azimutes, distâncias e coordenadas, conforme apresentados nesta planta e no memorial anexo, é de minha única responsabilidade, considerando que sou o autor do levantamento topográfico.", fontSize: 11);
            paragraphs.Add(pRTtxt);

            // APÓS o texto RT
            for (int _br = 0; _br < 2; _br++)
                paragraphs.Add(new DocxParagraph { Justified = true });
            // Two empty paragraphs leave room to sign, then an empty paragraph with a bottom
            // border draws the signature line; every signature block below repeats this pattern.
            paragraphs.Add(new DocxParagraph { Justified = true, BottomBorder = true, SpacingAfterPt = 0 });

            // The company name, when present, goes on its own centred line directly under the
            // signature line.
            if (!string.IsNullOrWhiteSpace(perfil.EmpresaRazaoSocial))
            {
                var pRTemp = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true };
                pRTemp.Add(perfil.EmpresaRazaoSocial, fontSize: 11);
                paragraphs.Add(pRTemp);
            }

            // Here the council details depend on the council number, while section 3 checks the
            // council type; the parts are joined with em dashes.
            var rtAssin = "RT: " + perfil.Nome;
            if (!string.IsNullOrWhiteSpace(perfil.ConselhoNumero))
                rtAssin += " — " + perfil.ConselhoTipo + " nº " + perfil.ConselhoNumero;
            if (!string.IsNullOrWhiteSpace(perfil.CredencialSigef))
                rtAssin += " — Credencial SIGEF: " + perfil.CredencialSigef;

            var pRTn = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 12, NoFirstLineIndent = true };
            pRTn.Add(rtAssin, fontSize: 11);
            paragraphs.Add(pRTn);
        }

        // ── Declaração de anuência dos proprietários ──────────────────────
        var pProp = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, SpacingBeforePt = 18, NoFirstLineIndent = true };
        // The owners' heading has extra space before it to separate it from the technical block.
        pProp.Add("PROPRIETÁRIOS:", bold: true, fontSize: 11);
        paragraphs.Add(pProp);

        var pDeclAnu = new DocxParagraph { Justified = true };
        pDeclAnu.Add("Declaramos, sob as penas da lei, que as informações referentes às divisas do imóvel e aos dados dos confrontantes apresentados nesta planta e no memorial descritivo em anexo são de nossa exclusiva responsabilidade. Confirmamos que acompanhamos a medição do terreno, fornecendo ao responsável técnico os dados necessários para a elaboração deste documento, sendo ele responsável apenas pela exatidão dos azimutes, distâncias e coordenadas conforme levantamento topográfico por ele realizado.", fontSize: 11);
        paragraphs.Add(pDeclAnu);

        // Every owner gets a signature line, in list order.
        foreach (var p in proprietarios)
        {
            // APÓS o texto da declaração
            for (int _br = 0; _br < 2; _br++)
                paragraphs.Add(new DocxParagraph { Justified = true });
            paragraphs.Add(new DocxParagraph { Justified = true, BottomBorder = true, SpacingAfterPt = 0 });

            // Deceased owners sign as an estate, optionally followed by the representative's line;
            // living owners sign under their own name.
            if (p.Falecido)
            {
                var pFal = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true };

                // Garante que "Espólio de [Nome]" é renderizado apenas uma vez.
                string nomeEspolio = p.Nome;
                // Strips a stored estate prefix, with or without accent and in any case, so the
                // label is not doubled. Both spellings are 11 characters long, so slicing by the
                // accented one's length works for either.
                if (nomeEspolio.StartsWith("Espolio de ", StringComparison.OrdinalIgnoreCase) ||
                    nomeEspolio.StartsWith("Espólio de ", StringComparison.OrdinalIgnoreCase))
                {
                    // Se já vem com a preposição do banco, extrai apenas o nome limpo
                    nomeEspolio = nomeEspolio["Espólio de ".Length..];
                }

                // The remaining name is title-cased and the prefix added once in its accented
                // form.
                string falTxt = "Espólio de " + FormatarNomeProprio(nomeEspolio);
                if (!string.IsNullOrWhiteSpace(p.Cpf)) falTxt += ", CPF: " + p.Cpf;
                pFal.Add(falTxt, fontSize: 11);
                paragraphs.Add(pFal);

                // The representative line is added only when a representative name is stored.
                if (!string.IsNullOrWhiteSpace(p.NomeRepEspolio))
                {
                    // A blank representation type defaults to 'Inventariante'; otherwise the
                    // stored type is title-cased.
                    var repTipoNome = string.IsNullOrWhiteSpace(p.TipoRepresentacao) ? "Inventariante" : FormatarNomeProprio(p.TipoRepresentacao);

                    var pRepEsp = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true };
                    string repEspTxt = repTipoNome + ": " + FormatarNomeProprio(p.NomeRepEspolio);
                    if (!string.IsNullOrWhiteSpace(p.CpfRepEspolio)) repEspTxt += ", CPF: " + p.CpfRepEspolio;
                    pRepEsp.Add(repEspTxt, fontSize: 11);
                    paragraphs.Add(pRepEsp);
                }
            }
            else
            {
                // Living owners sign under their title-cased name, with the CPF when stored.
                var pNomeP = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true };
                string nomeLinha = FormatarNomeProprio(p.Nome);
                if (!string.IsNullOrWhiteSpace(p.Cpf)) nomeLinha += ", CPF: " + p.Cpf;
                pNomeP.Add(nomeLinha, fontSize: 11);
                paragraphs.Add(pNomeP);
            }

            // Linha de assinatura do cônjuge (somente se marcado e não falecido)
            if (incluirConjugesAssinatura && !p.Falecido && !string.IsNullOrWhiteSpace(p.NomeConjuge))
            {
                // A spouse line needs the incluirConjugesAssinatura flag, a living owner and a
                // spouse name; it gets its own signing space and border line.
                for (int _brc = 0; _brc < 2; _brc++)
                    paragraphs.Add(new DocxParagraph { Justified = true });
                paragraphs.Add(new DocxParagraph { Justified = true, BottomBorder = true, SpacingAfterPt = 0 });

                var pConjuge = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true };
                var conjugeLabel = "Cônjuge: " + FormatarNomeProprio(p.NomeConjuge);
                if (!string.IsNullOrWhiteSpace(p.CpfConjuge)) conjugeLabel += ", CPF: " + p.CpfConjuge;
                pConjuge.Add(conjugeLabel, fontSize: 11);
                paragraphs.Add(pConjuge);
            }
        }

        // ── Declaração de anuência dos confrontantes ───────────────────────
        if (confrontantes is { Count: > 0 })
        {
            // This block appears when at least one neighbour was passed. Neighbours marked
            // NaoAssina are dropped before grouping, so if all are marked only the heading and the
            // declaration remain.
            var pConf = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, SpacingBeforePt = 18, NoFirstLineIndent = true };
            pConf.Add("CONFRONTANTES:", bold: true, fontSize: 11);
            paragraphs.Add(pConf);

            var pDeclConf = new DocxParagraph { Justified = true };
            pDeclConf.Add("Concordamos com as medidas apresentadas neste memorial e na planta anexa no tocante aos espaços em que o referido imóvel faz confrontação com o imóvel de nossa propriedade. Estamos cientes de que nos termos do §10 do artigo 213 da LRP, nossa anuência supre a participação do cônjuge e de eventuais outros condôminos titulares de nosso imóvel.", fontSize: 11);
            paragraphs.Add(pDeclConf);

            // Agrupa confrontantes pelo dono (chave: Nome + CPF). Quando o mesmo
            // dono aparece em mais de um confrontante, suprime a segunda linha de
            // assinatura e mostra "Matrículas: X e Y" + "Certificação SIGEF: ...".
            var confrontantesFiltrados = confrontantes
                .Where(c => !c.Conf.NaoAssina)
                .ToList();

            // Case-insensitive map from owner key to every (neighbour, owner) pair of that owner;
            // ordemChaves records first-seen order so signature lines follow the input order.
            var grupoPorDono = new Dictionary<string, List<(Confrontante Conf, ConfrontanteProprietario Prop)>>(StringComparer.OrdinalIgnoreCase);
            var ordemChaves = new List<string>();
            foreach (var (conf, proprs) in confrontantesFiltrados)
            {
                // Neighbours without registered owners are left to the fallback loop after the
                // grouped ones.
                if (proprs is null || proprs.Count == 0) continue;
                foreach (var prop in proprs)
                {
                    // Chave: nome+CPF (referência a imóvel não entra na chave — é agregada como subtexto).
                    string key = $"{(prop.Nome ?? "").Trim()}|{(prop.Cpf ?? "").Trim()}";
                    // A key of just '|' means both name and CPF are blank; such owners are skipped
                    // rather than merged into one anonymous group.
                    if (string.IsNullOrWhiteSpace(key) || key == "|") continue;
                    // The first sighting of a key creates its group and records its position in
                    // ordemChaves.
                    if (!grupoPorDono.TryGetValue(key, out var lista))
                    {
                        lista = new List<(Confrontante, ConfrontanteProprietario)>();
                        grupoPorDono[key] = lista;
                        ordemChaves.Add(key);
                    }
                    lista.Add((conf, prop));
                }
            }

            // One signature block per distinct owner. Name, CPF, estate and spouse data come from
            // the group's first pair, while the registry and certification of every pair in the
            // group are listed together.
            foreach (var chave in ordemChaves)
            {
                var rows = grupoPorDono[chave];
                var (_, primeiroProp) = rows[0];
                // Null registry and certification values become empty strings;
                // AppendLinhaConfrontanteAgrupada skips blank registries.
                var imoveisNoGrupo = rows.Select(r => (r.Conf.NumeroRegistro ?? "", r.Conf.CodigoSigef ?? "")).ToList();

                // Linha de imóveis (Nome + Matrículas + Certificações) + linhas de assinatura
                for (int _brc = 0; _brc < 2; _brc++)
                    paragraphs.Add(new DocxParagraph { Justified = true });
                paragraphs.Add(new DocxParagraph { Justified = true, BottomBorder = true, SpacingAfterPt = 0 });

                string nomeBase;
                // Estate prefix handling matches the owners' block: a stored prefix is stripped
                // and re-added once.
                if (primeiroProp.Falecido)
                {
                    string nomeEsp = primeiroProp.Nome;
                    if (nomeEsp.StartsWith("Espolio de ", StringComparison.OrdinalIgnoreCase) ||
                        nomeEsp.StartsWith("Espólio de ", StringComparison.OrdinalIgnoreCase))
                        nomeEsp = nomeEsp["Espólio de ".Length..];
                    nomeBase = "Espólio de " + FormatarNomeProprio(nomeEsp);
                }
                else
                {
                    nomeBase = FormatarNomeProprio(primeiroProp.Nome);
                }
                // CPF is added after the name or estate label when stored.
                if (!string.IsNullOrWhiteSpace(primeiroProp.Cpf)) nomeBase += ", CPF: " + primeiroProp.Cpf;

                // Adds the name line with the owner's registries, in compact or multi-line form
                // depending on SIGEF codes.
                AppendLinhaConfrontanteAgrupada(paragraphs, nomeBase, imoveisNoGrupo);

                // An estate's representative signs on the same line block, with 'Inventariante' as
                // the default label.
                if (primeiroProp.Falecido && !string.IsNullOrWhiteSpace(primeiroProp.NomeRepEspolio))
                {
                    var repTipoNome = string.IsNullOrWhiteSpace(primeiroProp.TipoRepresentacao) ? "Inventariante" : FormatarNomeProprio(primeiroProp.TipoRepresentacao);
                    var pRepEsp = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true, LineSpacingSingle = true };
                    string repEspTxt = repTipoNome + ": " + FormatarNomeProprio(primeiroProp.NomeRepEspolio);
                    if (!string.IsNullOrWhiteSpace(primeiroProp.CpfRepEspolio)) repEspTxt += ", CPF: " + primeiroProp.CpfRepEspolio;
                    pRepEsp.Add(repEspTxt, fontSize: 11);
                    paragraphs.Add(pRepEsp);
                }

                // A living neighbour's spouse always gets a signature line here, whatever
                // incluirConjugesAssinatura says, and repeats the group's registry details.
                if (!primeiroProp.Falecido && !string.IsNullOrWhiteSpace(primeiroProp.NomeConjuge))
                {
                    for (int _brc = 0; _brc < 2; _brc++)
                        paragraphs.Add(new DocxParagraph { Justified = true });
                    paragraphs.Add(new DocxParagraph { Justified = true, BottomBorder = true, SpacingAfterPt = 0 });
                    var conjugeCont = "Cônjuge: " + FormatarNomeProprio(primeiroProp.NomeConjuge);
                    if (!string.IsNullOrWhiteSpace(primeiroProp.CpfConjuge)) conjugeCont += ", CPF: " + primeiroProp.CpfConjuge;
                    AppendLinhaConfrontanteAgrupada(paragraphs, conjugeCont, imoveisNoGrupo);
                }
            }

            // Confrontantes sem proprietário cadastrado: cai num fallback isolado, preservando formato antigo.
            foreach (var (conf, proprs) in confrontantesFiltrados)
            {
                // A second pass over the same filtered list handles only neighbours with no
                // owners; they print after all grouped owners, identified by property name and
                // registry.
                if (proprs is not null && proprs.Count > 0) continue;
                for (int _brc = 0; _brc < 2; _brc++)
                    paragraphs.Add(new DocxParagraph { Justified = true });
                paragraphs.Add(new DocxParagraph { Justified = true, BottomBorder = true, SpacingAfterPt = 0 });

                var pConfLinha = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true, LineSpacingSingle = true };
                // The neighbouring property's name is title-cased; the registry is appended only
                // when stored.
                var confStr = FormatarNomeProprio(conf.NomeImovel);
                if (!string.IsNullOrWhiteSpace(conf.NumeroRegistro))
                    confStr += ", Matrícula: " + conf.NumeroRegistro;
                pConfLinha.Add(confStr, fontSize: 11);
                paragraphs.Add(pConfLinha);

                // The certification goes on its own line when the neighbour has a SIGEF code.
                if (!string.IsNullOrWhiteSpace(conf.CodigoSigef))
                {
                    var pSigCfm = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true, LineSpacingSingle = true };
                    pSigCfm.Add("Certificação: " + conf.CodigoSigef, fontSize: 11);
                    paragraphs.Add(pSigCfm);
                }
            }
        }

        // A letterhead template is used only when a path is given and that file exists; otherwise
        // a plain document is saved. In both cases the destination is written once, after every
        // paragraph is built.
        if (!string.IsNullOrEmpty(papelTimbrado) && File.Exists(papelTimbrado))
            DocxWriter.SaveWithTemplate(paragraphs, caminhoDestino, papelTimbrado);
        else
            DocxWriter.Save(paragraphs, caminhoDestino);
    }

    // Adiciona a linha principal do confrontante (nome do dono + CPF), seguida de uma
    // linha subordinada listando as matrículas das propriedades sob essa titularidade.
    // Quando o mesmo dono está associado a várias matrículas, combina em uma única linha
    // com todas as matrículas (e as certificações SIGEF respectivas).
    internal static void AppendLinhaConfrontanteAgrupada(
        List<DocxParagraph> paragraphs,
        string linhaBaseNome,
        List<(string Matricula, string Sigef)> imoveis)
    {
        // Any non-blank SIGEF code in the group switches to the multi-line layout; otherwise the
        // registries go on the name line itself.
        bool temSigef = imoveis.Any(x => !string.IsNullOrWhiteSpace(x.Sigef));

        var pNome = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true, LineSpacingSingle = true };
        if (!temSigef)
        {
            // Formato compacto: "Nome, CPF, Matrículas: a e b" quando há duas ou mais;
            // "Nome, CPF, Matrícula: x" quando há apenas uma.
            var matriculas = imoveis
                .Select(x => (x.Matricula ?? "").Trim())
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Registries are trimmed, blanks dropped and duplicates removed case-insensitively
            // before counting; with none left the name line is printed alone.
            if (matriculas.Count > 0)
            {
                string rotulo = matriculas.Count == 1 ? "Matrícula" : "Matrículas";
                // Lists in Portuguese style: one value alone, two joined with ' e ', three or more
                // with commas and a final ' e ', so 1, 2 and 3 become '1, 2 e 3'.
                string valor = matriculas.Count switch
                {
                    1 => matriculas[0],
                    2 => $"{matriculas[0]} e {matriculas[1]}",
                    _ => string.Join(", ", matriculas.Take(matriculas.Count - 1)) + " e " + matriculas[^1],
                };
                linhaBaseNome = linhaBaseNome + ", " + rotulo + ": " + valor;
            }
            pNome.Add(linhaBaseNome, fontSize: 11);
            paragraphs.Add(pNome);
            // The compact layout is a single paragraph, so the per-registry lines below are
            // skipped.
            return;
        }

        pNome.Add(linhaBaseNome, fontSize: 11);
        paragraphs.Add(pNome);

        // Each non-blank registry gets its own line with its certification when present;
        // duplicates are not removed in this layout.
        foreach (var (matricula, sigef) in imoveis)
        {
            var matTrim = (matricula ?? "").Trim();
            if (string.IsNullOrWhiteSpace(matTrim)) continue;

            var pMat = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true, LineSpacingSingle = true };
            var txt = "Matrícula: " + matTrim;
            if (!string.IsNullOrWhiteSpace(sigef))
                txt += ", Certificação SIGEF: " + sigef.Trim();
            pMat.Add(txt, fontSize: 11);
            paragraphs.Add(pMat);
        }
    }

    // ── Formata qualificação completa do proprietário ──────────────────────
    private static string FormatarQualificacaoCompleta(Proprietario p)
    {
        // Plain-text qualification: legal entities get name, CNPJ and representative; individuals
        // get the full civil qualification. Names are printed as stored, without
        // FormatarNomeProprio.
        if (p.Tipo == "PJ")
        {
            var spj = new StringBuilder();
            spj.Append(p.Nome);
            if (!string.IsNullOrWhiteSpace(p.Cnpj)) spj.Append($", CNPJ: {p.Cnpj}");
            if (!string.IsNullOrWhiteSpace(p.RepresentanteLegal))
                spj.Append($", representada por {p.RepresentanteLegal}");
            spj.Append('.');
            return spj.ToString();
        }

        // Pessoa Física — com ou sem dados de cônjuge
        var s = new StringBuilder();
        s.Append(p.Nome);
        if (!string.IsNullOrWhiteSpace(p.Nacionalidade))
            s.Append($", {p.Nacionalidade.ToLowerInvariant()}");
        if (!string.IsNullOrWhiteSpace(p.Profissao))
            s.Append($", {p.Profissao.ToLowerInvariant()}");
        // The parents' clause appears when either parent is known; ' e ' joins them only when both
        // are.
        if (!string.IsNullOrWhiteSpace(p.NomePai) || !string.IsNullOrWhiteSpace(p.NomeMae))
        {
            s.Append(", filho(a) de ");
            if (!string.IsNullOrWhiteSpace(p.NomePai)) s.Append(p.NomePai);
            if (!string.IsNullOrWhiteSpace(p.NomePai) && !string.IsNullOrWhiteSpace(p.NomeMae)) s.Append(" e ");
            if (!string.IsNullOrWhiteSpace(p.NomeMae)) s.Append(p.NomeMae);
        }
        if (!string.IsNullOrWhiteSpace(p.Cpf))
            s.Append($", portador(a) do CPF nº {p.Cpf}");
        // The RG clause begins with ' e ' so it reads as a continuation of the CPF clause.
        if (!string.IsNullOrWhiteSpace(p.Rg))
            s.Append($" e do RG nº {p.Rg}");

        // A spouse name decides the married wording and the shared-address phrase; the
        // marital-status field is only used when there is no spouse.
        if (!string.IsNullOrWhiteSpace(p.NomeConjuge))
        {
            s.Append(", casado(a)");   // genérico — banco não diferencia sexo
            if (!string.IsNullOrWhiteSpace(p.RegimeBens))
                s.Append($" sob o regime de {p.RegimeBens.ToLowerInvariant()}");
            s.Append($" com {p.NomeConjuge}");
            if (!string.IsNullOrWhiteSpace(p.NacionalidadeConjuge))
                s.Append($", {p.NacionalidadeConjuge.ToLowerInvariant()}");
            if (!string.IsNullOrWhiteSpace(p.ProfissaoConjuge))
                s.Append($", {p.ProfissaoConjuge.ToLowerInvariant()}");
            if (!string.IsNullOrWhiteSpace(p.NomePaiConjuge) || !string.IsNullOrWhiteSpace(p.NomeMaeConjuge))
            {
                s.Append(", filho(a) de ");
                if (!string.IsNullOrWhiteSpace(p.NomePaiConjuge)) s.Append(p.NomePaiConjuge);
                if (!string.IsNullOrWhiteSpace(p.NomePaiConjuge) && !string.IsNullOrWhiteSpace(p.NomeMaeConjuge)) s.Append(" e ");
                if (!string.IsNullOrWhiteSpace(p.NomeMaeConjuge)) s.Append(p.NomeMaeConjuge);
            }
            if (!string.IsNullOrWhiteSpace(p.CpfConjuge))
                s.Append($", portador(a) do CPF nº {p.CpfConjuge}");
            if (!string.IsNullOrWhiteSpace(p.RgConjuge))
                s.Append($" e do RG nº {p.RgConjuge}");
            if (!string.IsNullOrWhiteSpace(p.Endereco))
                s.Append($", ambos residentes em {p.Endereco}");
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(p.EstadoCivil))
                s.Append($", {p.EstadoCivil.ToLowerInvariant()}");
            if (!string.IsNullOrWhiteSpace(p.Endereco))
                s.Append($", residente em {p.Endereco}");
        }

        // The period closes the qualification before any estate representation is appended.
        s.Append('.');

        // Representação do espólio
        if (p.Falecido && !string.IsNullOrWhiteSpace(p.NomeRepEspolio))
        {
            // Estate representation goes after the period on a new line, labelled 'INVENTARIANTE'
            // when no type is stored.
            var repTipoText = string.IsNullOrWhiteSpace(p.TipoRepresentacao) ? "INVENTARIANTE" : p.TipoRepresentacao;
            s.Append($"\n{repTipoText}: {p.NomeRepEspolio}");
            if (!string.IsNullOrWhiteSpace(p.CpfRepEspolio))
                s.Append($", CPF: {p.CpfRepEspolio}");
        }

        return s.ToString();
    }

    // ── Versão Rich do formatador de qualificação ────────────────────────
    internal static DocxParagraph FormatarQualificacaoCompletaRich(Proprietario p)
    {
        // Builds the same clauses as the plain formatter, but as runs with names bold and
        // title-cased, and in three branches: legal entity, estate and living individual. Each
        // branch ends with a period run and returns the paragraph.
        var para = new DocxParagraph { Justified = true };

        // ── Pessoa Jurídica ────────────────────────────────────────────────
        if (p.Tipo == "PJ")
        {
            // The company name stays as stored and bold; the representative's own qualification
            // follows, including spouse or marital status and address.
            para.Add(p.Nome, bold: true, fontSize: 12);
            if (!string.IsNullOrWhiteSpace(p.Cnpj))
                para.Add($", CNPJ: {p.Cnpj}", fontSize: 12);

            if (!string.IsNullOrWhiteSpace(p.RepresentanteLegal))
            {
                para.Add(", representada por ", fontSize: 12);
                para.Add(FormatarNomeProprio(p.RepresentanteLegal), bold: true, fontSize: 12);
                if (!string.IsNullOrWhiteSpace(p.NacionalidadeRepresentante))
                    para.Add($", {p.NacionalidadeRepresentante.ToLowerInvariant()}", fontSize: 12);
                if (!string.IsNullOrWhiteSpace(p.ProfissaoRepresentante))
                    para.Add($", {p.ProfissaoRepresentante.ToLowerInvariant()}", fontSize: 12);
                if (!string.IsNullOrWhiteSpace(p.NomePaiRepresentante) || !string.IsNullOrWhiteSpace(p.NomeMaeRepresentante))
                {
                    para.Add(", filho(a) de ", fontSize: 12);
                    if (!string.IsNullOrWhiteSpace(p.NomePaiRepresentante))
                        para.Add(FormatarNomeProprio(p.NomePaiRepresentante), fontSize: 12);
                    if (!string.IsNullOrWhiteSpace(p.NomePaiRepresentante) && !string.IsNullOrWhiteSpace(p.NomeMaeRepresentante))
                        para.Add(" e ", fontSize: 12);
                    if (!string.IsNullOrWhiteSpace(p.NomeMaeRepresentante))
                        para.Add(FormatarNomeProprio(p.NomeMaeRepresentante), fontSize: 12);
                }
                if (!string.IsNullOrWhiteSpace(p.CpfRepresentante))
                    para.Add($", portador(a) do CPF nº {p.CpfRepresentante}", fontSize: 12);
                if (!string.IsNullOrWhiteSpace(p.RgRepresentante))
                    para.Add($" e do RG nº {p.RgRepresentante}", fontSize: 12);
                if (!string.IsNullOrWhiteSpace(p.CargoRepresentante))
                    para.Add($", na qualidade de {p.CargoRepresentante.ToLowerInvariant()}", fontSize: 12);

                // Cônjuge do representante
                if (!string.IsNullOrWhiteSpace(p.ConjugeRepresentante))
                {
                    // A representative's spouse takes precedence over their marital status; only
                    // the spouse's name is printed, not their documents.
                    para.Add(", casado(a)", fontSize: 12);
                    if (!string.IsNullOrWhiteSpace(p.RegimeBensRepresentante))
                        para.Add($" sob o regime de {p.RegimeBensRepresentante.ToLowerInvariant()}", fontSize: 12);
                    para.Add(" com ", fontSize: 12);
                    para.Add(FormatarNomeProprio(p.ConjugeRepresentante), bold: true, fontSize: 12);
                }
                else if (!string.IsNullOrWhiteSpace(p.EstadoCivilRepresentante))
                    para.Add($", {p.EstadoCivilRepresentante.ToLowerInvariant()}", fontSize: 12);

                if (!string.IsNullOrWhiteSpace(p.EnderecoRepresentante))
                    para.Add($", residente em {p.EnderecoRepresentante}", fontSize: 12);
            }
            para.Add(".", fontSize: 12);

            return para;
        }

        // ── Espólio / Falecido ─────────────────────────────────────────────
        if (p.Falecido)
        {
            // The estate branch is tested after the legal-entity branch, so the deceased flag only
            // affects individuals.
            para.Add("ESPÓLIO DE ", fontSize: 12);
            para.Add(FormatarNomeProprio(p.Nome), bold: true, fontSize: 12);
            if (!string.IsNullOrWhiteSpace(p.Cpf))
                para.Add($", CPF nº {p.Cpf}", fontSize: 12);

            if (!string.IsNullOrWhiteSpace(p.NomeRepEspolio))
            {
                // Without a stored representation type the label defaults to 'INVENTARIANTE', as
                // in the plain formatter.
                var repTipoText = string.IsNullOrWhiteSpace(p.TipoRepresentacao) ? "INVENTARIANTE" : p.TipoRepresentacao;
                para.Add($", representado(a) por seu(sua) {repTipoText} ", fontSize: 12);
                para.Add(FormatarNomeProprio(p.NomeRepEspolio), bold: true, fontSize: 12);
                if (!string.IsNullOrWhiteSpace(p.NacionalidadeRepEspolio))
                    para.Add($", {p.NacionalidadeRepEspolio.ToLowerInvariant()}", fontSize: 12);
                if (!string.IsNullOrWhiteSpace(p.ProfissaoRepEspolio))
                    para.Add($", {p.ProfissaoRepEspolio.ToLowerInvariant()}", fontSize: 12);
                if (!string.IsNullOrWhiteSpace(p.NomePaiRepEspolio) || !string.IsNullOrWhiteSpace(p.NomeMaeRepEspolio))
                {
                    para.Add(", filho(a) de ", fontSize: 12);
                    if (!string.IsNullOrWhiteSpace(p.NomePaiRepEspolio))
                        para.Add(FormatarNomeProprio(p.NomePaiRepEspolio), fontSize: 12);
                    if (!string.IsNullOrWhiteSpace(p.NomePaiRepEspolio) && !string.IsNullOrWhiteSpace(p.NomeMaeRepEspolio))
                        para.Add(" e ", fontSize: 12);
                    if (!string.IsNullOrWhiteSpace(p.NomeMaeRepEspolio))
                        para.Add(FormatarNomeProprio(p.NomeMaeRepEspolio), fontSize: 12);
                }
                if (!string.IsNullOrWhiteSpace(p.CpfRepEspolio))
                    para.Add($", portador(a) do CPF nº {p.CpfRepEspolio}", fontSize: 12);
                if (!string.IsNullOrWhiteSpace(p.RgRepEspolio))
                    para.Add($" e do RG nº {p.RgRepEspolio}", fontSize: 12);

                // Cônjuge do representante do espólio
                if (!string.IsNullOrWhiteSpace(p.ConjugeRepEspolio))
                {
                    para.Add(", casado(a)", fontSize: 12);
                    if (!string.IsNullOrWhiteSpace(p.RegimeBensRepEspolio))
                        para.Add($" sob o regime de {p.RegimeBensRepEspolio.ToLowerInvariant()}", fontSize: 12);
                    para.Add(" com ", fontSize: 12);
                    para.Add(FormatarNomeProprio(p.ConjugeRepEspolio), bold: true, fontSize: 12);
                }
                else if (!string.IsNullOrWhiteSpace(p.EstadoCivilRepEspolio))
                    para.Add($", {p.EstadoCivilRepEspolio.ToLowerInvariant()}", fontSize: 12);

                if (!string.IsNullOrWhiteSpace(p.EnderecoRepEspolio))
                    para.Add($", residente em {p.EnderecoRepEspolio}", fontSize: 12);
            }
            para.Add(".", fontSize: 12);

            return para;
        }

        // ── Pessoa Física ──────────────────────────────────────────────────
        para.Add(FormatarNomeProprio(p.Nome), bold: true, fontSize: 12);
        // Living individual: nationality and profession are lowercased, parent names title-cased.
        if (!string.IsNullOrWhiteSpace(p.Nacionalidade))
            para.Add($", {p.Nacionalidade.ToLowerInvariant()}", fontSize: 12);
        if (!string.IsNullOrWhiteSpace(p.Profissao))
            para.Add($", {p.Profissao.ToLowerInvariant()}", fontSize: 12);
        if (!string.IsNullOrWhiteSpace(p.NomePai) || !string.IsNullOrWhiteSpace(p.NomeMae))
        {
            para.Add(", filho(a) de ", fontSize: 12);
            if (!string.IsNullOrWhiteSpace(p.NomePai))
                para.Add(FormatarNomeProprio(p.NomePai), fontSize: 12);
            if (!string.IsNullOrWhiteSpace(p.NomePai) && !string.IsNullOrWhiteSpace(p.NomeMae))
                para.Add(" e ", fontSize: 12);
            if (!string.IsNullOrWhiteSpace(p.NomeMae))
                para.Add(FormatarNomeProprio(p.NomeMae), fontSize: 12);
        }
        if (!string.IsNullOrWhiteSpace(p.Cpf))
            para.Add($", portador(a) do CPF nº {p.Cpf}", fontSize: 12);
        if (!string.IsNullOrWhiteSpace(p.Rg))
            para.Add($" e do RG nº {p.Rg}", fontSize: 12);

        // With a spouse, the spouse's full qualification follows and the address is phrased as
        // shared; otherwise marital status and a single address are printed.
        if (!string.IsNullOrWhiteSpace(p.NomeConjuge))
        {
            para.Add(", casado(a)", fontSize: 12);
            if (!string.IsNullOrWhiteSpace(p.RegimeBens))
                para.Add($" sob o regime de {p.RegimeBens.ToLowerInvariant()}", fontSize: 12);
            para.Add(" com ", fontSize: 12);
            para.Add(FormatarNomeProprio(p.NomeConjuge), bold: true, fontSize: 12);
            if (!string.IsNullOrWhiteSpace(p.NacionalidadeConjuge))
                para.Add($", {p.NacionalidadeConjuge.ToLowerInvariant()}", fontSize: 12);
            if (!string.IsNullOrWhiteSpace(p.ProfissaoConjuge))
                para.Add($", {p.ProfissaoConjuge.ToLowerInvariant()}", fontSize: 12);
            if (!string.IsNullOrWhiteSpace(p.NomePaiConjuge) || !string.IsNullOrWhiteSpace(p.NomeMaeConjuge))
            {
                para.Add(", filho(a) de ", fontSize: 12);
                if (!string.IsNullOrWhiteSpace(p.NomePaiConjuge))
                    para.Add(FormatarNomeProprio(p.NomePaiConjuge), fontSize: 12);
                if (!string.IsNullOrWhiteSpace(p.NomePaiConjuge) && !string.IsNullOrWhiteSpace(p.NomeMaeConjuge))
                    para.Add(" e ", fontSize: 12);
                if (!string.IsNullOrWhiteSpace(p.NomeMaeConjuge))
                    para.Add(FormatarNomeProprio(p.NomeMaeConjuge), fontSize: 12);
            }
            if (!string.IsNullOrWhiteSpace(p.CpfConjuge))
                para.Add($", portador(a) do CPF nº {p.CpfConjuge}", fontSize: 12);
            if (!string.IsNullOrWhiteSpace(p.RgConjuge))
                para.Add($" e do RG nº {p.RgConjuge}", fontSize: 12);
            if (!string.IsNullOrWhiteSpace(p.Endereco))
                para.Add($", ambos residentes em {p.Endereco}", fontSize: 12);
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(p.EstadoCivil))
                para.Add($", {p.EstadoCivil.ToLowerInvariant()}", fontSize: 12);
            if (!string.IsNullOrWhiteSpace(p.Endereco))
                para.Add($", residente em {p.Endereco}", fontSize: 12);
        }
        para.Add(".", fontSize: 12);

        return para;
    }

    // ── Monta segmentos com cálculos auto-consistentes ─────────────────────
    // Principio: usa o conjunto (Lat/Lon decimais + alt) como fonte de verdade.
    // 1) Arredonda lat/lon (segundos GMS, ou E/N quando a fonte é UTM) para decCoordenadas.
    // 2) Converte para ECEF e calcula azimute (Vincenty), área (SGL) e perímetro.
    // Isso garante que qualquer coordenada impressa no memorial, re-convertida
    // por um levantamento acadêmico, reproduza exatamente os mesmos valores.
    internal static (List<Segmento> Segs, double AreaSgl, double Perimetro) MontarSegmentosGeo(
        Gleba gleba, List<VerticeGleba> vertices,
        bool azimutComSegundos, int casasDist, int decCoordenadas = 3, int decCota = 2,
        bool fonteUtm = false)
    {
        int n = vertices.Count;
        // The UTM zone comes from the parcel's central meridian; only the text 'Sul', in any case,
        // selects the southern hemisphere.
        int zona = CoordConverter.ZonaDeMeridianoCentral(gleba.MeridianoCentral);
        bool hemisfSul = gleba.Hemisferio.Equals("Sul", StringComparison.OrdinalIgnoreCase);

        // latArred holds latitude and lonArred longitude in decimal degrees after rounding, and altArred the
        // rounded altitude; every later figure is computed from these rounded values, never from
        // the stored ones.
        var latArred = new double[n]; var lonArred = new double[n]; var altArred = new double[n];

        for (int i = 0; i < n; i++)
        {
            // Converted from the unrounded E/N first; for UTM sources this result is replaced by
            // one computed from rounded E/N.
            var (lat, lon) = CoordConverter.UtmParaLatLon(
                vertices[i].Este, vertices[i].Norte, zona, hemisfSul);
            if (fonteUtm)
            {
                // Fonte UTM: arredonda E/N antes de converter, garantindo que
                // re-converter a coordenada impressa (UTM → lat/lon) dê o mesmo ponto.
                double eR = Math.Round(vertices[i].Este, decCoordenadas);
                double nR = Math.Round(vertices[i].Norte, decCoordenadas);
                (lat, lon) = CoordConverter.UtmParaLatLon(eR, nR, zona, hemisfSul);
                // Twelve decimals of a degree are far below millimetre level, so this only trims
                // floating-point noise.
                latArred[i] = Math.Round(lat, 12); lonArred[i] = Math.Round(lon, 12);
            }
            else
            {
                // Latitude and longitude are rounded at the seconds level to decCoordenadas
                // decimals; with 3 decimals, 12.34567 seconds becomes 12.346 seconds.
                latArred[i] = GmsRoundTrip(lat, decCoordenadas);
                lonArred[i] = GmsRoundTrip(lon, decCoordenadas);
            }
            // Altitude is rounded to decCota decimals before it enters ECEF or the distances.
            altArred[i] = Math.Round(vertices[i].Altitude, decCota);
        }

        // Points are moved to Earth-centred Cartesian coordinates; their mean is the origin of the
        // local plane, and the geodetic position of that mean fixes the plane's orientation.
        var ecef = new (double X, double Y, double Z)[n];
        for (int j = 0; j < n; j++) ecef[j] = GeoParaEcef(latArred[j], lonArred[j], altArred[j]);
        double x0 = ecef.Average(p => p.X), y0 = ecef.Average(p => p.Y), z0 = ecef.Average(p => p.Z);
        var (cLatRad, cLonRad) = EcefParaGeo(x0, y0, z0);

        var enu = new (double E, double N, double U)[n];
        for (int k2 = 0; k2 < n; k2++) enu[k2] = EcefParaEnu(ecef[k2].X, ecef[k2].Y, ecef[k2].Z, x0, y0, z0, cLatRad, cLonRad);

        // The area uses only the east and north components, that is the polygon projected on the
        // local horizontal plane, in square metres.
        double areaSgl = AreaShoelace(enu.Select(p => p.E).ToArray(), enu.Select(p => p.N).ToArray());

        // Gera os segmentos e calcula o perímetro somando as distâncias arredondadas 
        // com a mesma quantidade de casas decimais das distâncias impressas.
        var rawSegs = new List<Segmento>(n);
        for (int s = 0; s < n; s++)
        {
            // The modulo closes the ring, so the last vertex connects back to the first.
            int nx = (s + 1) % n;
            
            // Azimute geodésico elipsoidal (Vincenty)
            double azGeo = VincentyAzimuth(latArred[s], lonArred[s], latArred[nx], lonArred[nx]);
            
            // Distância: corda ECEF descontada a diferença de altitude
            double dx = ecef[nx].X-ecef[s].X, dy = ecef[nx].Y-ecef[s].Y, dz = ecef[nx].Z-ecef[s].Z;
            // Altitude difference taken from the rounded altitudes, the same values used to build
            // the ECEF points.
            double dAlt = altArred[nx]-altArred[s];
            // The horizontal distance is the 3D chord with the altitude difference removed by
            // Pythagoras, and a negative remainder from rounding is clamped to zero. Example: a
            // chord of 100.05 m with a 3 m rise gives sqrt(10010.0025 − 9) ≈ 100.005 m.
            double distHorizontal = Math.Sqrt(Math.Max(dx*dx + dy*dy + dz*dz - dAlt*dAlt, 0.0));

            // Stores display text: uppercased vertex codes, DMS strings, altitudes, azimuth and
            // distance, plus the starting vertex's confrontation and limit type; DistNum keeps the
            // unrounded distance.
            rawSegs.Add(new Segmento
            {
                DeCod      = vertices[s].Codigo.ToUpperInvariant(),
                ParaCod    = vertices[nx].Codigo.ToUpperInvariant(),
                Coord1     = DecimalParaGms(latArred[s], true),
                Coord2     = DecimalParaGms(lonArred[s], false),
                AltFmt     = AltStr(altArred[s]),
                ProxCoord1 = DecimalParaGms(latArred[nx], true),
                ProxCoord2 = DecimalParaGms(lonArred[nx], false),
                ProxAltFmt = AltStr(altArred[nx]),
                AzFmt      = FormatarAzimute(azGeo, azimutComSegundos),
                DistFmt    = FormatarDistancia(distHorizontal, casasDist),
                Confronto  = BuildConfronto(vertices[s]),
                TipoLimite = NormalizarTipoLimite(vertices[s].TipoLimite),
                DistNum    = distHorizontal
            });
        }

        // Perímetro = soma das distâncias arredondadas como impressas
        double perimetro = rawSegs.Sum(s => Math.Round(s.DistNum, casasDist));

        // The perimeter sums distances rounded like the printed ones, so it matches the printed
        // values: two 10.004 m segments with 2 decimals give 20.00, not 20.01.
        return (rawSegs, areaSgl, perimetro);
    }

    // Variante com fonte UTM: exibe E/N nos segmentos em vez de lat/lon.
    internal static (List<Segmento> Segs, double AreaSgl, double Perimetro) MontarSegmentosUtm(
        Gleba gleba, List<VerticeGleba> vertices,
        bool azimutComSegundos, int casasDist, int decCoordenadas = 2, int decCota = 2)
    {
        // Same pipeline as MontarSegmentosGeo, with UTM rounding always applied; the coordinate
        // strings in the segments are E/N in metres instead of DMS.
        int n    = vertices.Count;
        int zona = CoordConverter.ZonaDeMeridianoCentral(gleba.MeridianoCentral);
        bool hemisfSul = gleba.Hemisferio.Equals("Sul", StringComparison.OrdinalIgnoreCase);

        // Fonte UTM: arredonda E/N primeiro, converte para lat/lon e analisa pelo resultado exato (E-UTM).
        var latArred = new double[n]; var lonArred = new double[n]; var altArred = new double[n];

        for (int i = 0; i < n; i++)
        {
            // E/N are rounded first and converted afterwards, so every geodetic figure comes from
            // the rounded coordinates.
            double eR = Math.Round(vertices[i].Este, decCoordenadas);
            double nR = Math.Round(vertices[i].Norte, decCoordenadas);
            var (lat, lon) = CoordConverter.UtmParaLatLon(eR, nR, zona, hemisfSul);
            latArred[i]  = Math.Round(lat,  12);
            lonArred[i] = Math.Round(lon,  12);
            altArred[i]  = Math.Round(vertices[i].Altitude, decCota);
        }

        var ecef = new (double X, double Y, double Z)[n];
        for (int j = 0; j < n; j++) ecef[j] = GeoParaEcef(latArred[j], lonArred[j], altArred[j]);
        double x0 = ecef.Average(p => p.X), y0 = ecef.Average(p => p.Y), z0 = ecef.Average(p => p.Z);
        var (cLatRad, cLonRad) = EcefParaGeo(x0, y0, z0);

        var enu = new (double E, double N, double U)[n];
        for (int k2 = 0; k2 < n; k2++) enu[k2] = EcefParaEnu(ecef[k2].X, ecef[k2].Y, ecef[k2].Z, x0, y0, z0, cLatRad, cLonRad);

        double areaSgl = AreaShoelace(enu.Select(p => p.E).ToArray(), enu.Select(p => p.N).ToArray());

        var segs = new List<Segmento>(n);
        for (int s = 0; s < n; s++)
        {
            int nx = (s + 1) % n;
            double az   = VincentyAzimuth(latArred[s], lonArred[s], latArred[nx], lonArred[nx]);
            
            double dx   = ecef[nx].X-ecef[s].X, dy = ecef[nx].Y-ecef[s].Y, dz = ecef[nx].Z-ecef[s].Z;
            double dAlt = altArred[nx]-altArred[s];
            double dist = Math.Sqrt(Math.Max(dx*dx + dy*dy + dz*dz - dAlt*dAlt, 0.0));
            // Coordinate text comes from the stored E/N with two decimals in Brazilian format.
            segs.Add(new Segmento
            {
                DeCod      = vertices[s].Codigo.ToUpperInvariant(),
                ParaCod    = vertices[nx].Codigo.ToUpperInvariant(),
                Coord1     = NumBr(vertices[s].Este, 2),  // exibe E arredondado (E-UTM)
                Coord2     = NumBr(vertices[s].Norte, 2), // exibe N arredondado (N-UTM)
                AltFmt     = AltStr(altArred[s]),
                ProxCoord1 = NumBr(vertices[nx].Este, 2),
                ProxCoord2 = NumBr(vertices[nx].Norte, 2),
                ProxAltFmt = AltStr(altArred[nx]),
                AzFmt      = FormatarAzimute(az, azimutComSegundos),
                DistFmt    = FormatarDistancia(dist, casasDist),
                Confronto  = BuildConfronto(vertices[s]),
                TipoLimite = NormalizarTipoLimite(vertices[s].TipoLimite),
                DistNum    = dist
            });
        }
        // The perimeter follows the same rule: the sum of distances rounded to casasDist.
        return (segs, areaSgl, segs.Sum(s => Math.Round(s.DistNum, casasDist)));
    }

    // ── Corpo do memorial ──────────────────────────────────────────────────
    internal static DocxParagraph BuildCorpo(List<Segmento> segs, double areaHa, double perimetro, bool usarUtm)
    {
        // Builds the single boundary paragraph: an opening at the first segment's start vertex,
        // one clause per segment up to its end vertex, then the closing with area and perimeter.
        // segs must not be empty.
        var p = new DocxParagraph { Justified = true };

        // Mesmo formato que os segmentos seguintes.
        var seg0 = segs[0];
        p.Add("Inicia-se a descrição deste perímetro no vértice ", fontSize: 11);
        p.Add(seg0.DeCod, bold: true, fontSize: 11);
        // usarUtm picks the E/N layout with metre units; otherwise Coord1/Coord2 are printed as
        // latitude and longitude strings.
        if (usarUtm)
        {
            p.Add(", de coordenadas E ", fontSize: 11);
            p.Add(seg0.Coord1 + " m", bold: true, fontSize: 11);
            p.Add(" e N ", fontSize: 11);
            p.Add(seg0.Coord2 + " m", bold: true, fontSize: 11);
        }
        else
        {
            p.Add(", de coordenadas Lat ", fontSize: 11);
            p.Add(seg0.Coord1, bold: true, fontSize: 11);
            p.Add(", Lon ", fontSize: 11);
            p.Add(seg0.Coord2, bold: true, fontSize: 11);
        }
        p.Add(" e altitude ", fontSize: 11);
        p.Add(seg0.AltFmt + "m", bold: true, fontSize: 11);
        p.Add(". ", fontSize: 11);

        // Track the confrontation and limit type of the last printed phrase, so consecutive
        // segments along the same neighbour share a single phrase.
        string lastConfronto = "";
        string lastTipoLimite = "";
        for (int i = 0; i < segs.Count; i++)
        {
            var seg = segs[i];
            string segConfronto = seg.Confronto.Trim();
            string segTipoLimite = seg.TipoLimite.Trim();

            // A new neighbour prints its name and, when set, its limit type, and resets both
            // trackers. Example: confrontations A, A, B print a phrase before the first and the
            // third segments only.
            if (!string.IsNullOrEmpty(segConfronto) && segConfronto != lastConfronto)
            {
                p.Add("Confrontando com ", fontSize: 11);
                p.Add(segConfronto, true, false, true, 11);
                if (!string.IsNullOrEmpty(segTipoLimite))
                {
                    p.Add(", através do tipo de limite ", fontSize: 11);
                    p.Add("\"" + segTipoLimite + "\"", bold: true, fontSize: 11);
                }
                p.Add(", ", fontSize: 11);
                lastConfronto = segConfronto;
                lastTipoLimite = segTipoLimite;
            }
            else if (!string.IsNullOrEmpty(segTipoLimite) && segTipoLimite != lastTipoLimite)
            {
                // Same neighbour but a different limit type prints the 'same property' wording
                // with the new type; a blank type never triggers it.
                p.Add("Confrontando com o mesmo imóvel", false, true, false, 11);
                p.Add(", através do tipo de limite ", fontSize: 11);
                p.Add("\"" + segTipoLimite + "\"", bold: true, fontSize: 11);
                p.Add(", ", fontSize: 11);
                lastTipoLimite = segTipoLimite;
            }

            // Every segment prints azimuth, distance and the end vertex with its coordinates and
            // altitude, ending with '; '.
            p.Add("segue com azimute de ", fontSize: 11);
            p.Add(seg.AzFmt, fontSize: 11);
            p.Add(" e distância de ", fontSize: 11);
            p.Add(seg.DistFmt, fontSize: 11);
            p.Add(" m até o vértice ", fontSize: 11);
            p.Add(seg.ParaCod, bold: true, fontSize: 11);
            if (usarUtm)
            {
                p.Add(", de coordenadas E ", fontSize: 11);
                p.Add(seg.ProxCoord1 + " m", bold: true, fontSize: 11);
                p.Add(" e N ", fontSize: 11);
                p.Add(seg.ProxCoord2 + " m", bold: true, fontSize: 11);
            }
            else
            {
                p.Add(", de coordenadas Lat ", fontSize: 11);
                p.Add(seg.ProxCoord1, bold: true, fontSize: 11);
                p.Add(", Lon ", fontSize: 11);
                p.Add(seg.ProxCoord2, bold: true, fontSize: 11);
            }
            p.Add(" e altitude ", fontSize: 11);
            p.Add(seg.ProxAltFmt + "m", bold: true, fontSize: 11);
            p.Add("; ", fontSize: 11);
        }

        // Substitui "; " do último segmento por ", "
        if (p.Runs.Count > 0 && p.Runs[^1].Text == "; ")
            p.Runs[^1].Text = ", ";

        // The last segment's separator has just been turned into ', ', so the sentence runs
        // straight into this closing, which leads back to the start vertex.
        p.Add("vértice inicial deste perímetro, totalizando a área de ", fontSize: 11);
        // The area is printed in hectares with four decimals, the perimeter in metres with two.
        p.Add(NumBr(areaHa, 4) + " ha", bold: true, fontSize: 11);
        p.Add(" calculada no SGL e perímetro de ", fontSize: 11);
        p.Add(NumBr(perimetro, 2) + " m", bold: true, fontSize: 11);
        p.Add(".", fontSize: 11);
        // Fixed closing text naming the reference frame and stating that azimuths and distances
        // are geodetic and the area is local-plane.
        p.Add(" Todas as coordenadas aqui descritas estão georreferenciadas ao Sistema Geodésico Brasileiro, representadas em latitude, longitude e altitude geodésicas, tendo como datum o SIRGAS2000. Os azimutes e distâncias são geodésicos, e a área foi calculada no Sistema Geodésico Local (SGL).", fontSize: 11);
        return p;
    }

    // ── Corpo, área e perímetro de uma gleba ──────────────────────────────
    internal static (DocxParagraph Corpo, double AreaHa, double Perimetro) BuildMemorialGleba(
        Gleba gleba, List<VerticeGleba> vertices,
        bool azimutComSegundos, int casasDecimaisDistancia, bool usarUtm,
        int decCoordenadas = -1, int decCota = 2, bool fonteUtm = false)
    {
        // Uses the same default precision as GerarDocx: 2 for UTM sources, 3 otherwise.
        if (decCoordenadas < 0) decCoordenadas = fonteUtm ? 2 : 3;
        var (segs, areaSgl, perimetro) = MontarSegmentosGeo(gleba, vertices, azimutComSegundos, casasDecimaisDistancia, decCoordenadas, decCota, fonteUtm);
        double areaHa = areaSgl / 10_000.0;
        // The body is always laid out as latitude/longitude, and the hectare area and perimeter
        // are returned with it.
        return (BuildCorpo(segs, areaHa, perimetro, false), areaHa, perimetro);
    }

    // ── Corpo do memorial a partir de template ─────────────────────────────
    internal static DocxParagraph BuildCorpoFromTemplate(
        List<Segmento> segs, double areaHa, double perimetro,
        string tmplInicio, string tmplTrecho, string tmplFechamento, string tmplConfrontante)
    {
        // Template version of BuildCorpo: placeholders in the opening and per-segment templates
        // are filled from each segment, and the neighbour phrase comes from tmplConfrontante.
        var p = new DocxParagraph { Justified = true };

        // The opening template is resolved against the first segment, so segs must not be empty.
        string iniResolvido = ResolveSegVars(tmplInicio, segs[0], tmplConfrontante);
        p.Add(iniResolvido, fontSize: 11);

        string lastCnsMat = "";
        string lastTipoLimite = "";
        for (int i = 0; i < segs.Count; i++)
        {
            var seg = segs[i];
            // Change detection compares the rendered neighbour text, so two neighbours that render
            // identically count as the same one.
            string segConfrontante = RenderConfrontanteFromTemplate(seg, tmplConfrontante);
            string segTipoLimite   = seg.TipoLimite.Trim();
            string cnsMat = segConfrontante;

            if (!string.IsNullOrEmpty(cnsMat) && cnsMat != lastCnsMat)
            {
                p.Add("Confrontando com ", fontSize: 11);
                p.Add(cnsMat, true, false, true, 11);
                if (!string.IsNullOrEmpty(segTipoLimite))
                {
                    p.Add(", atraves do tipo de limite ", fontSize: 11);
                    p.Add("\"" + segTipoLimite + "\"", bold: true, fontSize: 11);
                }
                p.Add(", ", fontSize: 11);
                lastCnsMat = cnsMat;
                lastTipoLimite = segTipoLimite;
            }
            else if (!string.IsNullOrEmpty(segTipoLimite) && segTipoLimite != lastTipoLimite)
            {
                p.Add("Confrontando com o mesmo imovel", false, true, false, 11);
                p.Add(", atraves do tipo de limite ", fontSize: 11);
                p.Add("\"" + segTipoLimite + "\"", bold: true, fontSize: 11);
                p.Add(", ", fontSize: 11);
                lastTipoLimite = segTipoLimite;
            }

            // The neighbour placeholder is removed from the segment template because the phrase
            // above already carries it; leading spaces left by the removal are trimmed.
            string trecho = tmplTrecho.Replace("{{seg.Confrontante}}", "");
            trecho = ResolveSegVars(trecho, seg, tmplConfrontante);
            p.Add(trecho.TrimStart(), fontSize: 11);

            // Segments are separated by '; ' and the last one ends with ', ' so the closing
            // template continues the sentence.
            if (i < segs.Count - 1)
                p.Add("; ", fontSize: 11);
            else
                p.Add(", ", fontSize: 11);
        }

        // The closing template is added as is, with no placeholder substitution.
        p.Add(tmplFechamento, fontSize: 11);

        return p;
    }

    private static string ResolveSegVars(string tmpl, Segmento seg, string tmplConfrontante)
    {
        // Plain text substitutions; any placeholder not listed stays in the text. The
        // latitude/longitude placeholders receive Coord1/Coord2 exactly as the segment builder
        // formatted them.
        tmpl = tmpl.Replace("{{seg.De}}",             seg.DeCod);
        tmpl = tmpl.Replace("{{seg.Para}}",            seg.ParaCod);
        tmpl = tmpl.Replace("{{seg.DeLatitude}}",      seg.Coord1);
        tmpl = tmpl.Replace("{{seg.DeLongitude}}",     seg.Coord2);
        tmpl = tmpl.Replace("{{seg.DeAltitude}}",      seg.AltFmt);
        tmpl = tmpl.Replace("{{seg.ParaLatitude}}",    seg.ProxCoord1);
        tmpl = tmpl.Replace("{{seg.ParaLongitude}}",   seg.ProxCoord2);
        tmpl = tmpl.Replace("{{seg.ParaAltitude}}",    seg.ProxAltFmt);
        tmpl = tmpl.Replace("{{seg.Azimute}}",          seg.AzFmt);
        tmpl = tmpl.Replace("{{seg.Distancia}}",        seg.DistFmt);
        tmpl = tmpl.Replace("{{seg.TipoLimite}}",       seg.TipoLimite);
        // The neighbour phrase is rendered only when the template actually asks for it.
        if (tmpl.Contains("{{seg.Confrontante}}"))
        {
            string conf = RenderConfrontanteFromTemplate(seg, tmplConfrontante);
            tmpl = tmpl.Replace("{{seg.Confrontante}}", conf);
        }

        // The composite confrontation text is split back into its CNS, registry and description
        // parts for the remaining placeholders.
        var (cns, mat, desc) = ParseConfronto(seg.Confronto);
        tmpl = tmpl.Replace("{{seg.ConfCns}}", cns);
        tmpl = tmpl.Replace("{{seg.ConfMatricula}}", mat);
        tmpl = tmpl.Replace("{{seg.ConfDescritivo}}", desc);

        return tmpl;
    }

    private static string RenderConfrontanteFromTemplate(Segmento seg, string tmplConfrontante)
    {
        var (cns, mat, desc) = ParseConfronto(seg.Confronto);
        string result = tmplConfrontante;

        // Conditional blocks {{#se seg.X}}…{{/se}} keep their inner text only when that field is
        // non-blank. The lazy match with Singleline lets a block span lines and stop at its
        // nearest closing tag. Example: '{{#se seg.ConfMatricula}}Mat.
        // {{seg.ConfMatricula}}{{/se}}' gives 'Mat. 55' for registry 55 and nothing for a blank
        // one.
        result = Regex.Replace(result, @"\{\{#se\s+seg\.ConfCns\}\}(.*?)\{\{/se\}\}",
            m => string.IsNullOrWhiteSpace(cns) ? "" : m.Groups[1].Value, RegexOptions.Singleline);
        result = Regex.Replace(result, @"\{\{#se\s+seg\.ConfMatricula\}\}(.*?)\{\{/se\}\}",
            m => string.IsNullOrWhiteSpace(mat) ? "" : m.Groups[1].Value, RegexOptions.Singleline);
        result = Regex.Replace(result, @"\{\{#se\s+seg\.ConfDescritivo\}\}(.*?)\{\{/se\}\}",
            m => string.IsNullOrWhiteSpace(desc) ? "" : m.Groups[1].Value, RegexOptions.Singleline);

        // Plain placeholders are replaced after the blocks, including those inside the blocks that
        // were kept.
        result = result.Replace("{{seg.ConfCns}}", cns);
        result = result.Replace("{{seg.ConfMatricula}}", mat);
        result = result.Replace("{{seg.ConfDescritivo}}", desc);

        // Trimmed so that removed blocks leave no stray edge spaces; an all-blank result becomes
        // empty and prints no neighbour phrase.
        return result.Trim();
    }

    internal static (string Cns, string Mat, string Desc) ParseConfronto(string? confronto)
    {
        // Blank or null input gives three empty parts.
        if (string.IsNullOrWhiteSpace(confronto)) return ("", "", "");
        string cns = "", mat = "", desc = "";
        // Splits on the exact ' | ' that BuildConfronto uses. 'CNS:' and 'Mat.' prefixes identify
        // the first two parts; any other non-blank part becomes the description, and the last one
        // wins. Example: 'CNS: 01 | Mat. 55 | Sitio' gives ('01', '55', 'Sitio').
        foreach (var seg in confronto.Split(new[] { " | " }, StringSplitOptions.None))
        {
            var trim = seg.Trim();
            if (trim.StartsWith("CNS:", StringComparison.OrdinalIgnoreCase))
                cns = trim["CNS:".Length..].Trim();
            else if (trim.StartsWith("Mat.", StringComparison.OrdinalIgnoreCase))
                mat = trim["Mat.".Length..].Trim();
            else if (!string.IsNullOrWhiteSpace(trim))
                desc = trim;
        }
        return (cns, mat, desc);
    }

    // Parágrafo "Rótulo Valor" reutilizável (label bold + valor normal)
    internal static DocxParagraph AtribPar(string label, string valor, int fontSize = 12)
    {
        // Justificado igual ao demais parágrafos do memorial
        var p = new DocxParagraph { Justified = true };
        // Label run bold, value run plain, both in the same font size.
        p.Add(label, bold: true, fontSize: fontSize);
        p.Add(valor, fontSize: fontSize);
        return p;
    }

    // Lista proprietários; usa FormatarNomeProprio em Nome e inventariante
    internal static string FormatarProprietarios(List<Proprietario> props)
    {
        // No linked owners prints a dash instead of an empty string.
        if (props is null || props.Count == 0) return "—";
        var linhas = new List<string>();
        foreach (var p in props)
        {
            // Legal entities keep their stored name; individuals and estates are title-cased.
            if (p.Tipo == "PJ")
            {
                var cnpj = string.IsNullOrWhiteSpace(p.Cnpj) ? "" : ", CNPJ: " + p.Cnpj;
                linhas.Add($"{p.Nome}{cnpj}");
            }
            else if (p.Falecido)
            {
                var cpfEsp = string.IsNullOrWhiteSpace(p.Cpf) ? "" : ", CPF: " + p.Cpf;
                // Only 'HERDEIRO' and 'HERDEIRA', in any case, change the label; any other or
                // blank type reads as inventariante.
                var tipoRep = (p.TipoRepresentacao ?? "").ToUpperInvariant();
                string repLabel = tipoRep switch
                {
                    "HERDEIRO" => "herdeiro",
                    "HERDEIRA" => "herdeira",
                    _ => "inventariante"
                };
                var inv = "";
                if (!string.IsNullOrWhiteSpace(p.NomeRepEspolio))
                {
                    var cpfInv = string.IsNullOrWhiteSpace(p.CpfRepEspolio) ? "" : ", CPF: " + p.CpfRepEspolio;
                    inv = $", representado pelo seu {repLabel} {FormatarNomeProprio(p.NomeRepEspolio)}{cpfInv}";
                }
                linhas.Add($"Espólio de {FormatarNomeProprio(p.Nome)}{cpfEsp}{inv}");
            }
            else
            {
                var cpf = string.IsNullOrWhiteSpace(p.Cpf) ? "" : ", CPF: " + p.Cpf;
                linhas.Add($"{FormatarNomeProprio(p.Nome)}{cpf}");
            }
        }
        // Owners are joined with '; ' into one line of text.
        return string.Join("; ", linhas);
    }

    internal static string BuildConfronto(VerticeGleba v)
    {
        var partes = new List<string>();
        // Parts are written in a fixed order, CNS, registry, description, and joined with ' | ',
        // which is the format ParseConfronto expects.
        if (!string.IsNullOrWhiteSpace(v.CnsConf))   partes.Add("CNS: " + v.CnsConf.Trim());
        if (!string.IsNullOrWhiteSpace(v.MatriculaConf)) partes.Add("Mat. " + v.MatriculaConf.Trim());
        if (!string.IsNullOrWhiteSpace(v.DescritivoConf)) partes.Add(v.DescritivoConf.Trim());
        return string.Join(" | ", partes);
    }

    internal static string NormalizarTipoLimite(string codigo)
    {
        // Blank codes give an empty limit type, which BuildCorpo treats as no limit type.
        if (string.IsNullOrWhiteSpace(codigo)) return "";
        var key = codigo.Trim().ToUpperInvariant();
        // Direct case-insensitive lookup of the trimmed, uppercased code.
        if (TipoLimiteMap.TryGetValue(key, out var descricao)) return descricao;
        // Aceita formatos digitados como "LA-3", "LA 3", "LA3" → "LA3"
        var m = Regex.Match(key, @"^(LA|LN)\s*[-:]?\s*(\d+)");
        // The regex accepts a prefix, optional space, dash or colon, and digits: 'la-3' becomes
        // 'LA-3', fails the direct lookup, then matches as 'LA3'. A well-formed code missing from
        // the map, such as 'LA9', comes back as the uppercased input.
        if (m.Success) return TipoLimiteMap.TryGetValue(m.Groups[1].Value + m.Groups[2].Value, out var d2) ? d2 : key;
        // Any unrecognised text is returned uppercased, so free text still prints.
        return key;
    }

    internal static int ExtrairNumero(string nome)
    {
        // Reads the digits at the end of the name, allowing trailing spaces; null counts as empty
        // and gives 1. A digit run too large for int makes int.Parse throw.
        var m = Regex.Match(nome ?? "", @"(\d+)\s*$");
        return m.Success ? int.Parse(m.Groups[1].Value) : 1;
    }

    /// <summary>
    /// Always two decimals with a comma and no thousands grouping, whatever decCota was: 812.456
    /// prints as '812,46'.
    /// </summary>
    internal static string AltStr(double alt) =>
        alt.ToString("F2", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');

    // Converte Lat/Lon GRS80 para coordenadas ECEF (X, Y, Z em metros)
    internal static (double X, double Y, double Z) GeoParaEcef(double latDeg, double lonDeg, double altM)
    {
        // Degrees are converted to radians before the trigonometry.
        double lat = latDeg * Math.PI / 180.0, lon = lonDeg * Math.PI / 180.0;
        double sinLat = Math.Sin(lat), cosLat = Math.Cos(lat);
        // N is the prime-vertical radius of curvature at this latitude; Z uses N(1 − e²) because
        // the ellipsoid is flattened at the poles.
        double N = GrsA / Math.Sqrt(1.0 - GrsE2 * sinLat * sinLat);
        return ((N + altM) * cosLat * Math.Cos(lon),
                (N + altM) * cosLat * Math.Sin(lon),
                (N * (1.0 - GrsE2) + altM) * sinLat);
    }

    // Converte ECEF (X, Y, Z) de volta para Lat/Lon geodésica (radianos)
    // Algoritmo iterativo (10 iterações)
    internal static (double LatRad, double LonRad) EcefParaGeo(double X, double Y, double Z)
    {
        // Distance from the polar axis; longitude comes straight from Atan2 and needs no
        // iteration.
        double p  = Math.Sqrt(X * X + Y * Y);
        double lon = Math.Atan2(Y, X);
        // The starting latitude assumes a point on the surface; each pass refines it with N at the
        // current latitude. The ten passes are fixed with no convergence test, and altitude is not
        // returned.
        double lat = Math.Atan2(Z, p * (1.0 - GrsE2)); // aproximação inicial
        for (int it = 0; it < 10; it++)
        {
            double sinL = Math.Sin(lat);
            double N    = GrsA / Math.Sqrt(1.0 - GrsE2 * sinL * sinL);
            lat = Math.Atan2(Z + GrsE2 * N * sinL, p);
        }
        return (lat, lon);
    }

    // Converte ECEF para ENU (Leste-Norte-Up) com referência (X0,Y0,Z0,lat0Rad,lon0Rad)
    internal static (double E, double N, double U) EcefParaEnu(
        double X, double Y, double Z,
        double X0, double Y0, double Z0, double lat0Rad, double lon0Rad)
    {
        // Offset from the reference point, rotated below into east, north and up at the reference
        // latitude and longitude.
        double dX = X - X0, dY = Y - Y0, dZ = Z - Z0;
        double sinLat = Math.Sin(lat0Rad), cosLat = Math.Cos(lat0Rad);
        double sinLon = Math.Sin(lon0Rad), cosLon = Math.Cos(lon0Rad);
        // Rows of the ECEF-to-ENU rotation; U is returned, but the callers in this class only use
        // E and N.
        return (-sinLon * dX + cosLon * dY,
                -sinLat * cosLon * dX - sinLat * sinLon * dY + cosLat * dZ,
                 cosLat * cosLon * dX + cosLat * sinLon * dY + sinLat * dZ);
    }

    // Algoritmo de Vincenty Inverso para GRS80
    // Retorna azimute geodésico F→T como ângulo de bússola (0–360°)
    internal static double VincentyAzimuth(double latDeg1, double lonDeg1, double latDeg2, double lonDeg2)
    {
        // Inputs are decimal degrees and are converted to radians here.
        double lat1 = latDeg1 * Math.PI / 180.0, lon1 = lonDeg1 * Math.PI / 180.0;
        double lat2 = latDeg2 * Math.PI / 180.0, lon2 = lonDeg2 * Math.PI / 180.0;
        double L = lon2 - lon1;
        double b = (1.0 - GrsF);
        // Reduced latitudes on the auxiliary sphere, tan U = (1 − f) tan φ.
        double U1 = Math.Atan(b * Math.Tan(lat1));
        double U2 = Math.Atan(b * Math.Tan(lat2));
        double sinU1 = Math.Sin(U1), cosU1 = Math.Cos(U1);
        double sinU2 = Math.Sin(U2), cosU2 = Math.Cos(U2);
        double lambda = L;

        // Iterates the longitude difference on the auxiliary sphere until it changes by less than
        // 1e-12 rad, and stops after 1000 passes in any case.
        for (int it = 0; it < 1000; it++)
        {
            double sinL = Math.Sin(lambda), cosL = Math.Cos(lambda);
            double sinSigma = Math.Sqrt(
                (cosU2 * sinL) * (cosU2 * sinL) +
                (cosU1 * sinU2 - sinU1 * cosU2 * cosL) * (cosU1 * sinU2 - sinU1 * cosU2 * cosL));
            // Coincident points have no direction, and azimuth 0 is returned.
            if (sinSigma == 0) return 0.0;
            double cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosL;
            double sigma    = Math.Atan2(sinSigma, cosSigma);
            double sinAlpha = cosU1 * cosU2 * sinL / sinSigma;
            double cos2A    = 1.0 - sinAlpha * sinAlpha;
            // cos2A is zero for lines along the equator; the term is then set to 0 to avoid
            // dividing by zero.
            double cos2SigM = cos2A == 0 ? 0.0 : cosSigma - 2.0 * sinU1 * sinU2 / cos2A;
            double C        = GrsF / 16.0 * cos2A * (4.0 + GrsF * (4.0 - 3.0 * cos2A));
            double nextL    = L + (1.0 - C) * GrsF * sinAlpha *
                              (sigma + C * sinSigma * (cos2SigM + C * cosSigma * (-1.0 + 2.0 * cos2SigM * cos2SigM)));
            if (Math.Abs(nextL - lambda) < 1e-12) { lambda = nextL; break; }
            lambda = nextL;
        }

        double sinL2 = Math.Sin(lambda), cosL2 = Math.Cos(lambda);
        // Forward azimuth at the first point from the converged longitude difference, converted to
        // degrees.
        double azGeo  = Math.Atan2(cosU2 * sinL2,
                                   cosU1 * sinU2 - sinU1 * cosU2 * cosL2) * 180.0 / Math.PI;
        // Atan2 gives −180 to 180; adding 360 and taking the remainder maps it to 0–360, so −90
        // becomes 270.
        return (azGeo + 360.0) % 360.0;
    }

    /// <summary>
    /// Calcula a área no Sistema Geodésico Local (SGL) pelo método Shoelace.
    /// Quando <paramref name="zona"/> > 0 e o vértice tem Este/Norte, converte UTM em lat/lon;
    /// caso contrário usa Latitude/Longitude do vértice. Os pontos são levados a ECEF e ENU antes do cálculo.
    /// </summary>
    public static double CalcularAreaSgl(
        List<VerticeGleba> vertices, int zona = 0, bool hemisfSul = true,
        int decCoordenadas = 3, int decCota = 2, bool fonteUtm = false)
    {
        int n = vertices.Count;
        // Fewer than three vertices have no area, and 0 is returned instead of an exception.
        if (n < 3) return 0.0;

        double[] lat = new double[n];
        double[] lon = new double[n];
        double[] alt = new double[n];

        for (int i = 0; i < n; i++)
        {
            // UTM input is used when a zone is given and the vertex has a non-zero E or N;
            // otherwise the stored latitude/longitude are used. Each vertex decides on its own, so
            // a list can mix both.
            if (zona > 0 && (vertices[i].Este != 0 || vertices[i].Norte != 0))
            {
                // The rounding mirrors MontarSegmentosGeo, so the same settings give the same area
                // as the document.
                if (fonteUtm)
                {
                    double eR = Math.Round(vertices[i].Este,  decCoordenadas);
                    double nR = Math.Round(vertices[i].Norte, decCoordenadas);
                    var (latUtm, lonUtm) = CoordConverter.UtmParaLatLon(eR, nR, zona, hemisfSul);
                    lat[i] = Math.Round(latUtm, 12);
                    lon[i] = Math.Round(lonUtm, 12);
                }
                else
                {
                    var (latUtm, lonUtm) = CoordConverter.UtmParaLatLon(
                        vertices[i].Este, vertices[i].Norte, zona, hemisfSul);
                    lat[i] = GmsRoundTrip(latUtm, decCoordenadas);
                    lon[i] = GmsRoundTrip(lonUtm, decCoordenadas);
                }
            }
            else
            {
                lat[i] = GmsRoundTrip(vertices[i].Latitude,  decCoordenadas);
                lon[i] = GmsRoundTrip(vertices[i].Longitude, decCoordenadas);
            }
            alt[i] = Math.Round(vertices[i].Altitude, decCota);
        }

        // Same local-plane construction as the segment builders: mean of ECEF points as origin,
        // ENU rotation at its geodetic position.
        var ecef = new (double X, double Y, double Z)[n];
        for (int i = 0; i < n; i++) ecef[i] = GeoParaEcef(lat[i], lon[i], alt[i]);
        double x0 = ecef.Average(p => p.X), y0 = ecef.Average(p => p.Y), z0 = ecef.Average(p => p.Z);
        var (cLatRad, cLonRad) = EcefParaGeo(x0, y0, z0);
        var enu = new (double E, double N, double U)[n];
        for (int i = 0; i < n; i++) enu[i] = EcefParaEnu(ecef[i].X, ecef[i].Y, ecef[i].Z, x0, y0, z0, cLatRad, cLonRad);

        return AreaShoelace(enu.Select(p => p.E).ToArray(), enu.Select(p => p.N).ToArray());
    }

    // Área de polígono plano pelo método Shoelace
    internal static double AreaShoelace(double[] e, double[] n)
    {
        // The result is in the squared units of the inputs, square metres for ENU coordinates.
        int m = e.Length;
        double s = 0.0;
        for (int i = 0; i < m; i++)
        {
            int j = (i + 1) % m;
            // Cross products of consecutive vertices, wrapping to the first. For the unit square
            // (0,0), (1,0), (1,1), (0,1) the terms are 0, 1, 1, 0, so the area is 2 / 2 = 1.
            s += (e[i] * n[j]) - (e[j] * n[i]);
        }
        // The absolute value makes clockwise and counter-clockwise vertex order give the same
        // area.
        return Math.Abs(s) / 2.0;
    }

    // Helper — Decimal → GMS → back-to-decimal com N casas decimais de segundos
    internal static double GmsRoundTrip(double dec, int decimaisSegundos = 3)
    {
        // Works on the absolute value and restores the sign at the end, so southern and western
        // values round the same way as northern and eastern ones.
        double a = Math.Abs(dec);
        int g = (int)a;
        double m2 = (a - g) * 60.0;
        int mi = (int)m2;
        // Seconds are rounded to decimaisSegundos decimals, as they are printed.
        double s = Math.Round((m2 - mi) * 60.0, decimaisSegundos);
        // Carries a rounded 60 seconds into minutes and 60 minutes into degrees: 10.99999999 gives
        // 59 min and 59.999964 s, which rounds to 60.000, then carries twice to exactly 11.
        if (s >= 60.0) { s -= 60.0; mi++; }
        if (mi >= 60)  { mi -= 60;  g++;  }
        double res = g + mi / 60.0 + s / 3600.0;
        // The sign is restored and the result rounded to 8 decimals of a degree.
        return Math.Round(dec < 0 ? -res : res, 8);
    }

    // Helper — Azimute circular (0–360°) → DD°MM[']SS["]
    internal static string FormatarAzimute(double azDeg, bool comSegundos)
    {
        // Normalises into 0–360 so that slightly negative inputs also format correctly.
        azDeg = (azDeg + 360.0) % 360.0;
        int graus = (int)azDeg;
        double minDec = (azDeg - graus) * 60.0;
        int min = (int)minDec;
        if (comSegundos)
        {
            // Seconds are rounded and carried: 359.99999° gives 59 min and 59.964 s, which rounds
            // to 60, so it carries twice and wraps to 00°00'00".
            int seg = (int)Math.Round((minDec - min) * 60.0);
            if (seg == 60) { seg = 0; min++; }
            if (min == 60) { min = 0; graus = (graus + 1) % 360; }
            return $"{graus:D2}°{min:D2}'{seg:D2}\"";
        }
        // Without seconds the minutes are truncated, not rounded: 12.9999° prints as 12°59'.
        return $"{graus:D2}°{min:D2}'";
    }

    internal static string DecimalParaGms(double dec, bool isLat)
    {
        // Hemisphere letters come from the sign and isLat; degrees are not padded, minutes get two
        // digits and seconds three decimals with a comma. −23.5 as latitude prints as
        // 23°30'0,000"S.
        bool neg = dec < 0;
        dec = Math.Abs(dec);
        int g  = (int)dec;
        double m2 = (dec - g) * 60;
        int mi = (int)m2;
        double s  = (m2 - mi) * 60;
        // Seconds that would print as 60,000 carry into the minutes, as in CoordConverter.ParaGMS.
        if (Math.Round(s, 3, MidpointRounding.AwayFromZero) >= 60) { s = 0; if (++mi == 60) { mi = 0; g++; } }
        string hemi = neg ? (isLat ? "S" : "W") : (isLat ? "N" : "E");
        string sStr = s.ToString("F3", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        return $"{g}°{mi:D2}'{sStr}\"{hemi}";
    }

    /// <summary>
    /// Fixed decimals with a comma and no thousands grouping: 1234.5678 with 2 decimals gives
    /// '1234,57'. NumBr, by contrast, groups thousands and swaps separators through a placeholder,
    /// so 12345.6789 with 4 decimals becomes '12.345,6789'.
    /// </summary>
    internal static string FormatarDistancia(double dist, int casas) =>
        dist.ToString($"F{casas}", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');

    // Número com separador decimal de vírgula (formato BR), independente da cultura do processo
    internal static string NumBr(double valor, int casas) =>
        valor.ToString($"N{casas}", System.Globalization.CultureInfo.InvariantCulture).Replace(",", "X").Replace(".", ",").Replace("X", ".");

    /// <summary>
    /// Connecting words kept lowercase by FormatarNomeProprio when they are not the first word.
    /// </summary>
    private static readonly HashSet<string> _preposicoesMinusculas = new(StringComparer.OrdinalIgnoreCase)
    {
        "de","da","do","das","dos","e","em","no","na","nos","nas","com","por","para","ao","aos","à","às"
    };

    /// <summary>
    /// The 27 state abbreviations, always printed in uppercase by FormatarNomeProprio.
    /// </summary>
    private static readonly HashSet<string> _siglasUf = new(StringComparer.OrdinalIgnoreCase)
    {
        "AC","AL","AP","AM","BA","CE","DF","ES","GO","MA","MT","MS","MG","PA","PB","PR","PE","PI","RJ","RN","RS","RO","RR","SC","SP","SE","TO"
    };

    internal static string FormatarNomeProprio(string nome)
    {
        // Null or whitespace input is returned unchanged.
        if (string.IsNullOrWhiteSpace(nome)) return nome;
        // Extra spaces are dropped by the split, and the words are joined back with single spaces.
        var palavras = nome.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < palavras.Length; i++)
        {
            var p = palavras[i];
            // State codes are checked first, so a name word matching a code is uppercased; the
            // first word is never lowercased. 'CAMPO GRANDE MS' becomes 'Campo Grande MS' and
            // 'SITIO DAS PEDRAS' becomes 'Sitio das Pedras'.
            if (_siglasUf.Contains(p))
                palavras[i] = p.ToUpperInvariant();
            else if (i > 0 && _preposicoesMinusculas.Contains(p))
                palavras[i] = p.ToLowerInvariant();
            else
                palavras[i] = char.ToUpper(p[0]) + p[1..].ToLowerInvariant();
        }
        return string.Join(' ', palavras);
    }

    /// <summary>
    /// Spells 2 to 10 in feminine form to agree with 'glebas'; any other count is returned as
    /// digits.
    /// </summary>
    internal static string NumeroExtenso(int n) => n switch
    {
        2 => "duas", 3 => "três", 4 => "quatro", 5 => "cinco",
        6 => "seis", 7 => "sete", 8 => "oito", 9 => "nove", 10 => "dez",
        _ => n.ToString()
    };

    // ── Segmento ───────────────────────────────────────────────────────────
    internal sealed class Segmento
    {
        /// <summary>
        /// Start and end vertex codes, uppercased by the segment builders.
        /// </summary>
        public string DeCod { get; init; } = "";
        public string ParaCod { get; init; } = "";
        /// <summary>
        /// Coord1/Coord2 and ProxCoord1/ProxCoord2 hold the start and end coordinates as display
        /// text, DMS latitude/longitude or E/N depending on the builder.
        /// </summary>
        public string Coord1 { get; init; } = "";
        public string Coord2 { get; init; } = "";
        public string AltFmt { get; init; } = "";
        public string ProxCoord1 { get; init; } = "";
        public string ProxCoord2 { get; init; } = "";
        public string ProxAltFmt { get; init; } = "";
        public string AzFmt { get; init; } = "";
        public string DistFmt { get; init; } = "";
        /// <summary>
        /// Composite confrontation text in BuildConfronto's ' | ' format, taken from the starting
        /// vertex.
        /// </summary>
        public string Confronto { get; init; } = "";
        public string TipoLimite { get; init; } = "";
        /// <summary>
        /// Unrounded horizontal distance, kept so the perimeter can be summed from values rounded
        /// the same way as DistFmt.
        /// </summary>
        public double DistNum    { get; init; }
    }
}
