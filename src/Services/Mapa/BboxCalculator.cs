/*
 * Computes a latitude/longitude bounding box for the open drawing. It collects easting/northing
 * pairs from COGO points and parcel vertices, keeps only finite values within fixed magnitude
 * bounds, and reduces them to a UTM min/max box. The box's four corners are converted using the
 * zone and hemisphere from the plugin settings, and the result is widened by 20% of its span on
 * every side. Any failure, or having no usable points, yields null. The aggregation, conversion
 * and margin steps are internal and need no open drawing.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace TopoSuite.Services.Mapa;

public static class BboxCalculator
{

    public static BboxLatLon Brasil { get; } = new(-74.0, -34.0, -34.0, 5.5);

    public record BboxUtm(double MinE, double MinN, double MaxE, double MaxN);
    public record BboxLatLon(double MinLon, double MinLat, double MaxLon, double MaxLat);

    public static BboxLatLon? CalcularDoDwgAtivo(PluginSettings settings)
    {
        try
        {
            var pontosUtm = new List<(double e, double n)>();

            // 1) Pontos COGO do CivilReader
            try
            {
                // If reading fails partway, the points already added stay in the list and the
                // parcel step still runs, because the empty catch ends only this loop.
                foreach (var v in CivilReader.LerCogoPoints())
                {
                    if (CoordenadasValidas(v.Este, v.Norte))
                        pontosUtm.Add((v.Este, v.Norte));
                }
            }
            catch { }

            // 2) Polylines de todas as parcelas do site (fronteiras cadastrais)
            try
            {
                var todos = CivilReader.ListarParcelasPorSite();
                foreach (var (id, _, _, _, _) in todos)
                {
                    var verts = CivilReader.LerVerticesXY(id);
                    foreach (var (e, n) in verts)
                    {
                        if (CoordenadasValidas(e, n))
                            pontosUtm.Add((e, n));
                    }
                }
            }
            catch { }

            if (pontosUtm.Count == 0) return null;

            // 3) Bbox em UTM
            var utm = AgregarVertices(pontosUtm);
            if (utm == null) return null;

            // 4) Converter pra lat/lon usando meridiano + hemisferio da settings
            int zona = CoordConverter.ZonaDeMeridianoCentral(settings.MeridianoCentralUltimo);
            // Only the exact string "Sul" selects the southern hemisphere; any other value,
            // including a different letter case, is treated as northern.
            bool hemiSul = settings.HemisferioUltimo == "Sul";
            var ll = ConverterParaLatLon(utm, zona, hemiSul);

            return AplicarMargem(ll, 0.20);
        }
        catch (System.Exception ex)
        {
            PluginLogger.Erro("BboxCalculator.CalcularDoDwgAtivo falhou", ex);
            return null;
        }
    }

    private static bool CoordenadasValidas(double e, double n)
    {
        return !double.IsNaN(e) && !double.IsNaN(n)
            && !double.IsInfinity(e) && !double.IsInfinity(n)
            && Math.Abs(e) < 10_000_000 && Math.Abs(n) < 100_000_000;
    }

    // ---------- estatica pura para testar sem Civil3D aberto ----------

    internal static BboxUtm? AgregarVertices(IEnumerable<(double e, double n)> pts)
    {
        bool temPonto = false;
        double minE = 0, minN = 0, maxE = 0, maxN = 0;
        foreach (var (e, n) in pts)
        {
            // The flag seeds min and max from the first point, so no sentinel value is needed. An
            // else-if is enough because a value below the minimum cannot also exceed the maximum.
            if (!temPonto) { minE = maxE = e; minN = maxN = n; temPonto = true; continue; }
            if (e < minE) minE = e; else if (e > maxE) maxE = e;
            if (n < minN) minN = n; else if (n > maxN) maxN = n;
        }
        return temPonto ? new BboxUtm(minE, minN, maxE, maxN) : null;
    }

    internal static BboxLatLon ConverterParaLatLon(BboxUtm utm, int zona, bool hemiSul)
    {
        // 4 cantos do UTM, depois pegar min/max em lat/lon
        var cantos = new (double e, double n)[]
        {
            (utm.MinE, utm.MinN), (utm.MaxE, utm.MinN),
            (utm.MaxE, utm.MaxN), (utm.MinE, utm.MaxN)
        };
        bool temPonto = false;
        double minLon = 0, minLat = 0, maxLon = 0, maxLat = 0;
        foreach (var (e, n) in cantos)
        {
            var (lat, lon) = CoordConverter.UtmParaLatLon(e, n, zona, hemiSul);
            if (!temPonto) { minLon = maxLon = lon; minLat = maxLat = lat; temPonto = true; continue; }
            if (lon < minLon) minLon = lon; else if (lon > maxLon) maxLon = lon;
            if (lat < minLat) minLat = lat; else if (lat > maxLat) maxLat = lat;
        }
        return new BboxLatLon(minLon, minLat, maxLon, maxLat);
    }

    internal static BboxLatLon AplicarMargem(BboxLatLon b, double frac)
    {
        // Example: longitudes -48.0 to -47.0 with frac 0.20 give dLon 0.2, so the result spans
        // -48.2 to -46.8, which is 1.4 times the original width. A zero span stays zero.
        double dLon = (b.MaxLon - b.MinLon) * frac;
        double dLat = (b.MaxLat - b.MinLat) * frac;
        return new BboxLatLon(b.MinLon - dLon, b.MinLat - dLat, b.MaxLon + dLon, b.MaxLat + dLat);
    }
}
