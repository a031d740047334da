/*
 * Keeps three property set definitions for Civil 3D parcels in line with a fixed field catalogue:
 * property data, a person owner and a company owner. It attaches them to every parcel of every
 * site, and copies records between one parcel and the ImovelUrbano and ProprietarioUrbano models.
 * AplicarAoDesenho runs GarantirDefinicoes, then ColetarDefinicoes, then AplicarDefinicoes for
 * each parcel, all in one locked transaction. Export and import work on a single parcel id through
 * BuscarPropertySet, ObterOuAnexar, SetValor and GetValor, which swallow most errors. The only
 * shared state is the static read-only catalogues. Export throws unless the apply step has already
 * created the property data definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Aec.DatabaseServices;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Models;
using TopoSuite.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using DataType = Autodesk.Aec.PropertyData.DataType;

namespace TopoSuite.Services
{
    /// <summary>
    /// Stateless service: every public method opens its own document lock and transaction on the
    /// active document, so callers need not hold either.
    /// </summary>
    public static class PropertySetUrbanoService
    {
        /// <summary>
        /// Definition names looked up in the drawing's property set dictionary; BuscarPropertySet
        /// matches them after trimming and ignoring case.
        /// </summary>
        public const string GRP_IMOVEL_URBANO = "DADOS DO IMOVEL URBANO";
        public const string GRP_PF_URBANO = "PROPRIET\u00c1RIO_PF_URBANO";
        public const string GRP_PJ_URBANO = "PROPRIET\u00c1RIO_PJ_URBANO";

        /// <summary>
        /// Property field names, including their numeric prefix, must match the catalogue below
        /// exactly (apart from case), because GarantirDefinicoes deletes any property whose name is
        /// not listed there.
        /// </summary>
        internal const string F_U_NOME_IMOVEL = "01-NOME_DO_IMOVEL";
        internal const string F_U_NUM_REGISTRO = "02-NUMERO_REGISTRO";
        internal const string F_U_TIPO_REGISTRO = "03-TIPO_REGISTRO";
        internal const string F_U_CNS_CARTORIO = "04-CNS_CARTORIO";
        internal const string F_U_COMARCA = "05-COMARCA";
        internal const string F_U_MUNICIPIO = "06-MUNICIPIO";
        internal const string F_U_UF = "07-UF";
        internal const string F_U_ENDERECO = "08-ENDERECO";
        internal const string F_U_INSCRICAO_MUNIC = "09-INSCRICAO_MUNICIPAL";
        internal const string F_U_OBSERVACOES = "10-OBSERVACOES";
        internal const string F_U_TIPO_PROP = "11-TIPO_PROPRIET\u00c1RIO";

        /// <summary>
        /// Person owner fields: the owner, then the spouse, then a representative and that
        /// representative's spouse; PreencherPF writes the representative fields only when the
        /// owner is marked deceased.
        /// </summary>
        internal const string F_PFU_NOME = "01-NOME";
        internal const string F_PFU_CPF = "02-CPF";
        internal const string F_PFU_RG = "03-RG";
        internal const string F_PFU_PROFISSAO = "04-PROFISSAO";
        internal const string F_PFU_ESTADO_CIVIL = "05-ESTADO_CIVIL";
        internal const string F_PFU_REGIME_BENS = "06-REGIME_BENS";
        internal const string F_PFU_ENDERECO = "07-ENDERECO";
        internal const string F_PFU_NOME_PAI = "08-NOME_PAI";
        internal const string F_PFU_NOME_MAE = "09-NOME_MAE";
        internal const string F_PFU_NACIONALIDADE = "10-NACIONALIDADE";
        internal const string F_PFU_FALECIDO = "11-FALECIDO";
        internal const string F_PFU_CONJUGE = "12-CONJUGE_NOME";
        internal const string F_PFU_CPF_CONJ = "13-CONJUGE_CPF";
        internal const string F_PFU_RG_CONJ = "14-CONJUGE_RG";
        internal const string F_PFU_PROF_CONJUGE = "15-CONJUGE_PROFISSAO";
        internal const string F_PFU_PAI_CONJUGE = "16-CONJUGE_NOME_PAI";
        internal const string F_PFU_MAE_CONJUGE = "17-CONJUGE_NOME_MAE";
        internal const string F_PFU_NAC_CONJUGE = "18-CONJUGE_NACIONALIDADE";
        internal const string F_PFU_TIPO_REP = "19-REP_TIPO";
        internal const string F_PFU_NOME_REP = "20-REP_NOME";
        internal const string F_PFU_CPF_REP = "21-REP_CPF";
        internal const string F_PFU_RG_REP = "22-REP_RG";
        internal const string F_PFU_PROF_REP = "23-REP_PROFISSAO";
        internal const string F_PFU_EC_REP = "24-REP_ESTADO_CIVIL";
        internal const string F_PFU_REGIME_REP = "25-REP_REGIME_BENS";
        internal const string F_PFU_END_REP = "26-REP_ENDERECO";
        internal const string F_PFU_PAI_REP = "27-REP_NOME_PAI";
        internal const string F_PFU_MAE_REP = "28-REP_NOME_MAE";
        internal const string F_PFU_NAC_REP = "29-REP_NACIONALIDADE";
        internal const string F_PFU_CONJ_REP = "30-REP_CONJUGE_NOME";
        internal const string F_PFU_CPF_CONJ_REP = "31-REP_CONJUGE_CPF";
        internal const string F_PFU_RG_CONJ_REP = "32-REP_CONJUGE_RG";
        internal const string F_PFU_PROF_CONJ_REP = "33-REP_CONJUGE_PROFISSAO";
        internal const string F_PFU_PAI_CONJ_REP = "34-REP_CONJUGE_NOME_PAI";
        internal const string F_PFU_MAE_CONJ_REP = "35-REP_CONJUGE_NOME_MAE";
        internal const string F_PFU_NAC_CONJ_REP = "36-REP_CONJUGE_NACIONALIDADE";

        /// <summary>
        /// Company owner fields: the company name and tax id, then a legal representative and that
        /// representative's spouse, always written as given.
        /// </summary>
        internal const string F_PJU_RAZAO_SOCIAL = "01-RAZAO_SOCIAL";
        internal const string F_PJU_CNPJ = "02-CNPJ";
        internal const string F_PJU_REPRESENTANTE = "03-REP_NOME";
        internal const string F_PJU_CPF_REP = "04-REP_CPF";
        internal const string F_PJU_RG_REP = "05-REP_RG";
        internal const string F_PJU_CARGO_REP = "06-REP_CARGO";
        internal const string F_PJU_PROF_REP = "07-REP_PROFISSAO";
        internal const string F_PJU_EC_REP = "08-REP_ESTADO_CIVIL";
        internal const string F_PJU_REGIME_REP = "09-REP_REGIME_BENS";
        internal const string F_PJU_END_REP = "10-REP_ENDERECO";
        internal const string F_PJU_PAI_REP = "11-REP_NOME_PAI";
        internal const string F_PJU_MAE_REP = "12-REP_NOME_MAE";
        internal const string F_PJU_NAC_REP = "13-REP_NACIONALIDADE";
        internal const string F_PJU_CONJ_REP = "14-REP_CONJUGE_NOME";
        internal const string F_PJU_CPF_CONJ_REP = "15-REP_CONJUGE_CPF";
        internal const string F_PJU_RG_CONJ_REP = "16-REP_CONJUGE_RG";
        internal const string F_PJU_PROF_CONJ_REP = "17-REP_CONJUGE_PROFISSAO";
        internal const string F_PJU_PAI_CONJ_REP = "18-REP_CONJUGE_NOME_PAI";
        internal const string F_PJU_MAE_CONJ_REP = "19-REP_CONJUGE_NOME_MAE";
        internal const string F_PJU_NAC_CONJ_REP = "20-REP_CONJUGE_NACIONALIDADE";

        /// <summary>
        /// Names whose definitions ColetarDefinicoes resolves to ids; attachment order follows this
        /// set's enumeration order.
        /// </summary>
        private static readonly HashSet<string> PsdsParcelaUrbano = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            GRP_IMOVEL_URBANO,
            GRP_PF_URBANO,
            GRP_PJ_URBANO
        };

        /// <summary>
        /// Single source of truth for each group's fields, used to create definitions, repair
        /// existing ones and blank a group. Removing or renaming an entry here makes the next apply
        /// delete that property from existing drawings.
        /// </summary>
        private static readonly Dictionary<string, List<string>> CamposEsperadosUrbanos
            = new Dictionary<string, List<string>>
            {
                [GRP_IMOVEL_URBANO] = new List<string>
                {
                    F_U_NOME_IMOVEL, F_U_NUM_REGISTRO, F_U_TIPO_REGISTRO, F_U_CNS_CARTORIO,
                    F_U_COMARCA, F_U_MUNICIPIO, F_U_UF, F_U_ENDERECO,
                    F_U_INSCRICAO_MUNIC, F_U_OBSERVACOES, F_U_TIPO_PROP,
                },
                [GRP_PF_URBANO] = new List<string>
                {
                    F_PFU_NOME, F_PFU_CPF, F_PFU_RG, F_PFU_PROFISSAO, F_PFU_ESTADO_CIVIL,
                    F_PFU_REGIME_BENS, F_PFU_ENDERECO, F_PFU_NOME_PAI, F_PFU_NOME_MAE,
                    F_PFU_NACIONALIDADE, F_PFU_FALECIDO,
                    F_PFU_CONJUGE, F_PFU_CPF_CONJ, F_PFU_RG_CONJ, F_PFU_PROF_CONJUGE,
                    F_PFU_PAI_CONJUGE, F_PFU_MAE_CONJUGE, F_PFU_NAC_CONJUGE,
                    F_PFU_TIPO_REP, F_PFU_NOME_REP, F_PFU_CPF_REP, F_PFU_RG_REP, F_PFU_PROF_REP,
                    F_PFU_EC_REP, F_PFU_REGIME_REP, F_PFU_END_REP, F_PFU_PAI_REP, F_PFU_MAE_REP,
                    F_PFU_NAC_REP, F_PFU_CONJ_REP, F_PFU_CPF_CONJ_REP, F_PFU_RG_CONJ_REP,
                    F_PFU_PROF_CONJ_REP, F_PFU_PAI_CONJ_REP, F_PFU_MAE_CONJ_REP, F_PFU_NAC_CONJ_REP,
                },
                [GRP_PJ_URBANO] = new List<string>
                {
                    F_PJU_RAZAO_SOCIAL, F_PJU_CNPJ, F_PJU_REPRESENTANTE, F_PJU_CPF_REP,
                    F_PJU_RG_REP, F_PJU_CARGO_REP, F_PJU_PROF_REP, F_PJU_EC_REP,
                    F_PJU_REGIME_REP, F_PJU_END_REP, F_PJU_PAI_REP, F_PJU_MAE_REP,
                    F_PJU_NAC_REP, F_PJU_CONJ_REP, F_PJU_CPF_CONJ_REP, F_PJU_RG_CONJ_REP,
                    F_PJU_PROF_CONJ_REP, F_PJU_PAI_CONJ_REP, F_PJU_MAE_CONJ_REP, F_PJU_NAC_CONJ_REP,
                },
            };

        // ---------- APLICAR ----------
        public static (int aplicadas, int nomesPreenchidos, Dictionary<string, int> camposRemovidos)
            AplicarAoDesenho()
        {
            // Needs an active drawing that is also a Civil 3D document, since sites and parcels
            // come from CivilApplication.ActiveDocument.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var cdoc = CivilApplication.ActiveDocument;
            var db = doc.Database;

            // aplicadas counts parcels that received at least one new property set; nomesPreenchidos
            // counts parcels whose property name was filled from the parcel name.
            int aplicadas = 0;
            int nomesPreenchidos = 0;
            var removidosPorGrupo = new Dictionary<string, int>();

            // Every change, including definitions created or repaired below, commits together at
            // the end; the early return also commits, so definition work is kept even when no
            // parcel is touched.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // If repair throws, removidosPorGrupo stays the empty dictionary, and changes made before
                // the exception still commit with the rest.
                try
                {
                    removidosPorGrupo = GarantirDefinicoes(tr, db);
                }
                catch { }

                // Only definitions that exist and are not erased are attached; with none, nothing
                // is done to parcels and zero counts are returned.
                var psdIds = ColetarDefinicoes(tr, db);
                if (psdIds.Count == 0)
                {
                    tr.Commit();
                    return (0, 0, removidosPorGrupo);
                }

                // Parcels are reached only through sites, so a parcel outside any site returned
                // here is not visited.
                var siteIds = cdoc.GetSiteIds();
                foreach (ObjectId siteId in siteIds)
                {
                    Site site;
                    // A site that cannot be opened is skipped rather than aborting the whole pass.
                    try { site = tr.GetObject(siteId, OpenMode.ForRead) as Site; }
                    catch { continue; }
                    if (site == null) continue;

                    var parcelIds = site.GetParcelIds();
                    foreach (ObjectId pid in parcelIds)
                    {
                        Entity entity;
                        // Opened for write because the parcel may get new property sets and a
                        // written name in this same pass.
                        try { entity = tr.GetObject(pid, OpenMode.ForWrite) as Entity; }
                        catch { continue; }
                        if (entity == null) continue;

                        // True only when a new set was attached, so rerunning the command on an
                        // already prepared drawing yields aplicadas 0.
                        if (AplicarDefinicoes(tr, entity, psdIds))
                            aplicadas++;

                        // Fills the name only while the field is blank. Example: parcel named "
                        // Lote 12 " with an empty field stores "Lote 12" and adds 1 to nomesPreenchidos;
                        // a field that already has text, or a parcel name that trims to empty, is
                        // left alone.
                        var parcel = entity as Parcel;
                        if (parcel != null)
                        {
                            var psImovel = BuscarPropertySet(tr, entity, GRP_IMOVEL_URBANO, OpenMode.ForWrite);
                            if (psImovel != null && string.IsNullOrWhiteSpace(GetValor(psImovel, F_U_NOME_IMOVEL)))
                            {
                                var nome = parcel.Name?.Trim();
                                if (!string.IsNullOrEmpty(nome))
                                {
                                    SetValor(psImovel, F_U_NOME_IMOVEL, nome);
                                    nomesPreenchidos++;
                                }
                            }
                        }
                    }
                }

                tr.Commit();
                return (aplicadas, nomesPreenchidos, removidosPorGrupo);
            }
        }

        /// <summary>
        /// Creates each missing group definition, or repairs an existing one: it resets the Parcel
        /// filter, deletes properties not in the catalogue and appends the ones missing. Returns,
        /// per group, how many properties were deleted. Example: an existing person owner
        /// definition with all 36 fields plus one extra holds 1; a missing field is added but not
        /// counted; a newly created group holds 0.
        /// </summary>
        private static Dictionary<string, int> GarantirDefinicoes(Transaction tr, Database db)
        {
            var dictDef = new DictionaryPropertySetDefinitions(db);
            var removidosPorGrupo = new Dictionary<string, int>();

            foreach (var (nomeGrupo, camposEsperados) in CamposEsperadosUrbanos)
            {
                removidosPorGrupo[nomeGrupo] = 0;

                PropertySetDefinition psd;
                ObjectId existingId;
                // GetAt throws when the name is absent, so the catch block is the creation path;
                // any exception from the lookup is treated as a missing definition.
                try { existingId = dictDef.GetAt(nomeGrupo); }
                catch
                {
                    // Every field is created as Text with an empty default, matching what SetValor
                    // and GetValor exchange as strings.
                    psd = new PropertySetDefinition();
                    psd.SetToStandard(db);
                    psd.SubSetDatabaseDefaults(db);

                    var filters = new System.Collections.Specialized.StringCollection();
                    // The filter is the Parcel class name, so the definition applies only to Civil
                    // 3D parcels.
                    filters.Add("Autodesk.Civil.DatabaseServices.Parcel");

                    foreach (var campo in camposEsperados)
                    {
                        var def = new PropertyDefinition();
                        def.SetToStandard(db);
                        def.SubSetDatabaseDefaults(db);
                        def.Name = campo;
                        def.DataType = DataType.Text;
                        def.DefaultData = "";
                        psd.Definitions.Add(def);
                    }

                    // The filter is set after the definition is registered in the dictionary and
                    // the transaction. It is set with both flag values so the same Parcel filter
                    // holds for each setting the flag selects.
                    dictDef.AddNewRecord(nomeGrupo, psd);
                    tr.AddNewlyCreatedDBObject(psd, true);

                    psd.SetAppliesToFilter(filters, true);
                    psd.SetAppliesToFilter(filters, false);
                    // A new definition already has exactly the catalogue fields, so the repair
                    // steps are skipped.
                    continue;
                }

                // An id that is not a PropertySetDefinition skips the group, leaving its count at
                // 0.
                psd = tr.GetObject(existingId, OpenMode.ForWrite) as PropertySetDefinition;
                if (psd == null) continue;

                var filterCollection = new System.Collections.Specialized.StringCollection();
                filterCollection.Add("Autodesk.Civil.DatabaseServices.Parcel");
                // A failure to reset the filter does not stop field repair.
                try
                {
                    psd.SetAppliesToFilter(filterCollection, true);
                    psd.SetAppliesToFilter(filterCollection, false);
                }
                catch { }

                // Holds the expected names; the case-insensitive comparison keeps a property named
                // with different case instead of deleting and re-adding it.
                var esperados = new HashSet<string>(camposEsperados, StringComparer.OrdinalIgnoreCase);
                // Walks backwards so RemoveAt does not shift the indices still to be visited.
                for (int i = psd.Definitions.Count - 1; i >= 0; i--)
                {
                    var d = psd.Definitions[i];
                    var nome = d.Name;
                    if (!esperados.Contains(nome))
                    {
                        psd.Definitions.RemoveAt(i);
                        removidosPorGrupo[nomeGrupo]++;
                    }
                }

                // Collects the names left after removal, so only truly absent fields are appended.
                var existentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < psd.Definitions.Count; i++)
                    existentes.Add(psd.Definitions[i].Name);

                // Missing fields are appended after the kept ones, in catalogue order.
                foreach (var campo in camposEsperados)
                {
                    if (!existentes.Contains(campo))
                    {
                        var def = new PropertyDefinition();
                        def.SetToStandard(db);
                        def.SubSetDatabaseDefaults(db);
                        def.Name = campo;
                        def.DataType = DataType.Text;
                        def.DefaultData = "";
                        psd.Definitions.Add(def);
                    }
                }
            }

            return removidosPorGrupo;
        }

        /// <summary>
        /// Returns ids for the groups whose definitions exist: zero to three entries. A name absent
        /// from the dictionary makes GetAt throw, and that name is skipped.
        /// </summary>
        private static List<ObjectId> ColetarDefinicoes(Transaction tr, Database db)
        {
            var ids = new List<ObjectId>();
            var dictDef = new DictionaryPropertySetDefinitions(db);
            foreach (var nome in PsdsParcelaUrbano)
            {
                try
                {
                    var id = dictDef.GetAt(nome);
                    if (id.IsValid && !id.IsErased)
                        ids.Add(id);
                }
                catch { }
            }
            return ids;
        }

        /// <summary>
        /// Attaches every given definition the entity does not already carry, matched by definition
        /// name ignoring case, and reports whether anything was attached.
        /// </summary>
        private static bool AplicarDefinicoes(Transaction tr, Entity entity, List<ObjectId> psdIds)
        {
            var jaTem = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If reading existing sets fails, jaTem stays partial; a later attach error for a set
            // already present is then swallowed per definition.
            try
            {
                var psIds = PropertyDataServices.GetPropertySets(entity);
                foreach (ObjectId psId in psIds)
                {
                    if (!psId.IsValid || psId.IsErased) continue;
                    var ps = tr.GetObject(psId, OpenMode.ForRead) as PropertySet;
                    if (ps != null)
                        jaTem.Add(ps.PropertySetDefinitionName ?? "");
                }
            }
            catch { }

            bool anyApplied = false;
            foreach (var psdId in psdIds)
            {
                try
                {
                    var psd = tr.GetObject(psdId, OpenMode.ForRead) as PropertySetDefinition;
                    if (psd == null) continue;
                    if (jaTem.Contains(psd.Name)) continue;

                    PropertyDataServices.AddPropertySet(entity, psdId);
                    // Recording the name right after attaching keeps a definition listed twice in
                    // psdIds from being attached twice.
                    jaTem.Add(psd.Name);
                    anyApplied = true;
                }
                catch { }
            }

            return anyApplied;
        }

        // ---------- EXPORTAR ----------
        public static void ExportarImovelUrbanoParaCivil(
            ImovelUrbano imovel,
            List<ProprietarioUrbano> props,
            ObjectId parcelId)
        {
            // Writes one parcel's property data and a single chosen owner into its property sets;
            // the other owners in props are not written.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The null check covers an object that is not an entity; an id that cannot be
                // opened throws from GetObject before it.
                var entity = tr.GetObject(parcelId, OpenMode.ForWrite) as Entity;
                if (entity == null)
                    throw new InvalidOperationException("Parcela não encontrada no desenho. Verifique se o handle está correto.");

                // props must not be null. One owner is used as is; otherwise the first with
                // Responsavel is used. Example: three owners with the second responsible picks the
                // second; none responsible, or an empty list, gives null.
                var pf = props.Count == 1 ? props[0]
                    : props.FirstOrDefault(p => p.Responsavel);

                // Null means the definition is absent from the drawing. The throw leaves the
                // transaction uncommitted, so nothing below is written.
                var psImovel = ObterOuAnexar(tr, db, entity, GRP_IMOVEL_URBANO);
                if (psImovel == null)
                    throw new InvalidOperationException("PropertySet \"DADOS DO IMOVEL URBANO\" não existe no DWG. " +
                        "Rode TP_APLICARPROPERTYSETSURBANO primeiro.");

                // Every property field is overwritten, with null model values stored as empty
                // strings.
                SetValor(psImovel, F_U_NOME_IMOVEL, imovel.NomeImovel);
                SetValor(psImovel, F_U_NUM_REGISTRO, imovel.NumeroDocumento);
                SetValor(psImovel, F_U_TIPO_REGISTRO, imovel.TipoDocumento);
                SetValor(psImovel, F_U_CNS_CARTORIO, imovel.CnsCartorio);
                SetValor(psImovel, F_U_COMARCA, imovel.ComarcaCartorio);
                SetValor(psImovel, F_U_MUNICIPIO, imovel.Municipio);
                SetValor(psImovel, F_U_UF, imovel.UF);
                SetValor(psImovel, F_U_ENDERECO, imovel.Endereco);
                SetValor(psImovel, F_U_INSCRICAO_MUNIC, imovel.InscricaoMunicipal);
                SetValor(psImovel, F_U_OBSERVACOES, imovel.Observacoes);
                // With no chosen owner the type field still records "PF", which is also what the
                // importer assumes for a blank type.
                SetValor(psImovel, F_U_TIPO_PROP, pf?.Tipo ?? "PF");

                // Both owner groups are fetched or attached; a group whose definition is missing
                // comes back null and is simply skipped.
                var psPF = ObterOuAnexar(tr, db, entity, GRP_PF_URBANO);
                var psPJ = ObterOuAnexar(tr, db, entity, GRP_PJ_URBANO);

                // The type comparison here is exact and case-sensitive, while the importer
                // compares "PJ" ignoring case. A lowercase "pj" would therefore be stored in the
                // type field, but both owner groups would be cleared.
                if (pf?.Tipo == "PF")
                {
                    if (psPF != null) PreencherPF(psPF, pf);
                    if (psPJ != null) LimparGrupoPJ(psPJ);
                }
                else if (pf?.Tipo == "PJ")
                {
                    if (psPJ != null) PreencherPJ(psPJ, pf);
                    if (psPF != null) LimparGrupoPF(psPF);
                }
                else
                {
                    if (psPF != null) LimparGrupoPF(psPF);
                    if (psPJ != null) LimparGrupoPJ(psPJ);
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Writes all 36 person owner fields. When the owner is not deceased, the representative
        /// fields are blanked so data left from an earlier deceased state does not linger.
        /// </summary>
        private static void PreencherPF(PropertySet psPF, ProprietarioUrbano p)
        {
            SetValor(psPF, F_PFU_NOME, p.Nome);
            SetValor(psPF, F_PFU_CPF, p.Cpf);
            SetValor(psPF, F_PFU_RG, p.Rg);
            SetValor(psPF, F_PFU_ESTADO_CIVIL, p.EstadoCivil);
            SetValor(psPF, F_PFU_ENDERECO, p.Endereco);
            SetValor(psPF, F_PFU_PROFISSAO, p.Profissao);
            SetValor(psPF, F_PFU_CONJUGE, p.NomeConjuge);
            SetValor(psPF, F_PFU_CPF_CONJ, p.CpfConjuge);
            SetValor(psPF, F_PFU_RG_CONJ, p.RgConjuge);

            // Stored as "S" or "N", both of which ParseFalecido reads back correctly.
            SetValor(psPF, F_PFU_FALECIDO, p.Falecido ? "S" : "N");
            SetValor(psPF, F_PFU_TIPO_REP, p.Falecido ? p.TipoRepresentacao : "");
            SetValor(psPF, F_PFU_NOME_REP, p.Falecido ? p.NomeRepEspolio : "");
            SetValor(psPF, F_PFU_CPF_REP, p.Falecido ? p.CpfRepEspolio : "");
            SetValor(psPF, F_PFU_NACIONALIDADE, p.Nacionalidade);

            SetValor(psPF, F_PFU_NOME_PAI, p.NomePai);
            SetValor(psPF, F_PFU_NOME_MAE, p.NomeMae);
            SetValor(psPF, F_PFU_REGIME_BENS, p.RegimeBens);
            SetValor(psPF, F_PFU_NAC_CONJUGE, p.NacionalidadeConjuge);
            SetValor(psPF, F_PFU_PROF_CONJUGE, p.ProfissaoConjuge);
            SetValor(psPF, F_PFU_PAI_CONJUGE, p.NomePaiConjuge);
            SetValor(psPF, F_PFU_MAE_CONJUGE, p.NomeMaeConjuge);

            SetValor(psPF, F_PFU_RG_REP, p.Falecido ? p.RgRepEspolio : "");
            SetValor(psPF, F_PFU_NAC_REP, p.Falecido ? p.NacionalidadeRepEspolio : "");
            SetValor(psPF, F_PFU_PROF_REP, p.Falecido ? p.ProfissaoRepEspolio : "");
            SetValor(psPF, F_PFU_EC_REP, p.Falecido ? p.EstadoCivilRepEspolio : "");
            SetValor(psPF, F_PFU_END_REP, p.Falecido ? p.EnderecoRepEspolio : "");
            SetValor(psPF, F_PFU_PAI_REP, p.Falecido ? p.NomePaiRepEspolio : "");
            SetValor(psPF, F_PFU_MAE_REP, p.Falecido ? p.NomeMaeRepEspolio : "");
            SetValor(psPF, F_PFU_REGIME_REP, p.Falecido ? p.RegimeBensRepEspolio : "");
            SetValor(psPF, F_PFU_CONJ_REP, p.Falecido ? p.ConjugeRepEspolio : "");
            SetValor(psPF, F_PFU_CPF_CONJ_REP, p.Falecido ? p.CpfConjugeRepEspolio : "");
            SetValor(psPF, F_PFU_RG_CONJ_REP, p.Falecido ? p.RgConjugeRepEspolio : "");
            SetValor(psPF, F_PFU_NAC_CONJ_REP, p.Falecido ? p.NacConjugeRepEspolio : "");
            SetValor(psPF, F_PFU_PROF_CONJ_REP, p.Falecido ? p.ProfConjugeRepEspolio : "");
            SetValor(psPF, F_PFU_PAI_CONJ_REP, p.Falecido ? p.NomePaiConjugeRepEspolio : "");
            SetValor(psPF, F_PFU_MAE_CONJ_REP, p.Falecido ? p.NomeMaeConjugeRepEspolio : "");
        }

        /// <summary>
        /// Writes all 20 company fields, taking the company name from the owner's Nome; there is no
        /// deceased handling for companies.
        /// </summary>
        private static void PreencherPJ(PropertySet psPJ, ProprietarioUrbano p)
        {
            SetValor(psPJ, F_PJU_RAZAO_SOCIAL, p.Nome);
            SetValor(psPJ, F_PJU_CNPJ, p.Cnpj);
            SetValor(psPJ, F_PJU_REPRESENTANTE, p.RepresentanteLegal);
            SetValor(psPJ, F_PJU_CPF_REP, p.CpfRepresentante);
            SetValor(psPJ, F_PJU_RG_REP, p.RgRepresentante);
            SetValor(psPJ, F_PJU_CARGO_REP, p.CargoRepresentante);
            SetValor(psPJ, F_PJU_NAC_REP, p.NacionalidadeRepresentante);
            SetValor(psPJ, F_PJU_PROF_REP, p.ProfissaoRepresentante);
            SetValor(psPJ, F_PJU_EC_REP, p.EstadoCivilRepresentante);
            SetValor(psPJ, F_PJU_END_REP, p.EnderecoRepresentante);
            SetValor(psPJ, F_PJU_PAI_REP, p.NomePaiRepresentante);
            SetValor(psPJ, F_PJU_MAE_REP, p.NomeMaeRepresentante);
            SetValor(psPJ, F_PJU_REGIME_REP, p.RegimeBensRepresentante);
            SetValor(psPJ, F_PJU_CONJ_REP, p.ConjugeRepresentante);
            SetValor(psPJ, F_PJU_CPF_CONJ_REP, p.CpfConjugeRepresentante);
            SetValor(psPJ, F_PJU_RG_CONJ_REP, p.RgConjugeRepresentante);
            SetValor(psPJ, F_PJU_NAC_CONJ_REP, p.NacConjugeRepresentante);
            SetValor(psPJ, F_PJU_PROF_CONJ_REP, p.ProfConjugeRepresentante);
            SetValor(psPJ, F_PJU_PAI_CONJ_REP, p.NomePaiConjugeRep);
            SetValor(psPJ, F_PJU_MAE_CONJ_REP, p.NomeMaeConjugeRep);
        }

        /// <summary>
        /// FALECIDO gets "N" rather than blank, the same value PreencherPF writes for a living
        /// owner.
        /// </summary>
        private static void LimparGrupoPF(PropertySet ps)
        {
            foreach (var campo in CamposEsperadosUrbanos[GRP_PF_URBANO])
                SetValor(ps, campo, campo == F_PFU_FALECIDO ? "N" : "");
        }

        private static void LimparGrupoPJ(PropertySet ps)
        {
            foreach (var campo in CamposEsperadosUrbanos[GRP_PJ_URBANO])
                SetValor(ps, campo, "");
        }

        // ---------- IMPORTAR ----------
        public static (ImovelUrbano imovel, List<ProprietarioUrbano> props)?
            ImportarDoCivil(ObjectId parcelId)
        {
            // Rebuilds the property and at most one owner from a parcel. Returns null when the id
            // is not an entity or has no property data group, and an empty owner list when the
            // owner group is absent or its name field is blank.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Opened read-only; the commit on each path only ends the transaction, since
                // nothing is modified.
                var entity = tr.GetObject(parcelId, OpenMode.ForRead) as Entity;
                if (entity == null) { tr.Commit(); return null; }

                var psImovel = BuscarPropertySet(tr, entity, GRP_IMOVEL_URBANO, OpenMode.ForRead);
                if (psImovel == null) { tr.Commit(); return null; }

                var imovel = new ImovelUrbano
                {
                    DwgHandle = entity.Handle.ToString(),
                    NomeImovel = GetValor(psImovel, F_U_NOME_IMOVEL),
                    NumeroDocumento = GetValor(psImovel, F_U_NUM_REGISTRO),
                    TipoDocumento = GetValor(psImovel, F_U_TIPO_REGISTRO),
                    CnsCartorio = GetValor(psImovel, F_U_CNS_CARTORIO),
                    ComarcaCartorio = GetValor(psImovel, F_U_COMARCA),
                    Municipio = GetValor(psImovel, F_U_MUNICIPIO),
                    UF = GetValor(psImovel, F_U_UF),
                    Endereco = GetValor(psImovel, F_U_ENDERECO),
                    InscricaoMunicipal = GetValor(psImovel, F_U_INSCRICAO_MUNIC),
                    Observacoes = GetValor(psImovel, F_U_OBSERVACOES),
                };

                // A blank type means person owner; any value other than "PJ" (ignoring case) also
                // reads the person group.
                var tipo = GetValor(psImovel, F_U_TIPO_PROP);
                if (string.IsNullOrWhiteSpace(tipo)) tipo = "PF";

                var props = new List<ProprietarioUrbano>();

                if (tipo.Equals("PJ", StringComparison.OrdinalIgnoreCase))
                {
                    var psPJ = BuscarPropertySet(tr, entity, GRP_PJ_URBANO, OpenMode.ForRead);
                    if (psPJ != null)
                    {
                        var razao = GetValor(psPJ, F_PJU_RAZAO_SOCIAL);
                        // A company owner is built only when the company name is non-blank;
                        // Responsavel is set so the exporter's selection picks it.
                        if (!string.IsNullOrWhiteSpace(razao))
                        {
                            props.Add(new ProprietarioUrbano
                            {
                                Tipo = "PJ",
                                Responsavel = true,
                                Nome = razao,
                                Cnpj = GetValor(psPJ, F_PJU_CNPJ),
                                RepresentanteLegal = GetValor(psPJ, F_PJU_REPRESENTANTE),
                                CpfRepresentante = GetValor(psPJ, F_PJU_CPF_REP),
                                RgRepresentante = GetValor(psPJ, F_PJU_RG_REP),
                                CargoRepresentante = GetValor(psPJ, F_PJU_CARGO_REP),
                                NacionalidadeRepresentante = GetValor(psPJ, F_PJU_NAC_REP),
                                ProfissaoRepresentante = GetValor(psPJ, F_PJU_PROF_REP),
                                EstadoCivilRepresentante = CamposPadrao.NormalizarEstadoCivil(GetValor(psPJ, F_PJU_EC_REP)),
                                EnderecoRepresentante = GetValor(psPJ, F_PJU_END_REP),
                                NomePaiRepresentante = GetValor(psPJ, F_PJU_PAI_REP),
                                NomeMaeRepresentante = GetValor(psPJ, F_PJU_MAE_REP),
                                RegimeBensRepresentante = CamposPadrao.NormalizarRegimeBens(GetValor(psPJ, F_PJU_REGIME_REP)),
                                ConjugeRepresentante = GetValor(psPJ, F_PJU_CONJ_REP),
                                CpfConjugeRepresentante = GetValor(psPJ, F_PJU_CPF_CONJ_REP),
                                RgConjugeRepresentante = GetValor(psPJ, F_PJU_RG_CONJ_REP),
                                NacConjugeRepresentante = GetValor(psPJ, F_PJU_NAC_CONJ_REP),
                                ProfConjugeRepresentante = GetValor(psPJ, F_PJU_PROF_CONJ_REP),
                                NomePaiConjugeRep = GetValor(psPJ, F_PJU_PAI_CONJ_REP),
                                NomeMaeConjugeRep = GetValor(psPJ, F_PJU_MAE_CONJ_REP),
                            });
                        }
                    }
                }
                else
                {
                    var psPF = BuscarPropertySet(tr, entity, GRP_PF_URBANO, OpenMode.ForRead);
                    if (psPF != null)
                    {
                        // The person owner record needs a non-blank name. Marital status, property
                        // regime and representation type pass through the CamposPadrao
                        // normalizers, and a blank representation type becomes "Inventariante"
                        // before normalizing, even for a living owner.
                        var nome = GetValor(psPF, F_PFU_NOME);
                        if (!string.IsNullOrWhiteSpace(nome))
                        {
                            props.Add(new ProprietarioUrbano
                            {
                                Tipo = "PF",
                                Responsavel = true,
                                Nome = nome,
                                Cpf = GetValor(psPF, F_PFU_CPF),
                                Rg = GetValor(psPF, F_PFU_RG),
                                EstadoCivil = CamposPadrao.NormalizarEstadoCivil(GetValor(psPF, F_PFU_ESTADO_CIVIL)),
                                Endereco = GetValor(psPF, F_PFU_ENDERECO),
                                Profissao = GetValor(psPF, F_PFU_PROFISSAO),
                                NomeConjuge = GetValor(psPF, F_PFU_CONJUGE),
                                CpfConjuge = GetValor(psPF, F_PFU_CPF_CONJ),
                                RgConjuge = GetValor(psPF, F_PFU_RG_CONJ),
                                Falecido = ParseFalecido(GetValor(psPF, F_PFU_FALECIDO)),
                                TipoRepresentacao = CamposPadrao.NormalizarTipoRepresentacao(GetValorOuPadrao(psPF, F_PFU_TIPO_REP, "Inventariante")),
                                NomeRepEspolio = GetValor(psPF, F_PFU_NOME_REP),
                                CpfRepEspolio = GetValor(psPF, F_PFU_CPF_REP),
                                Nacionalidade = GetValor(psPF, F_PFU_NACIONALIDADE),
                                NomePai = GetValor(psPF, F_PFU_NOME_PAI),
                                NomeMae = GetValor(psPF, F_PFU_NOME_MAE),
                                RegimeBens = CamposPadrao.NormalizarRegimeBens(GetValor(psPF, F_PFU_REGIME_BENS)),
                                NacionalidadeConjuge = GetValor(psPF, F_PFU_NAC_CONJUGE),
                                ProfissaoConjuge = GetValor(psPF, F_PFU_PROF_CONJUGE),
                                NomePaiConjuge = GetValor(psPF, F_PFU_PAI_CONJUGE),
                                NomeMaeConjuge = GetValor(psPF, F_PFU_MAE_CONJUGE),
                                RgRepEspolio = GetValor(psPF, F_PFU_RG_REP),
                                NacionalidadeRepEspolio = GetValor(psPF, F_PFU_NAC_REP),
                                ProfissaoRepEspolio = GetValor(psPF, F_PFU_PROF_REP),
                                EstadoCivilRepEspolio = CamposPadrao.NormalizarEstadoCivil(GetValor(psPF, F_PFU_EC_REP)),
                                EnderecoRepEspolio = GetValor(psPF, F_PFU_END_REP),
                                NomePaiRepEspolio = GetValor(psPF, F_PFU_PAI_REP),
                                NomeMaeRepEspolio = GetValor(psPF, F_PFU_MAE_REP),
                                RegimeBensRepEspolio = CamposPadrao.NormalizarRegimeBens(GetValor(psPF, F_PFU_REGIME_REP)),
                                ConjugeRepEspolio = GetValor(psPF, F_PFU_CONJ_REP),
                                CpfConjugeRepEspolio = GetValor(psPF, F_PFU_CPF_CONJ_REP),
                                RgConjugeRepEspolio = GetValor(psPF, F_PFU_RG_CONJ_REP),
                                NacConjugeRepEspolio = GetValor(psPF, F_PFU_NAC_CONJ_REP),
                                ProfConjugeRepEspolio = GetValor(psPF, F_PFU_PROF_CONJ_REP),
                                NomePaiConjugeRepEspolio = GetValor(psPF, F_PFU_PAI_CONJ_REP),
                                NomeMaeConjugeRepEspolio = GetValor(psPF, F_PFU_MAE_CONJ_REP),
                            });
                        }
                    }
                }

                tr.Commit();
                return (imovel, props);
            }
        }

        // ---------- HELPERS ----------
        private static PropertySet ObterOuAnexar(Transaction tr, Database db, Entity entity, string nomeGrupo)
        {
            // Looking first avoids attaching a second set of the same definition to an entity that
            // already has one.
            var ps = BuscarPropertySet(tr, entity, nomeGrupo, OpenMode.ForWrite);
            if (ps != null) return ps;

            var dictDef = new DictionaryPropertySetDefinitions(db);
            ObjectId psdId;
            try { psdId = dictDef.GetAt(nomeGrupo); }
            catch { return null; }

            PropertyDataServices.AddPropertySet(entity, psdId);
            return BuscarPropertySet(tr, entity, nomeGrupo, OpenMode.ForWrite);
        }

        /// <summary>
        /// Returns the first attached set whose definition name matches after trimming and ignoring
        /// case, opened in the requested mode, or null. Sets that fail to open are skipped, but an
        /// exception from GetPropertySets propagates.
        /// </summary>
        private static PropertySet BuscarPropertySet(
            Transaction tr, Entity entity, string nomeGrupo, OpenMode modo)
        {
            var psIds = PropertyDataServices.GetPropertySets(entity);
            foreach (ObjectId psId in psIds)
            {
                if (!psId.IsValid || psId.IsErased) continue;
                try
                {
                    var ps = tr.GetObject(psId, modo) as PropertySet;
                    if (ps == null) continue;
                    if (string.Equals(ps.PropertySetDefinitionName?.Trim() ?? "",
                                      nomeGrupo.Trim(), StringComparison.OrdinalIgnoreCase))
                        return ps;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Writes a string value; null becomes an empty string. A field absent from the definition,
        /// or any write failure, is silently ignored, so a missing property just stays unwritten.
        /// </summary>
        private static void SetValor(PropertySet ps, string campo, string valor)
        {
            try
            {
                var pid = ps.PropertyNameToId(campo);
                ps.SetAt(pid, valor ?? "");
            }
            catch { }
        }

        /// <summary>
        /// Returns the value as text, or an empty string when the field is absent, the value is
        /// null, or reading fails; callers cannot tell these cases apart.
        /// </summary>
        private static string GetValor(PropertySet ps, string campo)
        {
            try
            {
                var pid = ps.PropertyNameToId(campo);
                return ps.GetAt(pid)?.ToString() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Whitespace-only values count as blank. Example: "  " with default "Inventariante"
        /// returns "Inventariante".
        /// </summary>
        private static string GetValorOuPadrao(PropertySet ps, string campo, string padrao)
        {
            var v = GetValor(ps, campo);
            return string.IsNullOrWhiteSpace(v) ? padrao : v;
        }

        /// <summary>
        /// Looks only at the first character after trimming and uppercasing. Examples: " sim" and
        /// "S" give true, "true" gives true through 'T', "1" gives true, and "N", "0" or blank give
        /// false.
        /// </summary>
        private static bool ParseFalecido(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return false;
            var s = valor.Trim().ToUpperInvariant()[0];
            return s == 'S' || s == '1' || s == 'T';
        }
    }
}
