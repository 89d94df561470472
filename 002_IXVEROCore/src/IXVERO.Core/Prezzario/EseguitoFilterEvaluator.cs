using System.Collections.Generic;
using System.Linq;

namespace IXVERO.Core.Prezzario
{
    /// <summary>
    /// Valutazione puramente logica dello stato "Eseguito" degli elementi per la
    /// selezione guidata del Picker. Isolata da Revit per essere
    /// unit-testabile.
    /// </summary>
    public static class EseguitoFilterEvaluator
    {
        /// <summary>
        /// <c>eseguiti</c> sono gli stati "eseguito" di tutte le voci dell'elemento.
        /// Un elemento senza voci non rientra in nessun caso.
        /// </summary>
        public static bool Matches(IReadOnlyList<bool> eseguiti, EseguitoFilterMode mode)
        {
            if (eseguiti.Count == 0)
            {
                return false;
            }
            // PartiallyExecuted needs at least one executed voce, and every other mode needs all
            // of them. With no voci, both fail.
            return mode == EseguitoFilterMode.PartiallyExecuted
                ? eseguiti.Any(e => e)
                : eseguiti.All(e => e);
        }
    }
}
