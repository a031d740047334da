/*
 * Pushes property, neighbour and owner data from the local database into the property sets of
 * Civil 3D parcels, and pulls non-blank set values back into the database. Each record reaches its
 * parcel through a hex DWG handle, which TryResolverParcela looks up in the active drawing;
 * records without a resolvable handle are skipped. Every public method catches and logs its own
 * failures. Pulls run inside Suprimir, so any sync reached on the same thread while they save
 * returns immediately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    public static class PsetSyncService
    {
        /// <summary>
        /// [ThreadStatic] gives each thread its own depth, so suppression on one thread never
        /// blocks syncs on another. Nested scopes need as many disposals before syncs resume.
        /// </summary>
        [ThreadStatic] private static int _suprimidoContador;

        /// <summary>
        /// Each call raises the depth by one, and only disposing the returned object lowers it. A
        /// scope that is never disposed leaves every sync on this thread off.
        /// </summary>
        public static IDisposable Suprimir()
        {
            _suprimidoContador++;
            return new Reativador();
        }

        private static bool Suprimido => _suprimidoContador > 0;

        // ─────────────────────────────────────────────────────────────
        // SIGEF (imovel) → Civil 3D
        // ─────────────────────────────────────────────────────────────

        public static void SincronizarImovelParaCivil(int imovelId)
        {
            // An id of zero or below is treated as an unsaved record and ignored.
            if (Suprimido || imovelId <= 0) return;
            try
            {
                var imovel = DatabaseService.ObterImovel(imovelId);
                if (imovel == null) return;
                var proprietarios = DatabaseService.ListarProprietarios(imovelId);
                // With no NomeImovel, NumeroDocumento or CnsCartorio and no owners, there is
                // nothing to export, so no parcel is touched.
                if (string.IsNullOrWhiteSpace(imovel.NomeImovel)
                    && string.IsNullOrWhiteSpace(imovel.NumeroDocumento)
                    && string.IsNullOrWhiteSpace(imovel.CnsCartorio)
                    && (proprietarios == null || proprietarios.Count == 0))
                    return;

                var glebas = DatabaseService.ListarGlebas(imovelId);
                // Each gleba has its own parcel. A gleba with a blank handle, or one not found in
                // the active drawing, is skipped and the rest continue.
                foreach (var gleba in glebas)
                {
                    if (string.IsNullOrWhiteSpace(gleba.DwgHandle)) continue;
                    if (!TryResolverParcela(gleba.DwgHandle, out var parcelId)) continue;

                    // Subset de proprietarios vinculados a este imovel
                    // pra esta gleba. Se nao ha vinculos (imovel legado),
                    // exporta todos os imovel-level como antes.
                    var listaParaCivil = proprietarios;
                    try
                    {
                        // Links narrow the export. If owners 1, 2 and 3 belong to the property but
                        // only 2 is linked to this gleba, only owner 2 reaches its parcel. With no
                        // links, or a failing lookup, all owners are sent.
                        var idsVinculados = DatabaseService.ListarProprietariosGleba(gleba.Id);
                        if (idsVinculados.Count > 0)
                        {
                            listaParaCivil = proprietarios.Where(p => idsVinculados.Contains(p.Id)).ToList();
                        }
                    }
                    catch { }

                    // Failures are logged per gleba and the loop moves on, so one bad parcel does
                    // not stop the others.
                    try { PropertySetService.ExportarParaCivil(imovel, listaParaCivil, parcelId); }
                    catch (Exception ex) { PluginLogger.Erro($"PsetSync: ExportarParaCivil falhou (gleba {gleba.Id})", ex); }
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Erro("PsetSync.SincronizarImovelParaCivil", ex);
            }
        }

        public static void SincronizarConfrontanteParaCivil(int confrontanteId)
        {
            if (Suprimido || confrontanteId <= 0) return;
            try
            {
                var conf = DatabaseService.ObterConfrontante(confrontanteId);
                if (conf == null) return;
                if (string.IsNullOrWhiteSpace(conf.DwgHandle)) return;
                // The parcel is resolved before owners are loaded, so a handle that is no longer
                // in the drawing costs no owner query.
                if (!TryResolverParcela(conf.DwgHandle, out var parcelId)) return;

                var proprietarios = DatabaseService.ListarConfrontanteProprietarios(confrontanteId);
                // Same all-blank rule as for rural properties, with NumeroRegistro in place of
                // NumeroDocumento.
                if (string.IsNullOrWhiteSpace(conf.NomeImovel)
                    && string.IsNullOrWhiteSpace(conf.NumeroRegistro)
                    && string.IsNullOrWhiteSpace(conf.CnsCartorio)
                    && (proprietarios == null || proprietarios.Count == 0))
                    return;

                try { PropertySetService.ExportarConfrontanteParaCivil(conf, proprietarios, parcelId); }
                catch (Exception ex) { PluginLogger.Erro($"PsetSync: ExportarConfrontanteParaCivil falhou (conf {confrontanteId})", ex); }
            }
            catch (Exception ex)
            {
                PluginLogger.Erro("PsetSync.SincronizarConfrontanteParaCivil", ex);
            }
        }

        // ─────────────────────────────────────────────────────────────
        // URBANO (imoveis_urbanos / confrontantes_urbanos) → Civil 3D
        // ─────────────────────────────────────────────────────────────

        public static void SincronizarImovelUrbanoParaCivil(int imovelUrbanoId)
        {
            if (Suprimido || imovelUrbanoId <= 0) return;
            try
            {
                var imovel = DatabaseService.ObterImovelUrbano(imovelUrbanoId);
                if (imovel == null) return;
                if (string.IsNullOrWhiteSpace(imovel.DwgHandle)) return;
                // An urban property has a single parcel, whose handle is stored on the record
                // itself rather than per gleba.
                if (!TryResolverParcela(imovel.DwgHandle, out var parcelId)) return;

                var proprietarios = DatabaseService.ListarProprietariosUrbanos(imovelUrbanoId);
                if (string.IsNullOrWhiteSpace(imovel.NomeImovel)
                    && string.IsNullOrWhiteSpace(imovel.NumeroDocumento)
                    && string.IsNullOrWhiteSpace(imovel.CnsCartorio)
                    && (proprietarios == null || proprietarios.Count == 0))
                    return;

                try { PropertySetUrbanoService.ExportarImovelUrbanoParaCivil(imovel, proprietarios, parcelId); }
                catch (Exception ex) { PluginLogger.Erro($"PsetSync: ExportarImovelUrbanoParaCivil falhou (im_urb {imovelUrbanoId})", ex); }
            }
            catch (Exception ex)
            {
                PluginLogger.Erro("PsetSync.SincronizarImovelUrbanoParaCivil", ex);
            }
        }

        public static void SincronizarConfrontanteUrbanoParaCivil(int confUrbId)
        {
            if (Suprimido || confUrbId <= 0) return;
            try
            {
                var conf = DatabaseService.ObterConfrontanteUrbano(confUrbId);
                if (conf == null) return;
                // Confrontante urbano
                // armazena o mesmo formato do harvest em mapas/savers (handle nivel-edge
                // OU 'AL:uuid'). Como confrontantes_urbanos nao tem coluna alinhamento_id,
                // o parse estruturado seria via JSON do handle — extra-complexo pra um
                // path que e raro (promover confrontante pra imovel urbano). Pulamos
                // quando e alinhamento.
                if (string.IsNullOrWhiteSpace(conf.DwgHandle)
                    || conf.DwgHandle.StartsWith("AL:", StringComparison.OrdinalIgnoreCase))
                    return;
                if (!TryResolverParcela(conf.DwgHandle, out var parcelId)) return;

                var proprietarios = DatabaseService.ListarConfrontanteProprietariosUrbanos(confUrbId);

                // The neighbour is copied into a transient ImovelUrbano so the urban export can
                // write it. A null TipoRegistro becomes "Matrícula" and other nulls become empty
                // strings. There is no all-blank check here, so an empty record still reaches the
                // export.
                var imovelUrb = new ImovelUrbano
                {
                    NomeImovel = conf.NomeImovel ?? "",
                    NumeroDocumento = conf.NumeroRegistro ?? "",
                    TipoDocumento = conf.TipoRegistro ?? "Matrícula",
                    CnsCartorio = conf.CnsCartorio ?? "",
                    ComarcaCartorio = conf.Comarca ?? "",
                };
                var donos = new List<ProprietarioUrbano>();
                // Each neighbour owner is mapped to the urban owner type the export takes.
                foreach (var cp in proprietarios)
                    donos.Add(ConfrontanteUrbanoService.MapearConfrontanteProprietarioParaUrbano(cp));

                try { PropertySetUrbanoService.ExportarImovelUrbanoParaCivil(imovelUrb, donos, parcelId); }
                catch (Exception ex) { PluginLogger.Erro($"PsetSync: ExportarImovelUrbanoParaCivil (confronte_urb {confUrbId}) falhou", ex); }
            }
            catch (Exception ex)
            {
                PluginLogger.Erro("PsetSync.SincronizarConfrontanteUrbanoParaCivil", ex);
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Civil 3D → SIGEF (paridade urbana)
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Le TS_SIGEF dos Parts vinculados ao imovel rural e sobrescreve no
        /// registro SQLite os campos que o PSet traz preenchidos. SIGEF e SGL
        /// sao gravados por gleba.
        /// </summary>
        public static void SincronizarImovelDoCivil(int imovelId)
        {
            if (Suprimido || imovelId <= 0) return;
            try
            {
                var imovel = DatabaseService.ObterImovel(imovelId);
                if (imovel == null) return;
                var glebas = DatabaseService.ListarGlebas(imovelId);
                // A property without glebas has no parcel to read from, so nothing changes.
                if (glebas.Count == 0) return;

                // While this scope is open, any sync reached from SalvarGleba or SalvarImovel on
                // this thread returns at once.
                using (Suprimir())
                {
                    bool algumCampoGravado = false;
                    foreach (var gleba in glebas)
                    {
                        if (string.IsNullOrWhiteSpace(gleba.DwgHandle)) continue;
                        if (!TryResolverParcela(gleba.DwgHandle, out var parcelId)) continue;

                        (Imovel? imovel, System.Collections.Generic.List<Proprietario>? props, string? sigefPSet, string? sglPSet)? psetData = null;
                        // A parcel whose set cannot be read, or that has no set, is skipped, and
                        // the remaining glebas are still read.
                        try { psetData = PropertySetService.ImportarDoCivil(parcelId); }
                        catch { continue; }
                        if (psetData is null) continue;

                        // Campos do imovel pai (globais a imovel)
                        var impPSet = psetData.Value.imovel!;
                        // Sobrescrita quando PSet retorna valor não-vazio: Civil 3D é autoritativo
                        // pós-sync. Prioridade Civil 3D sobre SQLite pós-sync.
                        if (!string.IsNullOrWhiteSpace(impPSet.NomeImovel))   { imovel.NomeImovel = impPSet.NomeImovel; }
                        if (!string.IsNullOrWhiteSpace(impPSet.NumeroDocumento)) { imovel.NumeroDocumento = impPSet.NumeroDocumento; }
                        if (!string.IsNullOrWhiteSpace(impPSet.TipoDocumento))   { imovel.TipoDocumento = impPSet.TipoDocumento; }
                        if (!string.IsNullOrWhiteSpace(impPSet.CnsCartorio))     { imovel.CnsCartorio = impPSet.CnsCartorio; }
                        if (!string.IsNullOrWhiteSpace(impPSet.ComarcaCartorio))  { imovel.ComarcaCartorio = impPSet.ComarcaCartorio; }
                        if (!string.IsNullOrWhiteSpace(impPSet.NumeroCcir))       { imovel.NumeroCcir = impPSet.NumeroCcir; }
                        if (!string.IsNullOrWhiteSpace(impPSet.MunicipioUf))      { imovel.MunicipioUf = impPSet.MunicipioUf; }
                        if (!string.IsNullOrWhiteSpace(impPSet.Localidade))       { imovel.Localidade = impPSet.Localidade; }
                        // The flag is set for every gleba whose set was read, even if all its
                        // fields were blank. Blank values never clear data. When several glebas
                        // carry a field, the last one read wins: "A" then "B" saves "B".
                        algumCampoGravado = true;

                        // SIGEF + SGL são per-gleba (cada Part tem os seus)
                        bool glebaTocada = false;
                        // The SIGEF code and the SGL area belong to the gleba, which is saved only
                        // when at least one of them was non-blank.
                        if (!string.IsNullOrWhiteSpace(psetData.Value.sigefPSet)) { gleba.CodigoSigef = psetData.Value.sigefPSet; glebaTocada = true; }
                        if (!string.IsNullOrWhiteSpace(psetData.Value.sglPSet))   { gleba.AreaSgl = psetData.Value.sglPSet; glebaTocada = true; }
                        if (glebaTocada) DatabaseService.SalvarGleba(gleba);
                    }
                    // The property is saved once, after all glebas, holding the merged values.
                    if (algumCampoGravado) DatabaseService.SalvarImovel(imovel);
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Erro("PsetSync.SincronizarImovelDoCivil", ex);
            }
        }

        public static void SincronizarConfrontanteDoCivil(int confrontanteId)
        {
            if (Suprimido || confrontanteId <= 0) return;
            try
            {
                var conf = DatabaseService.ObterConfrontante(confrontanteId);
                if (conf == null) return;
                if (string.IsNullOrWhiteSpace(conf.DwgHandle)) return;
                if (!TryResolverParcela(conf.DwgHandle, out var parcelId)) return;

                using (Suprimir())
                {
                    (Imovel? imovel, System.Collections.Generic.List<Proprietario>? props, string? sigefPSet, string? sglPSet)? psetData = null;
                    // A set that cannot be read, or is absent, ends the pull with nothing saved
                    // and no owner merge.
                    try { psetData = PropertySetService.ImportarDoCivil(parcelId); }
                    catch { return; }
                    if (psetData is null) return;

                    // Sobrescrita: Civil 3D autoritativo pós-sync.
                    var impPSet = psetData.Value.imovel!;
                    bool anyTocado = false;
                    // Only non-blank values are copied. NumeroDocumento goes into NumeroRegistro
                    // and ComarcaCartorio into Comarca, while MunicipioUf and Localidade are not
                    // carried over to neighbours.
                    if (!string.IsNullOrWhiteSpace(impPSet.NomeImovel))      { conf.NomeImovel = impPSet.NomeImovel;              anyTocado = true; }
                    if (!string.IsNullOrWhiteSpace(impPSet.NumeroDocumento)) { conf.NumeroRegistro = impPSet.NumeroDocumento;      anyTocado = true; }
                    if (!string.IsNullOrWhiteSpace(impPSet.TipoDocumento))   { conf.TipoRegistro = impPSet.TipoDocumento;         anyTocado = true; }
                    if (!string.IsNullOrWhiteSpace(impPSet.CnsCartorio))     { conf.CnsCartorio = impPSet.CnsCartorio;            anyTocado = true; }
                    if (!string.IsNullOrWhiteSpace(impPSet.ComarcaCartorio)) { conf.Comarca = impPSet.ComarcaCartorio;            anyTocado = true; }
                    if (!string.IsNullOrWhiteSpace(impPSet.NumeroCcir))      { conf.NumeroCcir = impPSet.NumeroCcir;              anyTocado = true; }

                    // SIGEF/SGL per-parcel
                    if (!string.IsNullOrWhiteSpace(psetData.Value.sigefPSet)) { conf.CodigoSigef = psetData.Value.sigefPSet; anyTocado = true; }
                    if (!string.IsNullOrWhiteSpace(psetData.Value.sglPSet))   { conf.AreaSgl = psetData.Value.sglPSet;       anyTocado = true; }

                    // The neighbour is saved only if some field was copied, but the owner merge
                    // below runs either way.
                    if (anyTocado) DatabaseService.SalvarConfrontante(conf);

                    // Merge contra confrontante_proprietarios via paridade SIGEF.
                    // Reusa match-por-CPF/CNPJ/Nome da paridade — casa melhor que cast cego
                    // (1-pra-1), protege o lote quando ha N proprietarios e tambem evita
                    // wipe quando CAD traz dados de PF e o existente sao PJ (match falha
                    // as 3 chaves → preserva CNPJ em vez de mistar).
                    MesclarProprietarioConfrontante(conf.Id, psetData.Value.props);
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Erro("PsetSync.SincronizarConfrontanteDoCivil", ex);
            }
        }

        /// <summary>
        /// Aplica o proprietario responsavel do PSet no confrontante.
        /// Match em ordem: CPF → CNPJ → Nome (case-insensitive). Se nao casa em nenhuma
        /// chave, prefere preservar o existente antes de criar duplicata no lote —
        /// registros existentes vem da paridade SIGEF (autoridade primaria), o CAD
        /// pode trazer dados incompletos/divergentes que corromperiam o registro original.
        /// Atualiza <c>Responsavel</c>: o do PSet vira 1 e os outros viram 0 (apenas
        /// um proprietario por confrontante pode ser responsavel).
        /// </summary>
        private static void MesclarProprietarioConfrontante(int
            confrontanteId, List<Proprietario>? propsPSet)
        {
            // A set with no owners leaves the neighbour's owners unchanged.
            if (propsPSet is null || propsPSet.Count == 0) return;
            // The set owner flagged Responsavel is used, or else the first one. A blank name stops
            // the merge.
            var primeiro = propsPSet.FirstOrDefault(p => p.Responsavel) ?? propsPSet[0];
            if (string.IsNullOrWhiteSpace(primeiro.Nome)) return;

            var banco = DatabaseService.ListarConfrontanteProprietarios(confrontanteId);
            var match = EncontrarMatch(banco, primeiro);

            if (match != null)
            {
                // Atualiza o registro existente com os dados do CAD (preenche gaps que
                // a paridade SIGEF nao trouxe — ex: CPF que CAD tem mas SIGEF omitiu).
                ConfrontanteSigefService.AtualizarConfrontanteProprietario(match, primeiro);
                match.Responsavel = true;

                // Example: the database holds A (CPF 111, responsible) and B (CPF 222), and the
                // set's owner has CPF 222. B is updated and made responsible, A is cleared and
                // saved, then B is saved. Other owners are saved only when their flag actually
                // changes.
                foreach (var b in banco)
                {
                    if (b.Id != match.Id && b.Responsavel)
                    {
                        b.Responsavel = false;
                        DatabaseService.SalvarConfrontanteProprietario(b);
                    }
                }
                DatabaseService.SalvarConfrontanteProprietario(match);
                return;
            }

            // Sem match: cria novo so se o DB esta vazio. Se ja tem registros, ignora
            // CAD pra nao duplicar nem corromper o lote de paridade.
            if (banco.Count > 0) return;

            // With no owners in the database, the set's owner becomes the only one, marked
            // responsible.
            var novo = ConfrontanteSigefService.MapearProprietarioParaConfrontante(confrontanteId, primeiro);
            novo.Responsavel = true;
            DatabaseService.SalvarConfrontanteProprietario(novo);
        }

        private static ConfrontanteProprietario? EncontrarMatch(
            List<ConfrontanteProprietario> banco, Proprietario psetProp)
        {
            // A key is tried only when the set owner has it, and database records with that key
            // blank never match. Keys are trimmed and compared ignoring case, and the first record
            // in list order wins.
            string cpfPSet = (psetProp.Cpf ?? "").Trim();
            if (cpfPSet.Length > 0)
            {
                var byCpf = banco.FirstOrDefault(b =>
                    !string.IsNullOrWhiteSpace(b.Cpf)
                    && string.Equals(b.Cpf.Trim(), cpfPSet, StringComparison.OrdinalIgnoreCase));
                if (byCpf != null) return byCpf;
            }

            string cnpjPSet = (psetProp.Cnpj ?? "").Trim();
            if (cnpjPSet.Length > 0)
            {
                var byCnpj = banco.FirstOrDefault(b =>
                    !string.IsNullOrWhiteSpace(b.Cnpj)
                    && string.Equals(b.Cnpj.Trim(), cnpjPSet, StringComparison.OrdinalIgnoreCase));
                if (byCnpj != null) return byCnpj;
            }

            // Fallback por nome só se PSet tem nome.
            string nomePSet = (psetProp.Nome ?? "").Trim();
            if (nomePSet.Length == 0) return null;
            return banco.FirstOrDefault(b =>
                !string.IsNullOrWhiteSpace(b.Nome)
                && string.Equals(b.Nome.Trim(), nomePSet, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Urbano. Le Parts (Area Tag) TS_SIGEF da parcela vinculada e
        /// sobrescreve em imoveis_urbanos os campos que o PSet traz preenchidos,
        /// mesma regra do imovel rural.
        /// </summary>
        public static void SincronizarImovelUrbanoDoCivil(int imovelUrbanoId)
        {
            if (Suprimido || imovelUrbanoId <= 0) return;
            try
            {
                var imovel = DatabaseService.ObterImovelUrbano(imovelUrbanoId);
                if (imovel == null) return;
                if (string.IsNullOrWhiteSpace(imovel.DwgHandle)) return;
                if (!TryResolverParcela(imovel.DwgHandle, out var parcelId)) return;

                // As in the rural pull, SalvarImovelUrbano cannot set off another sync on this
                // thread while this scope is open.
                using (Suprimir())
                {
                    (ImovelUrbano? imovel, System.Collections.Generic.List<ProprietarioUrbano>? props)? psetData = null;
                    try { psetData = PropertySetUrbanoService.ImportarDoCivil(parcelId); }
                    catch { return; }
                    if (psetData is null) return;

                    var impPSet = psetData.Value.imovel!;

                    // Sobrescrita quando PSet retorna valor não-vazio: Civil 3D é autoritativo
                    // pós-sync, simétrico ao imovel rural.
                    bool algumaMudanca = false;
                    // Only these five fields are copied, each only when non-blank, and the record
                    // is saved only if at least one was copied.
                    if (!string.IsNullOrWhiteSpace(impPSet.NomeImovel))      { imovel.NomeImovel = impPSet.NomeImovel; algumaMudanca = true; }
                    if (!string.IsNullOrWhiteSpace(impPSet.NumeroDocumento)) { imovel.NumeroDocumento = impPSet.NumeroDocumento; algumaMudanca = true; }
                    if (!string.IsNullOrWhiteSpace(impPSet.TipoDocumento))   { imovel.TipoDocumento = impPSet.TipoDocumento; algumaMudanca = true; }
                    if (!string.IsNullOrWhiteSpace(impPSet.CnsCartorio))     { imovel.CnsCartorio = impPSet.CnsCartorio; algumaMudanca = true; }
                    if (!string.IsNullOrWhiteSpace(impPSet.ComarcaCartorio)) { imovel.ComarcaCartorio = impPSet.ComarcaCartorio; algumaMudanca = true; }
                    if (algumaMudanca) DatabaseService.SalvarImovelUrbano(imovel);
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Erro("PsetSync.SincronizarImovelUrbanoDoCivil", ex);
            }
        }

        private static bool TryResolverParcela(string dwgHandle, out ObjectId parcelId)
        {
            // parcelId stays ObjectId.Null on every false return.
            parcelId = ObjectId.Null;
            if (string.IsNullOrWhiteSpace(dwgHandle)) return false;
            try
            {
                // Only the active drawing is searched, so with no document open nothing resolves.
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc is null) return false;
                // The stored handle is hex text, so "2A3F" becomes 10815. Non-hex text throws here
                // and ends in false.
                var handleLong = Convert.ToInt64(dwgHandle, 16);
                // Fails when the handle does not exist in this drawing's database.
                if (!doc.Database.TryGetObjectId(new Handle(handleLong), out parcelId)) return false;
                if (parcelId.IsNull) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returned by Suprimir. Disposing it lowers the depth of the current thread.
        /// </summary>
        private sealed class Reativador : IDisposable
        {
            private bool _disposed;
            public void Dispose()
            {
                // Repeated Dispose calls lower the counter only once, and it never drops below
                // zero.
                if (_disposed) return;
                _disposed = true;
                if (_suprimidoContador > 0) _suprimidoContador--;
            }
        }
    }
}
