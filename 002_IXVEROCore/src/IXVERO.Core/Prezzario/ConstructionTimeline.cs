using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVERO.Core.Prezzario
{
    /// <summary>
    /// Cantiere nel tempo: puro e senza Revit per restare testabile.
    /// Date locali date-only: il confronto usa solo la parte
    /// data, così l'ora di lavoro non sposta un elemento da domani a oggi.
    /// </summary>
    public static class ConstructionTimeline
    {
        // Mancante entro una minima tolleranza vale completo: la SAL cumulativa
        // è un float e 30+40+30 non fa sempre esattamente 100.
        private const double CompletedTolerance = 1e-6;

        /// <summary>
        /// Data in cui un elemento è finito: il massimo tra le date delle voci,
        /// ciascuna presa nell'istante in cui la SAL cumulativa ≥ 100. Nessuna
        /// voce o voci non collegate a una SAL → <c>null</c> (elemento "bianco").
        /// </summary>
        public static DateTime? ElementCompletion(
            IEnumerable<(IReadOnlyList<double> SalPercentuali, IReadOnlyList<DateTime?> SalDates)> voci)
        {
            DateTime? best = null;
            bool any = false;

            // Each voce pairs its SAL steps with a date per step, matched index by index.
            foreach (var (salPercentuali, dates) in voci)
            {
                any = true;
                DateTime? completedAt = null;
                double cumulative = 0.0;
                for (int i = 0; i < salPercentuali.Count; i++)
                {
                    cumulative += salPercentuali[i];
                    // Example: steps 30, 40, 30 give cumulative 30, 70, 100, so the voce completes
                    // on the third date. The tolerance also accepts float sums that land a hair
                    // below 100.
                    if (cumulative >= 100.0 - CompletedTolerance)
                    {
                        // If the completing step has no matching date, the voce counts as not
                        // completed, and the whole element becomes null.
                        completedAt = i < dates.Count ? dates[i] : null;
                        break;
                    }
                }

                if (completedAt == null)
                {
                    return null; // Una voce non finita rende l'elemento "da completare".
                }
                if (best == null || completedAt.Value > best.Value)
                {
                    best = completedAt.Value;
                }
            }

            // An empty sequence yields null, never a default date.
            return any ? best : null;
        }

        /// <summary>Intervallo [min, max] (giorno) sulle date non nulle, o null.</summary>
        public static (DateTime Start, DateTime End)? Range(IEnumerable<DateTime?> allDates)
        {
            // The time of day is dropped before taking min and max, so two entries on the same day
            // give Start equal to End.
            var dates = allDates.Where(d => d != null).Select(d => d.Value.Date).ToList();
            if (dates.Count == 0)
            {
                return null;
            }
            return (dates.Min(), dates.Max());
        }

        /// <summary>
        /// ElementId da nascondere al giorno <paramref name="at"/>: gli elementi la
        /// cui data di completamento è strettamente dopo quel giorno (mancante se
        /// <paramref name="hideIncomplete"/>).
        /// </summary>
        public static HashSet<long> HiddenAt(
            IEnumerable<(long ElementId, DateTime? Completion)> elements,
            DateTime at,
            bool hideIncomplete)
        {
            DateTime day = at.Date;
            return new HashSet<long>(elements
                .Where(e => (e.Completion == null ? hideIncomplete : e.Completion.Value.Date > day))
                .Select(e => e.ElementId));
        }
    }
}
