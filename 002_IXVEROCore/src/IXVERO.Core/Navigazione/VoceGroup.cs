using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IXVERO.Core.Computo;

namespace IXVERO.Core.Navigazione
{
    // Voce del computo con colonne AGGREGATE su tutti gli elementi che la condividono
    // (stesso codice + stessa variante): gli N valori per-elemento vengono compattati
    // in vista "codice-centrica".
    public class VoceGroup
    {
        public string Codice { get; }
        public string Descrizione { get; private set; } = string.Empty;
        public string Um { get; private set; } = string.Empty;

        // Solo id/ref: la lista completa degli elementi della voce.
        public List<int> ElementIds { get; } = new List<int>();
        public List<string> ElementRefs { get; } = new List<string>();

        // Variante: serve a non fondere varianti diverse dello stesso codice nella
        // stessa riga.
        public int Variante { get; }
        public string VarianteLabel { get; }

        public double? Prezzo { get; private set; }

        // WBS (colonna "Categoria") e Categoria Fissa: possono differire per elemento
        // anche a parita' di (codice, variante).
        private readonly HashSet<string> _categoriaSet = new HashSet<string>();
        private readonly HashSet<string> _categoriaFissaSet = new HashSet<string>();
        private readonly HashSet<int> _elementIdSet = new HashSet<int>();

        public VoceGroup(string codice, int variante = 0, string varianteLabel = VarianteInfo.NomeProgetto)
        {
            Codice = codice;
            Variante = variante;
            VarianteLabel = varianteLabel;
        }

        public void Add(int elementId, string elementRef, string categoria, string categoriaFissa,
                        string descrizione, string um, double prezzo)
        {
            // A repeated elementId is not listed again, so ElementIds and ElementRefs stay
            // index-aligned. Its other fields still take part in the merge.
            if (_elementIdSet.Add(elementId))
            {
                ElementIds.Add(elementId);
                ElementRefs.Add(elementRef);
            }
            // The first non-empty description and unit win; later values are ignored.
            if (string.IsNullOrEmpty(Descrizione) && !string.IsNullOrEmpty(descrizione))
                Descrizione = descrizione;
            if (string.IsNullOrEmpty(Um) && !string.IsNullOrEmpty(um))
                Um = um;
            // prezzo is never null, so the first Add fixes the price, even at 0. Different prices
            // in later elements are dropped.
            Prezzo ??= prezzo;
            // Null becomes empty, and SummarizeSet ignores empty values.
            _categoriaSet.Add(categoria ?? string.Empty);
            _categoriaFissaSet.Add(categoriaFissa ?? string.Empty);
        }

        // ── Proprietà calcolate per binding con il DataGrid ───────────────────

        public int NElementi => ElementIds.Count;

        /// <summary>
        /// The format does not follow the local culture: 1234.5 gives "€ 1,234.50".
        /// </summary>
        public string PrezzoStr => Prezzo.HasValue
            ? "€ " + Prezzo.Value.ToString("N2", CultureInfo.InvariantCulture)
            : string.Empty;

        public string DesRidotta
        {
            get
            {
                const int max = 90;
                // The result can be up to 93 characters: 90 plus "...".
                return Descrizione.Length > max ? Descrizione.Substring(0, max) + "..." : Descrizione;
            }
        }

        public string CategoriaWbsStr => SummarizeSet(_categoriaSet);
        public string CategoriaFissaStr => SummarizeSet(_categoriaFissaSet);
        public string ElementiLines => string.Join("\n", ElementRefs);

        // set vuoto -> stringa vuota; un solo valore -> il valore; piu' valori -> "varie"
        private static string SummarizeSet(HashSet<string> set)
        {
            // Empty values do not count as a distinct value: {"", "A"} gives "A", and {"A", "B"}
            // gives "varie".
            var nonVuoti = set.Where(c => !string.IsNullOrEmpty(c))
                              .OrderBy(c => c, StringComparer.Ordinal).ToList();
            if (nonVuoti.Count == 0) return string.Empty;
            return nonVuoti.Count == 1 ? nonVuoti[0] : "varie";
        }
    }
}
