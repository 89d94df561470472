/*
 * Totals a computo per Codice: quantities are summed and rounded with Rounding.ToCents, then
 * multiplied by the price and rounded again. The per-Codice amounts are then summed and rounded
 * once more.
 */
using System.Collections.Generic;
using System.Linq;

namespace IXVERO.Core.Computo
{
    public static class ComputoTotals
    {
        public static double VoceQuantity(IEnumerable<double> measurementQuantities)
        {
            return Rounding.ToCents(measurementQuantities.Sum());
        }

        public static double VoceAmount(double voceQuantity, double prezzo)
        {
            return Rounding.ToCents(voceQuantity * prezzo);
        }

        // measurements: (Codice, rounded measurement quantity or null, Prezzo locked on first assignment)
        public static double Total(IEnumerable<(string codice, double? quantity, double prezzo)> measurements)
        {
            double sum = 0;
            foreach (IGrouping<string, (string codice, double? quantity, double prezzo)> g in measurements.GroupBy(m => m.codice))
            {
                // Only the first price in each Codice group counts. For example, prices 10 then 12
                // with quantities 1.5 and 2 give a quantity of 3.5 priced at 10.
                double prezzo = g.First().prezzo;
                // Null quantities are skipped, so a group whose quantities are all null adds
                // nothing.
                double voceQty = VoceQuantity(g.Where(m => m.quantity != null).Select(m => m.quantity.Value));
                sum += VoceAmount(voceQty, prezzo);
            }
            return Rounding.ToCents(sum);
        }
    }
}
