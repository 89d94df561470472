using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IXVERO.Core.Computo
{
    /// <summary>
    /// A wall's face toward one locale: the gross face area and the openings
    /// that lie on that face.
    /// </summary>
    public class RoomFace
    {
        /// <summary>Name of the delimited locale, shown in the adjustment row.</summary>
        public string Locale { get; set; } = string.Empty;

        /// <summary>Gross area of the face, in m2.</summary>
        public double FaceM2 { get; set; }

        /// <summary>Areas of the openings on this face, in m2, each positive.
        /// They are subtracted by <see cref="NetM2"/>.</summary>
        public List<double> OpeningsM2 { get; } = new List<double>();

        /// <summary>Net area of this face: the gross area minus the sum of its
        /// openings, not rounded.</summary>
        public double NetM2
        {
            // Not clamped: openings larger than the face give a negative net.
            get { return FaceM2 - OpeningsM2.Sum(); }
        }
    }

    /// <summary>
    /// Measurements of a wall toward the locales it delimits.
    /// </summary>
    public static class RoomFaceMeasure
    {
        /// <summary>
        /// Italian culture gives comma decimals in the label, as in 12,35 mq.
        /// </summary>
        private static readonly CultureInfo It = CultureInfo.GetCultureInfo("it-IT");

        /// <summary>Sum of the unrounded net areas of the faces.</summary>
        public static double Real(IEnumerable<RoomFace> faces)
        {
            // Left unrounded; FaceAdjustment rounds the real value itself.
            return faces.Sum(f => f.NetM2);
        }

        /// <summary>Informative row of the adjustment. Each locale is listed with the
        /// net area of its face, rounded to cents. The number of openings is noted
        /// when there are any. A suffix follows when the room volumes are not
        /// computed.</summary>
        public static string Label(IReadOnlyCollection<RoomFace> faces,
            bool volumesComputed, string fase)
        {
            // With no faces, the label names the fase and says that no locale is delimited.
            if (faces.Count == 0)
            {
                return "Adeguamento alle superfici verso i locali: nessun locale della fase \""
                    + fase + "\" e' delimitato da questo muro";
            }

            string faceList = string.Join(", ", faces.Select(f =>
            {
                // Singular or plural wording, depending on the number of openings.
                string opens = f.OpeningsM2.Count switch
                {
                    0 => string.Empty,
                    1 => " (al netto di 1 apertura)",
                    _ => " (al netto di " + f.OpeningsM2.Count + " aperture)",
                };
                // Rounded here only for display, while Real keeps the raw sum.
                return f.Locale + " " + Rounding.ToCents(f.NetM2).ToString("0.00", It)
                    + " mq" + opens;
            }));
            // When room volumes are off, the suffix notes that heights reach the room's upper
            // limit.
            string suffix = volumesComputed
                ? string.Empty
                : " - calcolo dei volumi dei locali disattivato in Revit:"
                    + " altezza fino al limite superiore del locale";
            return "Adeguamento alle superfici verso i locali: " + faceList + suffix;
        }
    }
}
