using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVERO.Core.Reporting;

namespace IXVERO.Core.Computo;

/// <summary>
/// Il computo in Excel, gemello di <see cref="ComputoXpweBuilder"/>: voci raggruppate per tariffa con le
/// loro righe di misura (detrazioni e rettifica comprese), "Sommano" e importo per voce, totale come
/// <see cref="ComputoTotals"/>. Con structureMode "wbs" o "categorie" le voci stanno sotto righe di sezione
/// (Struttura WBS o Categorie; quelle senza classificazione in fondo).
/// </summary>
public static class ComputoXlsxWriter
{
    private static readonly string[] Headers =
        { "N.", "Tariffa", "Designazione dei lavori", "U.M.", "Par.ug.", "Lung.", "Larg.", "H/peso", "Quantita'", "Prezzo unitario", "Importo" };

    /// <summary>Ritorna (numero di misurazioni senza quantità netta, lasciate fuori, importo totale).</summary>
    public static (int SkippedItems, double Total) Build(
        Stream output, IReadOnlyList<AssignmentInput> assignments, string? structureMode, string worksheetName)
    {
        var table = new XlsxTable(worksheetName, worksheetName, Headers);
        table.ColumnWidths.AddRange(new[] { 6d, 16d, 70d, 7d, 9d, 10d, 10d, 10d, 12d, 14d, 14d });
        // The columns from Par.ug. (index 4) through Importo are numeric.
        for (int c = 4; c < Headers.Length; c++) table.DecimalColumns.Add(c);

        // Any other mode, including null, gives one section without a heading row.
        var sections = structureMode switch
        {
            "wbs" => AssignmentGrouping.GroupByClassification(assignments, a => a.Categoria),
            "categorie" => AssignmentGrouping.GroupByClassification(assignments, a => a.CategoriaFissa),
            _ => new List<(string text, List<AssignmentInput> items)> { (string.Empty, assignments.ToList()) }
        };

        int skipped = 0;
        int numero = 1;
        var measurements = new List<(string, double?, double)>();
        foreach (var (text, items) in sections)
        {
            if (structureMode is "wbs" or "categorie")
                table.Add(Row(null, null, text.Length > 0 ? text
                    : structureMode == "wbs" ? "Voci senza Struttura WBS" : "Voci senza Struttura Categorie"));

            // Grouping runs per section, so a codice found in two sections gets two separately
            // numbered voci.
            foreach (var g in AssignmentGrouping.GroupByCodice(items))
            {
                var v = g.Voce;
                table.Add(Row(numero++, v.Codice, v.Descrizione, v.Um));
                double measured = 0.0;
                foreach (var item in g.Items)
                {
                    var lines = MeasurementRows.Compute(item.Breakdown, item.Complete, item.Deductions);
                    // Every measurement is recorded, even one with a null net quantity. How those
                    // count in the total is decided by ComputoTotals.Total.
                    measurements.Add((v.Codice, lines.Net, v.Prezzo));
                    if (lines.Net == null)
                    {
                        skipped++;
                        continue;
                    }
                    measured += lines.Net.Value;
                    var b = item.Breakdown;
                    table.Add(Row(null, null, string.IsNullOrEmpty(item.Note) ? item.ElementRef : $"{item.ElementRef} - {item.Note}",
                        null, b.ParUg, b.Lung, b.Larg, b.HPeso, lines.Gross));
                    foreach (var d in lines.Deductions)
                        table.Add(Row(null, null, d.Label, null, -1d, d.AreaM2, null, null, d.Quantity));
                    if (lines.Adjustment > 0)
                        table.Add(Row(null, null, "Rettifica: quantita' netta non negativa", null, 1d, lines.Adjustment, null, null, lines.Adjustment));
                }
                // This goes through VoceQuantity, as ComputoXpweBuilder does, so both outputs show
                // the same Sommano quantity.
                double qty = ComputoTotals.VoceQuantity(new[] { measured });
                table.Add(Row(null, null, "Sommano " + v.Um, v.Um, null, null, null, null, qty, v.Prezzo, ComputoTotals.VoceAmount(qty, v.Prezzo)));
            }
        }

        double total = ComputoTotals.Total(measurements);
        table.Add(Row(null, null, "Totale complessivo", null, null, null, null, null, null, null, total));
        TableXlsxWriter.Write(output, new[] { table });
        return (skipped, total);
    }

    private static object?[] Row(params object?[] values)
    {
        var row = new object?[Headers.Length];
        // At most Headers.Length (11) values are allowed; CopyTo throws if more are passed.
        // Missing trailing cells stay null.
        values.CopyTo(row, 0);
        return row;
    }
}
