/*
 * Builds a boundary table for a Civil 3D parcel picked by the user and draws it in Model Space as
 * one or more block references. Executar drives the flow: it shows the options dialog and saves
 * the settings, asks for the parcel, and calls MontarSegmentos to turn the parcel's vertices into
 * formatted rows. It then measures column widths from the longest texts. When splitting is on,
 * CalcularSplit turns the height of a picked rectangle into rows per block, and ReparteSegmentos
 * cuts the rows into chunks. InserirBlocos then creates one block definition per chunk, drawn by
 * DesenharBlocoTabela through AddLine and AddMText, and places each one at an offset from the
 * picked point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using TopoSuite.Models;
using TopoSuite.Views;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TopoSuite.Services
{
    public static class TabelaPerimetroService
    {
        /// <summary>
        /// Every early return leaves the drawing untouched, since nothing is written until
        /// InserirBlocos runs after all prompts have succeeded.
        /// </summary>
        public static void Executar()
        {
            var doc = App.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!LicenseGuard.ValidarContexto()) return;
            var ed = doc.Editor;

            var settings = PluginSettings.Carregar();

            var opcoesWindow = new TabelaPerimetroOpcoesWindow(
                settings.MeridianoCentralUltimo,
                settings.HemisferioUltimo);
            // A cancelled or closed dialog gives null or false, and both end the command.
            if (!(opcoesWindow.ShowDialog() ?? false)) return;

            var op = opcoesWindow.Resultado;
            // The chosen meridian and hemisphere are saved before the parcel is picked, so they
            // become the next dialog's defaults even if a later prompt is cancelled.
            settings.MeridianoCentralUltimo = op.MeridianoCentral;
            settings.HemisferioUltimo       = op.Hemisferio;
            settings.Salvar();

            ed.WriteMessage("\n");
            var peo = new PromptEntityOptions("\nSelecione a parcela: ");
            peo.SetRejectMessage("\nApenas Parcels do Civil 3D são aceitas.");
            // Only Parcel entities are accepted (derived types too, since exactMatch is false);
            // other picks show the reject message.
            peo.AddAllowedClass(typeof(Parcel), false);
            var per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            List<SegmentoPerimetro>? segsBase;
            double areaM2, perimetro;
            string nomeGleba;
            try
            {
                (segsBase, areaM2, perimetro, nomeGleba) = MontarSegmentos(per.ObjectId, op);
            }
            catch (Exception ex)
            {
                // Any failure while reading vertices or converting coordinates is reported here
                // and ends the command before the user is asked where to place the table.
                System.Windows.MessageBox.Show(
                    "Erro ao ler vértices da parcela:\n\n" + ex.Message,
                    "TopoSuite — Tabela do Perímetro",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // An empty list also comes back when the parcel has fewer than three vertices.
            if (segsBase.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "Nenhum vértice encontrado na parcela.\n\nVerifique se há CogoPoints sobre os vértices do contorno.",
                    "TopoSuite — Tabela do Perímetro",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // ── Geometria em unidades de desenho (m) ──────────────────────────
            double alturaTexto      = op.AlturaTextoModel;
            // All sizes scale with the text height. For alturaTexto = 2, a data row is 7 tall,
            // each character is estimated at 1.4 wide, padding is 4, and the title, header and
            // footer bands are 5 each.
            double alturaLinha      = alturaTexto * 3.5;
            double charW            = alturaTexto * 0.7;
            double padding          = alturaTexto * 2.0;
            double alturaTitulo     = alturaTexto * 2.5;
            double alturaCabecalho  = alturaTexto * 2.5;
            double alturaRodape     = alturaTexto * 2.5;

            var headers = MontarHeaders(op);
            var colW    = CalcularLarguras(headers, segsBase, charW, padding, op);
            // The table width is the same for every block, because widths were measured over all
            // segments and not per chunk.
            var larguraTabela = colW.Sum();

            // ── Default: um único bloco com todas as linhas.
            //    Caso QuebrarEmBlocos esteja ligado, vamos calcular o split com
            //    base na retângulo que o usuário vai indicar.
            var orientacao    = Orientacao.Vertical;
            // Without splitting, a single chunk holds every row, so the orientation never moves
            // anything: offsets scale with the block index, which stays 0.
            int linhasPorBloco = segsBase.Count;

            Point3d p1;
            if (op.QuebrarEmBlocos)
            {
                // Pede P1 e P2 do retângulo livre de injeção
                var pr1 = ed.GetPoint("\nP1 — canto da área disponível: ");
                if (pr1.Status != PromptStatus.OK) return;
                p1 = pr1.Value;

                var pr2opts = new PromptPointOptions("\nP2 — canto oposto: ")
                {
                    BasePoint   = p1,
                    UseBasePoint = true,
                    UseDashedLine = true
                };
                var pr2 = ed.GetPoint(pr2opts);
                if (pr2.Status != PromptStatus.OK) return;
                var p2 = pr2.Value;

                // Absolute differences let P2 lie on any side of P1; the table is inserted with
                // its top-left corner at the rectangle's top-left corner either way.
                double larguraDisp = Math.Abs(p2.X - p1.X);
                double alturaDisp  = Math.Abs(p2.Y - p1.Y);
                p1 = new Point3d(Math.Min(p1.X, p2.X), Math.Max(p1.Y, p2.Y), p1.Z);

                double gap = alturaTexto * 1.5;

                // Title and header heights are passed together as one band, because CalcularSplit
                // only needs the fixed height above the data rows.
                var split = CalcularSplit(
                    segsBase.Count, larguraTabela,
                    alturaLinha, alturaCabecalho + alturaTitulo, alturaRodape,
                    larguraDisp, alturaDisp, gap);

                // null means not even one data row fits between the title and header above and the
                // footer below. The message shows the minimum, e.g. 5 + 5 + 5 + 7 = 22 for text
                // height 2.
                if (split is null)
                {
                    System.Windows.MessageBox.Show(
                        "A altura indicada (P1 ↔ P2) é pequena demais pra caber sequer 1 " +
                        "linha de dados.\n\n" +
                        $"Você indicou {alturaDisp:F1} m de altura.\n" +
                        $"Necessário: pelo menos {alturaCabecalho + alturaTitulo + alturaRodape + alturaLinha:F1} m " +
                        "(título + cabeçalho + rodapé + 1 linha).\n\n" +
                        "Clique P1/P2 mais distantes verticalmente, ou reduza o tamanho do texto.",
                        "TopoSuite — Tabela do Perímetro",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                orientacao     = split.Value.Orientacao;
                linhasPorBloco = split.Value.LinhasPorBloco;
                _ = split.Value.NumBlocos;
            }
            else
            {
                var ppo = new PromptPointOptions("\nClique no ponto de inserção da tabela: ");
                var ppr = ed.GetPoint(ppo);
                if (ppr.Status != PromptStatus.OK) return;
                p1 = ppr.Value;
            }

            // Reparte os segmentos entre os blocos
            var chunks = ReparteSegmentos(segsBase, linhasPorBloco);

            // Insertion runs in one transaction, so an exception here discards every block already
            // built in this run.
            try
            {
                InserirBlocos(
                    chunks, p1, orientacao, op, headers, colW,
                    alturaTexto, padding, alturaLinha, alturaTitulo, alturaCabecalho, alturaRodape,
                    nomeGleba, areaM2, perimetro);

                ed.WriteMessage($"\n[TopoSuite] Tabela criada em {chunks.Count} bloco(s).\n");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Erro ao inserir tabela no Model:\n\n" + ex.Message,
                    "TopoSuite — Tabela do Perímetro",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // Cálculo dos segmentos
        // ─────────────────────────────────────────────────────────────────────

        internal static (List<SegmentoPerimetro> segs, double areaM2, double perimetro, string nomeGleba) MontarSegmentos(
            ObjectId parcelId, OpcoesTabelaPerimetro op)
        {
            // The parcel name is read in its own short transaction under a document lock, which is
            // committed before CivilReader reads the vertices; an object that does not open as a
            // Parcel gets the name Gleba.
            var doc = App.DocumentManager.MdiActiveDocument;
            string nomeGleba;

            using (doc.LockDocument())
            using (var trN = doc.Database.TransactionManager.StartTransaction())
            {
                var p = trN.GetObject(parcelId, OpenMode.ForRead) as Parcel;
                nomeGleba = p?.Name ?? "Gleba";
                trN.Commit();
            }

            var vertices = CivilReader.LerVerticesParcel(parcelId);
            // Fewer than three vertices cannot enclose an area, so an empty list with zero area
            // and perimeter is returned and Executar warns the user.
            if (vertices.Count < 3)
                return (new List<SegmentoPerimetro>(), 0, 0, nomeGleba);

            var verticesGleba = vertices.Select(v => new VerticeGleba
            {
                Codigo   = v.Codigo,
                Este     = v.Este,
                Norte    = v.Norte,
                Altitude = v.Altitude,
                Latitude = v.Latitude,
                Longitude= v.Longitude
            }).ToList();

            var gleba = new Gleba
            {
                NomeGleba        = nomeGleba,
                MeridianoCentral = op.MeridianoCentral,
                Hemisferio       = op.Hemisferio
            };

            var segs = new List<SegmentoPerimetro>();
            double areaM2, perimetro;

            // In SGL mode, bearings, distances, area and perimeter come from
            // MemorialDescritivoService with fixed precisions (bearing in degrees and minutes, 8
            // decimals for distance); the dialog's bearing and distance precision options are not
            // read here.
            if (op.ModoSgl)
            {
                var (segsGleba, areaGeo, perimetroGeo) =
                    MemorialDescritivoService.MontarSegmentosGeo(
                        gleba, verticesGleba,
                        azimutComSegundos: false, casasDist: 8);
                areaM2    = areaGeo;
                perimetro = perimetroGeo;

                // Zone and hemisphere are worked out once and reused for every vertex; the
                // hemisphere test matches Sul in any letter case.
                int zone   = CoordConverter.ZonaDeMeridianoCentral(op.MeridianoCentral);
                bool sul   = op.Hemisferio.Equals("Sul", StringComparison.OrdinalIgnoreCase);

                // Segment i is paired with vertex i for its coordinates and altitude, so each row
                // shows the segment's starting vertex; the geographic strings are filled here
                // whichever coordinate mode was chosen.
                for (int i = 0; i < segsGleba.Count; i++)
                {
                    var seg = segsGleba[i];
                    var (lat, lon) = CoordConverter.UtmParaLatLon(
                        vertices[i].Este, vertices[i].Norte, zone, sul);
                    segs.Add(new SegmentoPerimetro
                    {
                        De      = seg.DeCod,
                        Para    = seg.ParaCod,
                        LatStr  = FormatarGms(lat, true,  op.CasasDecimaisCoord),
                        LonStr  = FormatarGms(lon, false, op.CasasDecimaisCoord),
                        Este    = vertices[i].Este,
                        Norte   = vertices[i].Norte,
                        AltStr  = MemorialDescritivoService.NumBr(vertices[i].Altitude, op.CasasDecimaisAltitude),
                        AzStr   = seg.AzFmt,
                        DistStr = seg.DistFmt,
                        DistNum = seg.DistNum
                    });
                }
            }
            else
            {
                int zone = CoordConverter.ZonaDeMeridianoCentral(op.MeridianoCentral);
                bool sul = op.Hemisferio.Equals("Sul", StringComparison.OrdinalIgnoreCase);

                for (int i = 0; i < vertices.Count; i++)
                {
                    // The modulo wraps the last vertex back to the first and closes the ring: with
                    // 4 vertices, i = 3 gives j = 0, so there are as many segments as vertices.
                    int j = (i + 1) % vertices.Count;
                    var v1 = vertices[i];
                    var v2 = vertices[j];
                    var (distUtm, azDeg) =
                        CivilReader.CalcularSegmentoUtm(v1.Este, v1.Norte, v2.Este, v2.Norte);

                    // Latitude and longitude stay empty unless geographic coordinates were chosen,
                    // since only then do the columns show them.
                    string latStr = "", lonStr = "";
                    if (op.CoordGeografica)
                    {
                        var (lat, lon) = CoordConverter.UtmParaLatLon(v1.Este, v1.Norte, zone, sul);
                        latStr = FormatarGms(lat,  true,  op.CasasDecimaisCoord);
                        lonStr = FormatarGms(lon,  false, op.CasasDecimaisCoord);
                    }

                    segs.Add(new SegmentoPerimetro
                    {
                        De      = v1.Codigo.ToUpperInvariant(),
                        Para    = v2.Codigo.ToUpperInvariant(),
                        LatStr  = latStr,
                        LonStr  = lonStr,
                        Este    = v1.Este,
                        Norte   = v1.Norte,
                        AltStr  = MemorialDescritivoService.NumBr(v1.Altitude, op.CasasDecimaisAltitude),
                        AzStr   = MemorialDescritivoService.FormatarAzimute(azDeg, op.AzimutComSegundos),
                        DistStr = MemorialDescritivoService.FormatarDistancia(distUtm, op.CasasDecimaisDistancia),
                        DistNum = distUtm
                    });
                }

                // If the parcel's own area cannot be read, the area shows as zero instead of
                // stopping the table.
                try { areaM2 = CivilReader.LerAreaPerimetroParcela(parcelId).areaM2; }
                catch { areaM2 = 0; }
                // Each distance is rounded to the shown decimals before summing, so the total
                // matches the printed column: 10.004 + 10.004 at 2 decimals gives 20.00, not
                // 20.01.
                perimetro = segs.Sum(s => Math.Round(s.DistNum, op.CasasDecimaisDistancia));
            }

            return (segs, areaM2, perimetro, nomeGleba);
        }

        // ─────────────────────────────────────────────────────────────────────
        // Definição das colunas / larguras
        // ─────────────────────────────────────────────────────────────────────

        public static string[] MontarHeaders(OpcoesTabelaPerimetro op)
        {
            // Columns 2 and 3 switch between grid and geographic labels. There are 7 columns with
            // altitude and 6 without, and MontarTextosLinha must keep the same order and count.
            string col2 = op.CoordGeografica ? "Latitude"  : "Este";
            string col3 = op.CoordGeografica ? "Longitude" : "Norte";

            return op.IncluirAltitude
                ? new[] { "De", col2, col3, "Altitude", "Para", "Azimute", "Dist (m)" }
                : new[] { "De", col2, col3,              "Para", "Azimute", "Dist (m)" };
        }

        /// <summary>
        /// Each column is as wide as its longest text, header or cell, times the estimated
        /// character width plus padding. For example, a longest entry of 10 characters with charW
        /// 1.4 and padding 4 gives 18.
        /// </summary>
        public static double[] CalcularLarguras(
            string[] headers, List<SegmentoPerimetro> segs, double charW,
            double padding, OpcoesTabelaPerimetro op)
        {
            int nCols = headers.Length;
            var maxLen = new int[nCols];
            for (int i = 0; i < nCols; i++)
                maxLen[i] = headers[i].Length;

            foreach (var s in segs)
            {
                // Relies on MontarTextosLinha returning exactly headers.Length texts for the same
                // options.
                var textos = MontarTextosLinha(s, op);
                for (int i = 0; i < nCols; i++)
                    maxLen[i] = Math.Max(maxLen[i], textos[i].Length);
            }

            var larguras = new double[nCols];
            for (int i = 0; i < nCols; i++)
                larguras[i] = maxLen[i] * charW + padding;
            return larguras;
        }

        /// <summary>
        /// Grid coordinates are formatted here from the raw numbers, while geographic ones were
        /// already formatted when the segment was built.
        /// </summary>
        private static string[] MontarTextosLinha(SegmentoPerimetro s, OpcoesTabelaPerimetro op)
        {
            string col2 = op.CoordGeografica
                ? s.LatStr
                : MemorialDescritivoService.NumBr(s.Este, op.CasasDecimaisCoord);
            string col3 = op.CoordGeografica
                ? s.LonStr
                : MemorialDescritivoService.NumBr(s.Norte, op.CasasDecimaisCoord);

            return op.IncluirAltitude
                ? new[] { s.De, col2, col3, s.AltStr, s.Para, s.AzStr, s.DistStr }
                : new[] { s.De, col2, col3,           s.Para, s.AzStr, s.DistStr };
        }

        // ─────────────────────────────────────────────────────────────────────
        // Quebra em blocos: lado-a-lado (horizontal) ou empilhado (vertical)
        // ─────────────────────────────────────────────────────────────────────

        public static (Orientacao Orientacao, int LinhasPorBloco, int NumBlocos)? CalcularSplit(
            int totalSegs, double larguraTabela, double alturaLinha,
            double alturaCabecalho, double alturaRodape,
            double larguraDisp, double alturaDisp, double gap)
        {
            // No rows means nothing to split. Rows per block come from the height: height 100,
            // with 10 above the data, a footer of 5 and rows of 7, gives floor(85 / 7) = 12 rows,
            // and 30 segments then need ceil(30 / 12) = 3 blocks.
            if (totalSegs <= 0) return null;

            // Quantas linhas cabem na ALTURA disponível (uma "fileira" de altura X cabe apenas se X ≥ alturaTabela)
            int linhasPorFileira = (int)Math.Floor(
                (alturaDisp - alturaCabecalho - alturaRodape) / alturaLinha);
            if (linhasPorFileira < 1) return null;
            // The cap keeps a tall rectangle from reporting more rows per block than exist, which
            // yields exactly one block.
            if (linhasPorFileira > totalSegs) linhasPorFileira = totalSegs;

            int numBlocos = (int)Math.Ceiling(totalSegs / (double)linhasPorFileira);

            // Sempre lado a lado (horizontal) por design — mais natural pra relatório/livro.
            return (Orientacao.Horizontal, linhasPorFileira, numBlocos);
        }

        /// <summary>
        /// Cuts the list into consecutive ranges of linhasPorBloco rows, with a shorter last range:
        /// 30 rows at 12 per block give 12, 12 and 6. linhasPorBloco must be at least 1 for the
        /// loop to advance; Executar ensures this through the null check on the split and the check
        /// for an empty list.
        /// </summary>
        internal static List<List<SegmentoPerimetro>> ReparteSegmentos(
            List<SegmentoPerimetro> segs, int linhasPorBloco)
        {
            var chunks = new List<List<SegmentoPerimetro>>();
            for (int i = 0; i < segs.Count; i += linhasPorBloco)
                chunks.Add(segs.GetRange(i,
                    Math.Min(linhasPorBloco, segs.Count - i)));
            return chunks;
        }

        // ─────────────────────────────────────────────────────────────────────
        // Inserção dos blocos no Model Space
        // ─────────────────────────────────────────────────────────────────────

        internal static void InserirBlocos(
            List<List<SegmentoPerimetro>> chunks, Point3d p1,
            Orientacao orient, OpcoesTabelaPerimetro op, string[] headers,
            double[] colW, double h, double pad,
            double alturaLinha, double alturaTitulo, double alturaHeader, double alturaFooter,
            string nomeGleba, double areaM2, double perimetro)
        {
            // All blocks and the layer are written in one transaction under a document lock, and
            // nothing persists unless Commit is reached.
            var doc = App.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            {
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt  = tr.GetObject(db.BlockTableId, OpenMode.ForWrite) as BlockTable;
                    if (bt == null) { tr.Commit(); return; }
                    var btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                    if (btr == null) { tr.Commit(); return; }

                    // The layer must exist before any entity is assigned to it.
                    EnsureLayer(db, tr, "TABELA_COORDENADAS");

                    double larguraTotal = colW.Sum();
                    double gapBloco     = h * 1.5;
                    // The timestamp ties all blocks of one run together, and the two-digit suffix
                    // numbers them within it, e.g. _01, _02. A timestamp already used in the
                    // drawing gets a _2, _3... suffix.
                    string ts           = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string tsBase       = ts;
                    for (int n = 2; bt.Has($"TABELA_PERIMETRO_{ts}_01"); n++) ts = $"{tsBase}_{n}";

                    for (int bi = 0; bi < chunks.Count; bi++)
                    {
                        // Posicionamento: colunas → deslocamento X; linhas → deslocamento Y
                        double dx = bi * (orient == Orientacao.Horizontal
                            ? larguraTotal + gapBloco
                            : 0);

                        Point3d origin;
                        if (orient == Orientacao.Horizontal)
                        {
                            origin = new Point3d(p1.X + dx, p1.Y, 0);
                        }
                        else
                        {
                            // Stacked placement moves the origin down by bi times this chunk's
                            // block height plus the gap.
                            double alturaBloco = alturaTitulo + alturaHeader +
                                                 chunks[bi].Count * alturaLinha + alturaFooter;
                            origin = new Point3d(p1.X, p1.Y - bi * (alturaBloco + gapBloco), 0);
                        }

                        // Cria a definição do bloco
                        string tableBlockName = $"TABELA_PERIMETRO_{ts}_{bi + 1:D2}";
                        // Each chunk gets its own block definition, added to the block table and
                        // the transaction before anything is drawn into it.
                        var tableBtr = new BlockTableRecord { Name = tableBlockName };
                        bt.Add(tableBtr);
                        tr.AddNewlyCreatedDBObject(tableBtr, true);

                        DesenharBlocoTabela(
                            tableBtr, tr, "TABELA_COORDENADAS",
                            chunks[bi], op, headers, colW, h, pad,
                            alturaLinha, alturaTitulo, alturaHeader, alturaFooter,
                            nomeGleba, indiceBloco: bi + 1, totalBlocos: chunks.Count,
                            ehUltimo: bi == chunks.Count - 1, areaM2, perimetro);

                        // Instancia o bloco no Model Space
                        var blkRef = new BlockReference(origin, tableBtr.ObjectId)
                        {
                            Layer = "TABELA_COORDENADAS"
                        };
                        // The reference puts the block's local origin, which is the table's
                        // top-left corner, at the computed point.
                        btr.AppendEntity(blkRef);
                        tr.AddNewlyCreatedDBObject(blkRef, true);
                    }

                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Draws one table in block-local coordinates, with the top edge at y = 0 and everything
        /// below it, so the insertion point is the top-left corner.
        /// </summary>
        private static void DesenharBlocoTabela(
            BlockTableRecord btr, Transaction tr, string layer,
            List<SegmentoPerimetro> segs, OpcoesTabelaPerimetro op,
            string[] headers, double[] colW,
            double h, double pad,
            double alturaLinha, double alturaTitulo, double alturaHeader, double alturaFooter,
            string nomeGleba, int indiceBloco, int totalBlocos, bool ehUltimo,
            double areaM2, double perimetro)
        {
            int nCols       = headers.Length;
            double larguraTotal = colW.Sum();

            // ── Geometria vertical ────────────────────────────────────────────
            double yTop   = 0,     yT1  = yTop - alturaTitulo;
            // Bands stack downward. For title 5, header 5, three rows of 7 and footer 5: yT1 = -5,
            // yT2 = -10, row tops at -10, -17 and -24, last row bottom y = -31 and yF1 = -36.
            double yT2    = yT1 - alturaHeader;
            var    yLinhas = new List<double>(segs.Count);
            double y       = yT2;
            for (int i = 0; i < segs.Count; i++) { yLinhas.Add(y); y -= alturaLinha; }
            double yF1 = y - alturaFooter;

            // ── Linhas horizontais ────────────────────────────────────────────
            var divisoesH = new List<double> { yTop, yT1 };
            // Rules go at the top, under the title, at each row top (the first is the bottom of
            // the header), under the last row and at the bottom of the footer.
            divisoesH.AddRange(yLinhas);
            divisoesH.Add(y); divisoesH.Add(yF1);
            foreach (var cy in divisoesH)
                AddLine(btr, tr, layer, 0, cy, larguraTotal, cy);

            // Bordas laterais
            AddLine(btr, tr, layer, 0, yTop,  0,           yF1);
            AddLine(btr, tr, layer, larguraTotal, yTop, larguraTotal, yF1);

            // ── Linhas verticais ──────────────────────────────────────────────
            double acumX = 0;
            // Separators run only from under the title down to the last row, so the title and
            // footer bands span the full width; there are nCols - 1 of them because the outer
            // borders are drawn above.
            for (int i = 0; i < nCols - 1; i++)
            {
                acumX += colW[i];
                AddLine(btr, tr, layer, acumX, yT1, acumX, y);
            }

            // ── Título ────────────────────────────────────────────────────────
            string tipo     = op.ModoSgl ? "SGL" : "UTM";
            // Multi-block tables number the title, e.g. name — UTM (2/3); a single block shows
            // only the name and the mode.
            string tituloTx = totalBlocos > 1
                ? $"{nomeGleba} — {tipo} ({indiceBloco}/{totalBlocos})"
                : nomeGleba + " — " + tipo;

            // Texts are placed with MiddleCenter at the centre of their band or cell, and the wrap
            // width is reduced by the padding; the title is 1.2 times the text height.
            AddMText(btr, tr, layer, larguraTotal / 2, yTop - alturaTitulo / 2,
                larguraTotal - pad, h * 1.2, tituloTx,
                AttachmentPoint.MiddleCenter, bold: true);

            // ── Cabeçalho ─────────────────────────────────────────────────────
            double xCella = 0;
            for (int ci = 0; ci < nCols; ci++)
            {
                AddMText(btr, tr, layer, xCella + colW[ci] / 2, yT1 - alturaHeader / 2,
                    colW[ci] - pad, h, headers[ci],
                    AttachmentPoint.MiddleCenter, bold: true);
                xCella += colW[ci];
            }

            // ── Linhas de dados ───────────────────────────────────────────────
            for (int li = 0; li < segs.Count; li++)
            {
                // Rows reuse MontarTextosLinha, so the drawn text is the same text the column
                // widths were measured from.
                var textos = MontarTextosLinha(segs[li], op);
                double yC  = yLinhas[li] - alturaLinha / 2;
                xCella = 0;
                for (int ci = 0; ci < nCols; ci++)
                {
                    AddMText(btr, tr, layer, xCella + colW[ci] / 2, yC,
                        colW[ci] - pad, h, textos[ci],
                        AttachmentPoint.MiddleCenter, bold: false);
                    xCella += colW[ci];
                }
            }

            // ── Rodapé ────────────────────────────────────────────────────────
            if (ehUltimo)
            {
                // Only the last block gets the totals. Hectares divide by 10000 and keep 4
                // decimals, so 12345.6 m² gives 1.23456, shown to 4 places; earlier blocks instead
                // point to the next block in a smaller, plain footer.
                string areaTexto = op.AreaEmHectares
                    ? "Área: " + MemorialDescritivoService.NumBr(areaM2 / 10000.0, 4) + " ha"
                    : "Área: " + MemorialDescritivoService.NumBr(areaM2, 2) + " m²";
                string perimTx = "Perímetro: " +
                    MemorialDescritivoService.FormatarDistancia(perimetro, op.CasasDecimaisDistancia) + " m";

                AddMText(btr, tr, layer, larguraTotal / 2, y - alturaFooter / 2,
                    larguraTotal - pad, h,
                    perimTx + "     |     " + areaTexto,
                    AttachmentPoint.MiddleCenter, bold: true);
            }
            else
            {
                string cont = $"... continua no bloco {indiceBloco + 1}/{totalBlocos} ...";
                AddMText(btr, tr, layer, larguraTotal / 2, y - alturaFooter / 2,
                    larguraTotal - pad, h * 0.85, cont,
                    AttachmentPoint.MiddleCenter, bold: false);
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // Formatação
        // ─────────────────────────────────────────────────────────────────────

        private static string FormatarGms(double dec, bool isLat, int casasSegundos)
        {
            // Splits the absolute decimal degrees into whole degrees, minutes and seconds, and
            // turns the sign into a cardinal letter: -23.5 as a latitude with 2 places gives
            // 23°30'0,00"S.
            bool neg  = dec < 0;
            double abs = Math.Abs(dec);
            int g  = (int)abs;
            double minF = (abs - g) * 60.0;
            int m  = (int)minF;
            double segF = (minF - m) * 60.0;
            string card = neg ? (isLat ? "S" : "W") : (isLat ? "N" : "E");

            // O formato "F<n>" preserva os zeros à direita.
            // Ex: casas=2, segF=59,93057... → "F2" formata "59,93".
            string fmtSeg = $"F{Math.Max(0, casasSegundos)}";
            if (double.Parse(segF.ToString(fmtSeg, CultureInfo.InvariantCulture),
                             CultureInfo.InvariantCulture) >= 60.0)
            {
                segF = 0;
                m++;
                if (m >= 60) { m = 0; g++; }
            }
            string segStr = segF.ToString(fmtSeg,
                                          CultureInfo.InvariantCulture)
                                 .Replace('.', ',');

            // Seconds are formatted with the invariant culture before the comma is swapped in, so
            // the output does not depend on regional settings; minutes always have two digits.
            return $"{g}°{m:D2}'{segStr}\"{card}";
        }

        // ─────────────────────────────────────────────────────────────────────
        // Helpers de criação de entidades no BlockTableRecord
        // ─────────────────────────────────────────────────────────────────────

        private static void AddLine(BlockTableRecord btr, Transaction tr,
            string layer, double x1, double y1, double x2, double y2)
        {
            // New entities are appended to the given record and registered with the transaction,
            // which owns them until commit.
            var ln = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0))
            { Layer = layer };
            btr.AppendEntity(ln);
            tr.AddNewlyCreatedDBObject(ln, true);
        }

        private static void AddMText(BlockTableRecord btr, Transaction tr,
            string layer, double cx, double cy, double width, double textH,
            string contents, AttachmentPoint attach, bool bold)
        {
            // Bold wraps the contents in an MText inline format code that selects Arial with bold
            // on; plain text keeps the current text style's font.
            var mt = new MText
            {
                Layer      = layer,
                Location   = new Point3d(cx, cy, 0),
                Width      = width,
                TextHeight = textH,
                Attachment = attach,
                Contents   = bold
                    ? "{\\fArial|b1;" + contents + "}"
                    : contents
            };
            btr.AppendEntity(mt);
            tr.AddNewlyCreatedDBObject(mt, true);
        }

        /// <summary>
        /// The layer table is opened for read and upgraded to write only when the layer is missing,
        /// so an existing layer keeps its properties; a new layer gets the defaults.
        /// </summary>
        private static void EnsureLayer(Database db, Transaction tr, string name)
        {
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt == null || lt.Has(name)) return;
            lt.UpgradeOpen();
            var lyr = new LayerTableRecord { Name = name };
            lt.Add(lyr);
            tr.AddNewlyCreatedDBObject(lyr, true);
        }

        // ─────────────────────────────────────────────────────────────────────
        // DTOs
        // ─────────────────────────────────────────────────────────────────────

        public class SegmentoPerimetro
        {
            /// <summary>
            /// Display texts are stored ready to print, while Este, Norte and DistNum keep raw
            /// numbers for grid formatting and the perimeter sum.
            /// </summary>
            public string De      { get; set; } = "";
            public string Para    { get; set; } = "";
            public string LatStr  { get; set; } = "";
            public string LonStr  { get; set; } = "";
            public double Este    { get; set; }
            public double Norte   { get; set; }
            public string AltStr  { get; set; } = "";
            public string AzStr   { get; set; } = "";
            public string DistStr { get; set; } = "";
            public double DistNum { get; set; }
        }

        /// <summary>
        /// Horizontal puts blocks side by side to the right of the insertion point; Vertical stacks
        /// them downward.
        /// </summary>
        public enum Orientacao { Horizontal, Vertical }
    }
}
