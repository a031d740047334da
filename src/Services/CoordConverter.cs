/*
 * Converts between geographic degrees and UTM coordinates on the GRS80 ellipsoid, and formats
 * decimal degrees as degree-minute-second text. LatLonParaUtm and UtmParaLatLon are inverse series
 * expansions that share the scale factor, false easting, false northing and the zone's central
 * meridian. The same zone and hemisphere flag must therefore be passed in both directions to
 * return to the starting point. ZonaDeMeridianoCentral derives that zone from a central meridian
 * given as text, and every method is stateless.
 */
using System;

namespace TopoSuite.Services
{
    /// <summary>
    /// Conversão entre sistemas de coordenadas: WGS84 ↔ UTM SIRGAS 2000 ↔ GMS.
    /// Os cálculos usam o elipsóide GRS80.
    /// </summary>
    public static class CoordConverter
    {
        // ── Formatação GMS ────────────────────────────────────────────────────

        /// <summary>
        /// Converte uma coordenada decimal para o formato GMS do INCRA.
        /// Exemplo: -14.8765 → "14 52 35,40 S" (decimaisSegundos = 2)
        /// </summary>
        public static string ParaGMS(double graus, bool isLatitude, int decimaisSegundos)
        {
            // Zero is treated as positive, so 0.0 is labelled N or E.
            char hemisferio = isLatitude
                ? (graus >= 0 ? 'N' : 'S')
                : (graus >= 0 ? 'E' : 'W');

            double abs = Math.Abs(graus);
            // Degrees and minutes are truncated, never rounded. Example: 14.8765 gives gr 14, mi
            // 52.59, min 52 and seg about 35.4. Seconds that would print as 60 carry into the
            // minutes (and the minutes into the degrees).
            int    gr  = (int)abs;
            double mi  = (abs - gr) * 60;
            int    min = (int)mi;
            double seg = (mi - min) * 60;
            if (Math.Round(seg, Math.Min(Math.Max(decimaisSegundos, 0), 15), MidpointRounding.AwayFromZero) >= 60)
            {
                seg = 0;
                if (++min == 60) { min = 0; gr++; }
            }

            // With no decimals, seconds are rounded to a two-digit integer. Otherwise they are
            // formatted in invariant culture and the point becomes a comma, so 35.4 with 2
            // decimals gives "35,40".
            string segStr = decimaisSegundos <= 0
                ? ((int)Math.Round(seg)).ToString("00")
                : seg.ToString("00." + new string('0', decimaisSegundos),
                              System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');

            // Minutes are zero-padded to two digits but degrees are not, giving "14 52 35,40 S"
            // for -14.8765.
            return $"{gr} {min:D2} {segStr} {hemisferio}";
        }

        // ── Zona UTM a partir do MC ───────────────────────────────────────────

        /// <summary>
        /// Calcula o número da zona UTM (1-60) a partir do meridiano central.
        /// </summary>
        public static int ZonaDeMeridianoCentral(string mc)
        {
            // Integer division maps a central meridian to its zone: -45 gives 138 / 6 = 23 and -51
            // gives 22. Text that is not an integer yields 23.
            if (!int.TryParse(mc, out int meridiano))
                return 23; // fallback para Brasil mais comum
            return (meridiano + 183) / 6;
        }

        // ── Projeção Transversa de Mercator — TM ──────────────────────────────

        private const double K0   = 0.9996;          // fator de escala central
        private const double FE   = 500_000.0;        // falso easting (m)
        /// <summary>
        /// Added only for the southern hemisphere so that northings stay positive there.
        /// </summary>
        private const double FN   = 10_000_000.0;     // falso northing hemisf. Sul (m)
        private const double DEG  = Math.PI / 180.0;  // graus → radianos
        private const double RAD  = 180.0 / Math.PI;  // radianos → graus

        /// <summary>
        /// Computes the first eccentricity squared from the flattening f.
        /// </summary>
        private static double E2(double f) => 2 * f - f * f; // 1ª excentricidade²

        /// <summary>Coordenadas UTM (E, N) a partir de Lat/Lon em graus (WGS84/SIRGAS 2000).</summary>
        public static (double Easting, double Northing) LatLonParaUtm(
            double lat, double lon, int zona, bool hemisfSul)
        {
            const double a = 6_378_137.0;          // semi-eixo maior GRS80/WGS84
            double f  = 1 / 298.257222101;          // achatamento GRS80
            double e2 = E2(f);
            // Second eccentricity squared, e² / (1 − e²), used by the C terms of both projections.
            double ep2 = e2 / (1 - e2);

            double latR = lat * DEG;
            // Central meridian of the zone: zone 23 gives 22 · 6 − 180 + 3 = −45, the inverse of
            // ZonaDeMeridianoCentral.
            double lon0 = (zona - 1) * 6.0 - 180.0 + 3.0; // MC da zona
            double dLon = (lon - lon0) * DEG;

            double sinLat = Math.Sin(latR);
            double cosLat = Math.Cos(latR);
            double tanLat = Math.Tan(latR);

            // N is the radius of curvature perpendicular to the meridian, and M below is the
            // meridian arc length from the equator to latR.
            double N  = a / Math.Sqrt(1 - e2 * sinLat * sinLat);
            double T  = tanLat * tanLat;
            double C  = ep2 * cosLat * cosLat;
            double A  = cosLat * dLon;

            double M = a * ((1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256) * latR
                          - (3 * e2 / 8 + 3 * e2 * e2 / 32 + 45 * e2 * e2 * e2 / 1024) * Math.Sin(2 * latR)
                          + (15 * e2 * e2 / 256 + 45 * e2 * e2 * e2 / 1024) * Math.Sin(4 * latR)
                          - (35 * e2 * e2 * e2 / 3072) * Math.Sin(6 * latR));

            // A series in A = cos φ · Δλ, scaled by K0 and shifted by FE. On the central meridian
            // A is 0, so the easting there is exactly 500000.
            double easting  = K0 * N * (A + (1 - T + C) * A * A * A / 6
                              + (5 - 18 * T + T * T + 72 * C - 58 * ep2) * A * A * A * A * A / 120) + FE;

            double northing = K0 * (M + N * tanLat * (A * A / 2
                              + (5 - T + 9 * C + 4 * C * C) * A * A * A * A / 24
                              + (61 - 58 * T + T * T + 600 * C - 330 * ep2) * A * A * A * A * A * A / 720));

            // Southern points get the false northing, so UtmParaLatLon must receive the same flag
            // to subtract it.
            if (hemisfSul) northing += FN;

            return (easting, northing);
        }

        /// <summary>Coordenadas Lat/Lon (WGS84) a partir de UTM (E, N) em metros.</summary>
        public static (double Lat, double Lon) UtmParaLatLon(
            double easting, double northing, int zona, bool hemisfSul)
        {
            const double a = 6_378_137.0;
            double f  = 1 / 298.257222101;
            double e2 = E2(f);
            double ep2 = e2 / (1 - e2);

            // Removes the false offsets to get distances from the central meridian and the
            // equator.
            double n = hemisfSul ? northing - FN : northing;
            double e = easting  - FE;

            double lon0 = (zona - 1) * 6.0 - 180.0 + 3.0;

            // Turns the northing into an arc length and then into mu; lat1 below refines mu into
            // the latitude of the foot point on the central meridian.
            double M   = n / K0;
            double mu  = M / (a * (1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256));
            // Aproximação de lat1
            double e1  = (1 - Math.Sqrt(1 - e2)) / (1 + Math.Sqrt(1 - e2));
            double lat1 = mu
                + (3 * e1 / 2 - 27 * e1 * e1 * e1 / 32)  * Math.Sin(2 * mu)
                + (21 * e1 * e1 / 16 - 55 * e1 * e1 * e1 * e1 / 32) * Math.Sin(4 * mu)
                + (151 * e1 * e1 * e1 / 96)              * Math.Sin(6 * mu)
                + (1097 * e1 * e1 * e1 * e1 / 512)       * Math.Sin(8 * mu);

            double sinLat1  = Math.Sin(lat1);
            double cosLat1  = Math.Cos(lat1);
            double tanLat1  = Math.Tan(lat1);
            double N1 = a / Math.Sqrt(1 - e2 * sinLat1 * sinLat1);
            double T1 = tanLat1 * tanLat1;
            double C1 = ep2 * cosLat1 * cosLat1;
            double R1 = a * (1 - e2) / Math.Pow(1 - e2 * sinLat1 * sinLat1, 1.5);
            // D is the scaled easting distance from the central meridian, and the latitude and
            // longitude corrections are series in D.
            double D  = e / (N1 * K0);

            double lat = lat1 - (N1 * tanLat1 / R1) * (
                D * D / 2
                - (5 + 3 * T1 + 10 * C1 - 4 * C1 * C1 - 9 * ep2) * D * D * D * D / 24
                + (61 + 90 * T1 + 298 * C1 + 45 * T1 * T1 - 252 * ep2 - 3 * C1 * C1) * D * D * D * D * D * D / 720);

            double lon = (D - (1 + 2 * T1 + C1) * D * D * D / 6
                + (5 - 2 * C1 + 28 * T1 - 3 * C1 * C1 + 8 * ep2 + 24 * T1 * T1) * D * D * D * D * D / 120) / cosLat1;

            // Converts radians to degrees and adds the zone's central meridian back to get an
            // absolute longitude.
            return (lat * RAD, lon0 + lon * RAD);
        }
    }
}
