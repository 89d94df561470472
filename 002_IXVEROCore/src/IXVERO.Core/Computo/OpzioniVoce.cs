/*
 * Turns an element's voce options into one semicolon-separated string and back. Format writes four
 * fixed fields, then the optional "a0" marker, then the optional serialized QuantityRule. Parse
 * reads them in that same order, so the marker must stay directly after the fourth field for a
 * value to survive the round trip.
 */
using System;
using System.Globalization;
using System.Linq;

namespace IXVERO.Core.Computo
{
    /// <summary>
    /// Options of an element linked to its computo voce, stored as text in the form
    /// "&lt;spalletteMode&gt;;&lt;telaio&gt;;&lt;davanzale&gt;;&lt;lato&gt;".
    /// The field ";a0" follows when openings are not to be deducted.
    /// The serialized QuantityRule follows last, when one is applied.
    /// </summary>
    public static class OpzioniVoce
    {
        private const string NonDetrarreAperture = "a0";

        public static string Format(int spalletteMode, double telaioM,
            bool davanzale, int lato, QuantityRule? regola, bool detraiAperture = true)
        {
            return string.Join(";",
                new[]
                {
                    spalletteMode.ToString(CultureInfo.InvariantCulture),
                    telaioM.ToString("R", CultureInfo.InvariantCulture),
                    davanzale ? "1" : "0",
                    lato.ToString(CultureInfo.InvariantCulture),
                }) + (detraiAperture ? string.Empty : ";" + NonDetrarreAperture)
                + (regola == null ? string.Empty : ";" + regola.Serialize());
        }

        public static (int SpalletteMode, double TelaioM, bool Davanzale, int Lato,
            QuantityRule? Regola, bool DetraiAperture) Parse(string? raw)
        {
            // A null input becomes empty and splits into a single empty field. That fails the
            // length test below and falls through to the defaults.
            string[] p = (raw ?? string.Empty).Split(';');
            if (p.Length >= 3
                && int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out int sp)
                && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture,
                    out double t))
            {
                // The fourth field is optional: a missing or non-integer value gives lato 0.
                int lato = p.Length >= 4
                    && int.TryParse(p[3], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int l)
                    ? l : 0;
                int idx = 4;
                // Only the field right after lato is checked for the marker. When it is there, the
                // rule starts one field later.
                bool detrai = !(p.Length > idx && p[idx] == NonDetrarreAperture);
                if (!detrai) idx++;
                // The serialized rule contains semicolons of its own, so all remaining fields are
                // joined back before QuantityRule.Parse. That returns null for a malformed rule or
                // an unknown version.
                QuantityRule? regola = p.Length > idx
                    ? QuantityRule.Parse(string.Join(";", p.Skip(idx)))
                    : null;
                // Davanzale is true only for the exact text "1"; any other value reads as false.
                return (sp, t, p[2] == "1", lato, regola, detrai);
            }
            // Fewer than three fields, or an unreadable spalletteMode or telaio, gives mode 0,
            // telaio 0.05, davanzale on, lato 0, no rule, and openings deducted.
            return (0, 0.05, true, 0, null, true);
        }
    }
}
