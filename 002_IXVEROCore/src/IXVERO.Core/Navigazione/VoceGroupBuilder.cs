/*
 * Collapses per-element records into one VoceGroup per (Codice, Variante) pair. Build routes each
 * item to its group's Add, which keeps each ElementId once, keeps the first non-empty description
 * and unit, and keeps the first price seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVERO.Core.Computo;

namespace IXVERO.Core.Navigazione
{
    // Input neutro (niente Revit) per la costruzione dei gruppi: gli adapter leggono i
    // parametri dal modello e li mappano qui.
    public class VoceGroupSourceItem
    {
        public int ElementId { get; set; }
        public string ElementRef { get; set; } = string.Empty;
        public string Codice { get; set; } = string.Empty;
        public string Descrizione { get; set; } = string.Empty;
        public string Um { get; set; } = string.Empty;
        public double Prezzo { get; set; }
        public string Categoria { get; set; } = string.Empty;
        public string CategoriaFissa { get; set; } = string.Empty;
        public int Variante { get; set; }
        public string VarianteLabel { get; set; } = VarianteInfo.NomeProgetto;
    }

    public static class VoceGroupBuilder
    {
        // Ordinamento Ordinal per (Codice, Variante).
        public static List<VoceGroup> Build(IEnumerable<VoceGroupSourceItem> items)
        {
            // Tuple keys compare Codice ordinally, so "A1" and "a1" form two separate groups.
            var dict = new Dictionary<(string Codice, int Variante), VoceGroup>();
            foreach (var it in items)
            {
                if (!dict.TryGetValue((it.Codice, it.Variante), out var grp))
                {
                    // The first item for a key fixes the group's VarianteLabel, and later items
                    // with other labels do not change it.
                    grp = new VoceGroup(it.Codice, it.Variante, it.VarianteLabel);
                    dict[(it.Codice, it.Variante)] = grp;
                }
                grp.Add(it.ElementId, it.ElementRef, it.Categoria, it.CategoriaFissa,
                        it.Descrizione, it.Um, it.Prezzo);
            }
            // Groups are sorted by code ordinally, then by variant: keys (B,0), (A,2), (A,1) come
            // out as A/1, A/2, B/0.
            return dict.Values
                .OrderBy(g => g.Codice, StringComparer.Ordinal)
                .ThenBy(g => g.Variante)
                .ToList();
        }
    }
}
