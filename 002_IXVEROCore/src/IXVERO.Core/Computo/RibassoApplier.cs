/*
 * Applies a price-list discount to assignments, using either one general percentage or a
 * percentage looked up per codice. Apply maps ApplyOne over the list in input order. ApplyOne
 * builds a copy with the discounted price rounded to cents and a note recording the percentage and
 * the list price. Assignments without a discount come back as the same instance. Describe gives a
 * short text summary of the settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IXVERO.Core.Computo
{
    /// <summary>
    /// Applies price-list discounts to assignments. The discounted price replaces
    /// the price of the AssignmentInput. The note is extended so that the list price
    /// stays visible.
    /// </summary>
    public static class RibassoApplier
    {
        public static bool IsValidPercent(double percent)
        {
            // NaN fails every comparison, so it is rejected first. Both 0 and 100 are accepted.
            return !double.IsNaN(percent) && percent >= 0.0 && percent <= 100.0;
        }

        public static double DiscountedPrice(double prezzo, double percent)
        {
            // Example: price 120.00 at 12.5% gives 120 x 0.875 = 105.00. At 100% the price becomes
            // 0.
            return Rounding.ToCents(prezzo * (1.0 - (percent / 100.0)));
        }

        public static List<AssignmentInput> Apply(
            IReadOnlyList<AssignmentInput> assignments,
            RibassoSettings? settings)
        {
            var result = new List<AssignmentInput>(assignments.Count);
            foreach (AssignmentInput a in assignments)
            {
                result.Add(ApplyOne(a, settings));
            }
            return result;
        }

        public static AssignmentInput ApplyOne(AssignmentInput a, RibassoSettings? settings)
        {
            // Missing or Off settings give 0%, and so does a codice absent from PerCodice.
            double pct = settings != null && settings.IsActive
                ? settings.PercentFor(a.Codice)
                : 0.0;
            // A zero or negative percentage returns the input object itself, not a copy.
            if (pct <= 0.0)
            {
                return a;
            }

            // Invariant culture makes the list price read with a dot, for example "120.00".
            string note = "Ribasso "
                + pct.ToString("0.##", CultureInfo.InvariantCulture)
                + "% su prezzo di listino € "
                + a.Prezzo.ToString("0.00", CultureInfo.InvariantCulture);
            // Only Prezzo and Note change. Every other property is copied by name, so a property
            // not listed here would take its default value in the discounted copy.
            return new AssignmentInput
            {
                Codice = a.Codice,
                Descrizione = a.Descrizione,
                Um = a.Um,
                Prezzo = DiscountedPrice(a.Prezzo, pct),
                Categoria = a.Categoria,
                CategoriaFissa = a.CategoriaFissa,
                ElementRef = a.ElementRef,
                Note = string.IsNullOrEmpty(a.Note) ? note : note + " — " + a.Note,
                Breakdown = a.Breakdown,
                Complete = a.Complete,
                Deductions = a.Deductions,
                SalPercentuali = a.SalPercentuali,
                Variante = a.Variante,
            };
        }

        public static string Describe(RibassoSettings? settings)
        {
            if (settings == null || !settings.IsActive)
            {
                return "nessun ribasso";
            }
            // In per-lavorazione mode only the number of entries is shown, not the percentages.
            return settings.Mode == RibassoMode.Generale
                ? "ribasso generale "
                  + settings.GeneralePercent.ToString("0.##", CultureInfo.InvariantCulture) + "%"
                : "ribasso per lavorazione (" + settings.PerCodice.Count + " voci)";
        }
    }

    /// <summary>
    /// Discount settings. They hold either one general percentage or a percentage
    /// for each lavorazione.
    /// </summary>
    public class RibassoSettings
    {
        public RibassoMode Mode { get; set; }

        public double GeneralePercent { get; set; }

        /// <summary>Discount per codice, with case-sensitive keys.</summary>
        public Dictionary<string, double> PerCodice { get; set; } = new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>
        /// Any mode other than Off counts as active.
        /// </summary>
        public bool IsActive => Mode != RibassoMode.Off;

        /// <summary>Discount percentage to apply to a lavorazione.</summary>
        public double PercentFor(string codice)
        {
            // Generale ignores the codice. PerLavorazione looks the codice up with ordinal,
            // case-sensitive keys and treats a null codice as empty.
            return Mode == RibassoMode.Generale
                ? GeneralePercent
                : (Mode == RibassoMode.PerLavorazione && PerCodice.TryGetValue(codice ?? string.Empty, out double p)
                    ? p
                    : 0.0);
        }
    }
}
