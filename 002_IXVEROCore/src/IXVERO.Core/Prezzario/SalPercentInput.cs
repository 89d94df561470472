using System;
using System.Globalization;

namespace IXVERO.Core.Prezzario
{
    // Parsing del campo "forza %" dei cursori SAL: conversione del testo digitato
    // (es. "33" o "33%") in un valore di percentuale intera.
    public static class SalPercentInput
    {
        /// <summary>Valore del campo arrotondato a intero e limitato a 0..max (max
        /// troncato all'intero inferiore); null se il testo non e' un numero valido.</summary>
        public static int? Parse(string text, double max)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Both "33 %" and "33%" become "33". The comma becomes a dot, so "12,5" reads as 12.5,
            // while "1,234.5" fails and gives null.
            var s = text.Trim().TrimEnd('%').Trim().Replace(',', '.');
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ||
                double.IsNaN(v) || double.IsInfinity(v))
                return null;
            double upper = Math.Floor(Math.Max(0, max));
            // Math.Round rounds halves to even: 12.5 gives 12 and 13.5 gives 14. With max 66.7 the
            // cap is 66, so "70" gives 66 and "-5" gives 0.
            return (int)Math.Min(Math.Max(0, Math.Round(v)), upper);
        }
    }
}
