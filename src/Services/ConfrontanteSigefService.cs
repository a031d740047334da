/*
 * Finds the distinct neighbouring parcels recorded on the segments of an edited parcel and turns
 * each one into a saved neighbour record with its owners. The flow runs in order: read the
 * neighbour data per segment, remove any record that points at the edited parcel itself, and skip
 * parcels that belong to the property's own glebas. For each remaining neighbour, it resolves the
 * drawing object and reads its registry properties, falling back to the segment data when they are
 * absent. It then saves the record, replaces its owners and syncs it back to the drawing. Any
 * early failure returns an all-zero summary rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    /// <summary>
    /// Detecta e popula confrontantes de uma parcela a partir da amarração SIGEF
    /// presente em <c>Civil3DParcels.Confrontante</c>.
    ///
    /// Para cada <c>DadosConfrontante</c> único encontrado nos alinhamentos da
    /// parcela sendo editada, cria (ou atualiza) um <see cref="Confrontante"/>
    /// com nome+matrícula+cartório lidos da propriedade SIGEF da parcela
    /// confrontante e contabiliza os segmentos correspondentes ao confrontante.
    /// </summary>
    public static class ConfrontanteSigefService
    {
        /// <summary>
        /// Counts returned to the caller: records inserted, existing records rewritten, and
        /// segments whose neighbour was processed in this run.
        /// </summary>
        public sealed record ResumoDeteccao(int Criados, int Atualizados, int SegmentosVinculados);

        /// <summary>
        /// Detecta e popula confrontantes da parcela.
        ///
        /// <para><b>Limpeza pra trás</b>: ao clicar em "Detectar/atualizar pelo SIGEF",
        /// removemos primeiro quaisquer confrontantes cujo <c>DwgHandle</c> seja o
        /// handle da parcela sendo editada — é assim que detectamos quando o
        /// confrontante de uma leitura anterior virou o próprio imóvel alvo.</para>
        ///
        /// <para>Parcelas confrontantes que já são glebas do mesmo imóvel são ignoradas.</para>
        /// </summary>
        public static ResumoDeteccao DetectarEPopular(int imovelId, ObjectId parcelId,
            List<(double x, double y)> coordenadas)
        {
            int criados = 0, atualizados = 0, vinculados = 0;
            // An invalid property id, a null parcel or fewer than three vertices (not enough for a
            // closed parcel) ends the run before any database or drawing access.
            if (imovelId <= 0 || parcelId.IsNull || coordenadas.Count < 3)
                return new(0, 0, 0);

            // Lê os confrontantes da parcela alvo (um por segmento).
            Dictionary<int, DadosConfrontante> confrontantes;
            try
            {
                // The result is keyed by segment index, and several segments can name the same
                // neighbour. Any exception from the reader is swallowed and yields an empty
                // summary.
                confrontantes = CivilReader.LerConfrontantesPorSegmento(parcelId, coordenadas);
            }
            catch
            {
                return new(0, 0, 0);
            }

            // Pega uma vez cada parcela confrontante única (chaveada pelo
            // handle do DWG).
            var unicasPorHandle = confrontantes.Values
                .Where(d => !string.IsNullOrWhiteSpace(d.DwgHandle))
                .GroupBy(d => d.DwgHandle!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First());

            // With no active document there is no drawing to resolve handles against, so nothing
            // is written.
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument?.Database;
            if (db is null) return new(0, 0, 0);

            // 1) Limpeza pra trás: remove confrontantes do mesmo imóvel cujo
            //    DwgHandle seja exatamente o handle da parcela sendo editada (caso
            //    "auto-vizinha" — travessia que virou o próprio imóvel).
            string handleParcelaAtual = "";
            // If reading the handle throws, the string stays empty. The cleanup is then skipped
            // and no gleba is excluded by the comparison below.
            try { handleParcelaAtual = parcelId.Handle.ToString(); } catch { /* fallback */ }

            if (!string.IsNullOrWhiteSpace(handleParcelaAtual))
            {
                try
                {
                    // Only the record of this property whose stored handle equals the edited
                    // parcel's handle is removed.
                    var auto = DatabaseService.ObterConfrontantePorHandle(imovelId, handleParcelaAtual);
                    if (auto != null)
                    {
                        // Vertex links to the record are cleared before the record itself is
                        // deleted, so no vertex is left pointing at the removed id.
                        DatabaseService.LimparConfrontanteIdDosVertices(auto.Id);
                        DatabaseService.DeletarConfrontante(auto.Id);
                    }
                }
                catch (Exception ex)
                {
                    // A cleanup failure is only logged, and detection continues with whatever
                    // records remain.
                    PluginLogger.Erro("DetectarEPopular: limpeza pra trás falhou", ex);
                }
            }

            var glebasDoImovel = DatabaseService.ListarGlebas(imovelId);

            // The set holds the handles of the property's own glebas, excluding the edited parcel,
            // compared case-insensitively. For example, glebas "1A2" and "1a3" with the current
            // parcel "1A2" leave only "1a3" in the set, so a neighbour with handle "1A3" is
            // skipped.
            var handlesGlebasDoImovel = new HashSet<string>(
                glebasDoImovel
                    .Where(g => !string.IsNullOrWhiteSpace(g.DwgHandle) &&
                                !string.Equals(g.DwgHandle, handleParcelaAtual, StringComparison.OrdinalIgnoreCase))
                    .Select(g => g.DwgHandle!),
                StringComparer.OrdinalIgnoreCase);

            foreach (var (handle, dados) in unicasPorHandle)
            {
                // Neighbours that are glebas of the same property are not turned into neighbour
                // records and are not counted.
                if (handlesGlebasDoImovel.Contains(handle)) continue;

                ObjectId parcelaConfId = ObjectId.Null;
                try
                {
                    // The stored handle is hexadecimal text. For example, "2A3F" parses to 10815.
                    // Non-hex text throws and is caught below, and a handle that is not in the
                    // drawing makes TryGetObjectId return false. Either way the neighbour is
                    // skipped.
                    long intVal = Convert.ToInt64(handle, 16);
                    if (!db.TryGetObjectId(new Handle(intVal), out parcelaConfId))
                        continue;
                    if (parcelaConfId.IsNull) continue;
                }
                catch
                {
                    continue;
                }

                // Lê a propriedade SIGEF da parcela confrontante (CNS, matrícula, nome,
                // código da parcela).
                (Imovel Info,
                 List<Proprietario>? Proprietarios,
                 string? CodigoParcela,
                 string? AreaParcela)? lido = null;
                // A failure here leaves the value null, and the else branch below then fills the
                // record from the segment data alone.
                try { lido = PropertySetService.ImportarDoCivil(parcelaConfId); }
                catch { /* parcela pode não ter as props SIGEF mas reter handle */ }

                // Looking up by property id and handle means a rerun updates the same neighbour
                // record instead of inserting a duplicate.
                var conf = DatabaseService.ObterConfrontantePorHandle(imovelId, handle);
                bool novo = conf == null;
                if (conf == null)
                {
                    conf = new Confrontante
                    {
                        ImovelId = imovelId,
                        DwgHandle = handle,
                    };
                }

                if (lido != null)
                {
                    // A blank name in the registry properties falls back to the parcel name
                    // carried on the segment data, and then to an empty string.
                    conf.NomeImovel       = string.IsNullOrWhiteSpace(lido.Value.Info.NomeImovel)
                        ? dados.NomeParcela ?? "" : lido.Value.Info.NomeImovel;
                    conf.NumeroRegistro   = lido.Value.Info.NumeroDocumento ?? "";
                    // A blank document type defaults to "Matrícula", the same default used when no
                    // properties could be read.
                    conf.TipoRegistro     = string.IsNullOrWhiteSpace(lido.Value.Info.TipoDocumento)
                        ? "Matrícula" : lido.Value.Info.TipoDocumento;
                    conf.CnsCartorio      = lido.Value.Info.CnsCartorio ?? "";
                    conf.Comarca          = lido.Value.Info.ComarcaCartorio ?? "";
                    conf.NumeroCcir       = lido.Value.Info.NumeroCcir ?? "";
                    conf.CodigoSigef      = lido.Value.CodigoParcela ?? "";
                    conf.AreaSgl          = lido.Value.AreaParcela ?? "";
                }
                else
                {
                    // Every registry field is reset, so values saved by an earlier successful read
                    // are overwritten with empty strings when the properties are now unreadable.
                    conf.NomeImovel       = dados.NomeParcela ?? "";
                    conf.NumeroRegistro   = "";
                    conf.TipoRegistro     = "Matrícula";
                    conf.CnsCartorio      = "";
                    conf.Comarca          = "";
                    conf.NumeroCcir       = "";
                    conf.CodigoSigef      = "";
                    conf.AreaSgl          = "";
                }

                // All saves run inside the scope returned by Suprimir. The drawing sync is called
                // once, explicitly, after the scope is disposed.
                using (PsetSyncService.Suprimir())
                {
                    // Owner rows are keyed by conf.Id, so the record is saved before any owner is
                    // written.
                    DatabaseService.SalvarConfrontante(conf);
                    if (novo) criados++; else atualizados++;

                    // Recarrega os proprietários do confrontante existente/ novo
                    DatabaseService.DeletarTodosProprietariosConfrontante(conf.Id);
                    if (lido != null)
                    {
                        var props = lido.Value.Proprietarios;
                        if (props != null)
                        {
                            foreach (var p in props)
                            {
                                // Owners with a blank name are dropped and never saved.
                                if (string.IsNullOrWhiteSpace(p.Nome)) continue;
                                DatabaseService.SalvarConfrontanteProprietario(MapearProprietarioParaConfrontante(conf.Id, p));
                            }
                        }
                    }
                }

                PsetSyncService.SincronizarConfrontanteParaCivil(conf.Id);
                // Adds the number of segments bordering this neighbour. For example, a neighbour
                // named on segments 2, 3 and 5 adds 3.
                vinculados += confrontantes.Values.Count(d =>
                    string.Equals(d.DwgHandle, handle, StringComparison.OrdinalIgnoreCase));
            }

            return new(criados, atualizados, vinculados);
        }

        /// <summary>Copia campos do <see cref="Proprietario"/> para <see cref="ConfrontanteProprietario"/>.</summary>
        internal static ConfrontanteProprietario MapearProprietarioParaConfrontante(int confId, Proprietario p)
        {
            // The new owner row is bound to the given neighbour id, and every other field comes
            // from the shared copy routine.
            var dest = new ConfrontanteProprietario { ConfrontanteId = confId };
            AtualizarConfrontanteProprietario(dest, p);
            return dest;
        }

        /// <summary>
        /// Overwrites every listed field of dest from p, applying defaults only to Tipo and
        /// TipoRepresentacao. This lets the same routine serve both new rows and edits of existing
        /// rows.
        /// </summary>
        internal static void AtualizarConfrontanteProprietario(ConfrontanteProprietario dest, Proprietario p)
        {
            // A blank owner type defaults to "PF". Every other field is copied as is, including
            // null or empty values.
            dest.Tipo              = string.IsNullOrWhiteSpace(p.Tipo) ? "PF" : p.Tipo;
            dest.Ordem             = p.Ordem;
            dest.Responsavel       = p.Responsavel;
            dest.Nome              = p.Nome;
            dest.Cpf               = p.Cpf;
            dest.Rg                = p.Rg;
            dest.Nacionalidade     = p.Nacionalidade;
            dest.Endereco          = p.Endereco;
            dest.EstadoCivil       = p.EstadoCivil;
            dest.Profissao         = p.Profissao;
            dest.NomePai           = p.NomePai;
            dest.NomeMae           = p.NomeMae;
            dest.RegimeBens        = p.RegimeBens;
            dest.NomeConjuge       = p.NomeConjuge;
            dest.CpfConjuge        = p.CpfConjuge;
            dest.RgConjuge         = p.RgConjuge;
            dest.NacionalidadeConjuge = p.NacionalidadeConjuge;
            dest.ProfissaoConjuge     = p.ProfissaoConjuge;
            dest.NomePaiConjuge       = p.NomePaiConjuge;
            dest.NomeMaeConjuge       = p.NomeMaeConjuge;
            dest.Cnpj              = p.Cnpj;
            dest.RepresentanteLegal = p.RepresentanteLegal;
            dest.CpfRepresentante   = p.CpfRepresentante;
            dest.RgRepresentante    = p.RgRepresentante;
            dest.CargoRepresentante = p.CargoRepresentante;
            dest.NacionalidadeRepresentante = p.NacionalidadeRepresentante;
            dest.ProfissaoRepresentante     = p.ProfissaoRepresentante;
            dest.EstadoCivilRepresentante   = p.EstadoCivilRepresentante;
            dest.EnderecoRepresentante      = p.EnderecoRepresentante;
            dest.NomePaiRepresentante        = p.NomePaiRepresentante;
            dest.NomeMaeRepresentante        = p.NomeMaeRepresentante;
            dest.RegimeBensRepresentante         = p.RegimeBensRepresentante;
            dest.ConjugeRepresentante           = p.ConjugeRepresentante;
            dest.CpfConjugeRepresentante        = p.CpfConjugeRepresentante;
            dest.RgConjugeRepresentante         = p.RgConjugeRepresentante;
            dest.NacConjugeRepresentante        = p.NacConjugeRepresentante;
            dest.ProfConjugeRepresentante       = p.ProfConjugeRepresentante;
            dest.NomePaiConjugeRep              = p.NomePaiConjugeRep;
            dest.NomeMaeConjugeRep              = p.NomeMaeConjugeRep;
            dest.Falecido          = p.Falecido;
            // A blank representation type defaults to "INVENTARIANTE", and the estate
            // representative's fields below are copied unchanged.
            dest.TipoRepresentacao = string.IsNullOrWhiteSpace(p.TipoRepresentacao)
                ? "INVENTARIANTE" : p.TipoRepresentacao;
            dest.NomeRepEspolio     = p.NomeRepEspolio;
            dest.CpfRepEspolio      = p.CpfRepEspolio;
            dest.RgRepEspolio       = p.RgRepEspolio;
            dest.NacionalidadeRepEspolio = p.NacionalidadeRepEspolio;
            dest.ProfissaoRepEspolio     = p.ProfissaoRepEspolio;
            dest.EstadoCivilRepEspolio   = p.EstadoCivilRepEspolio;
            dest.EnderecoRepEspolio      = p.EnderecoRepEspolio;
            dest.NomePaiRepEspolio        = p.NomePaiRepEspolio;
            dest.NomeMaeRepEspolio        = p.NomeMaeRepEspolio;
            dest.RegimeBensRepEspolio         = p.RegimeBensRepEspolio;
            dest.ConjugeRepEspolio           = p.ConjugeRepEspolio;
            dest.CpfConjugeRepEspolio        = p.CpfConjugeRepEspolio;
            dest.RgConjugeRepEspolio         = p.RgConjugeRepEspolio;
            dest.NacConjugeRepEspolio        = p.NacConjugeRepEspolio;
            dest.ProfConjugeRepEspolio       = p.ProfConjugeRepEspolio;
            dest.NomePaiConjugeRepEspolio    = p.NomePaiConjugeRepEspolio;
            dest.NomeMaeConjugeRepEspolio    = p.NomeMaeConjugeRepEspolio;
        }
    }
}
