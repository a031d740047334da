/*
 * Keeps the drawing's property-set definitions in line with one fixed field schema, attaches them
 * to survey points and parcels, and moves property and owner data between in-memory records and a
 * single parcel's property sets. AplicarAoDesenho drives the setup: GarantirDefinicoes creates or
 * trims the definitions, ColetarDefinicoes finds their ids, and AplicarDefinicoes attaches them to
 * each entity. The export methods write through ObterOuAnexar and SetValor, which attach a missing
 * group when needed and skip unknown fields. ImportarDoCivil reads back through BuscarPropertySet
 * and GetValor, which match group names loosely and fall back to older field names. Every drawing
 * change runs under a document lock inside one transaction that is committed at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.Aec.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Models;

namespace TopoSuite.Services
{
    /// <summary>
    /// All state is constant or static read-only, so nothing is kept between calls; each public
    /// method fetches the active document again and opens its own lock and transaction.
    /// </summary>
    public static class PropertySetService
    {
        /// <summary>
        /// These strings are both the definition names in the drawing and the keys of
        /// CamposEsperados. If one is renamed, GarantirDefinicoes creates a new definition under
        /// the new name, and the definition stored under the old name is left in the drawing
        /// untouched.
        /// </summary>
        private const string GRP_IMOVEL = "DADOS DO IMOVEL";
        private const string GRP_PF = "PROPRIETÁRIO_PF";
        private const string GRP_PJ = "PROPRIETÁRIO_PJ";

        /// <summary>
        /// The numeric prefix is part of the field name stored in the drawing. SetValor writes only
        /// to these exact strings, while GetValor also tries the older names listed in
        /// _aliasesPSet.
        /// </summary>
        internal const string F_NOME_IMOVEL = "01-NOME_DO_IMOVEL";
        internal const string F_NUM_REGISTRO = "02-NUMERO_REGISTRO";
        internal const string F_TIPO_REGISTRO = "03-TIPO_REGISTRO";
        internal const string F_CNS = "04-CNS_CARTORIO";
        internal const string F_COMARCA = "05-COMARCA";
        internal const string F_CCIR = "06-NUMERO_CCIR";
        internal const string F_CERT_SIGEF = "07-CODIGO_SIGEF";
        internal const string F_AREA_SGL = "08-AREA_SGL";
        /// <summary>
        /// Holds the chosen owner's Tipo, written as "PF" when that Tipo is null; the export
        /// methods write this field only when an owner was chosen.
        /// </summary>
        internal const string F_TIPO_PROP = "09-TIPO_PROPRIETÁRIO";
        internal const string F_MUNICIPIO_UF = "10-MUNICIPIO_UF";
        internal const string F_LOCALIDADE = "11-LOCALIDADE";

        /// <summary>
        /// PF group fields come in four blocks: the owner (01–11), the spouse (12–18), the
        /// representative (19–29) and the representative's spouse (30–36). A field added here must
        /// also go into CamposEsperados, both export methods, the import and LimparGrupoPF, or it
        /// will be created but never written, read or cleared.
        /// </summary>
        private const string F_PF_NOME = "01-NOME";
        private const string F_PF_CPF = "02-CPF";
        private const string F_PF_RG = "03-RG";
        private const string F_PF_PROFISSAO = "04-PROFISSAO";
        private const string F_PF_ESTADO_CIVIL = "05-ESTADO_CIVIL";
        private const string F_PF_REGIME_BENS = "06-REGIME_BENS";
        private const string F_PF_ENDERECO = "07-ENDERECO";
        private const string F_PF_NOME_PAI = "08-NOME_PAI";
        private const string F_PF_NOME_MAE = "09-NOME_MAE";
        private const string F_PF_NACIONALIDADE = "10-NACIONALIDADE";
        /// <summary>
        /// The export methods always write "S" or "N" here and LimparGrupoPF resets it to "N";
        /// ParseFalecido reads "S", "1" or "T" as true.
        /// </summary>
        private const string F_PF_FALECIDO = "11-FALECIDO";
        private const string F_PF_CONJUGE = "12-CONJUGE_NOME";
        private const string F_PF_CPF_CONJ = "13-CONJUGE_CPF";
        private const string F_PF_RG_CONJ = "14-CONJUGE_RG";
        private const string F_PF_PROF_CONJUGE = "15-CONJUGE_PROFISSAO";
        private const string F_PF_PAI_CONJUGE = "16-CONJUGE_NOME_PAI";
        private const string F_PF_MAE_CONJUGE = "17-CONJUGE_NOME_MAE";
        private const string F_PF_NAC_CONJUGE = "18-CONJUGE_NACIONALIDADE";
        /// <summary>
        /// Fields 19 to 36 are written only when the owner has Falecido set; for a living owner the
        /// export methods leave whatever the parcel already holds in them.
        /// </summary>
        private const string F_PF_TIPO_REP = "19-REP_TIPO";
        private const string F_PF_NOME_REP = "20-REP_NOME";
        private const string F_PF_CPF_REP = "21-REP_CPF";
        private const string F_PF_RG_REP = "22-REP_RG";
        private const string F_PF_PROF_REP = "23-REP_PROFISSAO";
        private const string F_PF_EC_REP = "24-REP_ESTADO_CIVIL";
        private const string F_PF_REGIME_REP = "25-REP_REGIME_BENS";
        private const string F_PF_END_REP = "26-REP_ENDERECO";
        private const string F_PF_PAI_REP = "27-REP_NOME_PAI";
        private const string F_PF_MAE_REP = "28-REP_NOME_MAE";
        private const string F_PF_NAC_REP = "29-REP_NACIONALIDADE";
        private const string F_PF_CONJ_REP = "30-REP_CONJUGE_NOME";
        private const string F_PF_CPF_CONJ_REP = "31-REP_CONJUGE_CPF";
        private const string F_PF_RG_CONJ_REP = "32-REP_CONJUGE_RG";
        private const string F_PF_PROF_CONJ_REP = "33-REP_CONJUGE_PROFISSAO";
        private const string F_PF_PAI_CONJ_REP = "34-REP_CONJUGE_NOME_PAI";
        private const string F_PF_MAE_CONJ_REP = "35-REP_CONJUGE_NOME_MAE";
        private const string F_PF_NAC_CONJ_REP = "36-REP_CONJUGE_NACIONALIDADE";

        /// <summary>
        /// PJ group fields: company name and CNPJ, then a representative block (03–20) that mirrors
        /// the PF representative fields plus REP_CARGO. LimparGrupoPJ blanks every one of them.
        /// </summary>
        private const string F_PJ_RAZAO_SOCIAL = "01-RAZAO_SOCIAL";
        private const string F_PJ_CNPJ = "02-CNPJ";
        private const string F_PJ_REPRESENTANTE = "03-REP_NOME";
        private const string F_PJ_CPF_REP = "04-REP_CPF";
        private const string F_PJ_RG_REP = "05-REP_RG";
        private const string F_PJ_CARGO_REP = "06-REP_CARGO";
        private const string F_PJ_PROF_REP = "07-REP_PROFISSAO";
        private const string F_PJ_EC_REP = "08-REP_ESTADO_CIVIL";
        private const string F_PJ_REGIME_REP = "09-REP_REGIME_BENS";
        private const string F_PJ_END_REP = "10-REP_ENDERECO";
        private const string F_PJ_PAI_REP = "11-REP_NOME_PAI";
        private const string F_PJ_MAE_REP = "12-REP_NOME_MAE";
        private const string F_PJ_NAC_REP = "13-REP_NACIONALIDADE";
        private const string F_PJ_CONJ_REP = "14-REP_CONJUGE_NOME";
        private const string F_PJ_CPF_CONJ_REP = "15-REP_CONJUGE_CPF";
        private const string F_PJ_RG_CONJ_REP = "16-REP_CONJUGE_RG";
        private const string F_PJ_PROF_CONJ_REP = "17-REP_CONJUGE_PROFISSAO";
        private const string F_PJ_PAI_CONJ_REP = "18-REP_CONJUGE_NOME_PAI";
        private const string F_PJ_MAE_CONJ_REP = "19-REP_CONJUGE_NOME_MAE";
        private const string F_PJ_NAC_CONJ_REP = "20-REP_CONJUGE_NACIONALIDADE";

        // ── Definições a garantir ──────────────────────
        private static readonly HashSet<string> PsdsCogoPoint = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SIGEF"
        };

        /// <summary>
        /// The set ignores case, so AplicarAoDesenho still selects a definition collected as "dados
        /// do imovel". The same names are probed one by one in the second step of
        /// ColetarDefinicoes.
        /// </summary>
        private static readonly HashSet<string> PsdsParcela = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            GRP_IMOVEL,
            GRP_PF,
            GRP_PJ
        };

        /// <summary>
        /// This is the single schema GarantirDefinicoes enforces. Missing definitions are created
        /// with exactly these fields in this order, and existing ones lose every other field and
        /// get the missing ones appended. The key decides the target class: "SIGEF" goes to
        /// CogoPoint and every other key to Parcel, so a new point group also needs that test in
        /// GarantirDefinicoes changed. The keys use the default ordinal comparer, unlike the two
        /// name sets.
        /// </summary>
        private static readonly Dictionary<string, List<string>> CamposEsperados
            = new Dictionary<string, List<string>>
            {
                ["SIGEF"] = new List<string>
                {
                    "01-MÉTODO_DE_POSICIONAMENTO",
                    "02-SIGMA_E",
                    "03-SIGMA_N",
                    "04-SIGMA_Z",
                    "05-COTA"
                },
                [GRP_IMOVEL] = new List<string>
                {
                    F_NOME_IMOVEL, F_NUM_REGISTRO, F_TIPO_REGISTRO, F_CNS,
                    F_COMARCA, F_CCIR, F_CERT_SIGEF, F_AREA_SGL, F_TIPO_PROP,
                    F_MUNICIPIO_UF, F_LOCALIDADE
                },
                [GRP_PF] = new List<string>
                {
                    F_PF_NOME, F_PF_CPF, F_PF_RG, F_PF_PROFISSAO,
                    F_PF_ESTADO_CIVIL, F_PF_REGIME_BENS, F_PF_ENDERECO,
                    F_PF_NOME_PAI, F_PF_NOME_MAE, F_PF_NACIONALIDADE,
                    F_PF_FALECIDO, F_PF_CONJUGE, F_PF_CPF_CONJ, F_PF_RG_CONJ,
                    F_PF_PROF_CONJUGE, F_PF_PAI_CONJUGE, F_PF_MAE_CONJUGE,
                    F_PF_NAC_CONJUGE, F_PF_TIPO_REP, F_PF_NOME_REP,
                    F_PF_CPF_REP, F_PF_RG_REP, F_PF_PROF_REP, F_PF_EC_REP,
                    F_PF_REGIME_REP, F_PF_END_REP, F_PF_PAI_REP, F_PF_MAE_REP,
                    F_PF_NAC_REP, F_PF_CONJ_REP, F_PF_CPF_CONJ_REP, F_PF_RG_CONJ_REP,
                    F_PF_PROF_CONJ_REP, F_PF_PAI_CONJ_REP, F_PF_MAE_CONJ_REP, F_PF_NAC_CONJ_REP
                },
                [GRP_PJ] = new List<string>
                {
                    F_PJ_RAZAO_SOCIAL, F_PJ_CNPJ, F_PJ_REPRESENTANTE,
                    F_PJ_CPF_REP, F_PJ_RG_REP, F_PJ_CARGO_REP, F_PJ_PROF_REP,
                    F_PJ_EC_REP, F_PJ_REGIME_REP, F_PJ_END_REP, F_PJ_PAI_REP,
                    F_PJ_MAE_REP, F_PJ_NAC_REP, F_PJ_CONJ_REP, F_PJ_CPF_CONJ_REP,
                    F_PJ_RG_CONJ_REP, F_PJ_PROF_CONJ_REP, F_PJ_PAI_CONJ_REP,
                    F_PJ_MAE_CONJ_REP, F_PJ_NAC_CONJ_REP
                }
            };

        /// <summary>
        /// Cria as definições de PropertySet que faltam no desenho e sincroniza
        /// os campos das existentes com <see cref="CamposEsperados"/>.
        /// Retorna, por grupo, quantos campos não esperados foram removidos.
        /// </summary>
        private static Dictionary<string, int> GarantirDefinicoes(
            Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // Wraps the drawing's definition dictionary; it is cast to the Aec Dictionary base so
            // that GetAt and AddNewRecord can be called by name.
            var dict = new DictionaryPropertySetDefinitions(db);
            var removidosPorGrupo = new Dictionary<string, int>();

            // Groups are handled one after another. An exception during field removal or addition
            // is not caught here, so it leaves the loop and skips the remaining groups;
            // AplicarAoDesenho catches it.
            foreach (var kv in CamposEsperados)
            {
                var nomeGrupo = kv.Key;
                var campos = kv.Value;
                // Each group gets an entry even when nothing is removed, so the returned
                // dictionary has one key per schema group.
                removidosPorGrupo[nomeGrupo] = 0;

                // Target classes are passed as full type-name strings. "SIGEF" is the only point
                // group, and all other groups apply to parcels.
                var tiposAlvo = new StringCollection();
                if (nomeGrupo == "SIGEF")
                    tiposAlvo.Add("Autodesk.Civil.DatabaseServices.CogoPoint");
                else
                    tiposAlvo.Add("Autodesk.Civil.DatabaseServices.Parcel");

                ObjectId psdId;
                // GetAt throws when the name is absent, and that exception is what sends control
                // into the creation branch. Any other exception from GetAt is handled the same
                // way.
                try
                {
                    psdId = ((Autodesk.Aec.DatabaseServices.Dictionary)dict).GetAt(nomeGrupo);
                }
                catch
                {
                    // Definição não existe — cria com todos os campos esperados
                    var novaPsd = new Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition();
                    // The new definition takes the drawing's standard settings before any fields
                    // are added. Every field comes from NovoCampoTexto, so all of them are text
                    // with an empty default.
                    novaPsd.SetToStandard(db);
                    novaPsd.SubSetDatabaseDefaults(db);
                    foreach (var campo in campos)
                        novaPsd.Definitions.Add(NovoCampoTexto(db, campo));
                    ((Autodesk.Aec.DatabaseServices.Dictionary)dict).AddNewRecord(nomeGrupo, novaPsd);
                    // The definition is registered with the transaction right after joining the
                    // dictionary, so it is committed or rolled back with everything else. The
                    // applies-to filter is then set once with each flag value. The continue skips
                    // the sync steps, because the fields were just created from the list.
                    tr.AddNewlyCreatedDBObject(novaPsd, true);
                    novaPsd.SetAppliesToFilter(tiposAlvo, true);
                    novaPsd.SetAppliesToFilter(tiposAlvo, false);
                    continue;
                }

                // Opened for write because fields may be removed or added below. A record that is
                // not a property-set definition gives null; that group is skipped and its count
                // stays 0.
                var psd = tr.GetObject(psdId, OpenMode.ForWrite)
                    as Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition;
                if (psd is null) continue;

                // Updating the filter is best effort: if it throws, the field sync below still
                // runs.
                try
                {
                    psd.SetAppliesToFilter(tiposAlvo, true);
                    psd.SetAppliesToFilter(tiposAlvo, false);
                }
                catch { /* filtro não pôde ser alterado — segue */ }

                // Remove campos que não pertencem ao grupo
                var esperados = new HashSet<string>(campos, StringComparer.OrdinalIgnoreCase);
                // The loop runs backwards so RemoveAt never shifts an index not yet visited. With
                // 5 fields, removing index 3 leaves indices 0 to 2 unchanged. Names are compared
                // without case, so a field stored as "01-nome" is kept as it is and not renamed.
                for (int i = psd.Definitions.Count - 1; i >= 0; i--)
                {
                    if (!esperados.Contains(psd.Definitions[i].Name))
                    {
                        psd.Definitions.RemoveAt(i);
                        removidosPorGrupo[nomeGrupo]++;
                    }
                }

                // Acrescenta os campos que faltam
                var existentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Names are collected after the removals. Missing fields are added at the end, so
                // an existing definition keeps its own field order rather than the order of the
                // list.
                for (int i = 0; i < psd.Definitions.Count; i++)
                    existentes.Add(psd.Definitions[i].Name);

                foreach (var campo in campos)
                {
                    if (!existentes.Contains(campo))
                        psd.Definitions.Add(NovoCampoTexto(db, campo));
                }
            }

            // Only removals are counted; newly created definitions and added fields do not appear
            // in these numbers.
            return removidosPorGrupo;
        }

        /// <summary>
        /// Builds one text field with an empty default. Every schema field is made here, so every
        /// value this class reads or writes is a string.
        /// </summary>
        private static Autodesk.Aec.PropertyData.DatabaseServices.PropertyDefinition NovoCampoTexto(
            Autodesk.AutoCAD.DatabaseServices.Database db, string nome)
        {
            var def = new Autodesk.Aec.PropertyData.DatabaseServices.PropertyDefinition();
            def.SetToStandard(db);
            def.SubSetDatabaseDefaults(db);
            def.Name = nome;
            def.DataType = Autodesk.Aec.PropertyData.DataType.Text;
            def.DefaultData = "";
            return def;
        }

        // ── API pública ────────────────────────────────

        /// <summary>
        /// Garante as definições de PropertySet no desenho e as anexa aos
        /// CogoPoints (SIGEF) e às parcelas dos Sites que ainda não as têm.
        /// </summary>
        /// <returns>
        /// (CogoPoints alterados, parcelas alteradas, campos removidos por grupo)
        /// </returns>
        public static System.ValueTuple<int, int, Dictionary<string, int>> AplicarAoDesenho()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var civilDoc = CivilApplication.ActiveDocument;
            var db = doc.Database;

            // nCogoPoints counts CogoPoints and nParcela counts parcels that got at least one new set;
            // they become the first two items of the returned tuple.
            int nCogoPoints = 0, nParcela = 0;
            var camposPorGrupo = new Dictionary<string, int>();

            // Creating definitions and attaching them happen in one transaction under the document
            // lock, and both are disposed on every return path.
            using (doc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // If ensuring the definitions throws, the error is swallowed and
                    // camposPorGrupo stays the empty dictionary made above; attaching then
                    // continues with whatever definitions already exist.
                    try
                    {
                        camposPorGrupo = GarantirDefinicoes(tr, db);
                    }
                    catch
                    {
                        // Falha ao garantir definições — prossegue com as existentes
                    }

                    // Coletar ObjectIds das PSDs por nome.
                    // Tenta os dicionários ACAD_PSDEFS, AEC_PROPERTY_SET_DEFS,
                    // AecDbPsDefDictionary e AECB_PROPERTY_SET_DEFS no NOD
                    // e por último o próprio DictionaryPropertySetDefinitions.
                    var psds = ColetarDefinicoes(tr, db);

                    // With no definitions there is nothing to attach, so the result is (0, 0,
                    // counts). The commit still keeps any definitions GarantirDefinicoes created.
                    if (psds.Count == 0)
                    {
                        tr.Commit();
                        return (0, 0, camposPorGrupo);
                    }

                    // ColetarDefinicoes can return definitions of any name; only those in the two
                    // name sets are kept, compared without case.
                    var psdIdsCogo = psds.Where(p => PsdsCogoPoint.Contains(p.name))
                        .Select(p => p.id).ToList();
                    var psdIdsParcelas = psds.Where(p => PsdsParcela.Contains(p.name))
                        .Select(p => p.id).ToList();

                    // CogoPoints do SIGEF — cada ponto é aberto isoladamente
                    if (psdIdsCogo.Count > 0)
                    {
                        foreach (var id in civilDoc.CogoPoints)
                        {
                            // Invalid or erased ids are skipped before opening, and an exception
                            // while opening skips only that point.
                            if (!id.IsValid || id.IsErased) continue;
                            Autodesk.AutoCAD.DatabaseServices.Entity ent;
                            try
                            {
                                ent = tr.GetObject(id, OpenMode.ForWrite)
                                    as Autodesk.AutoCAD.DatabaseServices.Entity;
                            }
                            catch { continue; }
                            if (ent is null) continue;
                            // A point is counted only when at least one definition was newly
                            // attached, so points that already had all of them add nothing.
                            if (AplicarDefinicoes(tr, ent, psdIdsCogo))
                                nCogoPoints++;
                        }
                    }

                    // Parcelas dentro de Sites
                    if (psdIdsParcelas.Count > 0)
                    {
                        // Parcels are reached only through Sites. A Site is opened for read
                        // because only its parcel ids are needed.
                        foreach (ObjectId siteId in civilDoc.GetSiteIds())
                        {
                            Autodesk.Civil.DatabaseServices.Site site;
                            try
                            {
                                site = tr.GetObject(siteId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Site;
                            }
                            catch
                            {
                                // Site pode estar corrompido — pula sem crashar
                                continue;
                            }
                            if (site is null) continue;

                            // Each parcel is opened for write because AplicarDefinicoes attaches
                            // sets to it.
                            foreach (ObjectId parcelId in site.GetParcelIds())
                            {
                                Autodesk.AutoCAD.DatabaseServices.Entity ent;
                                try
                                {
                                    ent = tr.GetObject(parcelId, OpenMode.ForWrite)
                                        as Autodesk.AutoCAD.DatabaseServices.Entity;
                                }
                                catch
                                {
                                    // Parcela pode estar corrompida — pula sem crashar
                                    continue;
                                }
                                if (ent is null) continue;
                                // A parcel counts once even when several groups were attached to
                                // it in this call.
                                if (AplicarDefinicoes(tr, ent, psdIdsParcelas))
                                    nParcela++;
                            }
                        }
                    }

                    // One commit covers both the definition changes and every attachment; an
                    // exception that escapes this block disposes the transaction without
                    // committing it.
                    tr.Commit();
                    return (nCogoPoints, nParcela, camposPorGrupo);
                }
            }
        }

        /// <summary>
        /// Coleta as PropertySetDefinitions do desenho (nome e ObjectId).
        /// Procura primeiro nos dicionários conhecidos do NOD e, se nada for
        /// encontrado, consulta DictionaryPropertySetDefinitions pelos nomes esperados.
        /// </summary>
        private static List<(string name, ObjectId id)> ColetarDefinicoes(
            Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // Holds (name, id) pairs. It can contain any definition from the chosen dictionary,
            // not only the four known names; the caller filters them.
            var result = new List<(string name, ObjectId id)>();

            // ── 1. NOD: name-keyed dictionaries ──
            try
            {
                // Step 1 looks in the named-objects dictionary for the first of four known keys
                // that is present and lists every definition stored under it.
                var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead)
                    as DBDictionary;
                if (nod is not null)
                {
                    foreach (var key in new[] { "ACAD_PSDEFS", "AEC_PROPERTY_SET_DEFS",
                                                 "AecDbPsDefDictionary",
                                                 "AECB_PROPERTY_SET_DEFS" })
                    {
                        if (nod.Contains(key))
                        {
                            var innerId = nod.GetAt(key);
                            var inner = tr.GetObject(innerId, OpenMode.ForRead)
                                as DBDictionary;
                            if (inner is null) continue;

                            foreach (DBDictionaryEntry entry in inner)
                            {
                                // Invalid or erased entries are skipped, and entries that are not
                                // property-set definitions are dropped by the cast.
                                if (!entry.Value.IsValid || entry.Value.IsErased) continue;
                                try
                                {
                                    var psd = tr.GetObject(entry.Value, OpenMode.ForRead)
                                        as Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition;
                                    if (psd is null) continue;
                                    // The name is read from the definition record itself, not
                                    // taken from the dictionary key.
                                    result.Add((((DictionaryRecord)psd).Name, entry.Value));
                                }
                                catch { /* registro pode estar corrompido — ignora */ }
                            }
                            // The search stops at the first key present, even when its dictionary
                            // held no readable definitions; an empty result then still lets step 2
                            // run.
                            break;
                        }
                    }
                }
            }
            catch
            {
                // NOD indisponível — tentará abaixo
            }

            // ── 2. Via C3D Dictionary API com os 4 nomes conhecidos ──
            if (result.Count == 0)
            {
                // Step 2 runs only when step 1 added nothing, including when step 1 threw before
                // its first add. If it threw after adding some entries, those partial results are
                // returned and this step is skipped.
                var allNames = PsdsCogoPoint.Concat(PsdsParcela);
                var c3dDict = new DictionaryPropertySetDefinitions(db);
                foreach (var name in allNames)
                {
                    try
                    {
                        // GetAt throws for a missing name, and the catch moves on to the next
                        // name. An id that is found but erased is left out.
                        var id = ((Autodesk.Aec.DatabaseServices.Dictionary)c3dDict).GetAt(name);
                        if (id.IsValid && !id.IsErased)
                            result.Add((name, id));
                    }
                    catch { /* não existe — segue para o próximo */ }
                }
            }

            return result;
        }

        /// <summary>
        /// Anexa à entidade as PSDs informadas que ainda não estão aplicadas.
        /// Retorna true se ao menos uma foi anexada.
        /// </summary>
        private static bool AplicarDefinicoes(
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.Entity entity,
            List<ObjectId> psdIds)
        {
            // 1. Ler PropertySets já aplicados na entidade e pegar seus nomes
            var alreadyApplied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // These are the names of sets already on the entity, compared without case; a set
            // whose definition name is null is recorded as an empty name. If listing the sets
            // throws, the set stays empty and every given definition is tried.
            try
            {
                var existing = PropertyDataServices.GetPropertySets(entity);
                foreach (ObjectId eid in existing)
                {
                    if (!eid.IsValid || eid.IsErased) continue;
                    var eps = tr.GetObject(eid, OpenMode.ForRead)
                        as Autodesk.Aec.PropertyData.DatabaseServices.PropertySet;
                    if (eps is not null)
                        alreadyApplied.Add(eps.PropertySetDefinitionName ?? "");
                }
            }
            catch { /* sem PropertySets ainda — segue normalmente */ }

            // 2. Anexar apenas as PSDs que ainda não estão presentes
            bool anyApplied = false;
            // Each definition is opened and attached inside its own try, so one that cannot be
            // attached does not stop the rest.
            foreach (var psdId in psdIds)
            {
                try
                {
                    var psd = tr.GetObject(psdId, OpenMode.ForRead)
                        as Autodesk.Aec.PropertyData.DatabaseServices.PropertySetDefinition;
                    if (psd is null) continue;
                    // Definitions whose name is already on the entity are skipped, so running the
                    // command again attaches nothing and returns false.
                    if (alreadyApplied.Contains(((DictionaryRecord)psd).Name)) continue;
                    PropertyDataServices.AddPropertySet(entity, psdId);
                    // Recording the name right after attaching prevents a second attach when
                    // psdIds holds two ids whose definitions share a name.
                    alreadyApplied.Add(((DictionaryRecord)psd).Name);
                    anyApplied = true;
                }
                catch { /* PropertySet incompatível — segue */ }
            }
            // True once any definition was attached; AplicarAoDesenho uses it to count changed
            // entities.
            return anyApplied;
        }

        /// <summary>
        /// Grava os dados do imóvel e do proprietário nos PropertySets da parcela.
        /// </summary>
        public static void ExportarParaCivil(
            Imovel imovel, List<Proprietario> props, ObjectId parcelId)
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var db = doc.Database;

            string area = "";
            string certSigef = "";
            try
            {
                // The parcel's handle string is compared with the DwgHandle of each record
                // DatabaseService.ListarGlebas returns for imovel.Id. Both values stay empty when
                // nothing matches or the lookup throws. Because they are written with
                // SetValorSeNaoVazio, the parcel's current area and code are then kept. The lookup
                // runs before the document is locked.
                var handleStr = parcelId.Handle.ToString();
                var gleba = DatabaseService.ListarGlebas(imovel.Id)
                    .FirstOrDefault(g => g.DwgHandle == handleStr);
                area = gleba?.AreaSgl ?? "";
                certSigef = gleba?.CodigoSigef ?? "";
            }
            catch
            {
                // Se falhar, usa valores vazios
            }

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Opened for write because ObterOuAnexar may attach groups to it. An id that is
                // not an entity gives null, and the exception below ends the export with nothing
                // committed.
                var entity = tr.GetObject(parcelId, OpenMode.ForWrite)
                    as Autodesk.AutoCAD.DatabaseServices.Entity;
                if (entity is null)
                    throw new InvalidOperationException("Parcela não encontrada no desenho. Verifique se o handle está correto.");

                // Pega o único proprietário ou o responsável
                var prop = props.Count == 1 ? props[0]
                    : props.FirstOrDefault(p => p.Responsavel);

                // Grupo DADOS DO IMOVEL — anexa se não existir
                var psImovel = ObterOuAnexar(tr, db, entity, GRP_IMOVEL);
                // ObterOuAnexar returns null only when the drawing has no definition under that
                // name. This group is therefore required, while the PF and PJ groups below are
                // optional.
                if (psImovel is null)
                    throw new InvalidOperationException("PropertySet \"DADOS DO IMOVEL\" não existe no DWG. Rode TP_APLICARPROPERTYSETS primeiro.");

                // Values are written only when they are not blank, so an empty property field
                // keeps what the parcel already holds.
                SetValorSeNaoVazio(psImovel, F_NOME_IMOVEL, imovel.NomeImovel);
                SetValorSeNaoVazio(psImovel, F_NUM_REGISTRO, imovel.NumeroDocumento);
                SetValorSeNaoVazio(psImovel, F_TIPO_REGISTRO, imovel.TipoDocumento);
                SetValorSeNaoVazio(psImovel, F_CNS, imovel.CnsCartorio);
                SetValorSeNaoVazio(psImovel, F_COMARCA, imovel.ComarcaCartorio);
                SetValorSeNaoVazio(psImovel, F_CCIR, imovel.NumeroCcir);
                SetValorSeNaoVazio(psImovel, F_CERT_SIGEF, certSigef);
                SetValorSeNaoVazio(psImovel, F_AREA_SGL, area);
                // prop is the only owner when the list has one entry; otherwise it is the first
                // one marked Responsavel. With none marked, or an empty list, it is null: the type
                // field is not written and no owner group is filled or cleared.
                if (prop is not null)
                    SetValor(psImovel, F_TIPO_PROP, prop.Tipo ?? "PF");
                // Only this export writes municipality and locality; ExportarConfrontanteParaCivil
                // never touches them.
                SetValorSeNaoVazio(psImovel, F_MUNICIPIO_UF, imovel.MunicipioUf);
                SetValorSeNaoVazio(psImovel, F_LOCALIDADE, imovel.Localidade);

                // Grupos de proprietário
                var psPf = ObterOuAnexar(tr, db, entity, GRP_PF);
                // Both owner groups are attached even though only one is filled, so the other one
                // can be cleared below. Either may be null when its definition is missing, and
                // then it is skipped.
                var psPj = ObterOuAnexar(tr, db, entity, GRP_PJ);

                // Tipo must be exactly "PF" or "PJ". Any other value, including a different case,
                // matches neither branch, so only the type field above is written.
                if (prop?.Tipo == "PF")
                {
                    if (psPf is not null)
                    {
                        SetValorSeNaoVazio(psPf, F_PF_NOME, prop.Nome);
                        SetValorSeNaoVazio(psPf, F_PF_CPF, prop.Cpf);
                        SetValorSeNaoVazio(psPf, F_PF_RG, prop.Rg);
                        SetValorSeNaoVazio(psPf, F_PF_ESTADO_CIVIL, prop.EstadoCivil);
                        SetValorSeNaoVazio(psPf, F_PF_ENDERECO, prop.Endereco);
                        SetValorSeNaoVazio(psPf, F_PF_PROFISSAO, prop.Profissao);
                        SetValorSeNaoVazio(psPf, F_PF_CONJUGE, prop.NomeConjuge);
                        SetValorSeNaoVazio(psPf, F_PF_CPF_CONJ, prop.CpfConjuge);
                        SetValorSeNaoVazio(psPf, F_PF_RG_CONJ, prop.RgConjuge);
                        // Written even when false, so a parcel marked deceased earlier is reset to
                        // "N".
                        SetValor(psPf, F_PF_FALECIDO, prop.Falecido ? "S" : "N");
                        // Representative fields are written only for a deceased owner; for a
                        // living owner they keep their earlier values.
                        if (prop.Falecido)
                        {
                            SetValorSeNaoVazio(psPf, F_PF_TIPO_REP, prop.TipoRepresentacao);
                            SetValorSeNaoVazio(psPf, F_PF_NOME_REP, prop.NomeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_CPF_REP, prop.CpfRepEspolio);
                        }
                        SetValorSeNaoVazio(psPf, F_PF_NACIONALIDADE, prop.Nacionalidade);
                        SetValorSeNaoVazio(psPf, F_PF_NOME_PAI, prop.NomePai);
                        SetValorSeNaoVazio(psPf, F_PF_NOME_MAE, prop.NomeMae);
                        SetValorSeNaoVazio(psPf, F_PF_REGIME_BENS, prop.RegimeBens);
                        SetValorSeNaoVazio(psPf, F_PF_NAC_CONJUGE, prop.NacionalidadeConjuge);
                        SetValorSeNaoVazio(psPf, F_PF_PROF_CONJUGE, prop.ProfissaoConjuge);
                        SetValorSeNaoVazio(psPf, F_PF_PAI_CONJUGE, prop.NomePaiConjuge);
                        SetValorSeNaoVazio(psPf, F_PF_MAE_CONJUGE, prop.NomeMaeConjuge);
                        if (prop.Falecido)
                        {
                            SetValorSeNaoVazio(psPf, F_PF_RG_REP, prop.RgRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_NAC_REP, prop.NacionalidadeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_PROF_REP, prop.ProfissaoRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_EC_REP, prop.EstadoCivilRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_END_REP, prop.EnderecoRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_PAI_REP, prop.NomePaiRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_MAE_REP, prop.NomeMaeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_REGIME_REP, prop.RegimeBensRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_CONJ_REP, prop.ConjugeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_CPF_CONJ_REP, prop.CpfConjugeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_RG_CONJ_REP, prop.RgConjugeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_NAC_CONJ_REP, prop.NacConjugeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_PROF_CONJ_REP, prop.ProfConjugeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_PAI_CONJ_REP, prop.NomePaiConjugeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_MAE_CONJ_REP, prop.NomeMaeConjugeRepEspolio);
                        }
                    }
                    // After a PF export the PJ group is blanked. Otherwise ImportarDoCivil would
                    // find a company name there and return a second owner.
                    if (psPj is not null)
                        LimparGrupoPJ(psPj);
                }
                else if (prop?.Tipo == "PJ")
                {
                    if (psPj is not null)
                    {
                        SetValorSeNaoVazio(psPj, F_PJ_RAZAO_SOCIAL, prop.Nome);
                        SetValorSeNaoVazio(psPj, F_PJ_CNPJ, prop.Cnpj);
                        SetValorSeNaoVazio(psPj, F_PJ_REPRESENTANTE, prop.RepresentanteLegal);
                        SetValorSeNaoVazio(psPj, F_PJ_CPF_REP, prop.CpfRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_RG_REP, prop.RgRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_CARGO_REP, prop.CargoRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_NAC_REP, prop.NacionalidadeRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_PROF_REP, prop.ProfissaoRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_EC_REP, prop.EstadoCivilRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_END_REP, prop.EnderecoRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_PAI_REP, prop.NomePaiRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_MAE_REP, prop.NomeMaeRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_REGIME_REP, prop.RegimeBensRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_CONJ_REP, prop.ConjugeRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_CPF_CONJ_REP, prop.CpfConjugeRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_RG_CONJ_REP, prop.RgConjugeRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_NAC_CONJ_REP, prop.NacConjugeRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_PROF_CONJ_REP, prop.ProfConjugeRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_PAI_CONJ_REP, prop.NomePaiConjugeRep);
                        SetValorSeNaoVazio(psPj, F_PJ_MAE_CONJ_REP, prop.NomeMaeConjugeRep);
                    }
                    // Mirrors the PF case: the PF group is blanked, with Falecido reset to "N", so
                    // only the PJ owner is read back.
                    if (psPf is not null)
                        LimparGrupoPF(psPf);
                }

                // All attachments and writes commit together; an exception earlier in the block
                // leaves the parcel unchanged.
                tr.Commit();
            }
        }

        /// <summary>
        /// Versão de <see cref="ExportarParaCivil"/> que recebe um Confrontante
        /// em vez de Imovel. Usada na tela de Confrontantes para gravar os dados
        /// diretamente nos PropertySets da parcela selecionada.
        /// </summary>
        public static void ExportarConfrontanteParaCivil(
            Confrontante confrontante, List<ConfrontanteProprietario> props, ObjectId parcelId)
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var db = doc.Database;

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var entity = tr.GetObject(parcelId, OpenMode.ForWrite)
                    as Autodesk.AutoCAD.DatabaseServices.Entity;
                if (entity is null)
                    throw new InvalidOperationException("Parcela não encontrada no desenho. Verifique se o handle está correto.");

                // Takes the first owner marked Responsavel, or else the first in the list. Unlike
                // ExportarParaCivil, several owners with none marked still give one owner, while
                // an empty list gives null.
                var prop = props.FirstOrDefault(p => p.Responsavel) ?? props.FirstOrDefault();

                var psImovel = ObterOuAnexar(tr, db, entity, GRP_IMOVEL);
                if (psImovel is null)
                    throw new InvalidOperationException("PropertySet \"DADOS DO IMOVEL\" não existe no DWG. Rode TP_APLICARPROPERTYSETS primeiro.");

                // Writes the same property fields as ExportarParaCivil except municipality and
                // locality. The certification code and area come directly from the Confrontante
                // instead of from stored plot records.
                SetValorSeNaoVazio(psImovel, F_NOME_IMOVEL, confrontante.NomeImovel);
                SetValorSeNaoVazio(psImovel, F_NUM_REGISTRO, confrontante.NumeroRegistro);
                SetValorSeNaoVazio(psImovel, F_TIPO_REGISTRO, confrontante.TipoRegistro);
                SetValorSeNaoVazio(psImovel, F_CNS, confrontante.CnsCartorio);
                SetValorSeNaoVazio(psImovel, F_COMARCA, confrontante.Comarca);
                SetValorSeNaoVazio(psImovel, F_CCIR, confrontante.NumeroCcir);
                SetValorSeNaoVazio(psImovel, F_CERT_SIGEF, confrontante.CodigoSigef);
                SetValorSeNaoVazio(psImovel, F_AREA_SGL, confrontante.AreaSgl);
                if (prop is not null)
                    SetValor(psImovel, F_TIPO_PROP, prop.Tipo ?? "PF");

                var psPf = ObterOuAnexar(tr, db, entity, GRP_PF);
                var psPj = ObterOuAnexar(tr, db, entity, GRP_PJ);

                // Only an exact "PJ" takes this branch; any other Tipo, null included, goes to the
                // PF branch below.
                if (prop?.Tipo == "PJ")
                {
                    if (psPj is not null)
                    {
                        SetValorSeNaoVazio(psPj, F_PJ_RAZAO_SOCIAL, prop.Nome);
                        SetValorSeNaoVazio(psPj, F_PJ_CNPJ, prop.Cnpj);
                        SetValorSeNaoVazio(psPj, F_PJ_REPRESENTANTE, prop.RepresentanteLegal);
                        SetValorSeNaoVazio(psPj, F_PJ_CPF_REP, prop.CpfRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_RG_REP, prop.RgRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_CARGO_REP, prop.CargoRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_NAC_REP, prop.NacionalidadeRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_PROF_REP, prop.ProfissaoRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_EC_REP, prop.EstadoCivilRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_END_REP, prop.EnderecoRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_PAI_REP, prop.NomePaiRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_MAE_REP, prop.NomeMaeRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_REGIME_REP, prop.RegimeBensRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_CONJ_REP, prop.ConjugeRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_CPF_CONJ_REP, prop.CpfConjugeRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_RG_CONJ_REP, prop.RgConjugeRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_NAC_CONJ_REP, prop.NacConjugeRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_PROF_CONJ_REP, prop.ProfConjugeRepresentante);
                        SetValorSeNaoVazio(psPj, F_PJ_PAI_CONJ_REP, prop.NomePaiConjugeRep);
                        SetValorSeNaoVazio(psPj, F_PJ_MAE_CONJ_REP, prop.NomeMaeConjugeRep);
                    }
                    if (psPf is not null) LimparGrupoPF(psPf);
                }
                else
                {
                    // With no owner nothing is written here, and the check before LimparGrupoPJ
                    // also skips clearing the PJ group.
                    if (psPf is not null && prop is not null)
                    {
                        SetValorSeNaoVazio(psPf, F_PF_NOME, prop.Nome);
                        SetValorSeNaoVazio(psPf, F_PF_CPF, prop.Cpf);
                        SetValorSeNaoVazio(psPf, F_PF_RG, prop.Rg);
                        SetValorSeNaoVazio(psPf, F_PF_ESTADO_CIVIL, prop.EstadoCivil);
                        SetValorSeNaoVazio(psPf, F_PF_ENDERECO, prop.Endereco);
                        SetValorSeNaoVazio(psPf, F_PF_PROFISSAO, prop.Profissao);
                        SetValorSeNaoVazio(psPf, F_PF_CONJUGE, prop.NomeConjuge);
                        SetValorSeNaoVazio(psPf, F_PF_CPF_CONJ, prop.CpfConjuge);
                        SetValorSeNaoVazio(psPf, F_PF_RG_CONJ, prop.RgConjuge);
                        // Written even when false, resetting an earlier "S".
                        SetValor(psPf, F_PF_FALECIDO, prop.Falecido ? "S" : "N");
                        if (prop.Falecido)
                        {
                            SetValorSeNaoVazio(psPf, F_PF_TIPO_REP, prop.TipoRepresentacao);
                            SetValorSeNaoVazio(psPf, F_PF_NOME_REP, prop.NomeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_CPF_REP, prop.CpfRepEspolio);
                        }
                        SetValorSeNaoVazio(psPf, F_PF_NACIONALIDADE, prop.Nacionalidade);
                        SetValorSeNaoVazio(psPf, F_PF_NOME_PAI, prop.NomePai);
                        SetValorSeNaoVazio(psPf, F_PF_NOME_MAE, prop.NomeMae);
                        SetValorSeNaoVazio(psPf, F_PF_REGIME_BENS, prop.RegimeBens);
                        SetValorSeNaoVazio(psPf, F_PF_NAC_CONJUGE, prop.NacionalidadeConjuge);
                        SetValorSeNaoVazio(psPf, F_PF_PROF_CONJUGE, prop.ProfissaoConjuge);
                        SetValorSeNaoVazio(psPf, F_PF_PAI_CONJUGE, prop.NomePaiConjuge);
                        SetValorSeNaoVazio(psPf, F_PF_MAE_CONJUGE, prop.NomeMaeConjuge);
                        if (prop.Falecido)
                        {
                            SetValorSeNaoVazio(psPf, F_PF_RG_REP, prop.RgRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_NAC_REP, prop.NacionalidadeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_PROF_REP, prop.ProfissaoRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_EC_REP, prop.EstadoCivilRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_END_REP, prop.EnderecoRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_PAI_REP, prop.NomePaiRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_MAE_REP, prop.NomeMaeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_REGIME_REP, prop.RegimeBensRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_CONJ_REP, prop.ConjugeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_CPF_CONJ_REP, prop.CpfConjugeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_RG_CONJ_REP, prop.RgConjugeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_NAC_CONJ_REP, prop.NacConjugeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_PROF_CONJ_REP, prop.ProfConjugeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_PAI_CONJ_REP, prop.NomePaiConjugeRepEspolio);
                            SetValorSeNaoVazio(psPf, F_PF_MAE_CONJ_REP, prop.NomeMaeConjugeRepEspolio);
                        }
                    }
                    // The PJ group is blanked whenever an owner exists, even if the PF group was
                    // missing and nothing was written to it.
                    if (psPj is not null && prop is not null) LimparGrupoPJ(psPj);
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Lê os PropertySets de imóvel e proprietário a partir de uma parcela
        /// no Civil 3D e retorna um tuple preenchido com os dados encontrados.
        /// Retorna null se a parcela não for encontrada; lança
        /// InvalidOperationException com diagnóstico se o grupo DADOS DO IMOVEL
        /// não estiver na parcela.
        /// </summary>
        public static (Imovel imovel, List<Proprietario> proprietarios, string certSigef, string areaSgl)?
            ImportarDoCivil(ObjectId parcelId)
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Opened for read only; the transaction is committed on every exit even though
                // nothing is changed.
                var entity = tr.GetObject(parcelId, OpenMode.ForRead)
                             as Autodesk.AutoCAD.DatabaseServices.Entity;
                if (entity is null)
                {
                    // Reports on the command line and returns null with nothing read. This is a
                    // different outcome from the exception thrown below when the main group is
                    // missing.
                    ed.WriteMessage("\n[SIGEF] Importar: parcela não encontrada (ObjectId inválido).");
                    tr.Commit();
                    return null;
                }

                // ── Diagnóstico: listar TODOS os PropertySets aplicados ──
                var allIds = PropertyDataServices.GetPropertySets(entity);
                // Lists every set on the parcel; the listing is used only as the exception message
                // when the main group is missing. A set that fails to open adds its error text
                // instead of stopping the listing.
                var diag = new System.Text.StringBuilder();
                diag.AppendLine($"Handle da parcela: {entity.Handle}");
                diag.AppendLine($"PropertySets encontrados: {allIds.Count}");

                foreach (ObjectId psId in allIds)
                {
                    if (!psId.IsValid || psId.IsErased) continue;
                    try
                    {
                        var eps = tr.GetObject(psId, OpenMode.ForRead)
                            as Autodesk.Aec.PropertyData.DatabaseServices.PropertySet;
                        if (eps is not null)
                            diag.AppendLine($"  → \"{eps.PropertySetDefinitionName}\"");
                    }
                    catch (Exception ex)
                    {
                        diag.AppendLine($"  → (erro: {ex.Message})");
                    }
                }

                // ── Classification Manager: GetPropertySets + comparação tolerante ──
                var psImovel = BuscarPropertySet(tr, entity, GRP_IMOVEL);
                // The group is found by trimmed, case-insensitive name. When it is absent, the
                // searched name is added to the listing, the transaction is committed (it changed
                // nothing), and the listing becomes the exception text.
                if (psImovel is null)
                {
                    diag.AppendLine($"\nGrupo procurado: \"{GRP_IMOVEL}\"");
                    diag.AppendLine("Grupo NÃO encontrado na parcela.");
                    tr.Commit();
                    throw new InvalidOperationException(diag.ToString());
                }

                // ── Montar Imovel ──
                var imovel = new Imovel
                {
                    NomeImovel = GetValor(psImovel, F_NOME_IMOVEL),
                    TipoDocumento = CamposPadrao.NormalizarTipoDocumento(GetValor(psImovel, F_TIPO_REGISTRO)),
                    NumeroDocumento = GetValor(psImovel, F_NUM_REGISTRO),
                    CnsCartorio = GetValor(psImovel, F_CNS),
                    ComarcaCartorio = GetValor(psImovel, F_COMARCA),
                    NumeroCcir = GetValor(psImovel, F_CCIR),
                    Localidade = GetValor(psImovel, F_LOCALIDADE),
                };
                // The municipality text is replaced by the corrected value when
                // MunicipiosBrasilService.TryCorrigir succeeds; otherwise the raw stored text is
                // kept.
                string municipioUfRaw = GetValor(psImovel, F_MUNICIPIO_UF);
                if (MunicipiosBrasilService.TryCorrigir(municipioUfRaw, out var municipioUf, out _))
                    imovel.MunicipioUf = municipioUf;
                else
                    imovel.MunicipioUf = municipioUfRaw;

                // The certification code and area are returned next to the Imovel rather than set
                // on it.
                string certSigef = GetValor(psImovel, F_CERT_SIGEF);
                string areaSgl = GetValor(psImovel, F_AREA_SGL);

                // ── Montar lista de Proprietários ──
                var props = new List<Proprietario>();

                // Each owner group gives an owner only when its name field is not blank, so the
                // list may hold none, one or both owners, each marked Responsavel. If both come
                // back and are passed to ExportarParaCivil, its rule for a two-item list picks the
                // first marked one, which is the PF owner.
                var psPf = BuscarPropertySet(tr, entity, GRP_PF);
                if (psPf is not null)
                {
                    var nome = GetValor(psPf, F_PF_NOME);
                    // A blank TipoRepresentacao falls back to "Inventariante" before it is
                    // normalized, so an imported PF owner always has a representation type, even
                    // when not deceased.
                    if (!string.IsNullOrWhiteSpace(nome))
                    {
                        props.Add(new Proprietario
                        {
                            Tipo = "PF",
                            Responsavel = true,
                            Nome = nome,
                            Cpf = GetValor(psPf, F_PF_CPF),
                            Rg = GetValor(psPf, F_PF_RG),
                            EstadoCivil = CamposPadrao.NormalizarEstadoCivil(GetValor(psPf, F_PF_ESTADO_CIVIL)),
                            Endereco = GetValor(psPf, F_PF_ENDERECO),
                            Profissao = GetValor(psPf, F_PF_PROFISSAO),
                            NomeConjuge = GetValor(psPf, F_PF_CONJUGE),
                            CpfConjuge = GetValor(psPf, F_PF_CPF_CONJ),
                            RgConjuge = GetValor(psPf, F_PF_RG_CONJ),
                            Falecido = ParseFalecido(GetValor(psPf, F_PF_FALECIDO)),
                            TipoRepresentacao = CamposPadrao.NormalizarTipoRepresentacao(GetValorOuPadrao(psPf, F_PF_TIPO_REP, "Inventariante")),
                            NomeRepEspolio = GetValor(psPf, F_PF_NOME_REP),
                            CpfRepEspolio = GetValor(psPf, F_PF_CPF_REP),
                            Nacionalidade = GetValor(psPf, F_PF_NACIONALIDADE),
                            NomePai = GetValor(psPf, F_PF_NOME_PAI),
                            NomeMae = GetValor(psPf, F_PF_NOME_MAE),
                            RegimeBens = CamposPadrao.NormalizarRegimeBens(GetValor(psPf, F_PF_REGIME_BENS)),
                            NacionalidadeConjuge = GetValor(psPf, F_PF_NAC_CONJUGE),
                            ProfissaoConjuge = GetValor(psPf, F_PF_PROF_CONJUGE),
                            NomePaiConjuge = GetValor(psPf, F_PF_PAI_CONJUGE),
                            NomeMaeConjuge = GetValor(psPf, F_PF_MAE_CONJUGE),
                            RgRepEspolio = GetValor(psPf, F_PF_RG_REP),
                            NacionalidadeRepEspolio = GetValor(psPf, F_PF_NAC_REP),
                            ProfissaoRepEspolio = GetValor(psPf, F_PF_PROF_REP),
                            EstadoCivilRepEspolio = CamposPadrao.NormalizarEstadoCivil(GetValor(psPf, F_PF_EC_REP)),
                            EnderecoRepEspolio = GetValor(psPf, F_PF_END_REP),
                            NomePaiRepEspolio = GetValor(psPf, F_PF_PAI_REP),
                            NomeMaeRepEspolio = GetValor(psPf, F_PF_MAE_REP),
                            RegimeBensRepEspolio = CamposPadrao.NormalizarRegimeBens(GetValor(psPf, F_PF_REGIME_REP)),
                            ConjugeRepEspolio = GetValor(psPf, F_PF_CONJ_REP),
                            CpfConjugeRepEspolio = GetValor(psPf, F_PF_CPF_CONJ_REP),
                            RgConjugeRepEspolio = GetValor(psPf, F_PF_RG_CONJ_REP),
                            NacConjugeRepEspolio = GetValor(psPf, F_PF_NAC_CONJ_REP),
                            ProfConjugeRepEspolio = GetValor(psPf, F_PF_PROF_CONJ_REP),
                            NomePaiConjugeRepEspolio = GetValor(psPf, F_PF_PAI_CONJ_REP),
                            NomeMaeConjugeRepEspolio = GetValor(psPf, F_PF_MAE_CONJ_REP)
                        });
                    }
                }

                var psPj = BuscarPropertySet(tr, entity, GRP_PJ);
                if (psPj is not null)
                {
                    var razao = GetValor(psPj, F_PJ_RAZAO_SOCIAL);
                    // A PJ owner needs a non-blank company name. Its other fields are read even
                    // when blank and come back as empty strings.
                    if (!string.IsNullOrWhiteSpace(razao))
                    {
                        props.Add(new Proprietario
                        {
                            Tipo = "PJ",
                            Responsavel = true,
                            Nome = razao,
                            Cnpj = GetValor(psPj, F_PJ_CNPJ),
                            RepresentanteLegal = GetValor(psPj, F_PJ_REPRESENTANTE),
                            CpfRepresentante = GetValor(psPj, F_PJ_CPF_REP),
                            RgRepresentante = GetValor(psPj, F_PJ_RG_REP),
                            CargoRepresentante = GetValor(psPj, F_PJ_CARGO_REP),
                            NacionalidadeRepresentante = GetValor(psPj, F_PJ_NAC_REP),
                            ProfissaoRepresentante = GetValor(psPj, F_PJ_PROF_REP),
                            EstadoCivilRepresentante = CamposPadrao.NormalizarEstadoCivil(GetValor(psPj, F_PJ_EC_REP)),
                            EnderecoRepresentante = GetValor(psPj, F_PJ_END_REP),
                            NomePaiRepresentante = GetValor(psPj, F_PJ_PAI_REP),
                            NomeMaeRepresentante = GetValor(psPj, F_PJ_MAE_REP),
                            RegimeBensRepresentante = CamposPadrao.NormalizarRegimeBens(GetValor(psPj, F_PJ_REGIME_REP)),
                            ConjugeRepresentante = GetValor(psPj, F_PJ_CONJ_REP),
                            CpfConjugeRepresentante = GetValor(psPj, F_PJ_CPF_CONJ_REP),
                            RgConjugeRepresentante = GetValor(psPj, F_PJ_RG_CONJ_REP),
                            NacConjugeRepresentante = GetValor(psPj, F_PJ_NAC_CONJ_REP),
                            ProfConjugeRepresentante = GetValor(psPj, F_PJ_PROF_CONJ_REP),
                            NomePaiConjugeRep = GetValor(psPj, F_PJ_PAI_CONJ_REP),
                            NomeMaeConjugeRep = GetValor(psPj, F_PJ_MAE_CONJ_REP)
                        });
                    }
                }

                // Commit here only closes the transaction; nothing was modified.
                tr.Commit();
                return (imovel, props, certSigef, areaSgl);
            }
        }

        // ── Helpers ────────────────────────────────────

        private static PropertySet ObterOuAnexar
            (Autodesk.AutoCAD.DatabaseServices.Transaction tr,
             Autodesk.AutoCAD.DatabaseServices.Database db,
             Autodesk.AutoCAD.DatabaseServices.Entity entity,
             string nomeGrupo)
        {
            // Verifica se já existe e retorna para escrita
            var existing = BuscarPropertySet(tr, entity, nomeGrupo, OpenMode.ForWrite);
            // An already attached set is returned open for write. Every caller opens the entity
            // for write, because attaching below changes it.
            if (existing is not null) return existing;

            // Busca a PSD no database via C3D Dictionary e anexa a propriedade na entidade
            var dict = new DictionaryPropertySetDefinitions(db);
            ObjectId psdId;
            try
            {
                // GetAt throws for a name that is not defined in the drawing. Null then tells the
                // caller the group cannot be attached, and nothing is added.
                psdId = ((Autodesk.Aec.DatabaseServices.Dictionary)dict).GetAt(nomeGrupo);
            }
            catch
            {
                return null;
            }

            // After attaching, the set is looked up again by name through the same loose match.
            // The result is null if the new set cannot be opened.
            PropertyDataServices.AddPropertySet((Autodesk.AutoCAD.DatabaseServices.DBObject)entity, psdId);

            // Relê para escrita
            return BuscarPropertySet(tr, entity, nomeGrupo, OpenMode.ForWrite);
        }

        /// <summary>
        /// Returns the first set whose definition name matches after trimming, ignoring case: "
        /// Dados do Imovel " matches "DADOS DO IMOVEL". Invalid, erased or unopenable sets are
        /// skipped, and null means no match. The mode parameter lets ObterOuAnexar get the set for
        /// write.
        /// </summary>
        internal static PropertySet BuscarPropertySet(
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.Entity entity,
            string nomeGrupo,
            OpenMode modo = OpenMode.ForRead)
        {
            var ids = PropertyDataServices.GetPropertySets((Autodesk.AutoCAD.DatabaseServices.DBObject)entity);
            foreach (ObjectId id in ids)
            {
                if (!id.IsValid || id.IsErased) continue;
                try
                {
                    var ps = tr.GetObject(id, modo) as PropertySet;
                    if (ps is null) continue;
                    if (string.Equals(
                        ps.PropertySetDefinitionName?.Trim() ?? "",
                        nomeGrupo.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                        return ps;
                }
                catch { /* PropertySet pode estar corrompido — ignora */ }
            }
            return null;
        }

        /// <summary>
        /// Grava um campo no PropertySet de um grupo para uma parcela identificada por handle.
        /// </summary>
        public static void GravarCampo(string dwgHandle, string nomeGrupo,
                                       string nomeCampo, string valor)
        {
            // Carregar parcelas fora da transação principal
            var parcelas   = CivilReader.ListarParcelsComHandle();
            // The tuples from CivilReader.ListarParcelsComHandle are matched on their third item,
            // the handle string. With no match, FirstOrDefault gives the default tuple, whose
            // ObjectId is null, and the method returns before locking the document.
            var entry      = parcelas.FirstOrDefault(p => p.Item3 == dwgHandle);
            if (entry.Item1.IsNull) return;
            var parcelId = entry.Item1;

            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var db  = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var entity = tr.GetObject(parcelId, OpenMode.ForWrite)
                             as Autodesk.AutoCAD.DatabaseServices.Entity;
                if (entity is null)
                {
                    // Abort discards the unused transaction when the id does not open as an
                    // entity.
                    tr.Abort();
                    return;
                }

                // The group is attached if missing. When its definition does not exist nothing is
                // written, but the transaction still commits. SetValor ignores a field name the
                // set does not have.
                var ps = ObterOuAnexar(tr, db, entity, nomeGrupo);
                if (ps is not null)
                    SetValor(ps, nomeCampo, valor);

                tr.Commit();
            }
        }

        /// <summary>
        /// Aplica o campo F_NOME_IMOVEL (01-NOME_DO_IMOVEL) ao PropertySet
        /// DADOS DO IMOVEL em todas as parcelas fornecidas, usando o próprio
        /// Name do objeto Parcel.
        /// Retorna (gravadas, falhas).
        /// </summary>
        public static (int gravadas, int falhas) AplicarNomeImovelEmParcelas(
            ObjectIdCollection parcelIds)
        {
            // A null or empty collection returns (0, 0) without locking the document.
            if (parcelIds is null || parcelIds.Count == 0)
                return (0, 0);

            var doc  = AcadApp.DocumentManager.MdiActiveDocument;
            var db   = doc.Database;
            int ok   = 0;
            int fail = 0;

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // All parcels share one transaction, and each parcel has its own try, so failures
                // are counted instead of ending the batch. For example, three ids where one is
                // erased and one is not a Parcel give (1, 2).
                foreach (ObjectId id in parcelIds)
                {
                    if (!id.IsValid || id.IsErased) { fail++; continue; }

                    try
                    {
                        var parcel = tr.GetObject(id, OpenMode.ForWrite)
                                     as Autodesk.Civil.DatabaseServices.Parcel;
                        if (parcel is null) { fail++; continue; }

                        // Garante que o PropertySet DADOS DO IMOVEL existe e está anexado
                        var ps = ObterOuAnexar(tr, db, parcel, GRP_IMOVEL);
                        if (ps is null) { fail++; continue; }

                        // SetValor is used rather than SetValorSeNaoVazio, so a parcel with no
                        // name overwrites the field with an empty string.
                        string nomeParcela = parcel.Name ?? "";
                        SetValor(ps, F_NOME_IMOVEL, nomeParcela);
                        ok++;
                    }
                    catch (Exception ex)
                    {
                        // PluginLogger.Erro records the id and the exception; the parcel counts as
                        // a failure and the loop moves on.
                        PluginLogger.Erro($"AplicarNomeImovel: falha em ObjectId {id}", ex);
                        fail++;
                    }
                }

                // A single commit for the whole batch keeps every successful write.
                tr.Commit();
            }

            return (ok, fail);
        }

        /// <summary>
        /// Null, empty and whitespace-only values are skipped, so " " leaves the field as it was.
        /// The export methods rely on this so that blank inputs do not erase stored data.
        /// </summary>
        private static void SetValorSeNaoVazio(
            PropertySet ps, string campo, string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return;
            SetValor(ps, campo, valor);
        }

        /// <summary>
        /// Writes only to the exact field name and ignores _aliasesPSet; null becomes an empty
        /// string. Every exception is swallowed, so a name the set lacks writes nothing and raises
        /// no error.
        /// </summary>
        private static void SetValor(
            PropertySet ps, string campo, string valor)
        {
            try
            {
                int id = ps.PropertyNameToId(campo);
                ps.SetAt(id, valor ?? "");
            }
            catch
            {
                // Campo não existe neste PropertySet — ignora silenciosamente
            }
        }

        /// <summary>
        /// An empty result counts as a miss, so a canonical field that exists but is blank still
        /// falls through to the aliases. For example, with "07-CODIGO_SIGEF" blank,
        /// "07-CODIGO_DA_CERTIFICAÇÃO_SIGEF" is tried, then its unaccented spelling.
        /// </summary>
        private static string GetValor(PropertySet ps, string campo)
        {
            // Tenta o nome exato
            var resultado = TentarLer(ps, campo);
            if (!string.IsNullOrEmpty(resultado)) return resultado;

            // Tenta aliases conhecidos (para GetValor apenas — não afeta SetValor)
            if (_aliasesPSet.TryGetValue(campo, out var aliases))
            {
                // Aliases are tried in array order, and the first non-empty value wins.
                foreach (var alias in aliases)
                {
                    resultado = TentarLer(ps, alias);
                    if (!string.IsNullOrEmpty(resultado)) return resultado;
                }
            }

            return "";
        }

        /// <summary>
        /// Returns empty for a missing field, a null value or any read error, so callers cannot
        /// tell these cases apart. Non-string values come back through ToString.
        /// </summary>
        internal static string TentarLer(PropertySet ps, string campo)
        {
            try
            {
                int id = ps.PropertyNameToId(campo);
                return ps.GetAt(id)?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Every PF field is written with SetValor, so empty values replace what was stored.
        /// Falecido is set to "N" rather than empty, and ParseFalecido reads that as false. The
        /// list must cover every field the export methods write, or old values remain after
        /// switching the parcel to PJ.
        /// </summary>
        private static void LimparGrupoPF(PropertySet ps)
        {
            SetValor(ps, F_PF_NOME, "");
            SetValor(ps, F_PF_CPF, "");
            SetValor(ps, F_PF_RG, "");
            SetValor(ps, F_PF_ESTADO_CIVIL, "");
            SetValor(ps, F_PF_ENDERECO, "");
            SetValor(ps, F_PF_PROFISSAO, "");
            SetValor(ps, F_PF_CONJUGE, "");
            SetValor(ps, F_PF_CPF_CONJ, "");
            SetValor(ps, F_PF_RG_CONJ, "");
            SetValor(ps, F_PF_FALECIDO, "N");
            SetValor(ps, F_PF_TIPO_REP, "");
            SetValor(ps, F_PF_NOME_REP, "");
            SetValor(ps, F_PF_CPF_REP, "");
            SetValor(ps, F_PF_NACIONALIDADE, "");
            SetValor(ps, F_PF_NOME_PAI, "");
            SetValor(ps, F_PF_NOME_MAE, "");
            SetValor(ps, F_PF_REGIME_BENS, "");
            SetValor(ps, F_PF_NAC_CONJUGE, "");
            SetValor(ps, F_PF_PROF_CONJUGE, "");
            SetValor(ps, F_PF_PAI_CONJUGE, "");
            SetValor(ps, F_PF_MAE_CONJUGE, "");
            SetValor(ps, F_PF_RG_REP, "");
            SetValor(ps, F_PF_NAC_REP, "");
            SetValor(ps, F_PF_PROF_REP, "");
            SetValor(ps, F_PF_EC_REP, "");
            SetValor(ps, F_PF_END_REP, "");
            SetValor(ps, F_PF_PAI_REP, "");
            SetValor(ps, F_PF_MAE_REP, "");
            SetValor(ps, F_PF_REGIME_REP, "");
            SetValor(ps, F_PF_CONJ_REP, "");
            SetValor(ps, F_PF_CPF_CONJ_REP, "");
            SetValor(ps, F_PF_RG_CONJ_REP, "");
            SetValor(ps, F_PF_NAC_CONJ_REP, "");
            SetValor(ps, F_PF_PROF_CONJ_REP, "");
            SetValor(ps, F_PF_PAI_CONJ_REP, "");
            SetValor(ps, F_PF_MAE_CONJ_REP, "");
        }

        /// <summary>
        /// Only the first character is read, after trimming and upper-casing. "sim", " S", "1" and
        /// "true" give true; "N", "0" and blank give false.
        /// </summary>
        private static bool ParseFalecido(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return false;
            var v = valor.Trim().ToUpperInvariant()[0];
            return v == 'S' || v == '1' || v == 'T';
        }

        /// <summary>
        /// Blank or whitespace gives the default. GetValor never returns null, so no null check is
        /// needed here.
        /// </summary>
        private static string GetValorOuPadrao(
            PropertySet ps, string campo, string padrao)
        {
            string v = GetValor(ps, campo);
            return string.IsNullOrWhiteSpace(v) ? padrao : v;
        }

        /// <summary>
        /// Remove acentos (marcas diacríticas) do texto.
        /// </summary>
        private static string RemoverAcentos(string texto)
        {
            // FormD splits an accented letter into its base letter plus combining marks, and the
            // loop drops the marks: "CERTIFICAÇÃO" becomes "CERTIFICACAO". Characters without a
            // decomposition pass through unchanged.
            string normalized = texto.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (char c in normalized)
            {
                var uc = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                if (uc != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            // Recomposing to FormC joins back any sequences that were split but kept, so the
            // output is in composed form.
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Mapa de aliases para nomes de campos gravados em versões antigas.
        /// Usado apenas no GetValor como fallback; SetValor usa o nome canônico.
        /// </summary>
        private static readonly Dictionary<string, string[]> _aliasesPSet
            = new Dictionary<string, string[]>
        {
            [F_TIPO_REGISTRO] = new[] { "03-TIPO_DO_REGISTRO" },
            [F_COMARCA]       = new[] { "05-COMARCA_DO_CARTORIO" },
            [F_CCIR]          = new[] { "06-NUMERO_DO_CCIR" },
            [F_CERT_SIGEF]    = new[] { "07-CODIGO_DA_CERTIFICAÇÃO_SIGEF",
                                        "07-CODIGO_DA_CERTIFICACAO_SIGEF" },
        };

        /// <summary>
        /// The PJ counterpart of LimparGrupoPF: every PJ field becomes empty, and none is set to a
        /// non-empty value.
        /// </summary>
        private static void LimparGrupoPJ(PropertySet ps)
        {
            SetValor(ps, F_PJ_RAZAO_SOCIAL, "");
            SetValor(ps, F_PJ_CNPJ, "");
            SetValor(ps, F_PJ_REPRESENTANTE, "");
            SetValor(ps, F_PJ_CPF_REP, "");
            SetValor(ps, F_PJ_RG_REP, "");
            SetValor(ps, F_PJ_CARGO_REP, "");
            SetValor(ps, F_PJ_NAC_REP, "");
            SetValor(ps, F_PJ_PROF_REP, "");
            SetValor(ps, F_PJ_EC_REP, "");
            SetValor(ps, F_PJ_END_REP, "");
            SetValor(ps, F_PJ_PAI_REP, "");
            SetValor(ps, F_PJ_MAE_REP, "");
            SetValor(ps, F_PJ_REGIME_REP, "");
            SetValor(ps, F_PJ_CONJ_REP, "");
            SetValor(ps, F_PJ_CPF_CONJ_REP, "");
            SetValor(ps, F_PJ_RG_CONJ_REP, "");
            SetValor(ps, F_PJ_NAC_CONJ_REP, "");
            SetValor(ps, F_PJ_PROF_CONJ_REP, "");
            SetValor(ps, F_PJ_PAI_CONJ_REP, "");
            SetValor(ps, F_PJ_MAE_CONJ_REP, "");
        }
    }
}
