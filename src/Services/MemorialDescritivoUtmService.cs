/*
 * Builds the descriptive memorial for a rural survey as a Word document, with coordinates in the
 * UTM plane. GerarDocxUtm first turns each parcel's ordered vertex list into formatted boundary
 * segments plus an area and perimeter through MontarSegmentosUtmDoCivil. It does this before
 * writing anything, because item 1 already needs the total area of all parcels. It then appends
 * paragraphs in document order: the property, the owners, the technical contractor, and one
 * section per parcel whose body text comes from BuildCorpoUtm. AdicionarRodapeAssinaturas adds the
 * signature blocks last, and the shared paragraph list is saved in one step, with or without a
 * letterhead template.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TopoSuite.Models;
using static TopoSuite.Services.MemorialDescritivoService;

namespace TopoSuite.Services
{
    /// <summary>Gera o Memorial Descritivo em UTM: Item 1 = dados (área, perímetro, etc.). Itens seguintes = uma gleba por tópico.</summary>
    public static class MemorialDescritivoUtmService
    {
        /// <summary>
        /// Writes the whole memorial to caminhoDestino, or throws InvalidOperationException before
        /// anything is saved when there are no parcels or a parcel has fewer than three vertices.
        /// The order of glebas fixes both the order of the parcel sections and the order of names
        /// in the survey summary. The three decimal-place counts apply to distances, coordinates
        /// and altitudes, and are used to format every number in the boundary text.
        /// </summary>
        public static void GerarDocxUtm(Imovel imovel, List<Proprietario> proprietarios,
            List<(Gleba Gleba, List<VerticeGleba> Vertices)> glebas,
            bool azimuteComSegundos, int casasDecimaisDistancia, int casasDecimaisCoordenadas, int decCota,
            string caminhoDestino, PerfilProfissional? perfil = null,
            List<(Confrontante Conf, List<ConfrontanteProprietario> Props)>? confrontantes = null,
            string? descricaoAreaManual = null,
            bool incluirConjugesAssinatura = false,
            string? papelTimbrado = null,
            string? motivoGlebas = null)
        {
            // Input validation runs before the license check, so an empty parcel list fails with
            // this message whatever the license state.
            if (glebas == null || glebas.Count == 0)
                throw new InvalidOperationException("Nenhuma gleba informada para o memorial.");

            // ── Guarda: exige licença ativa para gerar memorial UTM ───────────
            LicenseGuard.AssegurarPermissao();

            // Paragraphs are appended in reading order and never reordered, so the order of the
            // Add calls below is the layout of the document.
            var paragraphs = new List<DocxParagraph>();
            // Caches segments, area and perimeter per parcel so the summary in item 1 and the
            // parcel sections later reuse one computation.
            var glebaData  = new List<(Gleba Gleba, List<VerticeGleba> Vertices,
                                       List<Segmento> Segs, double Area, double Perimetro)>();

            foreach (var (gleba, vertices) in glebas)
            {
                // A parcel needs at least three vertices to enclose an area. One bad parcel aborts
                // the whole document rather than being skipped.
                if (vertices == null || vertices.Count < 3)
                    throw new InvalidOperationException(
                        $"Gleba \"{gleba.NomeGleba}\" precisa de pelo menos 3 vértices.");

                var (segs, areaM2, perim) = MontarSegmentosUtmDoCivil(
                    gleba, vertices, azimuteComSegundos, casasDecimaisDistancia, casasDecimaisCoordenadas, decCota);
                // The area is divided by 10 000, the square metres in a hectare, and stored as
                // Area, which every later use reads as hectares. For example, 25 000 becomes 2.5.
                glebaData.Add((gleba, vertices, segs, areaM2 / 10000.0, perim));
            }

            // ── Item 1: Identificação da área ────────────────────────────────
            paragraphs.Add(new DocxParagraph { Justified = false }.Add("1.  IDENTIFICAÇÃO DA ÁREA", bold: true, size: 14));

            // Manual text replaces the generated property description entirely, including the
            // registered-area line.
            if (!string.IsNullOrWhiteSpace(descricaoAreaManual))
            {
                foreach (var linha in descricaoAreaManual.Split('\n'))
                {
                    // Splitting on '\n' and trimming '\r' handles both Windows and Unix line
                    // endings in the pasted text.
                    var l = linha.TrimEnd('\r').Trim();
                    // A blank input line becomes an empty paragraph, so the user's spacing between
                    // blocks is kept.
                    if (string.IsNullOrWhiteSpace(l)) { paragraphs.Add(new DocxParagraph { Justified = true }); continue; }
                    int colonIdx = l.IndexOf(':');
                    // A colon after the first character and before position 40 is treated as a
                    // "label: value" pair and rendered through AtribPar. For example, "Matrícula:
                    // 1234" gives the label "Matrícula: " and the value "1234". A colon appearing
                    // later, inside a long sentence, leaves the line as plain text.
                    if (colonIdx > 0 && colonIdx < 40)
                        paragraphs.Add(AtribPar(l.Substring(0, colonIdx + 1) + " ", l[(colonIdx + 1)..].TrimStart()));
                    else
                        paragraphs.Add(new DocxParagraph { Justified = true }.Add(l, size: 12));
                }
            }
            else
            {
                var dI = new DocxParagraph { Justified = true };
                dI.Add($"Imóvel denominado ", size: 12);
                dI.Add(imovel.NomeImovel, size: 12);
                // Falls back to the property name when no locality is set, so the "situado no
                // local" clause is omitted only when both are blank.
                string localDesc = !string.IsNullOrWhiteSpace(imovel.Localidade) ? imovel.Localidade : imovel.NomeImovel;
                if (!string.IsNullOrWhiteSpace(localDesc))
                {
                    dI.Add($", situado no local denominado {localDesc}", size: 12);
                    // Municipality and state are written only inside the locality clause. The
                    // state is appended with a hyphen, as in "Cidade-UF", and only when a
                    // municipality exists.
                    bool hasMun = !string.IsNullOrWhiteSpace(imovel.Municipio);
                    bool hasUF = !string.IsNullOrWhiteSpace(imovel.UF);
                    if (hasMun)
                    {
                        string munUF = hasUF ? $"{imovel.Municipio}-{imovel.UF}" : imovel.Municipio;
                        dI.Add($", Município de {munUF}", size: 12);
                    }
                }
                // Registry district, document type and number are always written, even when blank.
                // Only the CCIR code is optional.
                dI.Add($", registrado no cartório de registro de imóveis da comarca de {imovel.ComarcaCartorio}", size: 12);
                dI.Add($", sob {imovel.TipoDocumento} nº {imovel.NumeroDocumento}", size: 12);
                if (!string.IsNullOrWhiteSpace(imovel.NumeroCcir))
                    dI.Add($", cadastrado no INCRA sob o código {imovel.NumeroCcir}", size: 12);
                dI.Add(".", size: 12);
                paragraphs.Add(dI);

                if (!string.IsNullOrWhiteSpace(imovel.AreaRegistro))
                {
                    var dA = new DocxParagraph { Justified = true };
                    dA.Add("Área registrada em cartório: ", bold: true, size: 12);
                    dA.Add(imovel.AreaRegistro, size: 12);
                    paragraphs.Add(dA);
                }
            }

            // The total is the sum of the per-parcel hectare values, printed with four decimals.
            double areaTotal = glebaData.Sum(g => g.Area);
            var pTop = new DocxParagraph { Justified = true };
            // A single parcel gets one sentence. Several parcels get the count in words, the
            // reason (defaulting to "desmembramento"), and a list of each parcel's name and area.
            if (glebaData.Count == 1)
            {
                pTop.Add("Levantamento Topográfico: ", bold: true, size: 12);
                pTop.Add($"Imóvel com área encontrada in loco de {NumBr(areaTotal, 4)} ha.", size: 12);
            }
            else
            {
                string nExt = NumeroExtenso(glebaData.Count);
                string motivo = !string.IsNullOrWhiteSpace(motivoGlebas) ? motivoGlebas : "desmembramento";
                pTop.Add("Levantamento Topográfico: ", bold: true, size: 12);
                pTop.Add($"Imóvel com área encontrada in loco de {NumBr(areaTotal, 4)} ha, " +
                         $"composto de {nExt} glebas em função de {motivo}, sendo ", size: 12);

                for (int i = 0; i < glebaData.Count; i++)
                {
                    var (gl, _, _, ar, _) = glebaData[i];
                    string nome = gl.NomeGleba;
                    string areaFmt = NumBr(ar, 4);
                    // Joins the list in Portuguese style, with commas between items and " e "
                    // before the last item, which also closes the sentence. With three parcels A,
                    // B and C the result is "A com área de …, B com área de … e C com área de …
                    // ha."
                    if (i == glebaData.Count - 1 && i > 0)
                        pTop.Add($" e {nome} com área de {areaFmt} ha.", size: 12);
                    else if (i > 0)
                        pTop.Add($", {nome} com área de {areaFmt} ha", size: 12);
                    else
                        pTop.Add($"{nome} com área de {areaFmt} ha", size: 12);
                }
            }
            paragraphs.Add(pTop);

            // ── Item 2: Identificação dos proprietários ──────────────────────
            var pProp = new DocxParagraph { Justified = false };
            pProp.Add("2.  IDENTIFICAÇÃO DOS PROPRIETÁRIOS", bold: true, size: 14);
            paragraphs.Add(pProp);

            // Each owner gets one full qualification paragraph, in the order of the proprietarios
            // list.
            foreach (var prop in proprietarios)
                paragraphs.Add(FormatarQualificacaoCompletaRich(prop));

            // ── Item 3: Identificação do contratado ──────────────────────────
            if (perfil != null && !string.IsNullOrWhiteSpace(perfil.Nome))
            {
                // Item 3 is written only when a profile with a name is supplied. Without one, the
                // document goes from item 2 straight to the parcel items.
                var presParag = new DocxParagraph { Justified = false };
                presParag.Add("3.  IDENTIFICAÇÃO DO CONTRATADO", bold: true, size: 14);
                paragraphs.Add(presParag);

                var presText = new DocxParagraph { Justified = true };

                // With a company name, the company comes first and the named person is listed as
                // its technical lead. Without one, only the person is described. Council and
                // credential clauses are added the same way in both cases.
                if (!string.IsNullOrWhiteSpace(perfil.EmpresaRazaoSocial))
                {
                    string empresaInfo = perfil.EmpresaRazaoSocial;
                    if (!string.IsNullOrWhiteSpace(perfil.EmpresaCnpj))
                        empresaInfo += $", CNPJ {perfil.EmpresaCnpj}";
                    empresaInfo += $" - Responsável Técnico: {perfil.Nome}";
                    if (!string.IsNullOrWhiteSpace(perfil.ConselhoTipo))
                        empresaInfo += $", {perfil.ConselhoTipo} nº {perfil.ConselhoNumero}";
                    if (!string.IsNullOrWhiteSpace(perfil.CredencialSigef))
                        empresaInfo += $", Credenciado no INCRA sob o código {perfil.CredencialSigef}";
                    empresaInfo += ".";
                    presText.Add(empresaInfo, size: 12);
                }
                else
                {
                    string textoPresp = $"Responsável Técnico: {perfil.Nome}";
                    if (!string.IsNullOrWhiteSpace(perfil.ConselhoTipo))
                        textoPresp += $", {perfil.ConselhoTipo} nº {perfil.ConselhoNumero}";
                    if (!string.IsNullOrWhiteSpace(perfil.CredencialSigef))
                        textoPresp += $", Credenciado no INCRA sob o código {perfil.CredencialSigef}";
                    textoPresp += ".";
                    presText.Add(textoPresp, size: 12);
                }
                paragraphs.Add(presText);

                // Número ART/TRT/RRT vinculado ao serviço
                if (!string.IsNullOrWhiteSpace(imovel.NumeroArt))
                {
                    // Maps the professional council to the responsibility-document acronym: "CFT"
                    // gives TRT, "CAU" gives RRT, and anything else, including a null council,
                    // gives ART. The ?. makes a null ConselhoTipo reach the default arm.
                    string tipoDoc = perfil.ConselhoTipo?.ToUpperInvariant() switch
                    {
                        "CFT" => "TRT", "CAU" => "RRT", _ => "ART"
                    };

                    var artPresente = new DocxParagraph { Justified = true };
                    artPresente.Add($"{tipoDoc} vinculada ao serviço: ", bold: true, size: 12);
                    artPresente.Add(imovel.NumeroArt, size: 12);
                    paragraphs.Add(artPresente);
                }
            }

            // ── Memoriais por gleba ───────────────────────────────────────────
            bool primeiraGleba = true;
            // Parcel items are numbered from 4 upward in glebaData order, one item per parcel.
            int nextItem = 4;

            foreach (var (gleba, vertices, segs, areaHa, perim) in glebaData)
            {
                // Every parcel after the first starts on a new page.
                if (!primeiraGleba)
                    paragraphs.Add(DocxParagraph.PageBreak());
                primeiraGleba = false;

                // The heading shows the number ExtrairNumero returns for the parcel name, padded
                // by "D2". For example, 3 becomes "03".
                int numGleba = ExtrairNumero(gleba.NomeGleba);
                string numCap = numGleba.ToString("D2");

                var pTituloGleba = new DocxParagraph { Justified = false };
                pTituloGleba.Add($"{nextItem}.  MEMORIAL DESCRITIVO GLEBA {numCap}", bold: true, size: 14);
                paragraphs.Add(pTituloGleba);
                nextItem++;

                // The UTM zone comes from the central meridian. Any hemisphere text other than
                // "Sul" (case-insensitive) is written as N.
                int zona = CoordConverter.ZonaDeMeridianoCentral(gleba.MeridianoCentral);
                string hem = gleba.Hemisferio.Equals("Sul", StringComparison.OrdinalIgnoreCase) ? "S" : "N";
                // A leading minus sign on the meridian is turned into a west suffix. For example,
                // "-51" becomes "51°W" and "45" becomes "45°E".
                string mcFmt = gleba.MeridianoCentral.StartsWith("-")
                    ? gleba.MeridianoCentral.Substring(1) + "°W"
                    : gleba.MeridianoCentral + "°E";
                // This same string is used for the projection line here and repeated in the
                // closing sentence of the boundary text.
                string sistProj = $"UTM (SIRGAS 2000) — Fuso {zona}{hem} — MC {mcFmt}";

                paragraphs.Add(AtribPar("Sistema de Projeção: ", sistProj));
                paragraphs.Add(AtribPar("Coordenadas: ", "Este, Norte e altitude geodésica"));
                paragraphs.Add(AtribPar("Área (UTM): ", NumBr(areaHa, 4) + " ha"));
                paragraphs.Add(AtribPar("Perímetro (m): ", NumBr(perim, 2) + " m"));

                // Queries the owners linked to this parcel. An empty result means the parcel
                // belongs to everyone qualified in item 2. Otherwise the item-2 owners are
                // filtered by Id and keep their item-2 order.
                var idsGleba = DatabaseService.ListarProprietariosGleba(gleba.Id);
                var paraPro = new DocxParagraph { Justified = true };
                paraPro.Add("Proprietário(s): ", bold: true, size: 11);
                if (idsGleba.Count > 0)
                    paraPro.Add(FormatarProprietarios(
                        proprietarios.Where(p => idsGleba.Contains(p.Id)).ToList()), size: 11);
                else
                    paraPro.Add("Todos os proprietários qualificados no Item 2.", size: 11);
                paragraphs.Add(paraPro);

                // The certification sentence appears only for parcels that have a SIGEF code.
                if (!string.IsNullOrWhiteSpace(gleba.CodigoSigef))
                {
                    var pSigef = new DocxParagraph { Justified = true };
                    pSigef.Add("Esta gleba está certificada no SIGEF através do código: ", size: 12);
                    pSigef.Add(gleba.CodigoSigef, size: 12);
                    paragraphs.Add(pSigef);
                }

                var pBody = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0 };
                pBody.Add("Descrição dos limites e confrontações", bold: true, size: 11);
                paragraphs.Add(pBody);

                // The whole boundary description is one justified paragraph built from the cached
                // segments.
                paragraphs.Add(BuildCorpoUtm(segs, areaHa, perim, sistProj));
            }

            AdicionarRodapeAssinaturas(paragraphs, imovel, proprietarios, perfil, confrontantes,
                incluirConjugesAssinatura);

            // The letterhead is used only when the path is non-empty and the file exists. A
            // missing template silently falls back to a plain document.
            if (!string.IsNullOrEmpty(papelTimbrado) && System.IO.File.Exists(papelTimbrado))
                DocxWriter.SaveWithTemplate(paragraphs, caminhoDestino, papelTimbrado);
            else
                DocxWriter.Save(paragraphs, caminhoDestino);
        }

        // Monta os segmentos usando coordenadas UTM reais (east/north planares)
        internal static (List<Segmento>, double, double) MontarSegmentosUtmDoCivil(
            Gleba gleba, List<VerticeGleba> vertices, bool azimuteComSegundos,
            int casasDist, int casasCoord, int decCota)
        {
            // Produces one segment per vertex, going from each vertex to the next, so n vertices
            // give n segments.
            int n = vertices.Count;
            var segs = new List<Segmento>(n);

            for (int i = 0; i < n; i++)
            {
                // The modulo closes the ring. With four vertices the segments are 0→1, 1→2, 2→3
                // and 3→0, so the last segment returns to the starting vertex.
                int j = (i + 1) % n;
                var (distM, azDeg) = CivilReader.CalcularSegmentoUtm(
                    vertices[i].Este, vertices[i].Norte,
                    vertices[j].Este, vertices[j].Norte);

                // All numbers are formatted to text here, once. BuildCorpoUtm only concatenates
                // strings and never reformats. Vertex codes are upper-cased for display.
                segs.Add(new Segmento
                {
                    DeCod         = vertices[i].Codigo.ToUpperInvariant(),
                    ParaCod       = vertices[j].Codigo.ToUpperInvariant(),
                    // Converte imediatamente de double para string formatada (ex.: "482.315,73")
                    Coord1        = NumBr(vertices[i].Este, casasCoord),
                    Coord2        = NumBr(vertices[i].Norte, casasCoord),
                    AltFmt        = NumBr(Math.Round(vertices[i].Altitude, decCota), decCota),
                    ProxCoord1    = NumBr(vertices[j].Este, casasCoord),
                    ProxCoord2    = NumBr(vertices[j].Norte, casasCoord),
                    ProxAltFmt    = NumBr(Math.Round(vertices[j].Altitude, decCota), decCota),
                    AzFmt         = FormatarAzimute(azDeg, azimuteComSegundos),
                    DistFmt       = FormatarDistancia(distM, casasDist),
                    Confronto     = BuildConfronto(vertices[i]),
                    TipoLimite    = NormalizarTipoLimite(vertices[i].TipoLimite),
                    DistNum       = distM,
                });
            }

            // Área e perímetro: prefere a parcela do DWG Civil
            double area = 0, perim = 0;
            bool areaEncontrada = false;

            // The drawing's parcel values are tried only when the parcel has a stored handle. The
            // handle is matched against every parcel currently listed from the drawing.
            if (!string.IsNullOrWhiteSpace(gleba.DwgHandle))
            {
                try
                {
                    var parcels = CivilReader.ListarParcelsComHandle();
                    var match   = parcels.FirstOrDefault(p => p.Handle == gleba.DwgHandle);
                    // A null Id means no matching parcel was found, so the computed values remain
                    // in use.
                    if (!match.Id.IsNull)
                    {
                        var (dwgAreaM2, dwgPerimM) = CivilReader.LerAreaPerimetroParcela(match.Id);
                        // A drawing area of zero or less is ignored and the shoelace fallback
                        // applies. A missing perimeter alone falls back to the segment sum.
                        if (dwgAreaM2 > 0)
                        {
                            area      = dwgAreaM2;
                            // Summing distances rounded to casasDist keeps the printed perimeter
                            // equal to the sum of the printed distances. For example, with 2
                            // decimals, 100.004 + 50.004 gives 150.00 rather than 150.01.
                            perim     = dwgPerimM > 0 ? dwgPerimM : segs.Sum(s => Math.Round(s.DistNum, casasDist));
                            areaEncontrada = true;
                        }
                    }
                }
                catch { /* DWG não disponível; usa fallback abaixo */ }
            }

            // Reached when there is no handle, no matching parcel, no positive area, or any
            // exception while reading the drawing.
            if (!areaEncontrada)
            {
                double[] eastsArr  = vertices.Select(v => v.Este).ToArray();
                double[] northsArr = vertices.Select(v => v.Norte).ToArray();
                // Shoelace area over the Easting and Northing values in vertex order. This is
                // planar UTM area, not an area on the ellipsoid.
                area  = AreaShoelace(eastsArr, northsArr);
                perim = segs.Sum(s => Math.Round(s.DistNum, casasDist));
            }

            return (segs, area, perim);
        }

        // Corpo do memorial — distâncias/coordenadas já são strings formatadas
        internal static DocxParagraph BuildCorpoUtm(
            List<Segmento> segs, double areaHa, double perimetro, string sistProj)
        {
            // Relies on at least one segment, which the three-vertex check in GerarDocxUtm
            // guarantees. The description starts at the first segment's start vertex.
            var p = new DocxParagraph { Justified = true };
            var s0 = segs[0];
            p.Add("Inicia-se a descrição deste perímetro no vértice ", size: 11);
            p.Add(s0.DeCod,                                          bold: true, size: 11);
            p.Add(", de coordenadas E ",                              size: 11);
            p.Add(s0.Coord1 + " m",                                   bold: true, size: 11);
            p.Add(" e N ",                                            size: 11);
            p.Add(s0.Coord2 + " m",                                   bold: true, size: 11);
            p.Add(" e altitude ",                                     size: 11);
            p.Add(s0.AltFmt + " m",                                   bold: true, size: 11);
            p.Add(". ",                                               size: 11);

            // Tracks the last announced neighbour and limit type, so "Confrontando com" appears
            // only when one of them changes along the boundary.
            string prevConf  = "";
            string prevTipo  = "";
            for (int i = 0; i < segs.Count; i++)
            {
                var s      = segs[i];
                string conf = s.Confronto.Trim();
                string tipo = s.TipoLimite.Trim();

                // A new, non-empty neighbour starts a new confrontation clause and resets the
                // remembered limit type. For example, neighbours A, A, B give clauses before the
                // first and third segments only.
                if (!string.IsNullOrEmpty(conf) && conf != prevConf)
                {
                    p.Add("Confrontando com ", size: 11);
                    p.Add(conf, bold: true, underline: true, size: 11);
                    if (!string.IsNullOrEmpty(tipo))
                    {
                        p.Add(", através do tipo de limite ", size: 11);
                        p.Add($"\"{tipo}\"",                  bold: true, size: 11);
                    }
                    p.Add(", ", size: 11);
                    prevConf = conf;
                    prevTipo = tipo;
                }
                else if (!string.IsNullOrEmpty(tipo) && tipo != prevTipo)
                {
                    p.Add("Confrontando com o mesmo imóvel", italic: true, size: 11);
                    p.Add(", através do tipo de limite ", size: 11);
                    p.Add($"\"{tipo}\"", bold: true, size: 11);
                    p.Add(", ", size: 11);
                    prevTipo = tipo;
                }

                p.Add("segue com azimute de ",  size: 11);
                p.Add(s.AzFmt,                  size: 11);
                p.Add(" e distância de ",       size: 11);
                p.Add(s.DistFmt,                     size: 11);
                p.Add(" m até o vértice ",               size: 11);
                p.Add(s.ParaCod,                          bold: true, size: 11);
                p.Add(", de coordenadas E ",          size: 11);
                p.Add(s.ProxCoord1 + " m",            bold: true, size: 11);
                p.Add(" e N ",                        size: 11);
                p.Add(s.ProxCoord2 + " m",            bold: true, size: 11);
                p.Add(" e altitude ",                  size: 11);
                p.Add(s.ProxAltFmt + " m",           bold: true, size: 11);
                p.Add("; ",                            size: 11);
            }

            // Every segment ends with "; ". The last one is changed to ", " so the closing phrase
            // continues the same sentence back to the starting vertex.
            if (p.Runs.Count > 0 && p.Runs[^1].Text == "; ")
                p.Runs[^1].Text = ", ";

            p.Add("vértice inicial deste perímetro, totalizando a área de ", size: 11);
            p.Add(NumBr(areaHa, 4) + " ha",                                  bold: true, size: 11);
            p.Add(" calculada no plano UTM e perímetro de ",                  size: 11);
            p.Add(NumBr(perimetro, 2) + " m",                                 bold: true, size: 11);
            p.Add(".",                                                         size: 11);
            // The projection string, with its zone and meridian, is repeated here so the boundary
            // paragraph is self-contained.
            p.Add($" As coordenadas, azimutes, distâncias e área desta gleba foram calculados no plano UTM, com base no {sistProj}, tendo como datum o SIRGAS2000.", size: 11);

            return p;
        }

        // Rodapé com assinaturas
        private static void AdicionarRodapeAssinaturas(
            List<DocxParagraph> paragraphs,
            Imovel imovel, List<Proprietario> proprietarios,
            PerfilProfissional? perfil,
            List<(Confrontante Conf, List<ConfrontanteProprietario> Props)>? confrontantes,
            bool incluirConjugesAssinatura)
        {
            // Empty paragraphs act as vertical spacing throughout the footer.
            paragraphs.Add(new DocxParagraph { Justified = true });
            var idCidDataP = new DocxParagraph { Justified = true };
            // The place line always uses the property's municipality and state with today's date
            // at generation time, in day/month/year format.
            idCidDataP.Add($"{imovel.Municipio}, {imovel.UF} — {DateTime.Now:dd/MM/yyyy}", bold: false, italic: false, underline: false, size: 11);
            paragraphs.Add(idCidDataP);

            // The technical-lead block, with its declaration and signature line, appears only when
            // a named profile is supplied.
            if (perfil != null && !string.IsNullOrWhiteSpace(perfil.Nome))
            {
                var pRTh = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true };
                pRTh.Add("RESPONSÁVEL TÉCNICO:", bold: true, size: 11);
                paragraphs.Add(pRTh);

                var pRTtxt = new DocxParagraph { Justified = true };
                pRTtxt.Add("Declaro, sob as penas da lei, que procedi pessoalmente à realização do levantamento topográfico desta área. A precisão dos azimutes, distâncias e coordenadas, conforme apresentados nesta planta e no memorial anexo, é de minha única responsabilidade, considerando que sou o autor do levantamento topográfico.", size: 11);
                paragraphs.Add(pRTtxt);

                // Two empty paragraphs followed by a bottom-bordered one form the signature line.
                // Every signature block below uses this pattern.
                for (int ei = 0; ei < 2; ei++) paragraphs.Add(new DocxParagraph { Justified = true });
                paragraphs.Add(new DocxParagraph { Justified = true, BottomBorder = true, SpacingAfterPt = 0 });

                if (!string.IsNullOrWhiteSpace(perfil.EmpresaRazaoSocial))
                {
                    var partEmp = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true };
                    partEmp.Add(perfil.EmpresaRazaoSocial, size: 11);
                    paragraphs.Add(partEmp);
                }

                string rtLinha = $"RT: {perfil.Nome}";
                // The council clause depends only on the council number being present.
                if (!string.IsNullOrWhiteSpace(perfil.ConselhoNumero))
                    rtLinha += $" — {perfil.ConselhoTipo} nº {perfil.ConselhoNumero}";
                if (!string.IsNullOrWhiteSpace(perfil.CredencialSigef))
                    rtLinha += $" — Credencial SIGEF: {perfil.CredencialSigef}";
                var partRt = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 12, NoFirstLineIndent = true };
                partRt.Add(rtLinha, size: 11);
                paragraphs.Add(partRt);
            }

            // The owners' section is always written, even when the owner list is empty.
            var header = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, SpacingBeforePt = 18, NoFirstLineIndent = true };
            header.Add("PROPRIETÁRIOS:", bold: true, size: 11);
            paragraphs.Add(header);

            var pDeclAnu = new DocxParagraph { Justified = true };
            pDeclAnu.Add("Declaramos, sob as penas da lei, que as informações referentes às divisas do imóvel e aos dados dos confrontantes apresentados nesta planta e no memorial descritivo em anexo são de nossa exclusiva responsabilidade. Confirmamos que acompanhamos a medição do terreno, fornecendo ao responsável técnico os dados necessários para a elaboração deste documento, sendo ele responsável apenas pela exatidão dos azimutes, distâncias e coordenadas conforme levantamento topográfico por ele realizado.", size: 11);
            paragraphs.Add(pDeclAnu);

            // One signature block per owner, in list order.
            foreach (var prop in proprietarios)
            {
                for (int i = 0; i < 2; i++) paragraphs.Add(new DocxParagraph { Justified = true });
                paragraphs.Add(new DocxParagraph { Justified = true, BottomBorder = true, SpacingAfterPt = 0 });

                // A deceased owner signs as an estate, with an optional representative line
                // underneath. Spouses are never added for deceased owners.
                if (prop.Falecido)
                {
                    var idEspolio = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true };
                    string baseName = prop.Nome;
                    // Strips an existing estate prefix, with or without the accent, so "Espólio
                    // de" is not doubled. Both spellings are 11 characters long, so a single
                    // Substring length works for either.
                    if (baseName.StartsWith("Espolio de ", StringComparison.OrdinalIgnoreCase) || baseName.StartsWith("Espólio de ", StringComparison.OrdinalIgnoreCase))
                        baseName = baseName.Substring("Espólio de ".Length);
                    string spText = "Espólio de " + FormatarNomeProprio(baseName);
                    if (!string.IsNullOrWhiteSpace(prop.Cpf)) spText += $", CPF: {prop.Cpf}";
                    idEspolio.Add(spText, size: 11);
                    paragraphs.Add(idEspolio);

                    if (!string.IsNullOrWhiteSpace(prop.NomeRepEspolio))
                    {
                        // The representation type defaults to "Inventariante" when blank.
                        string tipR = string.IsNullOrWhiteSpace(prop.TipoRepresentacao) ? "Inventariante" : FormatarNomeProprio(prop.TipoRepresentacao);
                        var pRepEsp = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true };
                        string irText = $"{tipR}: {FormatarNomeProprio(prop.NomeRepEspolio)}";
                        if (!string.IsNullOrWhiteSpace(prop.CpfRepEspolio)) irText += $", CPF: {prop.CpfRepEspolio}";
                        pRepEsp.Add(irText, size: 11);
                        paragraphs.Add(pRepEsp);
                    }
                }
                else
                {
                    var pNomeProp = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true };
                    var cpText = FormatarNomeProprio(prop.Nome);
                    if (!string.IsNullOrWhiteSpace(prop.Cpf)) cpText += $", CPF: {prop.Cpf}";
                    pNomeProp.Add(cpText, size: 11);
                    paragraphs.Add(pNomeProp);
                }

                // Spouse signature lines require the flag, a living owner and a spouse name.
                if (incluirConjugesAssinatura && !prop.Falecido && !string.IsNullOrWhiteSpace(prop.NomeConjuge))
                {
                    for (int ci = 0; ci < 2; ci++) paragraphs.Add(new DocxParagraph { Justified = true });
                    paragraphs.Add(new DocxParagraph { Justified = true, BottomBorder = true, SpacingAfterPt = 0 });

                    var idConjP = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true };
                    string conjText = $"Cônjuge: {FormatarNomeProprio(prop.NomeConjuge)}";
                    if (!string.IsNullOrWhiteSpace(prop.CpfConjuge)) conjText += $", CPF: {prop.CpfConjuge}";
                    idConjP.Add(conjText, size: 11);
                    paragraphs.Add(idConjP);
                }
            }

            // With no neighbours the footer ends after the owners' section, and no neighbours'
            // header is written.
            if (confrontantes == null || confrontantes.Count == 0) return;

            var pConfHeader = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, SpacingBeforePt = 18, NoFirstLineIndent = true };
            pConfHeader.Add("CONFRONTANTES:", bold: true, size: 11); paragraphs.Add(pConfHeader);

            var pDeclConf = new DocxParagraph { Justified = true };
            pDeclConf.Add("Concordamos com as medidas apresentadas neste memorial e na planta anexa no tocante aos espaços em que o referido imóvel faz confrontação com o imóvel de nossa propriedade. Estamos cientes de que nos termos do §10 do artigo 213 da LRP, nossa anuência supre a participação do cônjuge e de eventuais outros condôminos titulares de nosso imóvel.", size: 11);
            paragraphs.Add(pDeclConf);

            // We ignore those that don't sign (NaoAssina = true)
            var activeConfrontantes = confrontantes.Where(c => !c.Conf.NaoAssina).ToList();

            // Agrupar confrontantes que são os mesmos proprietários em múltiplos imóveis (NomeImovel diferente)
            var propietariosAgrupados = new Dictionary<string, List<(Confrontante Conf, ConfrontanteProprietario Prop)>>(StringComparer.OrdinalIgnoreCase);
            // Keeps first-seen order for the grouped signatures, independent of the dictionary's
            // enumeration order.
            var ordemPropietarios = new List<string>();

            // Only neighbours that sign are considered. A neighbour with no owner entries is
            // handled in the final loop instead.
            foreach (var item in activeConfrontantes)
            {
                var conf  = item.Conf;
                var props = item.Props;
                if (props == null || props.Count == 0) continue;

                foreach (var prop in props)
                {
                    // Owners are grouped by trimmed name and CPF, compared case-insensitively. The
                    // same person appearing on several neighbouring properties gets one signature
                    // listing all of those properties. An entry with neither a name nor a CPF
                    // produces the key "|" and is skipped.
                    string key = (prop.Nome ?? "").Trim() + "|" + (prop.Cpf ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(key) || key == "|") continue; // Sem nome e sem CPF

                    if (!propietariosAgrupados.TryGetValue(key, out var propsList))
                    {
                        propsList = new List<(Confrontante Conf, ConfrontanteProprietario Prop)>();
                        propietariosAgrupados[key] = propsList;
                        ordemPropietarios.Add(key);
                    }
                    propsList.Add((conf, prop));
                }
            }

            // Imprimir os parágrafos de assinatura
            foreach (var key in ordemPropietarios)
            {
                var grupo = propietariosAgrupados[key];
                // Name, CPF, estate and spouse details come from the first occurrence in the
                // group. Later occurrences contribute only their property data.
                var prop = grupo[0].Prop; // Dados básicos do proprietário

                // Collects the registration number and SIGEF code of every property in the group,
                // with nulls turned into empty text, for the grouped signature line.
                var allConfsData = grupo.Select(r => (NumeroRegistro: r.Conf.NumeroRegistro ?? "", CodigoSigef: r.Conf.CodigoSigef ?? "")).ToList();

                for (int ci = 0; ci < 2; ci++) paragraphs.Add(new DocxParagraph { Justified = true });
                
                // Imprimir a linha pontilhada de assinatura de maneira ÚNICA para este proprietário
                paragraphs.Add(new DocxParagraph { Justified = true, BottomBorder = true, SpacingAfterPt = 0 });

                string? nomeFormatado;
                string mainText;

                // Same estate handling as for the property's own owners, but the name line also
                // carries the grouped property data.
                if (prop.Falecido)
                {
                    var baseName = prop.Nome;
                    if (baseName.StartsWith("Espolio de ", StringComparison.OrdinalIgnoreCase) || baseName.StartsWith("Espólio de ", StringComparison.OrdinalIgnoreCase))
                        baseName = baseName.Substring("Espólio de ".Length);

                    nomeFormatado = "Espólio de " + FormatarNomeProprio(baseName);
                    mainText = nomeFormatado;
                    if (!string.IsNullOrWhiteSpace(prop.Cpf)) 
                        mainText += $", CPF: {prop.Cpf}";

                    AppendLinhaConfrontanteAgrupada(paragraphs, mainText, allConfsData);

                    // The estate representative line uses single line spacing so it stays tight
                    // under the grouped name lines.
                    if (!string.IsNullOrWhiteSpace(prop.NomeRepEspolio))
                    {
                        string tipR = string.IsNullOrWhiteSpace(prop.TipoRepresentacao) ? "Inventariante" : FormatarNomeProprio(prop.TipoRepresentacao);
                        var pRepEsp = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true, LineSpacingSingle = true };
                        string irText = $"{tipR}: {FormatarNomeProprio(prop.NomeRepEspolio)}";
                        if (!string.IsNullOrWhiteSpace(prop.CpfRepEspolio)) irText += $", CPF: {prop.CpfRepEspolio}";
                        pRepEsp.Add(irText, size: 11);
                        paragraphs.Add(pRepEsp);
                    }
                }
                else
                {
                    mainText = FormatarNomeProprio(prop.Nome);
                    if (!string.IsNullOrWhiteSpace(prop.Cpf)) 
                        mainText += $", CPF: {prop.Cpf}";
                        
                    AppendLinhaConfrontanteAgrupada(paragraphs, mainText, allConfsData);
                }

                // The spouse signs separately but is listed against the same properties as the
                // owner.
                if (incluirConjugesAssinatura && !prop.Falecido && !string.IsNullOrWhiteSpace(prop.NomeConjuge))
                {
                    for (int ci = 0; ci < 2; ci++) paragraphs.Add(new DocxParagraph { Justified = true });
                    paragraphs.Add(new DocxParagraph { Justified = true, BottomBorder = true, SpacingAfterPt = 0 });

                    string conjText = $"Cônjuge: {FormatarNomeProprio(prop.NomeConjuge)}";
                    if (!string.IsNullOrWhiteSpace(prop.CpfConjuge)) conjText += $", CPF: {prop.CpfConjuge}";
                    AppendLinhaConfrontanteAgrupada(paragraphs, conjText, allConfsData);
                }
            }

            // Confrontantes sem nenhum proprietário (ex: Estrada)
            foreach (var item in activeConfrontantes)
            {
                var conf  = item.Conf;
                var props = item.Props;
                if (props == null || props.Count == 0)
                {
                    for (int ci = 0; ci < 2; ci++) paragraphs.Add(new DocxParagraph { Justified = true });
                    paragraphs.Add(new DocxParagraph { Justified = true, BottomBorder = true, SpacingAfterPt = 0 });
                    var pImovel = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true, LineSpacingSingle = true };
                    // The property name goes through the same name formatter used for people.
                    string cpTxt = FormatarNomeProprio(conf.NomeImovel);
                    if (!string.IsNullOrWhiteSpace(conf.NumeroRegistro)) cpTxt += $", Matrícula: {conf.NumeroRegistro}";
                    pImovel.Add(cpTxt, size: 11);
                    paragraphs.Add(pImovel);
                    if (!string.IsNullOrWhiteSpace(conf.CodigoSigef))
                    {
                        var ps = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0, NoFirstLineIndent = true, LineSpacingSingle = true };
                        ps.Add($"Certificação: {conf.CodigoSigef}", size: 11);
                        paragraphs.Add(ps);
                    }
                }
            }
        }
    }
}
