/*
 * Renders a list of boundary segments as a five-column coordinate table in two independent ways:
 * as WordprocessingML table markup saved through DocxWriter, or as lines and MText inside a new
 * AutoCAD block inserted into model space. Both paths take the same segment list and formatting
 * options. Each builds a header row, one row per segment and a footer with perimeter and area,
 * using the shared formatters FmtDist, NumBr and FmtAz. The DOCX path assembles XML strings from
 * the inside out: run, paragraph, cell, row, then table. The CAD path first measures every
 * formatted string to size the columns, then draws grid lines and centred text in a single
 * transaction, and no state is kept between calls.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TopoSuite.Services
{
    public static class TabelaCoordenadasService
    {
        // ─────────────────────────────────────────────
        // GERAÇÃO DOCX
        // ─────────────────────────────────────────────
        public static void GerarDocx(
            List<SegmentoTabela> segmentos,
            string nomeImovel,
            double areaM2,
            double perimetro,
            bool azimutComSegundos,
            int casasDecimaisDist,
            int casasDecimaisCoord,
            bool usarUtm,
            bool areaEmHectares,
            string caminhoDestino)
        {
            // Called before any markup is built, so nothing is written to caminhoDestino unless
            // this call returns normally.
            LicenseGuard.AssegurarPermissao();
            
            // Body fragments are appended in display order: the title paragraph, an empty spacer
            // paragraph, then the table; the concatenated string is handed to SaveRaw in one
            // piece.
            var sb = new StringBuilder();

            // Título
            var titulo = new DocxParagraph { Centered = true, Justified = false };
            titulo.Add($"TABELA DE COORDENADAS — {nomeImovel}", true, false, false, 13);
            sb.Append(DocxWriter.RenderParagraphXml(titulo));

            // Parágrafo vazio
            sb.Append(DocxWriter.RenderParagraphXml(new DocxParagraph()));

            // Tabela
            sb.Append(BuildTableXml(segmentos, areaM2, perimetro,
                azimutComSegundos, casasDecimaisDist, casasDecimaisCoord, usarUtm, areaEmHectares));

            DocxWriter.SaveRaw(sb.ToString(), caminhoDestino);
        }

        /// <summary>
        /// Builds the w:tbl element with fixed layout, single borders on all edges and inner lines,
        /// a five-column grid, a shaded header row, one row per segment and a shaded footer. With
        /// an empty list only the header and footer rows are emitted.
        /// </summary>
        private static string BuildTableXml(
            List<SegmentoTabela> segmentos,
            double areaM2, double perimetro,
            bool azSeg, int cDist, int cCoord, bool usarUtm, bool areaEmHa)
        {
            var sb = new StringBuilder();

            // início da tabela com bordas
            sb.Append("<w:tbl>");
            sb.Append("<w:tblPr>");
            // Width is in dxa (twentieths of a point); 9600 equals the sum of the five gridCol
            // widths below, and TableRow repeats those same five widths per cell, so all three
            // sets must be changed together.
            sb.Append("<w:tblW w:w=\"9600\" w:type=\"dxa\"/>");
            // w:sz for borders is in eighths of a point, so 4 gives half-point lines.
            sb.Append("<w:tblBorders>");
            sb.Append("<w:top w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"000000\"/>");
            sb.Append("<w:left w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"000000\"/>");
            sb.Append("<w:bottom w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"000000\"/>");
            sb.Append("<w:right w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"000000\"/>");
            sb.Append("<w:insideH w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"000000\"/>");
            sb.Append("<w:insideV w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"000000\"/>");
            sb.Append("</w:tblBorders>");
            // Fixed layout makes Word use the grid widths instead of resizing columns to fit their
            // content.
            sb.Append("<w:tblLayout w:type=\"fixed\"/>");
            sb.Append("</w:tblPr>");

            // grid de colunas
            sb.Append("<w:tblGrid>");
            sb.Append("<w:gridCol w:w=\"1600\"/>"); // Vértice
            sb.Append("<w:gridCol w:w=\"2600\"/>"); // Coordenadas
            sb.Append("<w:gridCol w:w=\"1600\"/>"); // Azimute
            sb.Append("<w:gridCol w:w=\"1200\"/>"); // Dist
            sb.Append("<w:gridCol w:w=\"2600\"/>"); // Confrontante
            sb.Append("</w:tblGrid>");

            // The header label follows the coordinate mode, so it matches what every data row
            // shows.
            string colCoord = usarUtm ? "Coordenadas UTM" : "Coordenadas Geográficas";
            sb.Append(TableRow(
                CellBold("Vértice"),
                CellBold(colCoord),
                CellBold("Azimute"),
                CellBold("Dist (m)"),
                CellBold("Confrontante"),
                shading: "D9E2F3"));

            // linhas de segmento
            foreach (var s in segmentos)
            {
                // The newline is not written literally: Cell splits on it and emits one paragraph
                // per piece, so the cell shows two stacked lines.
                string vertice = $"{s.CodigoInicio} →\n{s.CodigoFim}";
                string coords;
                
                if (usarUtm)
                {
                    // UTM mode uses cCoord decimals. Geographic mode ignores cCoord and uses
                    // DecimalParaGms, called with true for latitude and false for longitude.
                    coords = $"E: {NumBr(s.Este, cCoord)}\nN: {NumBr(s.Norte, cCoord)}";
                }
                else
                {
                    string lat = MemorialDescritivoService.DecimalParaGms(s.Latitude, true);
                    string lon = MemorialDescritivoService.DecimalParaGms(s.Longitude, false);
                    coords = $"Lat: {lat}\nLon: {lon}";
                }
                
                string azStr = FmtAz(s.AzimuteDeg, azSeg);
                string distStr = FmtDist(s.Distancia, cDist);
                string confr = s.Confrontante;

                // Coordinates use 9-point text, one point smaller than the other cells, and the
                // distance is right-aligned.
                sb.Append(TableRow(
                    Cell(vertice, jc: "left"),
                    Cell(coords, fontSize: 9, jc: "left"),
                    Cell(azStr, jc: "left"),
                    CellRight(distStr),
                    Cell(confr, jc: "left"),
                    shading: null));
            }

            // linha de rodapé: Perímetro
            string perStr = FmtDist(perimetro, cDist);
            string areaStr;
            if (areaEmHa)
            {
                // Example: areaM2 = 25000 gives ha = 2.5, shown with four decimals; square metres
                // are shown with two.
                double ha = areaM2 / 10_000.0;
                areaStr = $"Área: {NumBr(ha, 4)} ha";
            }
            else
            {
                areaStr = $"Área: {NumBr(areaM2, 2)} m²";
            }

            // The footer leaves the first two cells empty but still calls Cell(""), which yields
            // one empty paragraph, as every w:tc needs at least one paragraph. The perimeter
            // label, its value and the area sit under the Azimute, Dist and Confrontante columns.
            sb.Append(TableRow(
                Cell(""),
                Cell(""),
                CellBold("Perímetro:"),
                CellRight(perStr, bold: true),
                CellBold(areaStr),
                shading: "E2EFDA"));

            sb.Append("</w:tbl>");
            return sb.ToString();
        }

        // ─────────────────────────────────────────────
        // HELPERS DOCX
        // ─────────────────────────────────────────────
        private static string TableRow(string c1, string c2, string c3, string c4, string c5, string? shading = null)
        {
            // Wraps five already-rendered cell contents in a w:tr and gives each cell the fixed
            // width of its grid column; a null shading leaves the row unfilled.
            var sb = new StringBuilder();
            sb.Append("<w:tr>");
            sb.Append(WrapCell(c1, 1600, shading));
            sb.Append(WrapCell(c2, 2600, shading));
            sb.Append(WrapCell(c3, 1600, shading));
            sb.Append(WrapCell(c4, 1200, shading));
            sb.Append(WrapCell(c5, 2600, shading));
            sb.Append("</w:tr>");
            return sb.ToString();
        }

        private static string WrapCell(string innerXml, int widthDxa, string? shading)
        {
            var sb = new StringBuilder();
            sb.Append("<w:tc>");
            sb.Append("<w:tcPr>");
            sb.Append($"<w:tcW w:w=\"{widthDxa}\" w:type=\"dxa\"/>");
            // Vertical centring keeps single-line cells level with the two-line vertex and
            // coordinate cells in the same row.
            sb.Append("<w:vAlign w:val=\"center\"/>");
            if (shading != null)
            {
                // shading is written as the w:fill value, so it must be a hex RGB string like
                // those passed by BuildTableXml.
                sb.Append($"<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"{shading}\"/>");
            }
            sb.Append("</w:tcPr>");
            sb.Append(innerXml);
            sb.Append("</w:tc>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns a cell's inner content: one w:p per '\n'-separated line, each with the given
        /// alignment, no space after, single line spacing and one text run. An empty text still
        /// produces one paragraph because Split returns a single empty element.
        /// </summary>
        private static string Cell(string text, bool bold = false, int fontSize = 10, string jc = "left")
        {
            string[] lines = text.Split('\n');
            var sb = new StringBuilder();
            foreach (var line in lines)
            {
                sb.Append("<w:p>");
                sb.Append($"<w:pPr><w:jc w:val=\"{jc}\"/><w:spacing w:after=\"0\" w:line=\"240\" w:lineRule=\"auto\"/></w:pPr>");
                sb.Append("<w:r>");
                // w:sz is measured in half-points, so fontSize 10 becomes 20 and 9 becomes 18;
                // szCs applies the same size to complex-script text.
                int sz = fontSize * 2;
                sb.Append("<w:rPr>");
                sb.Append($"<w:sz w:val=\"{sz}\"/><w:szCs w:val=\"{sz}\"/>");
                if (bold) sb.Append("<w:b/><w:bCs/>");
                sb.Append("</w:rPr>");
                // Each line goes through DocxWriter.Escape before insertion; xml:space="preserve"
                // keeps leading and trailing spaces that Word would otherwise drop.
                sb.Append($"<w:t xml:space=\"preserve\">{DocxWriter.Escape(line)}</w:t>");
                sb.Append("</w:r>");
                sb.Append("</w:p>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Header and label cells are bold and centred, while CellRight right-aligns numeric
        /// values.
        /// </summary>
        private static string CellBold(string text) => Cell(text, bold: true, fontSize: 10, jc: "center");
        private static string CellRight(string text, bool bold = false) => Cell(text, bold, 10, "right");

        private static string FmtAz(double az, bool seg) => MemorialDescritivoService.FormatarAzimute(az, seg);
        /// <summary>
        /// Rounds half away from zero, prints exactly c decimals with the invariant culture and no
        /// digit grouping, then swaps the point for a comma. Example: 10.25 with c = 1 rounds to
        /// 10.3 and becomes "10,3". c must lie in 0 to 15, the range Math.Round accepts.
        /// </summary>
        private static string FmtDist(double d, int c) => Math.Round(d, c, MidpointRounding.AwayFromZero).ToString($"F{c}", CultureInfo.InvariantCulture).Replace('.', ',');
        private static string NumBr(double v, int c) => MemorialDescritivoService.NumBr(v, c);

        // ─────────────────────────────────────────────
        // INSERT NO MODEL (AutoCAD)
        // ─────────────────────────────────────────────
        public static void InserirNoModel(
            List<SegmentoTabela> segmentos,
            string nomeImovel,
            double areaM2,
            double perimetro,
            bool azimutComSegundos,
            int casasDecimaisDist,
            int casasDecimaisCoord,
            bool usarUtm,
            bool areaEmHectares,
            double alturaTexto,
            Point3d posicao)
        {
            // Draws the same table as a new block definition and inserts one reference at posicao
            // in the active drawing. The document lock is held while the database is modified, and
            // all objects are created in one transaction, so none are added unless Commit is
            // reached.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            {
                Database db = doc.Database;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The block table is opened for write because a new block record is added to
                    // it below. If either lookup fails, the method commits an empty transaction
                    // and returns without drawing.
                    BlockTable? bt = tr.GetObject(db.BlockTableId, OpenMode.ForWrite) as BlockTable;
                    if (bt == null)
                    {
                        tr.Commit();
                        return;
                    }

                    BlockTableRecord? msRecord = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                    if (msRecord == null)
                    {
                        tr.Commit();
                        return;
                    }

                    // All sizes scale with the text height. Example: alturaTexto = 2.5 gives
                    // padding 3.75, data rows 8.75, header and footer rows 6.25 and an estimated
                    // character width of 1.75. padding serves only as horizontal padding,
                    // and the header row itself is drawn with bottomRowHeight.
                    double rowHeight = alturaTexto;
                    double padding = rowHeight * 1.5;
                    double dataRowHeight = rowHeight * 3.5;
                    double bottomRowHeight = rowHeight * 2.5;
                    int numCols = 5;
                    // The header row, plus one row per segment, plus the footer row.
                    int totalRows = segmentos.Count + 2;
                    double charWidth = alturaTexto * 0.7;
                    
                    string[] colNames = new[] { "Vértice", usarUtm ? "Coordenadas UTM" : "Coord. Geográficas", "Azimute", "Dist (m)", "Confrontante" };
                    int[] maxChars = new int[numCols];

                    // Column widths start from the header label lengths and grow to the longest
                    // string that will be drawn in each column, footer texts included.
                    for (int i = 0; i < numCols; i++) maxChars[i] = colNames[i].Length;

                    // Text string for bottom right stats
                    string areaStr;
                    if (areaEmHectares)
                    {
                        areaStr = $"Área: {NumBr(areaM2 / 10_000.0, 4)} ha";
                    }
                    else
                    {
                        areaStr = $"Área: {NumBr(areaM2, 2)} m²";
                    }
                    string perStr = FmtDist(perimetro, casasDecimaisDist);

                    maxChars[2] = Math.Max(maxChars[2], "Perímetro:".Length);
                    maxChars[3] = Math.Max(maxChars[3], perStr.Length);
                    maxChars[4] = Math.Max(maxChars[4], areaStr.Length);

                    foreach (var s in segmentos)
                    {
                        // The first line of a vertex cell is CodigoInicio followed by " →", and
                        // the second is CodigoFim, hence the +2 on the first code.
                        int vCharMax = Math.Max(s.CodigoInicio.Length + 2, s.CodigoFim.Length);
                        maxChars[0] = Math.Max(maxChars[0], vCharMax);

                        if (usarUtm)
                        {
                            string e = $"E: {NumBr(s.Este, casasDecimaisCoord)}";
                            string n = $"N: {NumBr(s.Norte, casasDecimaisCoord)}";
                            maxChars[1] = Math.Max(maxChars[1], Math.Max(e.Length, n.Length));
                        }
                        else
                        {
                            string latStr = $"Lat: {MemorialDescritivoService.DecimalParaGms(s.Latitude, true)}";
                            string lonStr = $"Lon: {MemorialDescritivoService.DecimalParaGms(s.Longitude, false)}";
                            maxChars[1] = Math.Max(maxChars[1], Math.Max(latStr.Length, lonStr.Length));
                        }

                        maxChars[2] = Math.Max(maxChars[2], FmtAz(s.AzimuteDeg, azimutComSegundos).Length);
                        maxChars[3] = Math.Max(maxChars[3], FmtDist(s.Distancia, casasDecimaisDist).Length);
                        maxChars[4] = Math.Max(maxChars[4], s.Confrontante.Length);
                    }

                    double[] colWidths = new double[numCols];
                    for (int i = 0; i < numCols; i++)
                    {
                        // Width is the character estimate plus one padding, and the text is later
                        // given colWidths minus that padding. Example: 10 characters at charWidth
                        // 1.75 plus 3.75 gives 21.25, leaving 17.5 for text.
                        colWidths[i] = maxChars[i] * charWidth + padding;
                    }

                    double tableWidth = 0;
                    foreach (var w in colWidths) tableWidth += w;

                    // Create new block record
                    string baseBlockName = $"TABELA_COORD_{DateTime.Now:yyyyMMdd_HHmmss}";
                    string newBlockName = baseBlockName;
                    for (int n = 2; bt.Has(newBlockName); n++) newBlockName = $"{baseBlockName}_{n}";
                    // The block name carries the current time to the second (with a _2, _3... suffix
                    // when that name is taken), and the record is added to the block table before
                    // any entity is appended to it.
                    BlockTableRecord btr = new BlockTableRecord();
                    btr.Name = newBlockName;
                    bt.Add(btr);
                    tr.AddNewlyCreatedDBObject(btr, true);

                    string layerName = "TABELA_COORDENADAS";
                    // The layer must exist before any entity's Layer property is set to its name,
                    // so this runs before the first line is drawn.
                    EnsureLayer(db, tr, layerName);

                    // Horizontal row Y lines
                    double currentY = 0;
                    // Geometry is built with the table's top-left corner at the block origin,
                    // growing right and down into negative Y, and yPositions holds each row's top
                    // edge. Example with two segments and the sizes above: 0, -6.25, -15, -23.75,
                    // then yBottom = -30.
                    var yPositions = new List<double>();
                    yPositions.Add(currentY);
                    currentY -= bottomRowHeight;
                    
                    for(int i = 0; i < segmentos.Count; i++)
                    {
                        yPositions.Add(currentY);
                        currentY -= dataRowHeight;
                    }
                    yPositions.Add(currentY);
                    currentY -= bottomRowHeight;

                    double yBottom = currentY;

                    // Draw horizontal lines
                    for (int i = 0; i <= totalRows; i++)
                    {
                        // Draws totalRows + 1 horizontal lines: the top edge of every row, then
                        // the bottom edge.
                        double yPos = (i < totalRows) ? yPositions[i] : yBottom;
                        AddLine(btr, tr, layerName, 0, yPos, tableWidth, yPos);
                    }

                    // Draw vertical lines
                    double currentX = 0;
                    for (int i = 0; i <= numCols; i++)
                    {
                        // Draws numCols + 1 verticals from the top edge down to yBottom, and
                        // currentX advances only between lines.
                        AddLine(btr, tr, layerName, currentX, 0, currentX, yBottom);
                        if (i < numCols) currentX += colWidths[i];
                    }

                    // Header texts
                    currentX = 0;
                    for (int j = 0; j < numCols; j++)
                    {
                        double cx = currentX + colWidths[j] / 2.0;
                        // Header text is centred half a header row below the top edge, and its
                        // MText width is reduced by the padding so wrapping stays inside the cell.
                        double cy = yPositions[0] - bottomRowHeight / 2.0;
                        AddMText(btr, tr, layerName, cx, cy, colWidths[j] - padding, alturaTexto, colNames[j], AttachmentPoint.MiddleCenter, true);
                        currentX += colWidths[j];
                    }

                    // Data rows
                    for (int i = 0; i < segmentos.Count; i++)
                    {
                        var s = segmentos[i];
                        // yPositions[i + 1] skips the header row's top edge.
                        double cy = yPositions[i + 1] - dataRowHeight / 2.0;
                        
                        // In MText contents \P is a paragraph break, the counterpart of the '\n'
                        // that Cell splits on in the DOCX path.
                        string vertice = $"{s.CodigoInicio} →\\P{s.CodigoFim}";
                        string coords;
                        if (usarUtm) 
                        {
                            coords = $"E: {NumBr(s.Este, casasDecimaisCoord)}\\P" +
                                     $"N: {NumBr(s.Norte, casasDecimaisCoord)}";
                        }
                        else
                        {
                            string lat = MemorialDescritivoService.DecimalParaGms(s.Latitude, true);
                            string lon = MemorialDescritivoService.DecimalParaGms(s.Longitude, false);
                            coords = $"Lat: {lat}\\PLon: {lon}";
                        }
                        
                        string azStr = FmtAz(s.AzimuteDeg, azimutComSegundos);
                        string distStr = FmtDist(s.Distancia, casasDecimaisDist);
                        string confr = s.Confrontante;

                        // This order must match colNames and colWidths.
                        string[] rowVals = { vertice, coords, azStr, distStr, confr };

                        currentX = 0;
                        for (int j = 0; j < numCols; j++)
                        {
                            double cx = currentX + colWidths[j] / 2.0;
                            AddMText(btr, tr, layerName, cx, cy, colWidths[j] - padding, alturaTexto, rowVals[j], AttachmentPoint.MiddleCenter, false);
                            currentX += colWidths[j];
                        }
                    }

                    // Bottom row texts
                    double bcy = yPositions[totalRows - 1] - bottomRowHeight / 2.0;
                    
                    // "Perímetro:"
                    double cx1 = colWidths[0] + colWidths[1] + colWidths[2] / 2.0;
                    // Footer texts are centred in columns 2, 3 and 4, each centre being the summed
                    // widths of the preceding columns plus half its own, and columns 0 and 1 stay
                    // empty. bcy is measured from the footer's top edge, yPositions[totalRows -
                    // 1].
                    AddMText(btr, tr, layerName, cx1, bcy, colWidths[2] - padding, alturaTexto, "Perímetro:", AttachmentPoint.MiddleCenter, true);

                    // Perímetro value
                    double cx2 = colWidths[0] + colWidths[1] + colWidths[2] + colWidths[3] / 2.0;
                    AddMText(btr, tr, layerName, cx2, bcy, colWidths[3] - padding, alturaTexto, FmtDist(perimetro, casasDecimaisDist), AttachmentPoint.MiddleCenter, true);

                    // Area
                    double cx3 = colWidths[0] + colWidths[1] + colWidths[2] + colWidths[3] + colWidths[4] / 2.0;
                    AddMText(btr, tr, layerName, cx3, bcy, colWidths[4] - padding, alturaTexto, areaStr, AttachmentPoint.MiddleCenter, true);

                    // Insert BlockReference into ModelSpace
                    BlockReference brRef = new BlockReference(posicao, btr.ObjectId);
                    // The reference goes on the same layer as the block's contents, and its
                    // insertion point posicao becomes the table's top-left corner.
                    brRef.Layer = layerName;
                    msRecord.AppendEntity(brRef);
                    tr.AddNewlyCreatedDBObject(brRef, true);

                    tr.Commit();
                }
            }
        }

        private static void AddLine(BlockTableRecord btr, Transaction tr, string layer, double x1, double y1, double x2, double y2)
        {
            Line line = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0));
            line.Layer = layer;
            btr.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
        }

        /// <summary>
        /// Creates one MText placed at (cx, cy) through the attachment point, with width limiting
        /// the line length. Bold text is wrapped in the inline override {\fArial|b1;...}, which
        /// sets that span in bold Arial; other contents are passed through as MText codes, so a \P
        /// in them breaks the line.
        /// </summary>
        private static void AddMText(BlockTableRecord btr, Transaction tr, string layer, double cx, double cy, double width, double textH, string contents, AttachmentPoint attach, bool bold)
        {
            MText mt = new MText();
            mt.Layer = layer;
            mt.Location = new Point3d(cx, cy, 0);
            mt.Width = width;
            mt.TextHeight = textH;
            mt.Attachment = attach;
            if (bold) mt.Contents = $"{{\\fArial|b1;{contents}}}";
            else mt.Contents = contents;
            btr.AppendEntity(mt);
            tr.AddNewlyCreatedDBObject(mt, true);
        }

        private static void EnsureLayer(Database db, Transaction tr, string name)
        {
            LayerTable? lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            // Returns without changes when the layer already exists; the table is opened for read
            // and upgraded to write only when a record must be added, and that record gets default
            // layer properties.
            if (lt == null || lt.Has(name)) return;

            lt.UpgradeOpen();
            LayerTableRecord ltr = new LayerTableRecord();
            ltr.Name = name;
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
        }

        // ─────────────────────────────────────────────
        // CLASSE INTERNA
        // ─────────────────────────────────────────────
        public class SegmentoTabela
        {
            /// <summary>
            /// Empty-string defaults let InserirNoModel read Length, and the DOCX path split text,
            /// for segments whose codes or neighbour were never set. Este and Norte are read in UTM
            /// mode, and Latitude and Longitude otherwise.
            /// </summary>
            public string CodigoInicio { get; set; } = "";
            public string CodigoFim    { get; set; } = "";
            public string Confrontante { get; set; } = "";
            public double Este         { get; set; }
            public double Norte        { get; set; }
            public double Latitude     { get; set; }
            public double Longitude    { get; set; }
            public double AzimuteDeg   { get; set; }
            public double Distancia    { get; set; }
        }
    }
}
