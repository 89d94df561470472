using System.Collections.Generic;
using IXVERO.Core.Computo;

namespace IXVERO.Core.Reporting
{
    /// <summary>Un'assegnazione del modello per il rapporto SAL, con i dati del suo elemento.</summary>
    public class SalReportSource
    {
        public int ElementId { get; set; }
        public string Categoria { get; set; } = string.Empty;
        public string Nome { get; set; } = string.Empty;
        public AssignmentInput Assignment { get; set; } = new AssignmentInput();
    }

    /// <summary>
    /// Voci del rapporto SAL, per elemento: la quota eseguita nel SAL scelto (o in tutti) come in
    /// Esporta Contabilità — misura e detrazioni scalate della percentuale, righe al centesimo,
    /// importo = quantità x prezzo. Le voci senza avanzamento, e gli elementi rimasti senza voci, escono.
    /// </summary>
    public static class SalReportItems
    {
        public static List<ElementVociReportItem> Build(IEnumerable<SalReportSource> sources, int? salIndex, string description)
        {
            var items = new List<ElementVociReportItem>();
            var byElement = new Dictionary<int, ElementVociReportItem>();
            foreach (SalReportSource s in sources)
            {
                AssignmentInput? a = SalExportAdjuster.ApplyOne(s.Assignment, salIndex, description);
                if (a == null) continue;
                if (!byElement.TryGetValue(s.ElementId, out ElementVociReportItem? item))
                {
                    item = new ElementVociReportItem { ElementId = s.ElementId, Categoria = s.Categoria, Nome = s.Nome };
                    byElement[s.ElementId] = item;
                    items.Add(item);
                }
                double? quantita = MeasurementRows.Compute(a.Breakdown, a.Complete, a.Deductions).Net;
                item.Voci.Add(new VoceReportEntry
                {
                    Codice = a.Codice,
                    Descrizione = a.Descrizione,
                    Um = a.Um,
                    Prezzo = a.Prezzo,
                    Categoria = a.Categoria,
                    CategoriaFissa = a.CategoriaFissa,
                    MisurazioneNota = s.Assignment.Note,
                    Variante = a.Variante,
                    Quantita = quantita,
                    Importo = ComputoTotals.VoceAmount(quantita ?? 0.0, a.Prezzo),
                    SalPercent = SalExportAdjuster.Percent(s.Assignment, salIndex),
                });
            }
            return items;
        }
    }
}
