/*
 * Puts the data that OdsImportService.Ler (ODS sheet) or CsvSigefImportService.Ler (SIGEF CSVs +
 * memorial) parsed into an OdsImportData into the project and the drawing. Importar saves the
 * property, its owners, its neighbours, its glebas and their vertices through DatabaseService,
 * creates the vertices' CogoPoints through PontosImportService (dedup and conflicts included) and
 * one parcel per gleba, falling back to the closed polyline when the site forms no parcel.
 * ImportarComoConfrontante saves the data as one neighbour of another property, with its owners,
 * CogoPoints and outline. Both are called from modeless windows, so each holds the document lock
 * for its whole run; the database saves run with the property-set sync suppressed and the sync
 * runs once at the end, when the glebas already carry their parcel handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Models;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TopoSuite.Services
{
    public static class OdsImportCivilService
    {
        /// <summary>Layer dos contornos de imóveis vizinhos (o mesmo da busca SIGEF).</summary>
        private const string LAYER_VIZINHOS = "SIGEF_VIZINHOS";

        /// <summary>
        /// Importa os dados como imóvel: novo, ou substituindo glebas, vértices, proprietários e
        /// confrontantes do imóvel dados.Imovel.Id quando usarImovelExistente.
        /// </summary>
        public static OdsImportResult Importar(OdsImportData dados, bool usarImovelExistente)
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            using var trava = doc.LockDocument();
            var db = doc.Database;
            var civilDoc = CivilApplication.ActiveDocument;
            var resultado = new OdsImportResult();
            var imovel = dados.Imovel;
            // Without replacement the property is always inserted, whatever Id the data carries.
            if (!usarImovelExistente) imovel.Id = 0;

            using (PsetSyncService.Suprimir())
            {
                DatabaseService.SalvarImovel(imovel);
                if (usarImovelExistente)
                {
                    // The old glebas go with their vertices and owner links, then the owners and the
                    // neighbours (with their owners).
                    foreach (var g in DatabaseService.ListarGlebas(imovel.Id))
                    {
                        DatabaseService.DeletarVerticesGleba(g.Id);
                        DatabaseService.SalvarProprietariosGleba(g.Id, new List<int>());
                        DatabaseService.DeletarGleba(g.Id);
                    }
                    foreach (var p in DatabaseService.ListarProprietarios(imovel.Id))
                        DatabaseService.DeletarProprietario(p.Id);
                    DatabaseService.DeletarConfrontantesDoImovel(imovel.Id);
                }

                // Every row is inserted anew (Id 0), also when the same data is imported again.
                foreach (var p in dados.Proprietarios)
                {
                    p.Id = 0;
                    p.ImovelId = imovel.Id;
                    DatabaseService.SalvarProprietario(p);
                }

                // Each neighbour gets one owner named as the neighbour, PF or PJ as chosen in
                // ConfrontantesTipoWindow (index of the neighbour in the list → type).
                for (int i = 0; i < dados.Confrontantes.Count; i++)
                {
                    var c = dados.Confrontantes[i];
                    c.Id = 0;
                    c.ImovelId = imovel.Id;
                    DatabaseService.SalvarConfrontante(c);
                    if (string.IsNullOrWhiteSpace(c.NomeImovel)) continue;
                    DatabaseService.SalvarConfrontanteProprietario(new ConfrontanteProprietario
                    {
                        ConfrontanteId = c.Id,
                        Responsavel = true,
                        Tipo = dados.TiposConfrontantes.TryGetValue(i, out var tipo) ? tipo : "PF",
                        Nome = c.NomeImovel,
                    });
                }

                foreach (var (gleba, vertices) in dados.Glebas)
                {
                    // A gleba needs three vertices to close; smaller ones are saved without a parcel.
                    string handle = "";
                    if (vertices.Count >= 3)
                    {
                        handle = CriarParcela(db, civilDoc, vertices, gleba.NomeGleba);
                        if (handle.Length > 0) resultado.ParcelasCriadas++;
                        else resultado.ParcelaCriadaComFallback = true;
                        resultado.PolylinesTipoLimite += DesenharTiposLimite(db, vertices);
                    }

                    gleba.Id = 0;
                    gleba.ImovelId = imovel.Id;
                    gleba.DwgHandle = handle;
                    DatabaseService.SalvarGleba(gleba);
                    resultado.GlebasSalvas++;

                    foreach (var v in vertices)
                    {
                        v.GlebaId = gleba.Id;
                        // The vertex is linked to the neighbour read from its own CNS, registry and
                        // description, which is how the readers built the neighbour list.
                        v.ConfrontanteId = dados.Confrontantes.FirstOrDefault(c =>
                            Igual(c.CnsCartorio, v.CnsConf) &&
                            Igual(c.NumeroRegistro, v.MatriculaConf) &&
                            Igual(c.NomeImovel, v.DescritivoConf))?.Id;
                        DatabaseService.SalvarVerticeGleba(v);
                    }
                }
            }

            // "Com descrições" (1) gives each point the neighbour description of its vertex;
            // "Somente coordenadas" (0) leaves the description empty.
            var pontos = PontosDasGlebas(dados, v => dados.DescritivoConteudo == 1 ? v.DescritivoConf : "");
            var (criados, reusados, _, conflitos) = PontosImportService.ImportarPontos(pontos, imovel.NomeImovel);
            resultado.CogoPointsCriados = criados;
            resultado.CogoPointsReusados = reusados;
            resultado.Conflitos.AddRange(conflitos);

            PsetSyncService.SincronizarImovelParaCivil(imovel.Id);

            resultado.Resumo =
                $"Imóvel: {imovel.NomeImovel}\n" +
                $"Proprietários: {dados.Proprietarios.Count}\n" +
                $"Confrontantes: {dados.Confrontantes.Count}\n" +
                $"Glebas salvas: {resultado.GlebasSalvas}\n" +
                $"Parcelas criadas: {resultado.ParcelasCriadas}" +
                (resultado.ParcelaCriadaComFallback ? " (parcela não formada: contorno desenhado como polyline fechada)" : "") + "\n" +
                $"Polylines de tipo de limite: {resultado.PolylinesTipoLimite}\n" +
                $"CogoPoints criados: {criados}, reusados: {reusados}" +
                (conflitos.Count > 0 ? $"\nConflitos de coordenada: {conflitos.Count}" : "");
            return resultado;
        }

        /// <summary>
        /// Importa os dados como confrontante de <paramref name="destino"/>: o registro com seus
        /// proprietários, os CogoPoints dos vértices e o contorno em SIGEF_VIZINHOS. Nulo quando não
        /// há vértices a importar.
        /// </summary>
        public static OdsImportResult? ImportarComoConfrontante(OdsImportData dados, Imovel destino)
        {
            if (!dados.Glebas.Any(g => g.Vertices.Count > 0)) return null;

            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            using var trava = doc.LockDocument();
            var resultado = new OdsImportResult();
            var im = dados.Imovel;

            var conf = new Confrontante
            {
                ImovelId       = destino.Id,
                NomeImovel     = !string.IsNullOrEmpty(im.NomeImovel) ? im.NomeImovel : dados.Glebas[0].Gleba.NomeGleba,
                NumeroRegistro = im.NumeroDocumento,
                TipoRegistro   = im.TipoDocumento,
                CnsCartorio    = im.CnsCartorio,
                Comarca        = im.ComarcaCartorio,
                NumeroCcir     = im.NumeroCcir,
                CodigoSigef    = dados.Glebas.Select(g => g.Gleba.CodigoSigef).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "",
                Localidade     = im.Localidade,
            };
            using (PsetSyncService.Suprimir())
            {
                DatabaseService.SalvarConfrontante(conf);
                foreach (var p in dados.Proprietarios)
                    DatabaseService.SalvarConfrontanteProprietario(
                        ConfrontanteSigefService.MapearProprietarioParaConfrontante(conf.Id, p));
            }

            var (criados, reusados, _, conflitos) = PontosImportService.ImportarPontos(PontosDasGlebas(dados, _ => ""), conf.NomeImovel);
            resultado.CogoPointsCriados = criados;
            resultado.CogoPointsReusados = reusados;
            resultado.Conflitos.AddRange(conflitos);

            int contornos = DesenharContornos(doc.Database, dados);

            resultado.Resumo =
                $"Confrontante: {conf.NomeImovel} → {destino.NomeImovel}\n" +
                $"Proprietários: {dados.Proprietarios.Count}\n" +
                $"CogoPoints criados: {criados}, reusados: {reusados}\n" +
                $"Contornos desenhados ({LAYER_VIZINHOS}): {contornos}" +
                (conflitos.Count > 0 ? $"\nConflitos de coordenada: {conflitos.Count}" : "");
            return resultado;
        }

        /// <summary>Vértices com código de todas as glebas, como pontos a importar.</summary>
        private static List<PontosImportService.PontoImport> PontosDasGlebas(OdsImportData dados, Func<VerticeGleba, string> descricao)
            => dados.Glebas
                .SelectMany(g => g.Vertices)
                .Where(v => !string.IsNullOrWhiteSpace(v.Codigo))
                .Select(v => new PontosImportService.PontoImport(
                    v.Codigo, v.Este, v.Norte, v.Altitude,
                    v.SigmaE, v.SigmaN, v.SigmaH, descricao(v) ?? "",
                    string.IsNullOrWhiteSpace(v.Metodo) ? null : v.Metodo))
                .ToList();

        /// <summary>
        /// Desenha o contorno fechado da gleba e o entrega ao site como segmentos de parcela (COM
        /// AeccSite.ParcelSegments.AddFromEntity), nomeando a parcela formada e apagando a polyline.
        /// Sem parcela formada a polyline fica como contorno e o handle volta vazio.
        /// </summary>
        private static string CriarParcela(Database db, CivilDocument civilDoc, List<VerticeGleba> vertices, string nome)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var poly = NovoContorno(tr, db, vertices);
            string handle = "";
            try
            {
                // The first site of the drawing receives the parcels; a drawing without sites gets
                // one.
                var siteIds = civilDoc.GetSiteIds();
                var siteId = siteIds.Count > 0 ? siteIds[0] : Site.Create(civilDoc, "SIGEF");
                var site = (Site)tr.GetObject(siteId, OpenMode.ForRead);
                var antes = new HashSet<ObjectId>(site.GetParcelIds().Cast<ObjectId>());
                dynamic aeccSite = site.AcadObject;
                aeccSite.ParcelSegments.AddFromEntity(poly.AcadObject, false);
                foreach (ObjectId pid in site.GetParcelIds())
                {
                    if (antes.Contains(pid)) continue;
                    var parcel = (Parcel)tr.GetObject(pid, OpenMode.ForWrite);
                    if (!string.IsNullOrWhiteSpace(nome)) parcel.Name = nome;
                    handle = parcel.Handle.ToString();
                    poly.Erase();
                    break;
                }
            }
            catch (Exception ex) { PluginLogger.Erro("OdsImportCivil: parcela não criada, mantida a polyline", ex); }
            tr.Commit();
            return handle;
        }

        /// <summary>
        /// Uma polyline por trecho de segmentos seguidos (vértice i → i+1) do mesmo tipo de limite,
        /// na camada do tipo ("LA1".."LN6"), de onde CivilReader.LerTipoLimitePorSegmento o relê.
        /// Devolve quantas desenhou.
        /// </summary>
        private static int DesenharTiposLimite(Database db, List<VerticeGleba> vs)
        {
            int n = vs.Count, desenhadas = 0;
            string Tipo(int i) => (vs[i % n].TipoLimite ?? "").Trim().ToUpperInvariant();
            // Starts where the type changes, so a run that passes the first vertex stays whole.
            int ini = Enumerable.Range(0, n).FirstOrDefault(i => Tipo(i) != Tipo(i + n - 1));
            using var tr = db.TransactionManager.StartTransaction();
            for (int k = 0; k < n; )
            {
                string tipo = Tipo(ini + k);
                int fim = k;
                while (fim + 1 < n && Tipo(ini + fim + 1) == tipo) fim++;
                if (tipo.StartsWith("LA") || tipo.StartsWith("LN"))
                {
                    MalhaCoordenadaService.EnsureLayer(db, tr, tipo, 7);
                    // A run over every segment is the closed outline; any other run is open and
                    // ends on the vertex after its last segment.
                    bool todos = fim - k + 1 == n;
                    var trecho = Enumerable.Range(k, todos ? n : fim - k + 2).Select(j => vs[(ini + j) % n]).ToList();
                    var poly = NovoContorno(tr, db, trecho);
                    poly.Closed = todos;
                    poly.Layer = tipo;
                    desenhadas++;
                }
                k = fim + 1;
            }
            tr.Commit();
            return desenhadas;
        }

        /// <summary>Contornos fechados das glebas (3+ vértices) em SIGEF_VIZINHOS; devolve quantos.</summary>
        internal static int DesenharContornos(Database db, OdsImportData dados)
        {
            int n = 0;
            using var tr = db.TransactionManager.StartTransaction();
            MalhaCoordenadaService.EnsureLayer(db, tr, LAYER_VIZINHOS, 4);
            foreach (var (_, vertices) in dados.Glebas)
            {
                if (vertices.Count < 3) continue;
                NovoContorno(tr, db, vertices).Layer = LAYER_VIZINHOS;
                n++;
            }
            tr.Commit();
            return n;
        }

        /// <summary>Polyline fechada pelos vértices (Este → X, Norte → Y) no espaço atual.</summary>
        private static Polyline NovoContorno(Transaction tr, Database db, List<VerticeGleba> vertices)
        {
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            var poly = new Polyline();
            for (int i = 0; i < vertices.Count; i++)
                poly.AddVertexAt(i, new Point2d(vertices[i].Este, vertices[i].Norte), 0, 0, 0);
            poly.Closed = true;
            ms.AppendEntity(poly);
            tr.AddNewlyCreatedDBObject(poly, true);
            return poly;
        }

        private static bool Igual(string? a, string? b)
            => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
