/*
 * Draws temporary yellow highlight segments as transient graphics, which are not saved in the
 * drawing, and erases them again. Every shown entity is kept in one shared static list, so Limpar
 * can remove and dispose them all. Destacar always clears the previous set before drawing a new
 * one.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace TopoSuite.Services;

public static class PreviewTransientService
{
    /// <summary>
    /// Holds every transient currently shown; Limpar is the only place that erases and disposes
    /// them.
    /// </summary>
    private static readonly List<Entity> _ativos = new();
    private const  short CorIndexAmarelo = 2;

    public static void Limpar()
    {
        foreach (var e in _ativos)
        {
            // Errors are swallowed for each entity, so one failure does not stop the rest from
            // being erased.
            try
            {
                TransientManager.CurrentTransientManager.EraseTransient(
                    e, new IntegerCollection());
                e.Dispose();
            }
            catch { }
        }
        _ativos.Clear();
        // The screen is refreshed so that erased highlights disappear at once.
        ForcarRedrawViewport();
    }

    private static void ForcarRedrawViewport()
    {
        try { Application.DocumentManager.MdiActiveDocument?.Editor.UpdateScreen(); }
        catch { }
    }

    public static void Destacar(IEnumerable<(double X1, double Y1, double X2, double Y2, double Bulge)> segmentos)
    {
        Limpar();
        foreach (var s in segmentos)
        {
            try
            {
                var pl = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                // The bulge sits on the first vertex and shapes the single segment: 0 gives a
                // straight line and 1 a half circle.
                pl.AddVertexAt(0, new Point2d(s.X1, s.Y1), s.Bulge, 0, 0);
                pl.AddVertexAt(1, new Point2d(s.X2, s.Y2), 0,      0, 0);
                pl.Color      = Color.FromColorIndex(ColorMethod.ByAci, CorIndexAmarelo);
                pl.LineWeight = LineWeight.LineWeight050;
                TransientManager.CurrentTransientManager.AddTransient(
                    pl, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                // Only entities that were added without an exception are tracked for later
                // cleanup.
                _ativos.Add(pl);
            }
            catch { }
        }
        ForcarRedrawViewport();
    }
}
