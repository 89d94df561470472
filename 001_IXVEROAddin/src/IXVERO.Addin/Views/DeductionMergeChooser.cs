using System.Collections.Generic;
using System.Linq;
using IXVERO.Core.Computo;

namespace IXVERO.Addin.Views
{
    /// <summary>
    /// Quando una lavorazione ha più aperture da detrarre (o più spallette), le
    /// esportazioni possono accorparle in una sola riga per elemento, con gli
    /// identificativi RVT delle aperture accorpate, invece che una riga per
    /// apertura. Chiede, se serve, quale accorpamento applicare; <c>false</c> se
    /// l'utente annulla.
    /// </summary>
    public static class DeductionMergeChooser
    {
        /// <summary>
        /// These keys are stored in the checklist items and looked up again in the picked
        /// selection.
        /// </summary>
        private const string Aperture = "aperture";
        private const string Spallette = "spallette";

        /// <summary>
        /// Chiede cosa accorpare fra quelli applicabili e modifica le detrazioni di
        /// <paramref name="assignments"/>. <c>false</c> se l'utente annulla.
        /// </summary>
        public static bool TryApply(IReadOnlyList<AssignmentInput> assignments, string title)
        {
            // A kind is offered only when at least one assignment has more than one deduction of
            // that kind, since a single row has nothing to merge.
            bool Multiple(DeductionKind kind) =>
                assignments.Any(l => l.Deductions.Count(m => m.Kind == kind) > 1);

            var items = new List<ChecklistItem>();
            if (Multiple(DeductionKind.Apertura))
                items.Add(new ChecklistItem(
                    "Detrazioni delle aperture: una sola riga per elemento (somma delle aree)",
                    Aperture, false));
            if (Multiple(DeductionKind.Spallette))
                items.Add(new ChecklistItem(
                    "Spallette: una sola riga per elemento (somma delle superfici)",
                    Spallette, false));
            // Returns true without showing the dialog and without changing anything.
            if (items.Count == 0) return true; // niente da accorpare

            var dialog = new ChecklistDialog(
                "Come esportare le righe delle aperture? Senza spunta ogni apertura " +
                "ha la sua riga sotto l'elemento (come finora); con la spunta le righe " +
                "di ciascun elemento sono accorpate in una sola, con gli identificativi " +
                "RVT delle aperture. Netti e totali non cambiano.",
                title, items);
            // Cancelling the dialog, or a null selection, returns false and leaves every
            // assignment's deductions untouched.
            if (dialog.ShowDialog() != true || dialog.Picked == null) return false;

            bool mergeAperture = dialog.Picked.Contains(Aperture);
            bool mergeSpallette = dialog.Picked.Contains(Spallette);
            if (mergeAperture || mergeSpallette)
            {
                // Every assignment's deduction list is replaced, including those with only one
                // deduction.
                foreach (var lav in assignments)
                    lav.Deductions = DeductionMerge.PerElemento(lav.Deductions, mergeAperture, mergeSpallette);
            }
            return true;
        }
    }
}
