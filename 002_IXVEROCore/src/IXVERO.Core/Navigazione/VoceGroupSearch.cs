/*
 * Filters groups by a case-insensitive substring of the code, description or variant label,
 * keeping the input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVERO.Core.Navigazione
{
    // Ricerca voci: trim, empty-query -> lista completa, case-insensitive su
    // codice/descrizione/variante.
    public static class VoceGroupSearch
    {
        public static List<VoceGroup> Filter(IReadOnlyList<VoceGroup> groups, string term)
        {
            // A null term becomes empty, and "  Muro " becomes "muro", which matches a description
            // containing "MURO".
            var t = (term ?? string.Empty).Trim().ToLowerInvariant();
            // A blank term returns a new copy of all groups.
            if (t.Length == 0) return groups.ToList();
            return groups.Where(g => g.Codice.ToLowerInvariant().Contains(t)
                                  || g.Descrizione.ToLowerInvariant().Contains(t)
                                  || g.VarianteLabel.ToLowerInvariant().Contains(t)).ToList();
        }
    }
}
