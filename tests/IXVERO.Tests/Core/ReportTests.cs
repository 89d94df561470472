/*
 * Tests two report outputs: the HTML list of price items per Revit element built by
 * VociReportHtmlBuilder, and the Excel workbook that MigrationReport writes when computo lines
 * move between models. The HTML checks cover escaping, per-code totals against per-element
 * subtotals, and the empty state. The workbook is read back with ClosedXML to check sheet order,
 * headings, cell positions and derived values.
 */
using ClosedXML.Excel;
using IXVERO.Core.Migrazione;
using IXVERO.Core.Reporting;

namespace IXVERO.Tests.Core;

public class ReportTests
{
    /// <summary>
    /// The unit is fixed to "mq". The amount is passed in separately from quantity and price, so a
    /// test can make it differ from their product.
    /// </summary>
    private static VoceReportEntry Voce(string codice, string descr, double qta, double prezzo, double importo) =>
        new() { Codice = codice, Descrizione = descr, Um = "mq", Quantita = qta, Prezzo = prezzo, Importo = importo };

    [Fact]
    public void ReportHtml_CodiciTestoEscapatoETotalePerVoce()
    {
        // A.01 appears twice, with quantity 0.333 each time.
        var items = new List<ElementVociReportItem>
        {
            new() { ElementId = 7, Categoria = "Muri", Nome = "Muro <A&B>", Voci =
            {
                Voce("A.01", "Intonaco <fino>", 0.333, 10, 3.33), Voce("B.02", "Tinta", 100, 12.345, 1234.5), Voce("A.01", "Intonaco <fino>", 0.333, 10, 3.33),
            } },
        };

        var html = VociReportHtmlBuilder.Build(items, "Progetto.rvt", new DateTime(2025, 3, 1));

        Assert.Contains(">A.01<", html);
        Assert.Contains(">B.02<", html);
        Assert.Contains("Muro &lt;A&amp;B&gt;", html);
        Assert.Contains("Intonaco &lt;fino&gt;", html);
        // Totale per voce: A.01 = 0.67 x 10 = 6.70 (non 3.33 + 3.33), piu' 1234.50; il sub-totale somma gli importi
        Assert.Contains("€ 1,241.20", html);
        // Amounts are written after the euro sign, with a comma as thousands separator and a dot
        // as decimal separator.
        Assert.Contains("<div class=\"el-sub\">€ 1,241.16</div>", html);
        Assert.DoesNotContain("empty-state\"", html);
    }

    [Fact]
    public void ReportHtml_SenzaVoci_MostraIlMessaggioVuoto()
    {
        // The custom empty message goes through the same HTML escaping as the data.
        var html = VociReportHtmlBuilder.Build(new List<ElementVociReportItem>(), "P.rvt", DateTime.Now,
            new VociReportHtmlBuilder.Options { EmptyMessage = "Nessuna <voce>" });

        Assert.Contains("<div class=\"empty-state\">Nessuna &lt;voce&gt;</div>", html);
        // With no items the total still appears, as zero.
        Assert.Contains("€ 0.00", html);
    }

    [Fact]
    public void Migrazione_XlsxConFogliIntestazioniEValori()
    {
        var el = new MigrationElement { SourceId = 1, TargetId = 2, Method = MatchMethod.ElementId, Outcome = MigrationOutcome.Migrato };
        el.SourceLines.Add(new MigrationLine { Codice = "A.01", Quantita = 2, Prezzo = 10, Importo = 20 });
        el.TargetLines.Add(new MigrationLine { Codice = "A.01", Quantita = 3, Prezzo = 10, Importo = 30 });
        var report = new MigrationReport { SourceTitle = "Vecchio", TargetTitle = "Nuovo" };
        report.Elements.Add(el);
        using var stream = new MemoryStream();

        report.WriteXlsx(stream);

        // The workbook is loaded from the same stream that WriteXlsx filled.
        using var wb = new XLWorkbook(stream);
        Assert.Equal(new[] { "Riepilogo", "Variazione per voce", "Variazioni elementi", "Da verificare", "Non riassociati", "Nuovi elementi" },
            wb.Worksheets.Select(w => w.Name));
        var perVoce = wb.Worksheet("Variazione per voce");
        Assert.Equal("Variazione del computo per voce", perVoce.Cell(1, 1).GetString());
        Assert.Equal(("Codice", "Delta importo"), (perVoce.Cell(3, 1).GetString(), perVoce.Cell(3, 10).GetString()));
        // Row 1 holds the title, row 3 the headings, and data starts at row 4. Column 10 is the
        // target amount minus the source amount: 30 − 20 = 10.
        Assert.Equal(("A.01", 10.0), (perVoce.Cell(4, 1).GetString(), perVoce.Cell(4, 10).GetDouble()));
        // 10 / 20 gives 50%, stored as 50 rather than 0.5.
        Assert.Equal(50.0, wb.Worksheet("Riepilogo").Cell(17, 2).GetDouble()); // Variazione (%)
        // The element matched by ElementId appears in "Da verificare", with its source id 1 in the
        // first column.
        Assert.Equal(1.0, wb.Worksheet("Da verificare").Cell(4, 1).GetDouble()); // associato per ElementId
    }
}
