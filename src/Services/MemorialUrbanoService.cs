/*
 * Turns a lot's sides, vertices and owner data into a Word memorial. GerarDocx first changes every
 * segment in place, storing its azimuth and distance, and for bulged segments also the radius, arc
 * length and direction. It then computes area and perimeter from the vertex polygon, adjusts the
 * options and builds an optional map that renumbers the vertices. After that it appends paragraphs
 * to one shared list in reading order: header, area summary, boundary description, geodetic
 * reference, date and place, and signatures. That list goes to DocxWriter.Save. The multi-area
 * overload repeats the summary-to-reference part for each area, with page breaks, and writes the
 * header, date and signatures once. The segment calculation must run before any description
 * method, because those methods read the values it stores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    /// <summary>
    /// Serviço de geração de memorial descritivo urbano.
    /// Calcula azimute e distância de cada trecho dos lados informados
    /// e monta o documento Word via DocxWriter → salvo como .docx.
    /// </summary>
    public static class MemorialUrbanoService
    {
        /// <summary>
        /// Formata o azimute delegando ao MemorialDescritivoService.
        /// </summary>
        private static string FmtAz(double az, bool seg)
        {
            // Pass-through only: the degree formatting and the effect of the seconds flag are
            // decided by MemorialDescritivoService.FormatarAzimute.
            return MemorialDescritivoService.FormatarAzimute(az, seg);
        }
        private static string AltStr(double a) { return MemorialDescritivoService.AltStr(a); }

        /// <summary>Arredonda com MidpointRounding.AwayFromZero no número de casas informado.</summary>
        private static double Arred(double v, int casas)
        {
            // AwayFromZero rounds exact halves up in magnitude. For example, 0.125 to 2 places
            // gives 0.13 and -0.125 gives -0.13, where the default banker's rounding would give
            // 0.12. Values that are not exact in binary can still land on either side of the half.
            return Math.Round(v, casas, MidpointRounding.AwayFromZero);
        }
        /// <summary>Formato brasileiro: milhar com "." e decimal com ",". Casas explícitas.</summary>
        private static string NumBr(double valor, int casas)
        {
            // The invariant N format gives comma thousands and dot decimals, so the three
            // replacements swap them through a temporary X. For example, 1234.567 with 2 places
            // becomes 1,234.57 and then 1.234,57.
            return Arred(valor, casas).ToString($"N{casas}", CultureInfo.InvariantCulture).Replace(",", "X").Replace(".", ",").Replace("X", ".");
        }
        /// <summary>Decimal com vírgula (pt-BR) e precisão fixa configurável.</summary>
        private static string FmtDist(double dist, int casas)
        {
            // The F format never groups thousands, so only the decimal point changes. For example,
            // 718.995 with 3 places gives 718,995 and 1234.5 with 2 places gives 1234,50.
            return Arred(dist, casas).ToString($"F{casas}", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>
        /// Entry point for a single lot. The forced area and forced perimeter each replace only
        /// their own computed value, so passing one still computes the other from the vertices.
        /// When the structured owner list and structured neighbour list are non-empty, they take
        /// precedence over proprietarios and over the side group names. The caller's lados objects
        /// are modified in place by CalcularSegmentos.
        /// </summary>
        public static void GerarDocx(
            Imovel imovel,
            List<Proprietario> proprietarios,
            Gleba gleba,
            List<VerticeGleba> vertices,
            List<LadoLote> lados,
            PerfilProfissional perfil,
            OpcoesMemorialUrbano opcoes,
            string caminhoDestino,
            double? areaForcadaM2 = null,
            double? perimetroForcado = null,
            string endereco = null,
            string inscricaoMunicipal = null,
            string observacoes = null,
            List<(Models.ConfrontanteUrbano, List<Models.ConfrontanteProprietarioUrbano>)> confrontantesEstruturados = null,
            List<Models.ProprietarioUrbano> proprietariosEstruturados = null)
        {
            // An empty side list would leave nothing to describe, so it is rejected before any
            // segment is touched. This check runs before the LicenseGuard check, so it throws even
            // when that check would stop the call.
            if (lados == null || lados.Count == 0)
                throw new InvalidOperationException("Nenhum lado informado para o memorial.");

            // When LicenseGuard.ChecarEstado returns false, the method returns silently: no
            // exception is thrown, no file is written and the segments stay unmodified.
            if (!LicenseGuard.ChecarEstado()) return;

            // This must come before the builders. It stores AzimuteDeg, Distancia, Raio and
            // SentidoHorario on every segment, and BuildLadoEnxuto and BuildGrupoConfrontante read
            // those values.
            CalcularSegmentos(lados);

            // Area and perimeter come from the vertex list, not from the sides. With fewer than
            // three vertices and no forced value, both print as 0,00.
            double area = areaForcadaM2 ?? CalcularAreaPerimetro(vertices).area;
            double perim = perimetroForcado ?? CalcularAreaPerimetro(vertices).perim;

            // Everything below uses the returned options object, so the decision to drop altitude
            // applies to the whole document.
            opcoes = AjustarOpcoesAltitude(opcoes, vertices);

            // This is null when renumbering is off or no vertex was collected; NomeVertice then
            // prints the original codes.
            Dictionary<string, string> mapaRenum = ConstruirMapaRenumeracao(lados, opcoes);

            List<DocxParagraph> paragrafos = new List<DocxParagraph>();

            // ===== CABEÇALHO =====
            BuildCabecalho(paragrafos, imovel, proprietarios, perfil, endereco, inscricaoMunicipal, observacoes, proprietariosEstruturados);

            // ===== RESUMO ÁREA/PERÍMETRO =====
            BuildResumoArea(paragrafos, area, perim, opcoes.CasasDecimaisAreaPerimetro);

            // ===== DESCRIÇÃO DE LIMITES =====
            BuildDescricaoLimites(paragrafos, lados, opcoes, mapaRenum);

            // ===== REFERÊNCIA GEODÉSICA =====
            if (opcoes.IncluirReferenciaGeodesica)
                BuildReferenciaGeodesica(paragrafos, gleba);

            // ===== DATA E LOCAL =====
            BuildDataLocal(paragrafos, imovel);

            // ===== ASSINATURAS =====
            if (opcoes.IncluirAssinaturas)
                BuildAssinaturas(paragrafos, perfil, imovel, proprietarios, lados, opcoes, confrontantesEstruturados, proprietariosEstruturados);

            // Save is the last step, so no file is written unless every builder above completes.
            DocxWriter.Save(paragrafos, caminhoDestino);
        }

        /// <summary>
        /// Constrói o mapa oldKey → newKey para renumerar vértices sequencialmente
        /// quando o usuário escolheu remapear os códigos do memorial.
        ///
        /// Chave do mapa: o código ORIGINAL do vértice (ex.: "V-1"). Se o vértice
        /// veio sem CODIGO (só coordenadas), usamos uma chave sintética baseada em
        /// Este/Norte. O valor é "PREFIXO+NN" (ex.: "V-01").
        ///
        /// Numeração segue ordem de aparição na travessia (lados em Ordem crescente,
        /// depois start->end de cada segmento), começando em 1, com zeros à esquerda
        /// conforme o total de vértices.
        /// </summary>
        private static Dictionary<string, string> ConstruirMapaRenumeracao(
            List<LadoLote> lados,
            OpcoesMemorialUrbano opc)
        {
            // Returning null rather than an empty map lets NomeVertice treat null as "keep the
            // original codes".
            if (!opc.RenumerarVerticesLocal || lados == null || lados.Count == 0)
                return null;

            // Sorting by Ordem matches BuildDescricaoLimites, so the numbers follow the order in
            // which vertices first appear in the text. OrderBy is stable, so sides with equal
            // Ordem keep their list order.
            System.Collections.Generic.List<LadoLote> ordenados = lados.OrderBy(l => l.Ordem).ToList();
            System.Collections.Generic.List<VerticeGleba> ordemAparicao = new System.Collections.Generic.List<VerticeGleba>();
            // Verifica se um vértice já foi coletado (por igualdade de código ou coordenadas).
            bool JaColetado(VerticeGleba v)
            {
                // A linear scan over the vertices collected so far, so collecting n vertices costs
                // O(n²) comparisons.
                foreach (VerticeGleba o in ordemAparicao)
                {
                    // Two vertices count as the same when both have codes that match ignoring
                    // case, or when both coordinates differ by less than 0.01. The coordinate test
                    // applies even when the codes differ, so a vertex repeated at the end of the
                    // last segment is not numbered twice.
                    if (!string.IsNullOrEmpty(o.Codigo) && !string.IsNullOrEmpty(v.Codigo)
                        && string.Equals(o.Codigo, v.Codigo, StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (System.Math.Abs(o.Este - v.Este) < 0.01
                        && System.Math.Abs(o.Norte - v.Norte) < 0.01)
                        return true;
                }
                return false;
            }
            // Coleta um vértice se ainda não foi visto.
            void Coletar(VerticeGleba v)
            {
                // Null segment ends are skipped instead of throwing.
                if (v == null) return;
                if (JaColetado(v)) return;
                ordemAparicao.Add(v);
            }
            foreach (LadoLote lado in ordenados)
            {
                // Each segment contributes its start and then its end. With contiguous segments,
                // one segment's end is the next one's start, so after the first vertex each new
                // vertex normally comes from a segment end.
                foreach (GrupoConfrontanteLado grupo in lado.GruposConfrontante)
                {
                    foreach (SegmentoLado seg in grupo.Segmentos)
                    {
                        Coletar(seg.VerticeInicio);
                        Coletar(seg.VerticeFim);
                    }
                }
            }

            if (ordemAparicao.Count == 0)
                return null;

            // The digit count of the total sets the zero padding. For example, 9 vertices give 1
            // digit (V-1 to V-9), 12 give 2 digits (V-01 to V-12) and 150 give 3 digits (V-001
            // onward).
            int digitos = ordemAparicao.Count.ToString().Length;
            // A null prefix falls back to V-; an empty prefix yields bare numbers.
            string prefixo = opc.PrefixoRenumeracao ?? "V-";
            Dictionary<string, string> mapa =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < ordemAparicao.Count; i++)
            {
                string nn = (i + 1).ToString().PadLeft(digitos, '0');
                // A vertex without a code is keyed by its coordinates at three decimals.
                // NomeVertice rebuilds the same interpolated string, so the two formats must stay
                // character-for-character identical.
                string chaveOriginal = string.IsNullOrWhiteSpace(ordemAparicao[i].Codigo)
                    ? $"__coord_{ordemAparicao[i].Este:F3}_{ordemAparicao[i].Norte:F3}"
                    : ordemAparicao[i].Codigo;
                // The map ignores case, just as JaColetado compares codes, so "v-1" and "V-1"
                // resolve to the same new number.
                mapa[chaveOriginal] = prefixo + nn;
            }
            return mapa;
        }

        /// <summary>Resolver o nome do vértice aplicando o mapa de renumeração quando presente.</summary>
        private static string NomeVertice(VerticeGleba v, Dictionary<string, string> mapa)
        {
            if (mapa != null)
            {
                // Lookup tries the code first and then the coordinate key. So a coded vertex whose
                // code is not in the map still matches if it sits, to three decimals, where an
                // uncoded vertex was collected.
                if (!string.IsNullOrWhiteSpace(v.Codigo) && mapa.TryGetValue(v.Codigo, out string novoCod))
                    return novoCod;
                // Fallback sintético (mesmo formato do construir do mapa)
                string chaveSintetica = $"__coord_{v.Este:F3}_{v.Norte:F3}";
                if (mapa.TryGetValue(chaveSintetica, out string novoSintetico))
                    return novoSintetico;
            }
            // Without a map or a match, the original code is kept; a vertex with no code prints as
            // ?.
            if (!string.IsNullOrWhiteSpace(v.Codigo))
                return v.Codigo;
            // Sem código: retorna placeholder.
            return "?";
        }

        /// <summary>
        /// Quando nenhum vértice contém altitude real (diferente de 0), forçar
        /// IncluirAltitude=false para que o memorial não imprima "altitude 0,000m"
        /// em todos os vértices.
        /// </summary>
        private static OpcoesMemorialUrbano AjustarOpcoesAltitude(
            OpcoesMemorialUrbano baseOpc,
            List<VerticeGleba> vertices)
        {
            // The caller's instance is returned unchanged when altitude is already off or any
            // vertex has |Altitude| above 1e-6. Only the all-zero case creates a copy, so the
            // caller's options object is never modified.
            if (!baseOpc.IncluirAltitude) return baseOpc;
            // A null vertex list counts as having no altitude, so it also turns altitude off.
            if (vertices != null && vertices.Any(v => System.Math.Abs(v.Altitude) > 1e-6))
                return baseOpc;

            // Properties are copied one by one, so a property of OpcoesMemorialUrbano reaches this
            // copy only if it is listed here.
            return new OpcoesMemorialUrbano
            {
                ModoEnxuto                      = baseOpc.ModoEnxuto,
                AzimutComSegundos               = baseOpc.AzimutComSegundos,
                CasasDecimaisDistancia          = baseOpc.CasasDecimaisDistancia,
                CasasDecimaisCoordenadas        = baseOpc.CasasDecimaisCoordenadas,
                CasasDecimaisAreaPerimetro      = baseOpc.CasasDecimaisAreaPerimetro,
                IncluirCoordenadas              = baseOpc.IncluirCoordenadas,
                IncluirAltitude                 = false,
                IncluirReferenciaGeodesica      = baseOpc.IncluirReferenciaGeodesica,
                IncluirAssinaturas              = baseOpc.IncluirAssinaturas,
                IncluirConjugesAssinatura       = baseOpc.IncluirConjugesAssinatura,
                IncluirConfrontantesNaAssinatura = baseOpc.IncluirConfrontantesNaAssinatura,
                RenumerarVerticesLocal          = baseOpc.RenumerarVerticesLocal,
                PrefixoRenumeracao              = baseOpc.PrefixoRenumeracao,
                ArquivoUnico                    = baseOpc.ArquivoUnico,
                QuebraPaginaEntreMemoriais      = baseOpc.QuebraPaginaEntreMemoriais,
                AssinaturaUnicaNoFim            = baseOpc.AssinaturaUnicaNoFim,
                ConfrontanteUsarNomeProprietario = baseOpc.ConfrontanteUsarNomeProprietario,
            };
        }

        /// <summary>
        /// Sobrecarga que gera um documento consolidado com múltiplas áreas.
        /// Cada área é uma tupla (Titulo, Gleba, Vertices, Lados).
        /// </summary>
        public static void GerarDocx(
            Imovel imovel,
            List<Proprietario> proprietarios,
            List<(string, Gleba, List<VerticeGleba>, List<LadoLote>)> areas,
            PerfilProfissional perfil,
            OpcoesMemorialUrbano opcoes,
            string caminhoDestino)
        {
            // Multi-area overload. It has no LicenseGuard check and no forced area or perimeter.
            // It passes no address, registration, notes or structured lists, so the header and
            // signatures use only the legacy owner list and the side group names.
            if (areas == null || areas.Count == 0)
                throw new InvalidOperationException("Nenhuma área informada para o memorial.");
            List<DocxParagraph> paragrafos = new List<DocxParagraph>();

            // ===== CABEÇALHO UNIVERSAL =====
            BuildCabecalho(paragrafos, imovel, proprietarios, perfil, null, null, null, null);

            // ===== VÉRTICES DE TODAS AS ÁREAS =====
            System.Collections.Generic.List<VerticeGleba> todosVertices = areas.SelectMany(a => a.Item3 ?? new List<VerticeGleba>()).ToList();
            // Altitude is decided across all areas together: if any vertex in any area has a
            // non-zero altitude, every area prints altitudes. A null vertex list counts as empty
            // here.
            OpcoesMemorialUrbano opc = AjustarOpcoesAltitude(opcoes, todosVertices);

            // ===== PARA CADA ÁREA =====
            bool primeira = true;
            // The lambda captures primeira, so a page break goes before every area except the
            // first. Each area's title, summary, limits and reference stay together on their own
            // page run.
            areas.ForEach(t =>
            {
                string titulo = t.Item1;
                TopoSuite.Models.Gleba areaGleba = t.Item2;
                System.Collections.Generic.List<VerticeGleba> vertices = t.Item3;
                System.Collections.Generic.List<LadoLote> lados = t.Item4;

                if (!primeira)
                    paragrafos.Add(DocxParagraph.PageBreak());
                primeira = false;

                // Each area's sides are changed in place here, just as in the single-lot path,
                // before its limits are described.
                CalcularSegmentos(lados);
                (double area, double perim) r = CalcularAreaPerimetro(vertices);
                double area = r.area;
                double perim = r.perim;
                // The map is rebuilt for each area, so numbering restarts at 1 in every area.
                Dictionary<string, string> mapaRenum = ConstruirMapaRenumeracao(lados, opc);

                // Título da área
                DocxParagraph titPar = new DocxParagraph { Centered = true, Justified = false };
                // The area title is bold at 12 pt. The following Empty paragraph keeps the default
                // spacing after, which separates the title from the summary.
                titPar.Add(titulo, bold: true, size: 12);
                paragrafos.Add(titPar);
                paragrafos.Add(Empty());

                // Resumo
                BuildResumoArea(paragrafos, area, perim, opc.CasasDecimaisAreaPerimetro);

                // Limites
                BuildDescricaoLimites(paragrafos, lados, opc, mapaRenum);

                // Referência geodésica
                if (opc.IncluirReferenciaGeodesica)
                    BuildReferenciaGeodesica(paragrafos, areaGleba);
            });

            // ===== DATA E LOCAL (única) =====
            BuildDataLocal(paragrafos, imovel);

            // ===== ASSINATURAS (únicas) =====
            if (opc.IncluirAssinaturas)
            {
                // Fallback neighbour names are pooled from all areas. BuildAssinaturas removes
                // duplicates ignoring case, so a neighbour shared by two areas signs once.
                System.Collections.Generic.List<LadoLote> todosLados = areas.SelectMany(a => a.Item4).ToList();
                BuildAssinaturas(paragrafos, perfil, imovel, proprietarios, todosLados, opc, null, null);
            }

            DocxWriter.Save(paragrafos, caminhoDestino);
        }

        /// <summary>
        /// Works only on the caller's objects and returns nothing. Running it again recomputes the
        /// same values from the vertex coordinates and bulges.
        /// </summary>
        private static void CalcularSegmentos(List<LadoLote> lados)
        {
            lados.ForEach(lado =>
            {
                lado.GruposConfrontante.ForEach(grupo =>
                {
                    grupo.Segmentos.ForEach(seg =>
                    {
                        (double dist, double az) r = CivilReader.CalcularSegmentoUtm(
                            seg.VerticeInicio.Este, seg.VerticeInicio.Norte,
                            seg.VerticeFim.Este, seg.VerticeFim.Norte);

                        double cordaDistancia = r.dist;
                        double cordaAzimuteDeg = r.az;
                        // The stored azimuth is always the chord azimuth from the start vertex to
                        // the end vertex, even for arcs, but only straight segments print it.
                        seg.AzimuteDeg = cordaAzimuteDeg;

                        // Bulge is tan(delta/4) of the arc's central angle, so delta =
                        // 4·atan|bulge|, radius = chord / (2·sin(delta/2)) and length =
                        // radius·delta. For example, chord 10 with bulge 1 gives delta π, radius 5
                        // and length ≈ 15.708 (a semicircle). Bulge 0.5 gives delta ≈ 1.855 rad,
                        // radius 6.25 and length ≈ 11.591.
                        if (seg.IsArco && Math.Abs(seg.Bulge) > 1e-9)
                        {
                            double chord = cordaDistancia;
                            double bulge = seg.Bulge;
                            double newDelta = 4 * Math.Atan(Math.Abs(bulge));
                            double newRadius = chord / (2 * Math.Sin(newDelta / 2));
                            double arcLen = newRadius * newDelta;

                            seg.Raio = newRadius;
                            // For arcs, Distancia becomes the arc length rather than the chord,
                            // and every distance printed or summed later uses it.
                            seg.Distancia = arcLen;
                            // A negative bulge means clockwise travel from the start vertex to the
                            // end vertex, following the AutoCAD polyline convention.
                            seg.SentidoHorario = bulge < 0;
                        }
                        else
                        {
                            // A segment flagged as an arc but with |bulge| ≤ 1e-9 becomes a
                            // straight line here, so later code sees IsArco false and prints its
                            // azimuth and chord.
                            seg.IsArco = false;
                            seg.Distancia = cordaDistancia;
                        }
                    });
                });
            });
        }

        /// <summary>
        /// Applies the shoelace formula to the vertices in list order, closing back to the first;
        /// Abs makes the result independent of winding direction. For example, (0,0), (10,0),
        /// (10,10), (0,10) gives a sum of 200, area 100 and perimeter 40. Edges are straight
        /// chords, so segment bulges do not enter either value.
        /// </summary>
        private static (double area, double perim) CalcularAreaPerimetro(List<VerticeGleba> vertices)
        {
            // Fewer than three vertices cannot enclose an area, so both values are zero instead of
            // an exception.
            if (vertices == null || vertices.Count < 3)
                return (0, 0);

            int n = vertices.Count;
            double soma = 0;

            for (int i = 0; i < n; i++)
            {
                // On the last vertex, j wraps to 0 to close the ring. If the first vertex is
                // repeated at the end, it adds a zero term and a zero-length edge, so either list
                // form gives the same result.
                int j = (i + 1) % n;
                soma += vertices[i].Este * vertices[j].Norte
                     - vertices[j].Este * vertices[i].Norte;
            }
            double area = Math.Abs(soma) / 2.0;

            double perim = 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double dx = vertices[j].Este - vertices[i].Este;
                double dy = vertices[j].Norte - vertices[i].Norte;
                perim += Math.Sqrt(dx * dx + dy * dy);
            }

            return (area, perim);
        }

        // ================================================================
        //  CABEÇALHO
        // ================================================================

        private static void BuildCabecalho(List<DocxParagraph> paras, Imovel imovel,
            List<Proprietario> proprietarios, PerfilProfissional perfil,
            string endereco = null, string inscricaoMunicipal = null,
            string observacoes = null,
            List<Models.ProprietarioUrbano> proprietariosEstruturados = null)
        {
            // Título
            DocxParagraph t = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = 0 };
            // The title has zero spacing after, so the 12 pt spacing before the Imóvel line sets
            // the gap below it.
            t.Add("MEMORIAL DESCRITIVO", bold: true, size: 14);
            paras.Add(t);

            paras.Add(CampoCabecalho("Imóvel: ", imovel.NomeImovel, 12));

            if (!string.IsNullOrWhiteSpace(endereco))
                paras.Add(CampoCabecalho("Endereço: ", endereco));

            // The registration line appears only when a document number exists; an empty document
            // type falls back to Matrícula.
            if (!string.IsNullOrWhiteSpace(imovel.NumeroDocumento))
            {
                string docTipo = string.IsNullOrWhiteSpace(imovel.TipoDocumento) ? "Matrícula" : imovel.TipoDocumento;
                paras.Add(CampoCabecalho(docTipo + ": ", imovel.NumeroDocumento));
            }

            if (!string.IsNullOrWhiteSpace(inscricaoMunicipal))
                paras.Add(CampoCabecalho("Inscrição Municipal: ", inscricaoMunicipal));

            // Only CnsCartorio decides whether this line appears; ComarcaCartorio is concatenated
            // as it is.
            if (!string.IsNullOrWhiteSpace(imovel.CnsCartorio))
                paras.Add(CampoCabecalho("Cartório: ", "CNS " + imovel.CnsCartorio + " — Comarca de " + imovel.ComarcaCartorio));

            // Only Municipio decides whether this line appears; UF is appended whatever it holds.
            if (!string.IsNullOrWhiteSpace(imovel.Municipio))
                paras.Add(CampoCabecalho("Município/UF: ", imovel.Municipio + "/" + imovel.UF));

            // Notes are placed inside the header, between the location lines and the owners line.
            if (!string.IsNullOrWhiteSpace(observacoes))
                BuildObservacoes(paras, observacoes);

            // Proprietário: aceita lista estruturada (preferir) ou fallback p/ Proprietario legado.
            string propTexto = (proprietariosEstruturados != null && proprietariosEstruturados.Count > 0)
                ? FormatarProprietariosEstruturados(proprietariosEstruturados)
                : FormatarProprietarios(proprietarios);
            // The structured list is used whenever it has at least one entry. If all its names are
            // blank, the field prints —.
            paras.Add(CampoCabecalho("Proprietário(s): ", propTexto));

            // The technical lead line is left out when the profile has no name. The council part,
            // such as ", CREA nº 12345", is appended only when ConselhoNumero is filled.
            if (perfil != null && !string.IsNullOrWhiteSpace(perfil.Nome))
            {
                string respTecnico = perfil.Nome;
                if (!string.IsNullOrWhiteSpace(perfil.ConselhoNumero))
                    respTecnico += ", " + perfil.ConselhoTipo + " nº " + perfil.ConselhoNumero;
                paras.Add(CampoCabecalho("Responsável Técnico: ", respTecnico));
            }
        }

        // ================================================================
        //  RESUMO ÁREA
        // ================================================================

        private static void BuildResumoArea(List<DocxParagraph> paras, double areaM2,
            double perimetro, int casas = 2)
        {
            // The area line starts with 12 pt spacing before. Both lines use NumBr, so 1234.567 m²
            // at 2 places prints 1.234,57 m².
            paras.Add(CampoCabecalho("Área Medida: ", NumBr(areaM2, casas) + " m²", 12));
            paras.Add(CampoCabecalho("Perímetro Medido: ", NumBr(perimetro, casas) + " m"));
        }

        // ================================================================
        //  DESCRIÇÃO DE LIMITES
        // ================================================================

        private static void BuildDescricaoLimites(List<DocxParagraph> paras, List<LadoLote> lados,
            OpcoesMemorialUrbano opcoes, Dictionary<string, string> mapaRenum)
        {
            // The section heading has zero spacing after, so the first side's 12 pt spacing before
            // sets the gap.
            DocxParagraph titulo = new DocxParagraph { Centered = true, Justified = false, SpacingBeforePt = 12, SpacingAfterPt = 0 };
            titulo.Add("Descrição de limites e confrontações", bold: true, size: 11);
            paras.Add(titulo);

            // Sides print in Ordem, the same order the renumbering uses, so new vertex numbers
            // rise through the text.
            System.Collections.Generic.List<LadoLote> ordenados = lados.OrderBy(l => l.Ordem).ToList();
            foreach (LadoLote lado in ordenados)
                BuildLado(paras, lado, opcoes, mapaRenum);
        }

        private static void BuildLado(List<DocxParagraph> paras, LadoLote lado,
            OpcoesMemorialUrbano opcoes, Dictionary<string, string> mapaRenum)
        {
            // Compact mode writes one sentence per side with only distances and neighbour names.
            // Vertices, coordinates, azimuths and the renumbering map are not used in that mode.
            if (opcoes.ModoEnxuto)
            {
                BuildLadoEnxuto(paras, lado, opcoes);
                return;
            }

            // The side total comes from lado.DistanciaTotal, not from summing the segment
            // distances computed above.
            string distLado = FmtDist(lado.DistanciaTotal, opcoes.CasasDecimaisDistancia);

            // Cabeçalho do lado: "Frente: 718,995m" — sem preposição
            DocxParagraph ladoPar = new DocxParagraph
            {
                Justified =          true,
                SpacingBeforePt =    12,
                SpacingAfterPt =     0,
                LineSpacing15 =      true,
                FirstLineIndentTwips = 709,
            };
            // This writes a header run such as "Frente: 718,995m". The 709-twip first-line indent
            // is about 1.25 cm (1440 twips per inch) and is shared by all descriptive paragraphs.
            ladoPar.Add(NomeLado(lado.Tipo) + ": " + distLado + "m", bold: true, size: 11);
            paras.Add(ladoPar);

            // Each neighbour group becomes its own paragraph under the side header, in list order.
            lado.GruposConfrontante.ForEach(grupo => BuildGrupoConfrontante(paras, grupo, opcoes, mapaRenum));
        }

        private static void BuildLadoEnxuto(List<DocxParagraph> paras, LadoLote lado,
            OpcoesMemorialUrbano opcoes)
        {
            int casas = opcoes.CasasDecimaisDistancia;
            string preposicao = PreposicaoLado(lado.Tipo);
            string nomeLadoMin = NomeLadoMinusculo(lado.Tipo);
            string distLado = FmtDist(lado.DistanciaTotal, casas);

            DocxParagraph par = new DocxParagraph
            {
                Justified =           true,
                SpacingBeforePt =     12,
                SpacingAfterPt =      0,
                LineSpacing15 =       true,
                FirstLineIndentTwips = 709,
            };

            // One neighbour gives a single clause; several neighbours give one enumerated
            // sentence.
            if (lado.GruposConfrontante.Count == 1)
            {
                GrupoConfrontanteLado grupo = lado.GruposConfrontante[0];
                string nomeConf = grupo.NomeConfrontante.ToUpperInvariant();

                // All returns true on an empty list, so a group without segments passes both tests
                // and is worded "em arco".
                bool todosArcos = grupo.Segmentos.All(s => s.IsArco);
                bool todosRetos = grupo.Segmentos.All(s => !s.IsArco);
                bool misto = !todosArcos && !todosRetos;

                par.Add(preposicao + " " + nomeLadoMin + ", ", bold: false, size: 11);
                if (todosArcos)
                    par.Add("em arco, ", bold: false, size: 11);

                // In a mixed group the total is split. For example, two straight segments of 15 m
                // and one arc of 15.708 m, with a side total of 45.708, print "mede 45,708m no
                // total (30,000m em 2 trechos em linha reta e 15,708m em trecho em arco), e
                // confronta com".
                if (misto)
                {
                    double distArcos = grupo.Segmentos.Where(s => s.IsArco).Sum(s => s.Distancia);
                    double distRetos = grupo.Segmentos.Where(s => !s.IsArco).Sum(s => s.Distancia);
                    int numArcos = grupo.Segmentos.Count(s => s.IsArco);
                    int numRetos = grupo.Segmentos.Count(s => !s.IsArco);
                    string txtArcos = numArcos == 1 ? "trecho em arco" : $"{numArcos} trechos em arco";
                    string txtRetos = numRetos == 1 ? "trecho em linha reta" : $"{numRetos} trechos em linha reta";
                    par.Add($"mede {distLado}m no total " +
                           $"({FmtDist(distRetos, casas)}m em " +
                           $"{txtRetos} e " +
                           $"{FmtDist(distArcos, casas)}m em " +
                           $"{txtArcos}), " +
                           "e confronta com ", bold: false, size: 11);
                }
                else
                {
                    par.Add("mede " + distLado + "m e confronta com ", bold: false, size: 11);
                }

                par.Add(nomeConf, bold: true, size: 11);
                par.Add(".", bold: false, size: 11);
                paras.Add(par);
            }
            else
            {
                // Example with three groups: "Pela Frente, mede 30,000m no total, sendo 10,000m
                // confrontando com A, 12,000m com B e 8,000m com C."
                par.Add($"{preposicao} {nomeLadoMin}, mede {distLado}m no total, " +
                       "sendo ", bold: false, size: 11);
                for (int gi = 0; gi < lado.GruposConfrontante.Count; gi++)
                {
                    GrupoConfrontanteLado grupo = lado.GruposConfrontante[gi];
                    string trechoDist = FmtDist(grupo.DistanciaTotal, casas);
                    string trechoConf = grupo.NomeConfrontante.ToUpperInvariant();
                    bool todosArcos = grupo.Segmentos.All(s => s.IsArco);

                    // Commas separate the middle items and "e" comes before the last, so with two
                    // groups only "e" appears.
                    if (gi > 0)
                        par.Add(gi == lado.GruposConfrontante.Count - 1 ? " e " : ", ", bold: false, size: 11);
                    par.Add(trechoDist + "m ", bold: false, size: 11);
                    if (todosArcos)
                        par.Add("em arco ", bold: false, size: 11);
                    // Only the first item says "confrontando com"; the later items shorten it to
                    // "com".
                    par.Add(gi == 0 ? "confrontando com " : "com ", bold: false, size: 11);
                    par.Add(trechoConf, bold: true, size: 11);
                }
                par.Add(".", bold: false, size: 11);
                paras.Add(par);
            }
        }

        /// <summary>Preposição contextual conforme o tipo de lado (Pelo, Pela, Pelos).</summary>
        private static string PreposicaoLado(string tipo)
        {
            // Matching ignores case. Feminine side names take Pela, Fundo and Fundos take Pelos,
            // and any other type, including custom ones, falls back to Pelo.
            switch (tipo.ToUpperInvariant())
            {
                case "FRENTE":         return "Pela";
                case "DIREITO":        return "Pela";
                case "LATERAL DIREITA": return "Pela";
                case "ESQUERDO":       return "Pela";
                case "LATERAL ESQUERDA": return "Pela";
                case "FUNDO":          return "Pelos";
                case "FUNDOS":         return "Pelos";
                default:               return "Pelo";
            }
        }

        /// <summary>Nome do lado inserido no texto corrido.</summary>
        private static string NomeLadoMinusculo(string tipo)
        {
            // Returns the same capitalised text as NomeLado, so compact sentences read "Pela
            // Frente" or "Pelos Fundos".
            return NomeLado(tipo);
        }

        private static void BuildGrupoConfrontante(List<DocxParagraph> paras, GrupoConfrontanteLado grupo,
            OpcoesMemorialUrbano opcoes, Dictionary<string, string> mapaRenum)
        {
            // A group with no segments produces no paragraph here, although BuildLadoEnxuto still
            // lists such groups.
            if (grupo.Segmentos.Count == 0)
                return;

            // The group distance shown comes from grupo.DistanciaTotal, not from the segment sums.
            string distGrupo = FmtDist(grupo.DistanciaTotal, opcoes.CasasDecimaisDistancia);
            string nomeConf = grupo.NomeConfrontante.ToUpperInvariant();

            DocxParagraph par = new DocxParagraph
            {
                Justified =            true,
                SpacingAfterPt =       0,
                LineSpacing15 =        true,
                FirstLineIndentTwips = 709,
            };

            // One paragraph per group: runs are appended in travel order, and the last run is
            // adjusted at the end to close the sentence.
            par.Add("Confronta-se com ", bold: false, size: 11);
            par.Add(nomeConf, bold: true, size: 11);
            par.Add(" por " + distGrupo + "m da seguinte forma: ", bold: false, size: 11);

            // ---- Vértice de referência ----
            SegmentoLado segInicial = grupo.Segmentos[0];
            // Only the first segment's start vertex is named. Every later segment reads as
            // continuing from the previous end vertex, so segments must be contiguous and in
            // travel order.
            par.Add("Inicia-se no Vértice ", bold: false, size: 11);
            par.Add(NomeVertice(segInicial.VerticeInicio, mapaRenum).ToUpperInvariant(), bold: true, size: 11);
            AppendCoordenadas(par, segInicial.VerticeInicio, opcoes);

            // ---- Segmentos ----
            for (int i = 0; i < grupo.Segmentos.Count; i++)
            {
                SegmentoLado seg = grupo.Segmentos[i];
                string distStr = FmtDist(seg.Distancia, opcoes.CasasDecimaisDistancia);

                // Arcs print the radius, arc length and direction but no azimuth; straight
                // segments print the azimuth and chord length.
                if (seg.IsArco)
                {
                    string raioStr = FmtDist(seg.Raio, opcoes.CasasDecimaisDistancia);
                    string sentido = seg.SentidoHorario ? "horário" : "anti-horário";
                    par.Add(" deste, segue em arco com raio de ", bold: false, size: 11);
                    par.Add(raioStr + "m", bold: false, size: 11);
                    par.Add(" e desenvolvimento de ", bold: false, size: 11);
                    par.Add(distStr + "m", bold: false, size: 11);
                    par.Add(" no sentido " + sentido + ", até o Vértice ", bold: false, size: 11);
                }
                else
                {
                    string azStr = FmtAz(seg.AzimuteDeg, opcoes.AzimutComSegundos);
                    par.Add(" deste, segue com os seguintes azimutes e distâncias: ", bold: false, size: 11);
                    // A null azimuth string prints nothing.
                    par.Add(azStr ?? "", bold: false, size: 11);
                    par.Add(" e " + distStr + "m até o Vértice ", bold: false, size: 11);
                }

                // Each segment ends by naming its end vertex and, when enabled, that vertex's
                // coordinates; the next segment's "deste" refers to this vertex.
                par.Add(NomeVertice(seg.VerticeFim, mapaRenum).ToUpperInvariant(), bold: true, size: 11);
                AppendCoordenadas(par, seg.VerticeFim, opcoes);
            }

            // ---- Ponto final ----
            if (par.Runs.Count > 0)
            {
                // Closing period: when coordinates closed the text with ")", a separate "." run is
                // added. Otherwise the last run is the bold vertex name, so the period is appended
                // to it and shares its bold formatting.
                DocxRun ultimo = par.Runs[par.Runs.Count - 1];
                if (ultimo.Text.EndsWith(")"))
                    par.Add(".", bold: false, size: 11);
                else
                    ultimo.Text = ultimo.Text.TrimEnd() + ".";
            }

            paras.Add(par);
        }

        private static void AppendCoordenadas(DocxParagraph par, VerticeGleba v,
            OpcoesMemorialUrbano opcoes)
        {
            // Coordinates print N before E, each grouped by NumBr, for example " (N:7.500.000,000m
            // e E:500.000,000m)". Altitude is added before the closing parenthesis only if
            // IncluirAltitude survived AjustarOpcoesAltitude.
            if (!opcoes.IncluirCoordenadas) return;
            int casas = opcoes.CasasDecimaisCoordenadas;
            par.Add($" (N:{NumBr(v.Norte, casas)}m e E:{NumBr(v.Este, casas)}m",
                    bold: false, size: 11);
            if (opcoes.IncluirAltitude)
                par.Add(" e altitude " + AltStr(v.Altitude) + "m", bold: false, size: 11);
            par.Add(")", bold: false, size: 11);
        }

        // ================================================================
        //  REFERÊNCIA GEODÉSICA
        // ================================================================

        private static void BuildReferenciaGeodesica(List<DocxParagraph> paras, Gleba gleba)
        {
            // int.Parse uses the current culture and throws FormatException unless
            // MeridianoCentral holds an integer. The sign is dropped, so -45 and 45 both print
            // 45°00'00" W Gr.
            int meridNum = Math.Abs(int.Parse(gleba.MeridianoCentral));
            // The zone number comes from CoordConverter using the same meridian string.
            int zona = CoordConverter.ZonaDeMeridianoCentral(gleba.MeridianoCentral);
            // Any hemisphere text starting with S, in any case, gives S; everything else gives N.
            char hemisLetra = gleba.Hemisferio.StartsWith("S", StringComparison.OrdinalIgnoreCase) ? 'S' : 'N';

            DocxParagraph refPar = new DocxParagraph { Justified = true, SpacingBeforePt = 12, LineSpacing15 = true,
                FirstLineIndentTwips = 709 };
            refPar.Add("Todas as coordenadas aqui descritas estão georreferenciadas ao Sistema " +
                       "Geodésico Brasileiro, a partir de coordenadas N e E, e encontram-se " +
                       "representadas no sistema UTM, referenciadas ao " +
                       $"Meridiano Central de {meridNum}°00'00\" W Gr, Fuso {zona}{hemisLetra}, tendo " +
                       "como datum o SIRGAS2000. Todos azimutes, distâncias, área e " +
                       "perímetro foram calculados no plano de projeção UTM.",
                bold: false, size: 11);
            paras.Add(refPar);
        }

        // ================================================================
        //  OBSERVAÇÕES
        // ================================================================

        private static void BuildObservacoes(List<DocxParagraph> paras, string texto)
        {
            // "\r\n" is replaced before a lone "\r" so each Windows line end yields one break, not
            // two. Each line, including blank ones, becomes its own paragraph.
            string[] linhas = texto.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            bool primeira = true;
            foreach (string l in linhas)
            {
                DocxParagraph par = new DocxParagraph { Justified = true, SpacingAfterPt = 0, LineSpacing15 = true };
                // Only the first paragraph carries the bold Observações label.
                if (primeira) { par.Add("Observações: ", bold: true, size: 11); primeira = false; }
                par.Add(l, bold: false, size: 11);
                paras.Add(par);
            }
        }

        // ================================================================
        //  DATA E LOCAL
        // ================================================================

        private static void BuildDataLocal(List<DocxParagraph> paras, Imovel imovel)
        {
            // When a municipality exists, the place reads "Município, UF"; otherwise only the date
            // is printed, with no dash.
            string local = !string.IsNullOrWhiteSpace(imovel.Municipio)
                ? imovel.Municipio + ", " + imovel.UF
                : "";
            // The date is taken when the document is generated, in the pattern dd/MM/yyyy.
            string dataHoje = DateTime.Now.ToString("dd/MM/yyyy");
            string dataLocal = !string.IsNullOrWhiteSpace(local) ? local + " — " + dataHoje : dataHoje;

            DocxParagraph par = new DocxParagraph { Centered = true, Justified = false, SpacingBeforePt = 12, SpacingAfterPt = 0 };
            par.Add(dataLocal, bold: false, size: 11);
            paras.Add(par);
        }

        // ================================================================
        //  ASSINATURAS
        // ================================================================

        private static void BuildAssinaturas(List<DocxParagraph> paras,
            PerfilProfissional perfil, Imovel imovel,
            List<Proprietario> proprietarios,
            List<LadoLote> lados,
            OpcoesMemorialUrbano opcoes,
            List<(ConfrontanteUrbano, List<ConfrontanteProprietarioUrbano>)> confrontantesEstruturados = null,
            List<ProprietarioUrbano> proprietariosEstruturados = null)
        {
            // Three empty paragraphs with zero spacing after leave the fixed vertical gap used
            // above every signature line in this section.
            paras.Add(LinhaVazia());
            paras.Add(LinhaVazia());
            paras.Add(LinhaVazia());

            // Bloco do Profissional
            if (perfil != null && !string.IsNullOrWhiteSpace(perfil.Nome))
            {
                // Linha de assinatura
                paras.Add(LinhaCentral("_____________________________________________"));

                // Razão social da empresa (se houver)
                string empresa = !string.IsNullOrWhiteSpace(perfil.EmpresaRazaoSocial)
                    ? perfil.EmpresaRazaoSocial : "";
                // The company name line appears only when EmpresaRazaoSocial is filled, and it
                // sits between the signature line and the RT line.
                if (!string.IsNullOrWhiteSpace(empresa))
                    paras.Add(LinhaCentral(empresa));

                paras.Add(LinhaCentral("RT: " + perfil.Nome));

                // Linha do conselho
                string conselho = perfil.ConselhoTipo == "CREA"
                    ? "Eng. Agrimensor e Cartógrafo"
                    : perfil.ConselhoTipo;
                // A CREA profile prints the fixed title "Eng. Agrimensor e Cartógrafo"; any other
                // ConselhoTipo prints the council type itself.
                paras.Add(LinhaCentral(conselho));

                // ART
                if (!string.IsNullOrWhiteSpace(imovel.NumeroArt))
                    paras.Add(LinhaCentral("ART nº " + imovel.NumeroArt));

                // This blank line separates the professional block from the owners label.
                paras.Add(LinhaVazia());
            }

            // Bloco do Proprietário(s) — usa o tipo específico (PF/PJ) de cada dono
            paras.Add(LinhaCentral("Proprietário:", bold: true));

            // The "Proprietário:" label is always added, even with no owners. Structured owners
            // are used when that list has entries, and owners with blank names get no block.
            if (proprietariosEstruturados != null && proprietariosEstruturados.Count > 0)
            {
                // Caminho rico: RenderAssinaturaProprietarioEstruturado trata PF, PJ,
                // Espólio e cônjuges.
                foreach (ProprietarioUrbano p in proprietariosEstruturados)
                {
                    if (!string.IsNullOrWhiteSpace(p.Nome))
                        RenderAssinaturaProprietarioEstruturado(paras, p, opcoes.IncluirConjugesAssinatura);
                }
            }
            else
            {
                // Fallback: lista simples de Proprietario (sem campos ricos)
                for (int i = 0; i < proprietarios.Count; i++)
                {
                    // Legacy path: only an exact "PJ" selects CNPJ, and any other Tipo is treated
                    // as a natural person and shows CPF. The document line is left out when it is
                    // empty.
                    paras.Add(LinhaVazia());
                    paras.Add(LinhaVazia());
                    paras.Add(LinhaVazia());
                    paras.Add(LinhaCentral("____________________________________________________"));
                    Proprietario p = proprietarios[i];
                    bool isPJ = p.Tipo == "PJ";
                    string doc = isPJ
                        ? (!string.IsNullOrWhiteSpace(p.Cnpj) ? "CNPJ: " + p.Cnpj : "")
                        : (!string.IsNullOrWhiteSpace(p.Cpf) ? "CPF: " + p.Cpf : "");
                    paras.Add(LinhaCentral(p.Nome));
                    if (!string.IsNullOrWhiteSpace(doc))
                        paras.Add(LinhaCentral(doc));
                }
            }

            // Confrontantes (opcional: só quando incluirConfrontantesNaAssinatura=true)
            // Neighbour signatures appear only when the option is on. When the structured
            // neighbour list has entries, it replaces the side group names entirely.
            if (opcoes.IncluirConfrontantesNaAssinatura)
            {
                // Prioriza confrontantesEstruturados quando presente; sem eles,
                // lista os nomes dos grupos de confrontantes dos lados.
                if (confrontantesEstruturados != null && confrontantesEstruturados.Count > 0)
                {
                    BuildAssinaturasConfrontantesEstruturados(paras, confrontantesEstruturados, incluirConjuges: opcoes.IncluirConjugesAssinatura);
                }
                else
                {
                    // Nomes distintos dos confrontantes de todos os lados.
                    List<string> confrontantes = lados
                        .SelectMany(l => l.GruposConfrontante)
                        .Select(g => g.NomeConfrontante)
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Distinct keeps the first spelling of each name in side order. When no name
                    // remains, the "Confrontantes:" label is not printed.
                    if (confrontantes.Count > 0)
                    {
                        paras.Add(LinhaVazia());
                        paras.Add(LinhaCentral("Confrontantes:", bold: true));
                        foreach (string nome in confrontantes)
                        {
                            paras.Add(LinhaVazia());
                            paras.Add(LinhaVazia());
                            paras.Add(LinhaVazia());
                            paras.Add(LinhaCentral("____________________________________________________"));
                            paras.Add(LinhaCentral(nome));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renderiza blocos de assinatura para confrontantes com matrícula,
        /// agrupados por nome e documento — confrontantes conhecidos em várias
        /// matrículas aparecem UMA única vez na seção de assinaturas, com a lista
        /// de suas matrículas concatenadas. Confrontantes marcados como
        /// "não assina" ficam de fora. Quando incluirConjuges=true, adiciona
        /// bloco extra do cônjuge do confrontante.
        /// </summary>
        private static void BuildAssinaturasConfrontantesEstruturados(
            List<DocxParagraph> paras,
            List<(ConfrontanteUrbano, List<ConfrontanteProprietarioUrbano>)> confrontantesEstruturados,
            bool incluirConjuges)
        {
            // Diagnóstico: loga estado de cada confrontante antes de filtrar.
            PluginLogger.Info($"[Memorial] BuildAssinaturasConfrontantes: incluirConjuges={incluirConjuges}, count={confrontantesEstruturados.Count}");
            // This first pass only logs each neighbour's state and chosen owner; it adds no
            // paragraphs.
            foreach ((ConfrontanteUrbano, List<ConfrontanteProprietarioUrbano>) t in confrontantesEstruturados)
            {
                ConfrontanteUrbano conf = t.Item1;
                List<ConfrontanteProprietarioUrbano> props = t.Item2;
                // The owner flagged Responsavel is preferred; otherwise the first listed owner is
                // used.
                ConfrontanteProprietarioUrbano p = props.FirstOrDefault(x => x.Responsavel) ?? props.FirstOrDefault();
                if (p == null)
                {
                    PluginLogger.Info($"[Memorial]   Conf=\"{conf.NomeImovel}\" NaoAssina={conf.NaoAssina} props=0");
                }
                else
                {
                    PluginLogger.Info($"[Memorial]   Conf=\"{conf.NomeImovel}\" NaoAssina={conf.NaoAssina} " +
                        $"Tipo={p.Tipo} Nome=\"{p.Nome}\" Cpf=\"{p.Cpf}\" " +
                        $"EC=\"{p.EstadoCivil}\" Falecido={p.Falecido} " +
                        $"Conjuge=\"{p.NomeConjuge}\" CpfConj=\"{p.CpfConjuge}\"");
                }
            }
            // Skipped here: neighbours marked NaoAssina, neighbours with no owners, and neighbours
            // whose chosen owner has a blank name. The owner choice repeats the rule logged above.
            List<(ConfrontanteUrbano, ConfrontanteProprietarioUrbano)> pares = confrontantesEstruturados
                .Where(x => !x.Item1.NaoAssina && x.Item2.Count > 0)
                .Select(x =>
                {
                    ConfrontanteProprietarioUrbano p = x.Item2.FirstOrDefault(r => r.Responsavel);
                    if (p == null) p = x.Item2[0];
                    return (x.Item1, p);
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.Item2.Nome))
                .ToList();

            // When no pair qualifies, nothing is written, not even the "Confrontantes:" label.
            if (pares.Count == 0) return;

            paras.Add(LinhaVazia());
            paras.Add(LinhaCentral("Confrontantes:", bold: true));

            // The grouping key is the trimmed upper-case name, then "||", then the CNPJ for PJ or
            // the CPF otherwise. The same person bordering several lots signs once, but the same
            // name with different documents stays separate. GroupBy keeps first-appearance order.
            System.Collections.Generic.List<System.Linq.IGrouping<string, (ConfrontanteUrbano, ConfrontanteProprietarioUrbano)>> grupos = pares.GroupBy(x =>
            {
                ConfrontanteProprietarioUrbano p = x.Item2;
                string nomeKey = (p.Nome ?? "").Trim().ToUpperInvariant();
                string docKey  = p.Tipo == "PJ" ? (p.Cnpj ?? "").Trim() : (p.Cpf ?? "").Trim();
                return nomeKey + "||" + docKey;
            }).ToList();

            foreach (System.Linq.IGrouping<string, (ConfrontanteUrbano, ConfrontanteProprietarioUrbano)> grupo in grupos)
            {
                // The whole block uses the first pair's owner data; the other pairs in the group
                // contribute only their registration numbers.
                ConfrontanteProprietarioUrbano primeiro = grupo.First().Item2;
                string nomeLinha = primeiro.Nome?.Trim() ?? "";
                // A deceased owner is shown as "Espólio de" followed by the name, and the document
                // is still appended.
                if (primeiro.Falecido) nomeLinha = "Espólio de " + nomeLinha;

                string docFormatado = primeiro.Tipo == "PJ"
                    ? (!string.IsNullOrWhiteSpace(primeiro.Cnpj) ? "CNPJ: " + primeiro.Cnpj : "")
                    : (!string.IsNullOrWhiteSpace(primeiro.Cpf) ? "CPF: " + primeiro.Cpf : "");
                if (!string.IsNullOrWhiteSpace(docFormatado))
                    nomeLinha += ", " + docFormatado;

                // Matrículas distintas em ordem estável.
                System.Collections.Generic.List<string> matriculas = grupo
                    .Select(x => (x.Item1.NumeroRegistro ?? "").Trim())
                    .Where(m => !string.IsNullOrWhiteSpace(m))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Registration numbers are trimmed, blanks are dropped, and duplicates are removed
                // ignoring case, in first-seen order. For example, 10, 20 and 30 give "Matrículas:
                // 10, 20 e 30"; a single 10 gives "Matrícula: 10".
                if (matriculas.Count > 0)
                {
                    string sufixoLbl = matriculas.Count == 1 ? "Matrícula" : "Matrículas";
                    string sufixoVal;
                    switch (matriculas.Count)
                    {
                        case 1:  sufixoVal = matriculas[0]; break;
                        case 2:  sufixoVal = matriculas[0] + " e " + matriculas[1]; break;
                        default: sufixoVal = string.Join(", ", matriculas.Take(matriculas.Count - 1)) + " e " + matriculas[matriculas.Count - 1]; break;
                    }
                    nomeLinha += ", " + sufixoLbl + ": " + sufixoVal;
                }

                paras.Add(LinhaVazia());
                paras.Add(LinhaVazia());
                paras.Add(LinhaVazia());
                paras.Add(LinhaCentral("____________________________________________________"));
                paras.Add(LinhaCentral(nomeLinha));

                // Espólio: o falecido não assina; opcionalmente aparece o
                // representante do espólio.
                if (primeiro.Falecido)
                {
                    // A deceased person's own spouse is never listed; only a named estate
                    // representative adds another signature block.
                    if (!string.IsNullOrWhiteSpace(primeiro.NomeRepEspolio))
                    {
                        paras.Add(LinhaVazia());
                        paras.Add(LinhaVazia());
                        paras.Add(LinhaVazia());
                        paras.Add(LinhaCentral("____________________________________________________"));
                        // TipoRepresentacao is lower-cased and then title-cased with the current
                        // culture, so INVENTARIANTE becomes Inventariante. An empty value falls
                        // back to Representante.
                        string labelRep = string.IsNullOrWhiteSpace(primeiro.TipoRepresentacao)
                            ? "Representante"
                            : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(primeiro.TipoRepresentacao.ToLowerInvariant());
                        string linhaRep = primeiro.NomeRepEspolio + ", " + labelRep + " do Espólio";
                        if (!string.IsNullOrWhiteSpace(primeiro.CpfRepEspolio))
                            linhaRep += ", CPF: " + primeiro.CpfRepEspolio;
                        paras.Add(LinhaCentral(linhaRep));

                        // Cônjuge do representante do espólio (se houver).
                        if (incluirConjuges
                            && EstadoCivilTemConjuge(primeiro.EstadoCivilRepEspolio)
                            && !string.IsNullOrWhiteSpace(primeiro.ConjugeRepEspolio))
                        {
                            // This block needs spouses enabled, a representative's marital status
                            // that implies a spouse, and a spouse name. The label repeats the role
                            // in lower case, as in "cônjuge do(a) inventariante".
                            paras.Add(LinhaVazia());
                            paras.Add(LinhaVazia());
                            paras.Add(LinhaVazia());
                            paras.Add(LinhaCentral("____________________________________________________"));
                            string linhaConj = primeiro.ConjugeRepEspolio;
                            if (!string.IsNullOrWhiteSpace(primeiro.CpfConjugeRepEspolio))
                                linhaConj += ", CPF: " + primeiro.CpfConjugeRepEspolio;
                            linhaConj += ", cônjuge do(a) " + labelRep.ToLowerInvariant();
                            paras.Add(LinhaCentral(linhaConj));
                        }
                    }
                }
                else
                {
                    // Bloco do cônjuge de PESSOA FÍSICA.
                    if (incluirConjuges
                        && primeiro.Tipo != "PJ"
                        && EstadoCivilTemConjuge(primeiro.EstadoCivil)
                        && !string.IsNullOrWhiteSpace(primeiro.NomeConjuge))
                    {
                        // The spouse of a living non-PJ owner signs only when spouses are enabled,
                        // EstadoCivil implies a spouse and NomeConjuge is filled.
                        paras.Add(LinhaVazia());
                        paras.Add(LinhaVazia());
                        paras.Add(LinhaVazia());
                        paras.Add(LinhaCentral("____________________________________________________"));
                        string conjuge = primeiro.NomeConjuge;
                        if (!string.IsNullOrWhiteSpace(primeiro.CpfConjuge))
                            conjuge += ", CPF: " + primeiro.CpfConjuge;
                        conjuge += ", cônjuge";
                        paras.Add(LinhaCentral(conjuge));
                    }

                    // Bloco do cônjuge do Representante Legal de PESSOA JURÍDICA.
                    if (incluirConjuges
                        && primeiro.Tipo == "PJ"
                        && EstadoCivilTemConjuge(primeiro.EstadoCivilRepresentante)
                        && !string.IsNullOrWhiteSpace(primeiro.ConjugeRepresentante))
                    {
                        // For PJ, the spouse belongs to the legal representative, so the test uses
                        // EstadoCivilRepresentante, not the company's own status.
                        paras.Add(LinhaVazia());
                        paras.Add(LinhaVazia());
                        paras.Add(LinhaVazia());
                        paras.Add(LinhaCentral("____________________________________________________"));
                        string conjuge = primeiro.ConjugeRepresentante;
                        if (!string.IsNullOrWhiteSpace(primeiro.CpfConjugeRepresentante))
                            conjuge += ", CPF: " + primeiro.CpfConjugeRepresentante;
                        conjuge += ", cônjuge do representante legal";
                        paras.Add(LinhaCentral(conjuge));
                    }
                }
            }
        }

        /// <summary>
        /// Renderiza blocos de assinatura para um proprietário do imóvel base,
        /// tratando os três cenários distintos: vivo PF, vivo PJ, ou falecido
        /// (Espólio). Chamado por BuildAssinaturas quando ProprietarioUrbano
        /// está disponível.
        /// </summary>
        private static void RenderAssinaturaProprietarioEstruturado(
            List<DocxParagraph> paras,
            ProprietarioUrbano p,
            bool incluirConjuges)
        {
            // Every owner block opens with the same three-line gap and signature line used
            // throughout the signature section.
            paras.Add(LinhaVazia());
            paras.Add(LinhaVazia());
            paras.Add(LinhaVazia());
            paras.Add(LinhaCentral("____________________________________________________"));

            string nomeLinha = p.Nome?.Trim() ?? "";
            // A deceased owner is presented as an estate, and the CPF or CNPJ is still appended
            // after the name.
            if (p.Falecido) nomeLinha = "Espólio de " + nomeLinha;

            string docFormatado = p.Tipo == "PJ"
                ? (!string.IsNullOrWhiteSpace(p.Cnpj) ? "CNPJ: " + p.Cnpj : "")
                : (!string.IsNullOrWhiteSpace(p.Cpf) ? "CPF: " + p.Cpf : "");
            if (!string.IsNullOrWhiteSpace(docFormatado)) nomeLinha += ", " + docFormatado;
            paras.Add(LinhaCentral(nomeLinha));

            // Espólio: o falecido não assina. Pode ter representante do espólio.
            if (p.Falecido)
            {
                // Without NomeRepEspolio, the estate line stands alone and no representative or
                // spouse block follows.
                if (!string.IsNullOrWhiteSpace(p.NomeRepEspolio))
                {
                    paras.Add(LinhaVazia());
                    paras.Add(LinhaVazia());
                    paras.Add(LinhaVazia());
                    paras.Add(LinhaCentral("____________________________________________________"));
                    string labelRep = string.IsNullOrWhiteSpace(p.TipoRepresentacao)
                        ? "Representante"
                        : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(p.TipoRepresentacao.ToLowerInvariant());
                    string linhaRep = p.NomeRepEspolio + ", " + labelRep + " do Espólio";
                    if (!string.IsNullOrWhiteSpace(p.CpfRepEspolio))
                        linhaRep += ", CPF: " + p.CpfRepEspolio;
                    paras.Add(LinhaCentral(linhaRep));

                    // Cônjuge do representante (se casado).
                    if (incluirConjuges
                        && EstadoCivilTemConjuge(p.EstadoCivilRepEspolio)
                        && !string.IsNullOrWhiteSpace(p.ConjugeRepEspolio))
                    {
                        paras.Add(LinhaVazia());
                        paras.Add(LinhaVazia());
                        paras.Add(LinhaVazia());
                        paras.Add(LinhaCentral("____________________________________________________"));
                        string linhaConj = p.ConjugeRepEspolio;
                        if (!string.IsNullOrWhiteSpace(p.CpfConjugeRepEspolio))
                            linhaConj += ", CPF: " + p.CpfConjugeRepEspolio;
                        linhaConj += ", cônjuge do(a) " + labelRep.ToLowerInvariant();
                        paras.Add(LinhaCentral(linhaConj));
                    }
                }
                // Returning here means a deceased owner never gets a spouse block of the living
                // kind, even if NomeConjuge is filled.
                return;
            }

            // Cônjuge de PESSOA FÍSICA viva casada
            if (incluirConjuges
                && p.Tipo != "PJ"
                && EstadoCivilTemConjuge(p.EstadoCivil)
                && !string.IsNullOrWhiteSpace(p.NomeConjuge))
            {
                paras.Add(LinhaVazia());
                paras.Add(LinhaVazia());
                paras.Add(LinhaVazia());
                paras.Add(LinhaCentral("____________________________________________________"));
                string conjuge = p.NomeConjuge;
                if (!string.IsNullOrWhiteSpace(p.CpfConjuge))
                    conjuge += ", CPF: " + p.CpfConjuge;
                conjuge += ", cônjuge";
                paras.Add(LinhaCentral(conjuge));
            }

            // Cônjuge do Representante Legal de PESSOA JURÍDICA
            if (incluirConjuges
                && p.Tipo == "PJ"
                && EstadoCivilTemConjuge(p.EstadoCivilRepresentante)
                && !string.IsNullOrWhiteSpace(p.ConjugeRepresentante))
            {
                paras.Add(LinhaVazia());
                paras.Add(LinhaVazia());
                paras.Add(LinhaVazia());
                paras.Add(LinhaCentral("____________________________________________________"));
                string conjuge = p.ConjugeRepresentante;
                if (!string.IsNullOrWhiteSpace(p.CpfConjugeRepresentante))
                    conjuge += ", CPF: " + p.CpfConjugeRepresentante;
                conjuge += ", cônjuge do representante legal";
                paras.Add(LinhaCentral(conjuge));
            }
        }

        /// <summary>Cônjuge só faz sentido em casado(a), união estável, união civil.</summary>
        private static bool EstadoCivilTemConjuge(string ec)
        {
            // A blank or null status means no spouse.
            if (string.IsNullOrWhiteSpace(ec)) return false;
            string t = ec.Trim().ToLowerInvariant();
            // A prefix match after trimming and lower-casing. For example, Casado, casada, União
            // estável and Uniao civil give true, while Solteiro, Divorciado and Viúvo give false.
            return t.StartsWith("casad") || t.StartsWith("união") || t.StartsWith("uniao");
        }

        // ================================================================
        //  AUXILIARES
        // ================================================================

        private static string NomeLado(string tipo)
        {
            // Synonyms map to one label: Direito and Lateral Direita give Lateral Direita, and
            // Fundo gives Fundos. Other types are lower-cased and title-cased with the current
            // culture, so LOTE VIZINHO becomes Lote Vizinho.
            switch (tipo.ToUpperInvariant())
            {
                case "FRENTE":          return "Frente";
                case "DIREITO":         return "Lateral Direita";
                case "LATERAL DIREITA":  return "Lateral Direita";
                case "FUNDO":           return "Fundos";
                case "FUNDOS":          return "Fundos";
                case "ESQUERDO":        return "Lateral Esquerda";
                case "LATERAL ESQUERDA": return "Lateral Esquerda";
                default:                return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(tipo.ToLower());
            }
        }

        private static DocxParagraph Empty()
        {
            // Keeps the default spacing after; it separates an area title from its summary.
            return new DocxParagraph { Justified = true };
        }

        private static DocxParagraph LinhaVazia()
        {
            // Zero spacing after, so stacked copies act as blank lines of fixed height above
            // signature lines.
            return new DocxParagraph { Justified = true, SpacingAfterPt = 0 };
        }

        /// <summary>
        /// Linha de cabeçalho no formato "Label: valor" com negrito apenas no label
        /// e parágrafo justificado.
        /// </summary>
        /// <param name="label">Label da linha (ex.: "Imóvel: ").</param>
        /// <param name="valor">Valor exibido sem negrito.</param>
        /// <param name="spacingBeforePt">Espaço antes em pontos (negativo = usa default).</param>
        private static DocxParagraph CampoCabecalho(string label, string valor, int spacingBeforePt = -1)
        {
            DocxParagraph par = new DocxParagraph
            {
                Justified =      true,
                SpacingAfterPt = 0,
                LineSpacing15 =  true,
            };
            // A negative value, including the default -1, leaves SpacingBeforePt at the
            // paragraph's own default.
            if (spacingBeforePt >= 0) par.SpacingBeforePt = spacingBeforePt;
            par.Add(label, bold: true,  size: 11);
            par.Add(valor, bold: false, size: 11);
            return par;
        }

        /// <summary>Alias legado de CampoCabecalho.</summary>
        private static DocxParagraph AtribPar(string label, string valor)
        {
            return CampoCabecalho(label, valor);
        }

        private static DocxParagraph LinhaCentral(string texto, bool bold = false, int spacingAfterPt = 0)
        {
            // A centred, unjustified line with one run; every signature line, name and label in
            // the signature section goes through it.
            DocxParagraph par = new DocxParagraph { Centered = true, Justified = false, SpacingAfterPt = spacingAfterPt };
            par.Add(texto, bold: bold, size: 11);
            return par;
        }

        /// <summary>
        /// Monta string "Nome, CPF: x; Nome2, CNPJ: y"
        /// a partir da lista de Proprietários, aceitando tanto PF (CPF) quanto PJ (CNPJ).
        /// </summary>
        private static string FormatarProprietarios(List<Proprietario> props)
        {
            // A null or empty list prints —.
            if (props == null || props.Count == 0)
                return "—";

            System.Collections.Generic.List<string> itens = new System.Collections.Generic.List<string>();
            foreach (Proprietario p in props)
            {
                // Only an exact "PJ" selects CNPJ; anything else is treated as a natural person
                // with CPF.
                bool isPJ = p.Tipo == "PJ";
                string doc = isPJ
                    ? (string.IsNullOrWhiteSpace(p.Cnpj) ? "" : ", CNPJ: " + p.Cnpj)
                    : (string.IsNullOrWhiteSpace(p.Cpf) ? "" : ", CPF: " + p.Cpf);
                // Items are joined with semicolons, as in "Nome1, CPF: c1; Nome2, CNPJ: c2"; a
                // missing document leaves just the name.
                itens.Add(p.Nome + doc);
            }
            return string.Join("; ", itens);
        }

        /// <summary>
        /// Versão rica do formatador: inclui RepresentanteLegal pra PJ e
        /// informações de Espólio (NomeRepEspolio) quando o proprietário
        /// está marcado como falecido.
        /// </summary>
        private static string FormatarProprietariosEstruturados(List<ProprietarioUrbano> props)
        {
            // An empty list prints —. A list whose names are all blank also ends as —, through the
            // check at the end.
            if (props.Count == 0) return "—";

            System.Collections.Generic.List<string> itens = new System.Collections.Generic.List<string>();
            foreach (ProprietarioUrbano p in props)
            {
                if (string.IsNullOrWhiteSpace(p.Nome)) continue;

                // PJ entries show the legal representative in parentheses, and the Falecido flag
                // is not checked for PJ in this text.
                if (p.Tipo == "PJ")
                {
                    string cnpjChunk = string.IsNullOrWhiteSpace(p.Cnpj) ? "" : ", CNPJ: " + p.Cnpj;
                    string repChunk = string.IsNullOrWhiteSpace(p.RepresentanteLegal)
                        ? ""
                        : " (Rep.: " + p.RepresentanteLegal + ")";
                    itens.Add(p.Nome + cnpjChunk + repChunk);
                    continue;
                }

                // PF
                if (p.Falecido)
                {
                    // Example for a deceased person: "Espólio de Nome, CPF: c (Inventariante: Rep,
                    // CPF: r)". Without a representative the parentheses are left out, and
                    // TipoRepresentacao is printed as typed, not title-cased.
                    string cpfChunk = string.IsNullOrWhiteSpace(p.Cpf) ? "" : ", CPF: " + p.Cpf;
                    string repChunk = "";
                    if (!string.IsNullOrWhiteSpace(p.NomeRepEspolio))
                    {
                        string tipoRep = string.IsNullOrWhiteSpace(p.TipoRepresentacao) ? "Representante" : p.TipoRepresentacao;
                        string cpfRepChunk = string.IsNullOrWhiteSpace(p.CpfRepEspolio) ? "" : ", CPF: " + p.CpfRepEspolio;
                        repChunk = $" ({tipoRep}: {p.NomeRepEspolio}{cpfRepChunk})";
                    }
                    itens.Add("Espólio de " + p.Nome + cpfChunk + repChunk);
                }
                else
                {
                    string cpfChunk = string.IsNullOrWhiteSpace(p.Cpf) ? "" : ", CPF: " + p.Cpf;
                    itens.Add(p.Nome + cpfChunk);
                }
            }
            // Entries whose names were blank are already skipped, so when none remain the field
            // prints —.
            return itens.Count == 0 ? "—" : string.Join("; ", itens);
        }
    }
}
