/*
 * Converts an urban lot, its owners and its ordered boundary segments into the shared property,
 * owner, gleba, vertex and side models, then passes them to MemorialUrbanoService.GerarDocx.
 * ConverterSegmentos does the main work: it walks the segments in Ordem and merges endpoints with
 * equal rounded coordinates into shared vertices. It opens a new side whenever the segment type
 * changes and groups consecutive segments with the same neighbour name. It also computes each
 * segment's length, azimuth and arc radius. Neighbour names come from ResolverNomeConfrontante,
 * which may read the neighbouring parcel and its owners from the database. MapConfrontantesUrbanos
 * separately loads an urban lot's neighbours together with their owners.
 */
using System.Collections.Generic;
using System.Linq;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    /// <summary>
    /// Adapter que converte os modelos do modulo URBANO (ImovelUrbano, ..)
    /// pros modelos shared (Imovel, Proprietario, Gleba, VerticeGleba, LadoLote)
    /// e chama o MemorialUrbanoService com parametros compativeis.
    /// </summary>
    public static class MemorialUrbanoAdapter
    {
        /// <summary>
        /// Gera DOCX do memorial a partir dos modelos do modulo URBANO.
        /// </summary>
        public static void GerarDocx(
            ImovelUrbano imovel,
            List<ProprietarioUrbano> props,
            List<SegmentoLoteUrbano> segmentos,
            PerfilProfissional perfil,
            OpcoesMemorialUrbano opcoes,
            string caminhoDestino)
        {
            // 1. Converte ImovelUrbano -> Imovel (shared).
            var imovelShared = ConverterImovel(imovel);

            // 2. Converte cada ProprietarioUrbano -> Proprietario (shared).
            var propsShared = props.Select(ConverterProprietario).ToList();

            // 3. Converte o roteiro de vertices + segmentos -> Gleba (template).
            var (gleba, vertices, lados) = ConverterSegmentos(imovel, segmentos, opcoes);

            // 4. Chama o pipeline compartilhado.
            MemorialUrbanoService.GerarDocx(
                imovelShared,
                propsShared,
                gleba,
                vertices,
                lados,
                perfil,
                opcoes,
                caminhoDestino,
                areaForcadaM2:     (double?)imovel.AreaParcelM2,
                perimetroForcado:  (double?)imovel.PerimetroParcelM,
                endereco:          imovel.Endereco,
                inscricaoMunicipal: imovel.InscricaoMunicipal,
                observacoes:       imovel.Observacoes);
        }

        // ------------------------------------------------------------------
        // Conversoes
        // ------------------------------------------------------------------

        internal static Imovel ConverterImovel(ImovelUrbano im) => new Imovel
        {
            NomeImovel        = im.NomeImovel,
            NumeroDocumento   = im.NumeroDocumento,
            TipoDocumento     = im.TipoDocumento,
            CnsCartorio       = im.CnsCartorio,
            ComarcaCartorio   = im.ComarcaCartorio,
            Municipio         = im.Municipio,
            UF                = im.UF,
            NumeroArt         = im.NumeroArt,
            // Campos que nao existem em ImovelUrbano viram defaults vazios.
            NumeroCcir        = "",
            NaturezaServico   = "Particular",
            Situacao          = "Imóvel Registrado",
            NaturezaArea      = "Particular",
            DescricaoAreaManual = "",
            AreaRegistro      = "",
            Localidade        = ""
        };

        /// <summary>
        /// Copies every owner, spouse, legal-representative and estate-representative field one to
        /// one, except Id and ImovelId, which are set to 0.
        /// </summary>
        internal static Proprietario ConverterProprietario(ProprietarioUrbano p) => new Proprietario
        {
            Id                 = 0,
            ImovelId           = 0,
            Tipo               = p.Tipo,
            Ordem              = p.Ordem,
            Responsavel        = p.Responsavel,
            Nome               = p.Nome,
            Cpf                = p.Cpf,
            Rg                 = p.Rg,
            Nacionalidade      = p.Nacionalidade,
            Endereco           = p.Endereco,
            EstadoCivil        = p.EstadoCivil,
            Profissao          = p.Profissao,
            NomePai            = p.NomePai,
            NomeMae            = p.NomeMae,
            RegimeBens         = p.RegimeBens,
            NomeConjuge        = p.NomeConjuge,
            CpfConjuge         = p.CpfConjuge,
            RgConjuge          = p.RgConjuge,
            NacionalidadeConjuge = p.NacionalidadeConjuge,
            ProfissaoConjuge   = p.ProfissaoConjuge,
            NomePaiConjuge     = p.NomePaiConjuge,
            NomeMaeConjuge     = p.NomeMaeConjuge,
            Cnpj               = p.Cnpj,
            RepresentanteLegal = p.RepresentanteLegal,
            CpfRepresentante   = p.CpfRepresentante,
            RgRepresentante    = p.RgRepresentante,
            CargoRepresentante = p.CargoRepresentante,
            NacionalidadeRepresentante = p.NacionalidadeRepresentante,
            ProfissaoRepresentante = p.ProfissaoRepresentante,
            EstadoCivilRepresentante = p.EstadoCivilRepresentante,
            EnderecoRepresentante = p.EnderecoRepresentante,
            NomePaiRepresentante = p.NomePaiRepresentante,
            NomeMaeRepresentante = p.NomeMaeRepresentante,
            RegimeBensRepresentante = p.RegimeBensRepresentante,
            ConjugeRepresentante = p.ConjugeRepresentante,
            CpfConjugeRepresentante = p.CpfConjugeRepresentante,
            RgConjugeRepresentante = p.RgConjugeRepresentante,
            NacConjugeRepresentante = p.NacConjugeRepresentante,
            ProfConjugeRepresentante = p.ProfConjugeRepresentante,
            NomePaiConjugeRep = p.NomePaiConjugeRep,
            NomeMaeConjugeRep = p.NomeMaeConjugeRep,
            Falecido           = p.Falecido,
            TipoRepresentacao  = p.TipoRepresentacao,
            NomeRepEspolio     = p.NomeRepEspolio,
            CpfRepEspolio      = p.CpfRepEspolio,
            RgRepEspolio       = p.RgRepEspolio,
            NacionalidadeRepEspolio = p.NacionalidadeRepEspolio,
            ProfissaoRepEspolio = p.ProfissaoRepEspolio,
            EstadoCivilRepEspolio = p.EstadoCivilRepEspolio,
            EnderecoRepEspolio = p.EnderecoRepEspolio,
            NomePaiRepEspolio = p.NomePaiRepEspolio,
            NomeMaeRepEspolio = p.NomeMaeRepEspolio,
            RegimeBensRepEspolio = p.RegimeBensRepEspolio,
            ConjugeRepEspolio = p.ConjugeRepEspolio,
            CpfConjugeRepEspolio = p.CpfConjugeRepEspolio,
            RgConjugeRepEspolio = p.RgConjugeRepEspolio,
            NacConjugeRepEspolio = p.NacConjugeRepEspolio,
            ProfConjugeRepEspolio = p.ProfConjugeRepEspolio,
            NomePaiConjugeRepEspolio = p.NomePaiConjugeRepEspolio,
            NomeMaeConjugeRepEspolio = p.NomeMaeConjugeRepEspolio
        };

        /// <summary>
        /// Returns the gleba header, the deduplicated vertices in first-seen order, and the sides.
        /// Each side holds neighbour groups, and each group holds computed segments that point to
        /// the same VerticeGleba objects as the vertex list.
        /// </summary>
        internal static (Gleba gleba, List<VerticeGleba> vertices, List<LadoLote> lados) ConverterSegmentos(
            ImovelUrbano im, List<SegmentoLoteUrbano> segmentos, OpcoesMemorialUrbano opcoes)
        {
            // The urban lot always becomes a single gleba with Ordem 1.
            var gleba = new Gleba
            {
                NomeGleba       = im.NomeParcela,
                DwgHandle       = im.DwgHandle,
                MeridianoCentral = im.MeridianoCentral,
                Hemisferio      = im.Hemisferio,
                Ordem           = 1
            };

            // Side splitting, neighbour grouping and vertex numbering all depend on walking the
            // segments in Ordem. The caller's list is not reordered.
            var segs = segmentos.OrderBy(s => s.Ordem).ToList();

            // Mapa de Este+Norte -> VerticeGleba.
            // Vertices com mesmo Este+Norte (3 casas decimais) compartilham codigo
            // e entram na tabela de coordenadas so uma vez.
            var verticesMap = new Dictionary<(double, double), VerticeGleba>();

            // This local function shares verticesMap across all segments. The first segment that
            // touches a coordinate sets that vertex's altitude and Ordem, and later touches return
            // the same object. So a closing segment that ends at the first start point reuses
            // vertex 0.
            VerticeGleba ObterOuCriarVertice(double este, double norte, double alt, string codigo)
            {
                // Rounding to three decimals merges endpoints that differ only past the
                // millimetre: 100.0004 and 100.0001 both become 100.000, while 100.0006 becomes
                // 100.001 and stays separate.
                var chave = (System.Math.Round(este, 3), System.Math.Round(norte, 3));
                if (verticesMap.TryGetValue(chave, out var existente))
                {
                    // Se o existente nao tem codigo e o novo tem, atualiza.
                    if (string.IsNullOrEmpty(existente.Codigo) && !string.IsNullOrEmpty(codigo))
                        existente.Codigo = codigo;
                    return existente;
                }
                // A new vertex gets Ordem equal to the map size before insertion, which gives 0,
                // 1, 2 and so on in first-seen order. A blank code is stored as "?".
                var novo = new VerticeGleba
                {
                    Codigo   = string.IsNullOrEmpty(codigo) ? "?" : codigo,
                    Este     = este,
                    Norte    = norte,
                    Altitude = alt,
                    Ordem    = verticesMap.Count
                };
                verticesMap[chave] = novo;
                return novo;
            }

            // These variables hold the walk's state: the side being filled and its type, plus the
            // current neighbour group and its name. ordemLado numbers the sides from 1.
            var ladosList = new List<LadoLote>();
            int ordemLado = 0;
            string tipoLadoAtual = "";
            LadoLote? ladoAtual = null;
            GrupoConfrontanteLado? grupoAtual = null;
            string nomeGrupoAtual = "";

            foreach (var seg in segs)
            {
                // A blank or whitespace type becomes SEM_LADO, so untyped segments still form a
                // side of their own.
                string tipo = string.IsNullOrWhiteSpace(seg.Tipo) ? "SEM_LADO" : seg.Tipo;

                // Inicia novo Lado se tipo mudou.
                if (tipo != tipoLadoAtual)
                {
                    // The first segment always opens a side, because tipoLadoAtual starts empty
                    // and tipo is never empty. A type that comes back after a different type opens
                    // a second side with a higher Ordem.
                    ladoAtual = new LadoLote { Tipo = tipo, Ordem = ++ordemLado };
                    ladosList.Add(ladoAtual);
                    // Groups never cross sides: clearing them here makes the next check open a
                    // fresh group, even when the name matches the previous side's last group.
                    grupoAtual = null;
                    nomeGrupoAtual = "";
                    tipoLadoAtual = tipo;
                }

                // Resolve nome do confrontante.
                string nomeConf = ResolverNomeConfrontante(seg, opcoes);

                // Agrupa consecutivos do mesmo confrontante.
                if (grupoAtual == null || nomeConf != nomeGrupoAtual)
                {
                    // Only consecutive runs merge, so names A, A, B, A produce three groups: A, B,
                    // A.
                    grupoAtual = new GrupoConfrontanteLado { NomeConfrontante = nomeConf };
                    ladoAtual!.GruposConfrontante.Add(grupoAtual);
                    nomeGrupoAtual = nomeConf;
                }

                // Vertices
                var vIni = ObterOuCriarVertice(seg.EsteInicio, seg.NorteInicio, seg.AltitudeInicio, seg.VerticeInicio);
                var vFim = ObterOuCriarVertice(seg.EsteFim,    seg.NorteFim,    seg.AltitudeFim,    seg.VerticeFim);

                // CNS/Matricula/Descritivo overrides no vertice de inicio (so se nao-vazio).
                if (!string.IsNullOrEmpty(seg.CnsOverride))       vIni.CnsConf = seg.CnsOverride;
                // Overrides are written to a shared vertex object. When two segments start at the
                // same rounded coordinates, the later segment in Ordem wins for each non-empty
                // field.
                if (!string.IsNullOrEmpty(seg.MatriculaOverride)) vIni.MatriculaConf = seg.MatriculaOverride;
                if (!string.IsNullOrEmpty(seg.DescritivoOverride)) vIni.DescritivoConf = seg.DescritivoOverride;

                // Dist + azimute + arco.
                bool isArco = System.Math.Abs(seg.Bulge) > 1e-9;
                // These start-to-end differences feed both the chord length and the azimuth.
                double dEste  = seg.EsteFim  - seg.EsteInicio;
                double dNorte = seg.NorteFim - seg.NorteInicio;
                double dist, raio = 0;
                if (isArco)
                {
                    // The bulge is the tangent of a quarter of the arc's included angle, so delta
                    // = 4·atan(|bulge|), radius = chord / (2·sin(delta/2)) and length =
                    // radius·delta. For example, bulge 1 with chord 10 gives delta = π, radius 5
                    // and length ≈ 15.708.
                    double corda = System.Math.Sqrt(dEste * dEste + dNorte * dNorte);
                    double delta = 4 * System.Math.Atan(System.Math.Abs(seg.Bulge));
                    raio = corda / (2 * System.Math.Sin(delta / 2));
                    dist = raio * delta;
                }
                else
                {
                    // A straight segment uses its Euclidean length, and raio stays 0.
                    dist = System.Math.Sqrt(dEste * dEste + dNorte * dNorte);
                }
                // Atan2(dEste, dNorte) measures clockwise from north along the chord, even for
                // arcs. For example, dEste 1 and dNorte 0 give 90, while dEste -1 and dNorte 0
                // give -90, which the next line turns into 270, keeping results from 0 up to below
                // 360.
                double azDeg = System.Math.Atan2(dEste, dNorte) * 180 / System.Math.PI;
                if (azDeg < 0) azDeg += 360;

                // A negative bulge is recorded as clockwise. Bulge keeps its sign, while Distancia
                // and Raio are never negative.
                grupoAtual.Segmentos.Add(new SegmentoLado
                {
                    VerticeInicio  = vIni,
                    VerticeFim     = vFim,
                    Distancia      = dist,
                    AzimuteDeg     = azDeg,
                    IsArco         = isArco,
                    Bulge          = seg.Bulge,
                    Raio           = raio,
                    SentidoHorario = seg.Bulge < 0
                });
            }

            // Sorting by Ordem gives the vertex table in first-seen order without relying on the
            // dictionary's enumeration order.
            var verticesList = verticesMap.Values.OrderBy(v => v.Ordem).ToList();
            return (gleba, verticesList, ladosList);
        }

        /// <summary>
        /// Carrega os confrontantes do imovel urbano, cada um com seus proprietarios.
        /// </summary>
        public static List<(ConfrontanteUrbano, List<ConfrontanteProprietarioUrbano>)> MapConfrontantesUrbanos(int imovelUrbanoId)
        {
            // A non-positive id returns an empty list without touching the database.
            if (imovelUrbanoId <= 0)
                return new List<(ConfrontanteUrbano, List<ConfrontanteProprietarioUrbano>)>();

            // This makes one query for the neighbours, then one more per neighbour for its owners.
            // The result keeps the order returned by ListarConfrontantesUrbanos.
            var confrontantes = DatabaseService.ListarConfrontantesUrbanos(imovelUrbanoId);
            var resultado = new List<(ConfrontanteUrbano, List<ConfrontanteProprietarioUrbano>)>(confrontantes.Count);
            foreach (var conf in confrontantes)
            {
                var propsConf = DatabaseService.ListarConfrontanteProprietariosUrbanos(conf.Id);
                resultado.Add((conf, propsConf));
            }
            return resultado;
        }

        /// <summary>
        /// Resolve o texto do confrontante pra um SegmentoLoteUrbano.
        /// Respeita DescritivoOverride como prioridade, depois os modos.
        /// </summary>
        internal static string ResolverNomeConfrontante(SegmentoLoteUrbano seg, OpcoesMemorialUrbano opcoes)
        {
            // Override no segmento tem prioridade maxima.
            if (!string.IsNullOrWhiteSpace(seg.DescritivoOverride))
                return seg.DescritivoOverride;

            // Alinhamento ou manual: usa texto livre.
            if (seg.ConfrontanteTipo == "alinhamento" ||
                seg.ConfrontanteTipo == "manual")
                return seg.ConfrontanteTextoLivre;

            // Parcela: carrega o imovel confrontante e o proprietario principal.
            if (seg.ConfrontanteTipo == "parcela" &&
                seg.ConfrontanteImovelUrbanoId.HasValue)
            {
                // If the linked neighbour record is missing, the name is empty rather than an
                // exception.
                var imovelConf = DatabaseService.ObterImovelUrbano(seg.ConfrontanteImovelUrbanoId.Value);
                if (imovelConf == null) return "";

                var props = DatabaseService.ListarProprietariosUrbanos(imovelConf.Id);
                // The owner is the first one flagged Responsavel, or else the first listed. With
                // no owners, prop is null and both the name and the document fall back to empty.
                var prop = props.FirstOrDefault(p => p.Responsavel)
                           ?? props.FirstOrDefault();
                string nomeProp = prop?.Nome ?? "";
                // PJ owners show their CNPJ, and every other owner type shows the CPF.
                string docProp  = prop?.Tipo == "PJ" ? (prop.Cnpj ?? "") : (prop?.Cpf ?? "");
                // The property name prefers NomeImovel and falls back to NomeParcela when
                // NomeImovel is blank.
                string nomeImov = !string.IsNullOrWhiteSpace(imovelConf.NomeImovel)
                                    ? imovelConf.NomeImovel : imovelConf.NomeParcela;

                // DescritivoModo picks the format. Modes 1 to 3 fall back to the owner name alone
                // when the optional part is blank; for example, mode 2 with owner name N and an
                // empty document gives just N. Any unlisted mode gives the owner name.
                return seg.DescritivoModo switch
                {
                    1 => string.IsNullOrWhiteSpace(nomeImov) ? nomeProp : nomeImov,
                    2 => string.IsNullOrWhiteSpace(docProp) ? nomeProp : (nomeProp + " - " + docProp),
                    3 => string.IsNullOrWhiteSpace(nomeImov) ? nomeProp : (nomeImov + " - " + nomeProp),
                    4 => seg.DescritivoOverride ?? "",
                    _ => nomeProp
                };
            }

            // Any other type, or a parcela without a linked id, resolves to an empty name. In
            // ConverterSegmentos, consecutive segments with that empty name still form a group of
            // their own.
            return "";
        }
    }
}
