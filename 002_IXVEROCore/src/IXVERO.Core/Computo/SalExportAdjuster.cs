using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IXVERO.Core.Computo
{
    /// <summary>
    /// Contabilità per SAL: di ogni assegnazione tiene solo la quota eseguita nel SAL scelto
    /// (la sua percentuale) o, senza SAL scelto, in tutti (somma delle fasi, al più 100%).
    /// Misura e detrazioni sono scalate della percentuale; le assegnazioni senza avanzamento escono.
    /// </summary>
    public static class SalExportAdjuster
    {
        public static List<AssignmentInput> Apply(
            IReadOnlyList<AssignmentInput> assignments, int? salIndex, string description)
        {
            var result = new List<AssignmentInput>(assignments.Count);
            foreach (AssignmentInput a in assignments)
            {
                AssignmentInput? adjusted = ApplyOne(a, salIndex, description);
                if (adjusted != null) result.Add(adjusted);
            }
            return result;
        }

        /// <summary>Percentuale eseguita: quella della fase <paramref name="salIndex"/> (0 se la voce non
        /// ne ha), oppure la somma di tutte le fasi limitata a 100 quando nessuna fase è scelta.</summary>
        internal static double Percent(AssignmentInput a, int? salIndex)
        {
            if (salIndex is int i)
                return i >= 0 && i < a.SalPercentuali.Count ? a.SalPercentuali[i] : 0.0;
            return Math.Min(100.0, a.SalPercentuali.Sum());
        }

        /// <summary>La quota eseguita di un'assegnazione, con la percentuale in testa alla nota; null se nulla è eseguito.</summary>
        internal static AssignmentInput? ApplyOne(AssignmentInput a, int? salIndex, string description)
        {
            double pct = Percent(a, salIndex);
            if (pct <= 0.0) return null;
            double f = pct / 100.0;
            string sal = description + ": " + pct.ToString("0.##", CultureInfo.InvariantCulture) + "%";
            return new AssignmentInput
            {
                Codice = a.Codice,
                Descrizione = a.Descrizione,
                Um = a.Um,
                Prezzo = a.Prezzo,
                Categoria = a.Categoria,
                CategoriaFissa = a.CategoriaFissa,
                ElementRef = a.ElementRef,
                // Le parti uguali portano la quota: lordo = quota x fattori.
                Breakdown = new QuantityBreakdown
                {
                    ParUg = (a.Breakdown.ParUg ?? 1.0) * f,
                    Lung = a.Breakdown.Lung,
                    Larg = a.Breakdown.Larg,
                    HPeso = a.Breakdown.HPeso,
                },
                Complete = a.Complete,
                Deductions = a.Deductions
                    .Select(d => new WindowDeduction { Label = d.Label, AreaM2 = d.AreaM2 * f, Kind = d.Kind })
                    .ToList(),
                SalPercentuali = a.SalPercentuali,
                Variante = a.Variante,
                Note = string.IsNullOrEmpty(a.Note) ? sal : sal + " — " + a.Note,
            };
        }
    }
}
