/*
 * Merges price-list voci into a single summary row with their total amount. An empty list gives an
 * empty summary, and a single voce is copied field by field. With several voci the codici are
 * joined, and Um, price, prezzario or category are kept only when every voce has the same value.
 * The total is always the sum of quantity times price, rounded to cents per voce and then again
 * overall.
 */
using System.Collections.Generic;
using System.Linq;

namespace IXVERO.Core.Computo
{
    public class RollupInput
    {
        public string Codice { get; set; } = string.Empty;
        public string DesEstesa { get; set; } = string.Empty;
        public string Um { get; set; } = string.Empty;
        public double Prezzo { get; set; }
        public string Prezzario { get; set; } = string.Empty;
        public string Categoria { get; set; } = string.Empty;
        /// <summary>
        /// Null means no quantity and counts as 0 in the total.
        /// </summary>
        public double? Quantita { get; set; }
    }

    public class RollupSummary
    {
        public string Codice { get; set; } = string.Empty;
        public string Descrizione { get; set; } = string.Empty;
        public string Um { get; set; } = string.Empty;
        public double Prezzo { get; set; }
        public string Prezzario { get; set; } = string.Empty;
        public string Wbs { get; set; } = string.Empty;
        public double ImportoTotale { get; set; }
    }

    public static class RollupCalculator
    {
        public static RollupSummary Compute(IReadOnlyList<RollupInput> voci)
        {
            if (voci.Count == 0)
            {
                return new RollupSummary();
            }

            if (voci.Count == 1)
            {
                RollupInput first = voci[0];
                return new RollupSummary
                {
                    Codice = first.Codice,
                    Descrizione = first.DesEstesa,
                    Um = first.Um,
                    Prezzo = first.Prezzo,
                    Prezzario = first.Prezzario,
                    Wbs = first.Categoria,
                    ImportoTotale = ComputeImporto(voci),
                };
            }

            // Codici are joined in input order, duplicates included. Past 250 characters the list
            // is replaced by a count such as "12 voci".
            string codice = string.Join(", ", voci.Select(v => v.Codice));
            if (codice.Length > 250)
            {
                codice = $"{voci.Count} voci";
            }

            var ums = voci.Select(v => v.Um).Distinct().ToList();
            // When the prices differ, Prezzo becomes 0 rather than any one of them.
            var prezzi = voci.Select(v => v.Prezzo).Distinct().ToList();
            // Null prezzario and category values become empty before comparing, so null and empty
            // count as the same value. Um is compared as it stands.
            var prezzari = voci.Select(v => v.Prezzario ?? string.Empty).Distinct().ToList();
            var wbses = voci.Select(v => v.Categoria ?? string.Empty).Distinct().ToList();

            return new RollupSummary
            {
                Codice = codice,
                Descrizione = $"{voci.Count} voci di elenco prezzi (vedi Report Voci EP)",
                Um = ums.Count == 1 ? ums[0] : "varie",
                Prezzo = prezzi.Count == 1 ? prezzi[0] : 0.0,
                Prezzario = prezzari.Count == 1 ? prezzari[0] : "vari",
                Wbs = wbses.Count == 1 ? wbses[0] : "varie",
                ImportoTotale = ComputeImporto(voci),
            };
        }

        private static double ComputeImporto(IReadOnlyList<RollupInput> voci)
        {
            // Example: 1.5 at 2.25 gives 3.375, which rounds to 3.38, and 2 at 10 gives 20.00, for
            // a total of 23.38.
            return Rounding.ToCents(voci.Sum(v =>
                Rounding.ToCents((v.Quantita ?? 0.0) * v.Prezzo)));
        }
    }
}
