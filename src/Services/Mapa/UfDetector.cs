/*
 * Estimates a Brazilian state code from latitude and longitude by testing the point against a
 * fixed table of rectangles. DetectarPorLatLon returns the first match in table order, so the
 * order of the table decides overlaps. DetectarTodasPorLatLon returns every match, sorted by
 * rectangle size. Both return lowercase two-letter codes and read the same read-only table.
 */
using System;
using System.Linq;

namespace TopoSuite.Services.Mapa
{
    /// <summary>
    /// Detecta a UF aproximada a partir de lat/lon usando bounding boxes.
    /// É aproximado — em fronteiras pode ter ambiguidade.
    ///
    /// Ordem importa: DF e SE/AL/PB/PE/RN estão antes de MG/BA/GO pq suas bbox são sub-regiões dentro de
    /// coordenadas que cairiam em MG/BA/GO.
    /// </summary>
    public static class UfDetector
    {
        /// <summary>
        /// Rectangle in degrees with longitude as X and latitude as Y; the constructor takes min
        /// lon, min lat, max lon, max lat in that order.
        /// </summary>
        private record BboxUf(string Uf, double MinLon, double MinLat, double MaxLon, double MaxLat);

        /// <summary>
        /// Boxes overlap freely, e.g. SE and AL both contain lat -10, lon -37; DetectarPorLatLon
        /// answers "se" there only because SE is listed first.
        /// </summary>
        private static readonly BboxUf[] _bboxes = new[]
        {
            new BboxUf("DF", -48.3, -16.1, -47.3, -15.5),
            new BboxUf("SE", -38.3, -11.6, -36.4, -9.5),
            new BboxUf("AL", -38.3, -10.5, -35.1, -8.8),
            new BboxUf("PB", -38.8, -8.3, -34.8, -6.0),
            new BboxUf("PE", -41.4, -9.5, -34.8, -7.3),
            new BboxUf("RN", -38.6, -6.9, -34.9, -4.8),
            new BboxUf("ES", -41.9, -21.3, -39.7, -17.9),
            new BboxUf("RJ", -44.9, -23.4, -40.9, -20.7),
            new BboxUf("SC", -53.9, -29.4, -48.3, -25.9),
            new BboxUf("AP", -54.9, -1.3, -49.9, 4.4),
            new BboxUf("RR", -64.8, -1.6, -58.9, 5.3),
            new BboxUf("PA", -58.9, -9.9, -45.9, 2.6),
            new BboxUf("AC", -74.0, -11.2, -66.6, -7.1),
            new BboxUf("AM", -73.8, -9.9, -56.0, 2.2),
            new BboxUf("BA", -46.7, -18.4, -37.3, -8.5),
            new BboxUf("CE", -41.5, -7.9, -37.2, -2.8),
            new BboxUf("GO", -53.3, -19.5, -45.9, -12.4),
            new BboxUf("MA", -48.8, -10.3, -41.8, -1.0),
            new BboxUf("MT", -61.6, -18.0, -50.2, -7.3),
            new BboxUf("MS", -58.2, -24.1, -50.9, -17.2),
            new BboxUf("MG", -51.1, -22.9, -39.9, -14.2),
            new BboxUf("PR", -54.7, -26.7, -48.0, -22.5),
            new BboxUf("PI", -45.9, -10.9, -40.4, -2.7),
            new BboxUf("RS", -57.7, -33.8, -49.7, -27.0),
            new BboxUf("RO", -66.8, -13.7, -59.8, -7.9),
            new BboxUf("SP", -53.1, -25.3, -44.1, -19.8),
            new BboxUf("TO", -50.8, -13.5, -45.7, -5.2),
        };

        /// <summary>
        /// Returns the first containing box in table order, not the smallest; e.g. lat -15.8, lon
        /// -47.9 falls in DF, GO and MG and gives "df" because DF comes first.
        /// </summary>
        public static string? DetectarPorLatLon(double lat, double lon)
        {
            foreach (var c in _bboxes)
            {
                // Edges are inclusive, so a point exactly on a shared edge goes to whichever box
                // is listed earlier.
                if (lon >= c.MinLon && lon <= c.MaxLon && lat >= c.MinLat && lat <= c.MaxLat)
                    return c.Uf.ToLowerInvariant();
            }
            // Null means the point lies outside every box in the table.
            return null;
        }

        /// <summary>
        /// Retorna TODAS as UFs cujo bbox contém o ponto, ordenadas por área crescente (mais específica primeiro).
        /// </summary>
        public static string[] DetectarTodasPorLatLon(double lat, double lon)
        {
            // Area is width times height in square degrees; for lat -15.8, lon -47.9 the matches
            // are DF (1.0 × 0.6 = 0.6), GO (7.4 × 7.1 = 52.54) and MG (11.2 × 8.7 = 97.44), giving
            // ["df","go","mg"], and an empty array when nothing matches.
            return _bboxes
                .Where(b => lon >= b.MinLon && lon <= b.MaxLon && lat >= b.MinLat && lat <= b.MaxLat)
                .OrderBy(b => (b.MaxLon - b.MinLon) * (b.MaxLat - b.MinLat))
                .Select(b => b.Uf.ToLowerInvariant())
                .ToArray();
        }

        /// <summary>
        /// Distinct and alphabetical order make this list independent of the detection order of the
        /// table.
        /// </summary>
        public static string[] TodasUfs() => _bboxes.Select(b => b.Uf.ToLowerInvariant()).Distinct().OrderBy(s => s).ToArray();
    }
}
