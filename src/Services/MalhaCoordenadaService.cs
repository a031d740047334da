/*
 * Draws a coordinate grid clipped to a closed outline picked by the user. Executar asks for a
 * scale and an optional grid number, reads the polyline's vertices as 2D points, closes them into
 * a segment list and walks evenly spaced X and Y values across the outline's bounding box. For
 * each value the intersection helpers return sorted crossing coordinates, which are paired into
 * inside spans; each long enough span becomes a Line, and longer spans also get an E or N label at
 * both ends. All entities go into the current space on one layer in a single transaction, and one
 * VIEWTWIST reading drives every label's rotation and placement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace TopoSuite.Services;

/// <summary>
/// Cria malha de coordenadas sobre uma polyline fechada selecionada pelo usuario.
/// Escala (mm no papel): 1:100 -> 10m, 1:200 -> 20m, 1:250 -> 25m, 1:300 -> 30m, etc.
/// Numeracao (opcional): 00_Malha, 00_Malha_1, 00_Malha_2, ...
/// </summary>
public static class MalhaCoordenadaService
{
    /// <summary>
    /// Tolerance for the floating-point comparisons: closing the grid loops, matching view angles
    /// and skipping degenerate segments.
    /// </summary>
    private const double Epsilon = 1e-9;
    private const double HalfPi = Math.PI / 2.0;
    private const double ThreeHalfPi = 3.0 * Math.PI / 2.0;

    /// <summary>
    /// Entry point of the command; any cancelled prompt or failed check returns before anything is
    /// written to the drawing.
    /// </summary>
    public static void Executar()
    {
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        if (!LicenseGuard.ValidarContexto()) return;

        Editor ed = doc.Editor;

        // === PROMPTS ===
        PromptDoubleOptions escalaOptions = new("\nEscala da malha: ")
        {
            AllowNegative = false,
            AllowZero = false,
            AllowNone = false
        };
        PromptDoubleResult escalaRes = ed.GetDouble(escalaOptions);
        if (escalaRes.Status != PromptStatus.OK) return;
        double escala = escalaRes.Value;

        PromptIntegerOptions numeroOptions = new("\nNumero da malha (Enter para nulo): ")
        {
            AllowNegative = false,
            AllowZero = false,
            AllowNone = true
        };
        PromptIntegerResult numeroRes = ed.GetInteger(numeroOptions);
        // Enter gives PromptStatus.None and the unnumbered layer; a number such as 3 gives
        // "00_Malha_3"; Esc or any other status aborts.
        string layerMalha;
        if (numeroRes.Status == PromptStatus.OK)
            layerMalha = $"00_Malha_{numeroRes.Value}";
        else if (numeroRes.Status == PromptStatus.None)
            layerMalha = "00_Malha";
        else
            return;

        // === SELECAO POLYLINE ===
        PromptEntityOptions peo = new("\nSelecione a polyline fechada: ");
        peo.SetRejectMessage("\nObjeto deve ser uma Polyline.");
        // Lightweight, old-style 2D and 3D polylines are all accepted, and ExtrairVertices2D
        // handles each of the three.
        peo.AddAllowedClass(typeof(Polyline), true);
        peo.AddAllowedClass(typeof(Polyline2d), true);   // 2D antiga (Pline)
        peo.AddAllowedClass(typeof(Polyline3d), true);   // 3D

        PromptEntityResult per = ed.GetEntity(peo);
        if (per.Status != PromptStatus.OK) return;

        // === COMPUTAR PARAMETROS ===
        double espacamento = escala / 10.0;  // 10m -> 1m, 20m -> 2m, etc.

        // Casas decimais das coordenadas: 0 se o espacamento for inteiro, senao 1
        int casasDecimais = (Math.Abs(espacamento - Math.Round(espacamento)) < Epsilon) ? 0 : 1;

        // Read once and passed to every rotation and placement helper, which compare it with 0,
        // π/2, π and 3π/2, so it is treated as radians.
        double viewTwist = (double)Application.GetSystemVariable("VIEWTWIST");

        using DocumentLock dl = doc.LockDocument();
        Database db = doc.Database;

        using Transaction tr = db.TransactionManager.StartTransaction();

        // Extrair vertices da polyline (compativel com 2D e 3D antiga + nova)
        List<Point2d> vertices = ExtrairVertices2D(tr, per.ObjectId);
        // Any other entity type makes ExtrairVertices2D return an empty list, which also ends
        // here; the commit only closes a transaction that has written nothing.
        if (vertices.Count < 3)
        {
            ed.WriteMessage("\nPolyline deve ter pelo menos 3 vertices.");
            tr.Commit();
            return;
        }

        // An outline counts as closed if its Closed flag is set or its first and last points
        // coincide.
        DBObject obj = tr.GetObject(per.ObjectId, OpenMode.ForRead);
        bool isClosed = false;
        if (obj is Polyline pl)         isClosed = pl.Closed || vertices[0].IsEqualTo(vertices[^1]);
        else if (obj is Polyline2d p2)  isClosed = p2.Closed || vertices[0].IsEqualTo(vertices[^1]);
        else if (obj is Polyline3d p3)  isClosed = p3.Closed || vertices[0].IsEqualTo(vertices[^1]);

        if (!isClosed)
        {
            ed.WriteMessage("\nA polyline deve ser fechada.");
            tr.Commit();
            return;
        }

        // Garante primeiro == ultimo (poligono)
        if (!vertices[0].IsEqualTo(vertices[^1]))
            vertices.Add(vertices[0]);

        // With the closing point added, n points give n-1 edges, the last of which returns to the
        // start.
        List<(Point2d a, Point2d b)> segmentos = ConstruirSegmentos(vertices);

        // The bounding box limits which grid values are tried; the intersection helpers then clip
        // each value to the real outline.
        double xMin = vertices.Min(v => v.X);
        double xMax = vertices.Max(v => v.X);
        double yMin = vertices.Min(v => v.Y);
        double yMax = vertices.Max(v => v.Y);

        // The layer must exist before any Line or DBText is given its name, so this runs before
        // the loops.
        EnsureLayer(db, tr, layerMalha, 252);

        BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

        int linhasCriadas = 0;
        int textosCriados = 0;

        // === LINHAS VERTICAIS ===
        double primeiraX = Math.Ceiling(xMin / espacamento) * espacamento;
        // Grid values are whole multiples of the spacing inside the box. Spacing is escala / 10:
        // with escala 100 it is 10, so xMin 1003 and xMax 1047 give lines at 1010, 1020, 1030 and
        // 1040.
        double ultimaX   = Math.Floor(xMax / espacamento) * espacamento;

        // The added Epsilon keeps the last value even when repeated addition of the spacing lands
        // just above ultimaX.
        for (double x = primeiraX; x <= ultimaX + Epsilon; x += espacamento)
        {
            List<double> ys = InterseccoesVerticais(segmentos, x);
            ys.Sort();

            // Sorted crossings alternate between entering and leaving the outline, so elements
            // 0-1, 2-3 and so on are the inside spans; an odd leftover crossing is ignored.
            for (int i = 0; i + 1 < ys.Count; i += 2)
            {
                Point2d p1 = new(x, ys[i]);
                Point2d p2 = new(x, ys[i + 1]);

                double distLinha = p1.GetDistanceTo(p2);
                // Spans shorter than 1.2% of the scale are dropped (3 units at escala 250); labels
                // need at least 4% (10 units), so short lines get no text.
                if (distLinha < escala * 0.012)
                    continue;

                // Linha
                Line linha = new(new Point3d(p1.X, p1.Y, 0), new Point3d(p2.X, p2.Y, 0))
                {
                    Layer = layerMalha,
                    ColorIndex = 252
                };
                space.AppendEntity(linha);
                tr.AddNewlyCreatedDBObject(linha, true);
                linhasCriadas++;

                // Both labels of a line share one rotation, chosen only from VIEWTWIST.
                double rotTexto = CalcularRotacaoTextoVertical(viewTwist);

                // Textos so em linhas suficientemente longas
                if (distLinha >= escala * 0.04)
                {
                    // Two decimals are never used: spacing 10 gives "E 1010", while escala 15
                    // gives spacing 1.5 and one decimal, as in "E 1.5".
                    string idV = "E " + x.ToString($"F{casasDecimais}", CultureInfo.InvariantCulture);

                    // Each end is placed by passing it first and the opposite end second, so each
                    // label moves inward from its own edge.
                    Point2d posTexto1 = CalcularPosicaoTexto(p1, p2, segmentos, escala, isVertical: true, viewTwist: viewTwist);
                    CriarTexto(space, tr, idV, posTexto1, escala * 0.0015, rotTexto, layerMalha);
                    textosCriados++;

                    Point2d posTexto2 = CalcularPosicaoTexto(p2, p1, segmentos, escala, isVertical: true, viewTwist: viewTwist);
                    CriarTexto(space, tr, idV, posTexto2, escala * 0.0015, rotTexto, layerMalha);
                    textosCriados++;
                }
            }
        }

        // === LINHAS HORIZONTAIS ===
        double primeiraY = Math.Ceiling(yMin / espacamento) * espacamento;
        double ultimaY   = Math.Floor(yMax / espacamento) * espacamento;

        // Same steps as the vertical pass with X and Y swapped; labels read "N" plus the northing.
        for (double y = primeiraY; y <= ultimaY + Epsilon; y += espacamento)
        {
            List<double> xs = InterseccoesHorizontais(segmentos, y);

            xs.Sort();

            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                Point2d p1 = new(xs[i], y);
                Point2d p2 = new(xs[i + 1], y);

                double distLinha = p1.GetDistanceTo(p2);
                if (distLinha < escala * 0.012)
                    continue;

                // Linha
                Line linha = new(new Point3d(p1.X, p1.Y, 0), new Point3d(p2.X, p2.Y, 0))
                {
                    Layer = layerMalha,
                    ColorIndex = 252
                };
                space.AppendEntity(linha);
                tr.AddNewlyCreatedDBObject(linha, true);
                linhasCriadas++;

                double rotTexto = CalcularRotacaoTextoHorizontal(viewTwist);

                // Textos so em linhas suficientemente longas
                if (distLinha >= escala * 0.04)
                {
                    string idN = "N " + y.ToString($"F{casasDecimais}", CultureInfo.InvariantCulture);

                    Point2d posTexto1 = CalcularPosicaoTexto(p1, p2, segmentos, escala, isVertical: false, viewTwist: viewTwist);
                    CriarTexto(space, tr, idN, posTexto1, escala * 0.0015, rotTexto, layerMalha);
                    textosCriados++;

                    Point2d posTexto2 = CalcularPosicaoTexto(p2, p1, segmentos, escala, isVertical: false, viewTwist: viewTwist);
                    CriarTexto(space, tr, idN, posTexto2, escala * 0.0015, rotTexto, layerMalha);
                    textosCriados++;
                }
            }
        }

        // Lines and labels become part of the drawing only here; an exception earlier disposes the
        // transaction without committing, so nothing is kept.
        tr.Commit();
        ed.WriteMessage($"\nMalha criada: {linhasCriadas} linhas, {textosCriados} textos no layer '{layerMalha}'.");
    }

    // =====================================================================
    //  Helpers
    // =====================================================================

    /// <summary>
    /// Extrai vertices de qualquer TIPO de polyline AutoCAD (legacy 2D, 3D, ou LWPolyline 2D).
    /// </summary>
    internal static List<Point2d> ExtrairVertices2D(Transaction tr, ObjectId polyId)
    {
        // Only X and Y are kept; any Z of 3D vertices is dropped, so the grid is computed in plan.
        List<Point2d> pontos = [];
        DBObject obj = tr.GetObject(polyId, OpenMode.ForRead);

        // Legacy polylines store vertices as separate objects that are opened by id in the
        // caller's transaction; unmatched types leave the list empty.
        switch (obj)
        {
            case Polyline pl:
                for (int i = 0; i < pl.NumberOfVertices; i++)
                    pontos.Add(pl.GetPoint2dAt(i));
                break;

            case Polyline2d p2d:
                foreach (ObjectId vId in p2d)
                {
                    if (tr.GetObject(vId, OpenMode.ForRead) is Vertex2d v2d)
                        pontos.Add(new Point2d(v2d.Position.X, v2d.Position.Y));
                }
                break;

            case Polyline3d p3d:
                foreach (ObjectId vId in p3d)
                {
                    if (tr.GetObject(vId, OpenMode.ForRead) is PolylineVertex3d v3d)
                        pontos.Add(new Point2d(v3d.Position.X, v3d.Position.Y));
                }
                break;
        }

        return pontos;
    }

    /// <summary>
    /// Converte lista de vertices em lista de segmentos (a,b).
    /// Entrada e lista de pontos onde o ultimo coincide com o primeiro se fechada.
    /// </summary>
    internal static List<(Point2d a, Point2d b)> ConstruirSegmentos(List<Point2d> vertices)
    {
        List<(Point2d a, Point2d b)> segs = [];
        // Relies on the caller having appended the closing point; without it the edge back to the
        // start would be missing.
        for (int i = 0; i < vertices.Count - 1; i++)
            segs.Add((vertices[i], vertices[i + 1]));
        return segs;
    }

    /// <summary>
    /// Todos os pontos onde x = <paramref name="e"/> cruza algum segmento.
    /// </summary>
    internal static List<double> InterseccoesVerticais(List<(Point2d a, Point2d b)> segmentos, double e)
    {
        List<double> resultado = [];
        foreach ((Point2d a, Point2d b) in segmentos)
        {
            double min = Math.Min(a.X, b.X);
            double max = Math.Max(a.X, b.X);

            // Edges with the same X at both ends are skipped, which avoids dividing by zero; the
            // edges next to them still supply the crossing.
            if (Math.Abs(b.X - a.X) < Epsilon) continue;       // vertical, sem interseccao valida
            if (e < min || e >= max) continue;

            // Parameter along the edge: for edge (0,0)-(10,20) and e = 5, t = 0.5 and the crossing
            // is at y = 10.
            double t = (e - a.X) / (b.X - a.X);
            if (t < -Epsilon || t > 1 + Epsilon) continue;

            double y = a.Y + t * (b.Y - a.Y);
            resultado.Add(y);
        }

        // Values are kept as found: the half-open edge test gives a vertex shared by two edges
        // one crossing where the outline passes it and zero or two where it only touches, so the
        // sorted values pair into inside spans.
        resultado.Sort();
        return resultado;
    }

    /// <summary>
    /// Todos os pontos onde y = <paramref name="n"/> cruza algum segmento.
    /// </summary>
    internal static List<double> InterseccoesHorizontais(List<(Point2d a, Point2d b)> segmentos, double n)
    {
        List<double> resultado = [];
        foreach ((Point2d a, Point2d b) in segmentos)
        {
            double min = Math.Min(a.Y, b.Y);
            double max = Math.Max(a.Y, b.Y);

            // Mirrors InterseccoesVerticais: horizontal edges are skipped, the rest are solved for
            // x at the given y with the same half-open test.
            if (Math.Abs(b.Y - a.Y) < Epsilon) continue;       // horizontal, sem interseccao valida
            if (n < min || n >= max) continue;

            double t = (n - a.Y) / (b.Y - a.Y);
            if (t < -Epsilon || t > 1 + Epsilon) continue;

            double x = a.X + t * (b.X - a.X);
            resultado.Add(x);
        }

        resultado.Sort();
        return resultado;
    }

    /// <summary>
    /// Calcula posicao do texto junto a borda do perimetro.
    /// Em vista ortogonal o deslocamento lateral depende do VIEWTWIST;
    /// nas demais, escolhe o lado que cai dentro do poligono.
    /// Depois avanca ao longo da linha em direcao ao outro ponto.
    /// </summary>
    internal static Point2d CalcularPosicaoTexto(Point2d intPt, Point2d outroPt, List<(Point2d a, Point2d b)> segmentos, double escala, bool isVertical, double viewTwist)
    {
        // Direction from this end toward the other end, in radians; used both for the sideways
        // offset and for stepping along the line.
        double direcaoLinha = Math.Atan2(outroPt.Y - intPt.Y, outroPt.X - intPt.X);

        // Offsets grow with the scale: at escala 250 the label moves 0.3 sideways and 1.875 along
        // the line.
        double offsetBase = escala * 0.0012;
        double offsetAlinhamento = escala * 0.0075;

        Point2d pBase;

        bool ortogonal = IsOrtogonal(viewTwist);

        // In orthogonal views the side is fixed by the twist so labels sit on the same side of
        // every line; at twist 0 vertical labels go left (angle π) and horizontal ones go up
        // (π/2).
        if (ortogonal)
        {
            if (isVertical)
            {
                double angBorda = (viewTwist < Epsilon || Math.Abs(viewTwist - ThreeHalfPi) < Epsilon) ? Math.PI : 0.0;
                pBase = Polar(intPt, angBorda, offsetBase);
            }
            else
            {
                double angRead = (viewTwist < Epsilon || Math.Abs(viewTwist - HalfPi) < Epsilon) ? HalfPi : ThreeHalfPi;
                pBase = Polar(intPt, angRead, offsetBase);
            }
        }
        else
        {
            // In rotated views the perpendicular candidate that falls inside the outline is used;
            // if the first is not inside, the second is taken without testing it.
            Point2d cand1 = Polar(intPt, direcaoLinha + HalfPi, offsetBase);
            Point2d cand2 = Polar(intPt, direcaoLinha - HalfPi, offsetBase);
            pBase = PontoDentroPoligono(cand1, segmentos) ? cand1 : cand2;
        }

        // The final point is moved toward the far end of the line, so the centred label lies
        // inside the outline rather than across its edge.
        return Polar(pBase, direcaoLinha, offsetAlinhamento);
    }

    /// <summary>
    /// True only for twists within Epsilon of 0, π/2, π or 3π/2.
    /// </summary>
    private static bool IsOrtogonal(double viewTwist)
    {
        return Math.Abs(viewTwist) < Epsilon
               || Math.Abs(viewTwist - HalfPi) < Epsilon
               || Math.Abs(viewTwist - Math.PI) < Epsilon
               || Math.Abs(viewTwist - ThreeHalfPi) < Epsilon;
    }

    /// <summary>
    /// Vertical/E -> rotacao do texto 270° ou 90° conforme o VIEWTWIST.
    /// </summary>
    private static double CalcularRotacaoTextoVertical(double viewTwist)
    {
        // Twists in (0, π] give 270°, all others give 90°.
        if (viewTwist > Epsilon && viewTwist <= Math.PI + Epsilon)
            return ThreeHalfPi;
        return HalfPi;
    }

    /// <summary>
    /// Horizontal/N -> rotacao do texto: 0° ou 180°, nunca invertido.
    /// </summary>
    private static double CalcularRotacaoTextoHorizontal(double viewTwist)
    {
        // Twists in (π/2, 3π/2] turn the northing labels to 180°, all others keep 0°.
        if (viewTwist > HalfPi + Epsilon && viewTwist <= ThreeHalfPi + Epsilon)
            return Math.PI;
        return 0.0;
    }

    /// <summary>
    /// Ray casting (crossing number) para detectar se ponto ta dentro do poligono.
    /// </summary>
    private static bool PontoDentroPoligono(Point2d pt, List<(Point2d a, Point2d b)> segmentos)
    {
        int cruzamentos = 0;
        foreach ((Point2d a, Point2d b) in segmentos)
        {
            // The half-open test counts an edge only when pt.Y lies in [lower Y, upper Y), so a
            // vertex exactly at pt.Y is counted once, and horizontal edges never pass, which
            // avoids a zero divisor.
            if ((a.Y <= pt.Y && b.Y > pt.Y) || (b.Y <= pt.Y && a.Y > pt.Y))
            {
                double t = (pt.Y - a.Y) / (b.Y - a.Y);
                if (pt.X < a.X + t * (b.X - a.X))
                    cruzamentos++;
            }
        }
        // An odd number of edge crossings to the right of the point means the point is inside.
        return cruzamentos % 2 == 1;
    }

    /// <summary>
    /// Cria entity DBText no layer especificado.
    /// Alinhamento: pos eh o ponto de alinhamento (centro do texto).
    /// </summary>
    private static void CriarTexto(BlockTableRecord btr, Transaction tr,
        string conteudo, Point2d pos, double altura,
        double rotacao, string layer)
    {
        // With centred horizontal and vertical modes the AlignmentPoint is what places the text,
        // so the label is centred on pos; Position is only given an initial value.
        DBText texto = new()
        {
            TextString = conteudo,
            Height = altura,
            Rotation = rotacao,
            Layer = layer,
            ColorIndex = 252,
            HorizontalMode = TextHorizontalMode.TextCenter,   // middle-center
            VerticalMode = TextVerticalMode.TextVerticalMid,
            AlignmentPoint = new Point3d(pos.X, pos.Y, 0),
            Position = Point3d.Origin
        };

        btr.AppendEntity(texto);
        tr.AddNewlyCreatedDBObject(texto, true);
    }

    /// <summary>
    /// Garante que layer existe; cria se nao existir.
    /// </summary>
    internal static void EnsureLayer(Database db, Transaction tr, string name, short color)
    {
        // Opened for read first and upgraded only when a layer has to be added; an existing layer
        // keeps its current colour.
        LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (lt.Has(name))
            return;

        lt.UpgradeOpen();
        LayerTableRecord ltr = new()
        {
            Name = name,
            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, color)
        };
        lt.Add(ltr);
        tr.AddNewlyCreatedDBObject(ltr, true);
    }

    /// <summary>
    /// Calcula ponto polar a partir do ponto base.
    /// </summary>
    private static Point2d Polar(Point2d basePt, double angulo, double distancia)
    {
        // Offsets the point by distancia in the direction angulo, measured in radians from the +X
        // axis.
        return new Point2d(
            basePt.X + distancia * Math.Cos(angulo),
            basePt.Y + distancia * Math.Sin(angulo)
        );
    }
}
