/*
 * Builds or refreshes the adjoining-party records of one urban property from its Civil 3D parcel
 * boundary, and maps owner records between the property and adjoining-party models.
 * DetectarEPopular reads the search offset from settings and asks CivilReaderUrbano what lies
 * beside each boundary segment. It splits the result into neighbouring parcels and alignments
 * keyed by drawing handle, then inserts or updates one ConfrontanteUrbano per handle through
 * DatabaseService. Neighbouring parcels take registry data and owners from
 * PropertySetUrbanoService when those can be read. Alignments are stored under an "AL:"-prefixed
 * handle and flagged with NaoAssina. Nothing is written unless an active document with a database
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    /// <summary>
    /// Servico de deteccao automatica de confrontantes na importacao de PRTs urbanos.
    /// </summary>
    public static class ConfrontanteUrbanoService
    {
        /// <summary>
        /// Counts returned to the caller: rows inserted, rows that already existed and were
        /// updated, and boundary segments attributed to the neighbours processed in this run.
        /// </summary>
        public sealed record ResumoDeteccao(int Criados, int Atualizados, int SegmentosVinculados);

        /// <summary>
        /// Detecta e popula os confrontantes de um imovel urbano a partir dos segmentos
        /// do Civil3D (via CivilReaderUrbano) buscando objetos adjacentes ao redor do perimetro.
        /// Os confrontantes vinculados sao importados do Civil3D via PropertySetUrbanoService.
        /// </summary>
        public static ResumoDeteccao DetectarEPopular(
            int imovelUrbanoId,
            ObjectId parcelId,
            List<(double X, double Y)> coordenadas)
        {
            int criados = 0;
            int atualizados = 0;
            int vinculados = 0;

            // An invalid property id, a null parcel or fewer than three vertices (too few for a
            // polygon) returns an all-zero summary before any settings, drawing or database
            // access.
            if (imovelUrbanoId <= 0 || parcelId.IsNull || coordenadas.Count < 3)
                return new ResumoDeteccao(0, 0, 0);

            // The value 15 is kept whenever PluginSettings.Carregar throws, because the exception
            // is swallowed and the search still runs.
            double offset = 15;
            try
            {
                offset = PluginSettings.Carregar().OffsetBuscaAlinhamento;
            }
            catch { }

            // Le os confrontantes do parcel via CivilReaderUrbano
            Dictionary<int, CivilReaderUrbano.DadosConfrontanteUrbano> porSeq;
            try
            {
                // The result is keyed by segment sequence number. If reading throws, detection
                // ends with a zero summary before anything is saved, so no partial set of
                // adjoining parties is written.
                porSeq = CivilReaderUrbano.LerConfrontantesPorSegmentoUrbano(parcelId, coordenadas, offset);
            }
            catch
            {
                return new ResumoDeteccao(0, 0, 0);
            }

            // Separa por tipo: parcela e alinhamento
            var parceiros = porSeq.Values
                .Where(d => d.Tipo == "parcela" && !string.IsNullOrWhiteSpace(d.DwgHandle))
                .GroupBy(d => d.DwgHandle!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First());

            // As with the parcel dictionary above, several segments can face the same neighbour.
            // Entries are therefore grouped by handle ignoring case, only the first segment's data
            // is kept, and entries without a handle are dropped. Example: three segments beside
            // one road give a single alignment entry.
            var alinhamentos = porSeq.Values
                .Where(d => d.Tipo == "alinhamento" && !string.IsNullOrWhiteSpace(d.DwgHandle))
                .GroupBy(d => d.DwgHandle!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First());

            // The active document is read at call time. Without one, db is null and the method
            // returns zeros after the drawing has already been read.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc?.Database;
            if (db == null)
                return new ResumoDeteccao(0, 0, 0);

            // Processa parceiros (lotes vizinhos)
            foreach (var (handle, dados) in parceiros)
            {
                ObjectId parcelaVizinhaId = ObjectId.Null;
                try
                {
                    // Handles are hexadecimal text. Convert.ToInt64 with base 16 throws on
                    // malformed text, and that neighbour is skipped just like a handle that
                    // resolves to no object.
                    long handleValue = Convert.ToInt64(handle, 16);
                    if (!db.TryGetObjectId(new Handle(handleValue), out parcelaVizinhaId) || parcelaVizinhaId.IsNull)
                        continue;
                }
                catch
                {
                    continue;
                }

                // Importa dados do confrontante do Civil3D se disponiveis
                (ImovelUrbano imovel, List<ProprietarioUrbano> props)? importado = null;
                try
                {
                    // If the import throws, importado stays null. The neighbour is still saved,
                    // with only the parcel-name fallback below and no owners.
                    importado = PropertySetUrbanoService.ImportarDoCivil(parcelaVizinhaId);
                }
                catch { }

                // The lookup by property id and handle makes reruns update the same row instead of
                // adding a duplicate, which is what decides between the created and updated
                // counters.
                var existente = DatabaseService.ObterConfrontanteUrbanoPorHandle(imovelUrbanoId, handle);
                bool novo = existente == null;
                existente ??= new ConfrontanteUrbano { ImovelUrbanoId = imovelUrbanoId, DwgHandle = handle };
                var c = existente;

                // Only non-blank imported values overwrite fields, so values already stored on an
                // existing row survive when the drawing lacks them.
                if (importado.HasValue)
                {
                    var im = importado.Value.imovel;
                    if (!string.IsNullOrWhiteSpace(im.NomeImovel)) c.NomeImovel       = im.NomeImovel;
                    if (!string.IsNullOrWhiteSpace(im.NumeroDocumento)) c.NumeroRegistro = im.NumeroDocumento;
                    if (!string.IsNullOrWhiteSpace(im.TipoDocumento)) c.TipoRegistro   = im.TipoDocumento;
                    if (!string.IsNullOrWhiteSpace(im.CnsCartorio)) c.CnsCartorio    = im.CnsCartorio;
                    if (!string.IsNullOrWhiteSpace(im.ComarcaCartorio)) c.Comarca        = im.ComarcaCartorio;
                }

                // Fallback: usa o nome do parcel como nome do imovel se nao importado
                if (string.IsNullOrWhiteSpace(c.NomeImovel) && !string.IsNullOrWhiteSpace(dados.ParcelName))
                    c.NomeImovel = dados.ParcelName;

                // Owners are listed and linked through c.Id only after this save.
                DatabaseService.SalvarConfrontanteUrbano(c);

                // A row counts as created only when no row with this handle existed before the
                // save.
                if (novo) criados++;
                else atualizados++;

                // Salva proprietarios importados do Civil3D
                int existProps = DatabaseService.ListarConfrontanteProprietariosUrbanos(c.Id).Count;
                // Owners are imported only while this adjoining party has none stored. Reruns
                // therefore never duplicate or replace existing owners, and imported owners with a
                // blank name are skipped.
                if (existProps == 0 && importado.HasValue && importado.Value.props != null)
                {
                    foreach (var prop in importado.Value.props)
                    {
                        if (!string.IsNullOrWhiteSpace(prop.Nome))
                            DatabaseService.SalvarConfrontanteProprietarioUrbano(
                                MapearProprietarioUrbanoParaConfrontante(c.Id, prop));
                    }
                }

                // Conta segmentos vinculados a este parceiro
                vinculados += porSeq.Values.Count(d =>
                    string.Equals(d.DwgHandle, handle, StringComparison.OrdinalIgnoreCase));
            }

            // Processa alinhamentos (vias publicas), prefixando handle com AL: para evitar conflito de UNIQUE index
            foreach (var (handleReal, dados) in alinhamentos)
            {
                // The prefix keeps road handles apart from parcel handles for the same property.
                // Lookup and save must both use the prefixed form, or reruns would create new
                // rows.
                string handle = "AL:" + handleReal;
                var existente = DatabaseService.ObterConfrontanteUrbanoPorHandle(imovelUrbanoId, handle);
                bool novo = existente == null;
                existente ??= new ConfrontanteUrbano { ImovelUrbanoId = imovelUrbanoId, DwgHandle = handle };
                var c = existente;
                // Unlike parcels, the alignment name overwrites the stored name on every run, even
                // when blank, and NaoAssina is forced to true each time.
                c.NomeImovel  = dados.NomeAlinhamento;
                c.NaoAssina   = true;

                DatabaseService.SalvarConfrontanteUrbano(c);

                if (novo) criados++;
                else atualizados++;

                // Counts only alignment entries, matching the unprefixed handle as the reader
                // returned it. Example: segments 4 and 5 beside the same road add 2.
                vinculados += porSeq.Values.Count(d =>
                    d.Tipo == "alinhamento" &&
                    string.Equals(d.DwgHandle, handleReal, StringComparison.OrdinalIgnoreCase));
            }

            // Created plus updated equals the number of distinct handles processed. Neighbours
            // skipped for an unresolved handle add to none of the three counters.
            return new ResumoDeteccao(criados, atualizados, vinculados);
        }

        // ── Mappers ───────────────────────────────────────────────────────────

        public static ProprietarioUrbano MapearConfrontanteProprietarioParaUrbano(ConfrontanteProprietarioUrbano p) =>
            new()
            {
                Tipo                      = string.IsNullOrWhiteSpace(p.Tipo) ? "PF" : p.Tipo,
                Ordem                     = p.Ordem,
                Responsavel               = p.Responsavel,
                Nome                      = p.Nome,
                Cpf                       = p.Cpf,
                Rg                        = p.Rg,
                Nacionalidade             = p.Nacionalidade,
                Endereco                  = p.Endereco,
                EstadoCivil               = p.EstadoCivil,
                Profissao                 = p.Profissao,
                NomePai                   = p.NomePai,
                NomeMae                   = p.NomeMae,
                RegimeBens                = p.RegimeBens,
                NomeConjuge               = p.NomeConjuge,
                CpfConjuge                = p.CpfConjuge,
                RgConjuge                 = p.RgConjuge,
                NacionalidadeConjuge      = p.NacionalidadeConjuge,
                ProfissaoConjuge          = p.ProfissaoConjuge,
                NomePaiConjuge            = p.NomePaiConjuge,
                NomeMaeConjuge            = p.NomeMaeConjuge,
                Cnpj                      = p.Cnpj,
                RepresentanteLegal        = p.RepresentanteLegal,
                CpfRepresentante          = p.CpfRepresentante,
                RgRepresentante           = p.RgRepresentante,
                CargoRepresentante        = p.CargoRepresentante,
                NacionalidadeRepresentante= p.NacionalidadeRepresentante,
                ProfissaoRepresentante    = p.ProfissaoRepresentante,
                EstadoCivilRepresentante  = p.EstadoCivilRepresentante,
                EnderecoRepresentante     = p.EnderecoRepresentante,
                NomePaiRepresentante      = p.NomePaiRepresentante,
                NomeMaeRepresentante      = p.NomeMaeRepresentante,
                RegimeBensRepresentante   = p.RegimeBensRepresentante,
                ConjugeRepresentante      = p.ConjugeRepresentante,
                CpfConjugeRepresentante   = p.CpfConjugeRepresentante,
                RgConjugeRepresentante    = p.RgConjugeRepresentante,
                NacConjugeRepresentante   = p.NacConjugeRepresentante,
                ProfConjugeRepresentante  = p.ProfConjugeRepresentante,
                NomePaiConjugeRep         = p.NomePaiConjugeRep,
                NomeMaeConjugeRep         = p.NomeMaeConjugeRep,
                Falecido                  = p.Falecido,
                TipoRepresentacao         = string.IsNullOrWhiteSpace(p.TipoRepresentacao) ? "INVENTARIANTE" : p.TipoRepresentacao,
                NomeRepEspolio            = p.NomeRepEspolio,
                CpfRepEspolio             = p.CpfRepEspolio,
                RgRepEspolio              = p.RgRepEspolio,
                NacionalidadeRepEspolio   = p.NacionalidadeRepEspolio,
                ProfissaoRepEspolio       = p.ProfissaoRepEspolio,
                EstadoCivilRepEspolio     = p.EstadoCivilRepEspolio,
                EnderecoRepEspolio        = p.EnderecoRepEspolio,
                NomePaiRepEspolio         = p.NomePaiRepEspolio,
                NomeMaeRepEspolio         = p.NomeMaeRepEspolio,
                RegimeBensRepEspolio      = p.RegimeBensRepEspolio,
                ConjugeRepEspolio         = p.ConjugeRepEspolio,
                CpfConjugeRepEspolio      = p.CpfConjugeRepEspolio,
                RgConjugeRepEspolio       = p.RgConjugeRepEspolio,
                NacConjugeRepEspolio      = p.NacConjugeRepEspolio,
                ProfConjugeRepEspolio     = p.ProfConjugeRepEspolio,
                NomePaiConjugeRepEspolio  = p.NomePaiConjugeRepEspolio,
                NomeMaeConjugeRepEspolio  = p.NomeMaeConjugeRepEspolio,
            };

        /// <summary>
        /// Copies each owner field one to one and ties the result to adjoining party confUrbId. A
        /// blank Tipo becomes "PF" and a blank TipoRepresentacao becomes "INVENTARIANTE", the same
        /// defaults as the reverse mapper above. A field added to either model has to be added to
        /// both mappers, or it is silently lost in that direction.
        /// </summary>
        internal static ConfrontanteProprietarioUrbano MapearProprietarioUrbanoParaConfrontante(
            int confUrbId, ProprietarioUrbano p) =>
            new()
            {
                ConfrontanteUrbanoId      = confUrbId,
                Tipo                      = string.IsNullOrWhiteSpace(p.Tipo) ? "PF" : p.Tipo,
                Ordem                     = p.Ordem,
                Responsavel               = p.Responsavel,
                Nome                      = p.Nome,
                Cpf                       = p.Cpf,
                Rg                        = p.Rg,
                Nacionalidade             = p.Nacionalidade,
                Endereco                  = p.Endereco,
                EstadoCivil               = p.EstadoCivil,
                Profissao                 = p.Profissao,
                NomePai                   = p.NomePai,
                NomeMae                   = p.NomeMae,
                RegimeBens                = p.RegimeBens,
                NomeConjuge               = p.NomeConjuge,
                CpfConjuge                = p.CpfConjuge,
                RgConjuge                 = p.RgConjuge,
                NacionalidadeConjuge      = p.NacionalidadeConjuge,
                ProfissaoConjuge          = p.ProfissaoConjuge,
                NomePaiConjuge            = p.NomePaiConjuge,
                NomeMaeConjuge            = p.NomeMaeConjuge,
                Cnpj                      = p.Cnpj,
                RepresentanteLegal        = p.RepresentanteLegal,
                CpfRepresentante          = p.CpfRepresentante,
                RgRepresentante           = p.RgRepresentante,
                CargoRepresentante        = p.CargoRepresentante,
                NacionalidadeRepresentante= p.NacionalidadeRepresentante,
                ProfissaoRepresentante    = p.ProfissaoRepresentante,
                EstadoCivilRepresentante  = p.EstadoCivilRepresentante,
                EnderecoRepresentante     = p.EnderecoRepresentante,
                NomePaiRepresentante      = p.NomePaiRepresentante,
                NomeMaeRepresentante      = p.NomeMaeRepresentante,
                RegimeBensRepresentante   = p.RegimeBensRepresentante,
                ConjugeRepresentante      = p.ConjugeRepresentante,
                CpfConjugeRepresentante   = p.CpfConjugeRepresentante,
                RgConjugeRepresentante    = p.RgConjugeRepresentante,
                NacConjugeRepresentante   = p.NacConjugeRepresentante,
                ProfConjugeRepresentante  = p.ProfConjugeRepresentante,
                NomePaiConjugeRep         = p.NomePaiConjugeRep,
                NomeMaeConjugeRep         = p.NomeMaeConjugeRep,
                Falecido                  = p.Falecido,
                TipoRepresentacao         = string.IsNullOrWhiteSpace(p.TipoRepresentacao) ? "INVENTARIANTE" : p.TipoRepresentacao,
                NomeRepEspolio            = p.NomeRepEspolio,
                CpfRepEspolio             = p.CpfRepEspolio,
                RgRepEspolio              = p.RgRepEspolio,
                NacionalidadeRepEspolio   = p.NacionalidadeRepEspolio,
                ProfissaoRepEspolio       = p.ProfissaoRepEspolio,
                EstadoCivilRepEspolio     = p.EstadoCivilRepEspolio,
                EnderecoRepEspolio        = p.EnderecoRepEspolio,
                NomePaiRepEspolio         = p.NomePaiRepEspolio,
                NomeMaeRepEspolio         = p.NomeMaeRepEspolio,
                RegimeBensRepEspolio      = p.RegimeBensRepEspolio,
                ConjugeRepEspolio         = p.ConjugeRepEspolio,
                CpfConjugeRepEspolio      = p.CpfConjugeRepEspolio,
                RgConjugeRepEspolio       = p.RgConjugeRepEspolio,
                NacConjugeRepEspolio      = p.NacConjugeRepEspolio,
                ProfConjugeRepEspolio     = p.ProfConjugeRepEspolio,
                NomePaiConjugeRepEspolio  = p.NomePaiConjugeRepEspolio,
                NomeMaeConjugeRepEspolio  = p.NomeMaeConjugeRepEspolio,
            };
    }
}
