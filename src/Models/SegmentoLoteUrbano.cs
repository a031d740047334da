/*
 * Describes one side of an urban lot, running from a start vertex to an end vertex. Both
 * endpoints' coordinates are stored on the side itself. It also records who borders the side and
 * optional per-side text replacements.
 */
namespace TopoSuite.Models
{
    // Segmento (lateral) do lote urbano.
    public class SegmentoLoteUrbano
    {
        public int Id { get; set; }
        public int ImovelUrbanoId { get; set; }
        public int Ordem { get; set; }

        public string VerticeInicio { get; set; } = "";
        public string VerticeFim { get; set; } = "";
        public double EsteInicio { get; set; }
        public double NorteInicio { get; set; }
        public double AltitudeInicio { get; set; }
        public double EsteFim { get; set; }
        public double NorteFim { get; set; }
        public double AltitudeFim { get; set; }
        /// <summary>
        /// This is the AutoCAD polyline bulge, the tangent of a quarter of the arc's included
        /// angle. Zero, the default, means a straight side.
        /// </summary>
        public double Bulge { get; set; }

        public string Tipo { get; set; } = "";

        // Classificação do confrontante.
        public string ConfrontanteTipo { get; set; } = "";

        /// <summary>
        /// Either link may be null, meaning no linked record; ConfrontanteTextoLivre carries a
        /// neighbour given only as text.
        /// </summary>
        public int? ConfrontanteImovelUrbanoId { get; set; }
        public int? ConfrontanteUrbanoId { get; set; }

        public string ConfrontanteTextoLivre { get; set; } = "";

        /// <summary>
        /// Unlike the other strings, these three have no initializer and start as null, so readers
        /// must treat null and empty as separate states.
        /// </summary>
        public string CnsOverride { get; set; }
        public string MatriculaOverride { get; set; }
        public string DescritivoOverride { get; set; }

        public int DescritivoModo { get; set; }
    }
}
