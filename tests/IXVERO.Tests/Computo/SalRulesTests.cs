/*
 * Checks the rules behind accounting, the SAL report and the Excel export on one wall assignment:
 * 4 × 3 m is 12 mq gross, a 2 mq window is deducted, and the net is 10 mq at price 10. Each call
 * of Muro builds a fresh instance, so changes made in one test stay within it.
 */
using ClosedXML.Excel;
using IXVERO.Core.Computo;
using IXVERO.Core.Reporting;

namespace IXVERO.Tests.Computo;

/// <summary>Le regole su cui poggiano contabilità, rapporto SAL ed export Excel.</summary>
public class SalRulesTests
{
    // Muro 4 x 3 m con una finestra di 2 mq, SAL 70% + 50% (oltre il 100% nel complessivo).
    private static AssignmentInput Muro(params double[] sal) => new()
    {
        Codice = "M.01", Descrizione = "Muratura", Um = "mq", Prezzo = 10, ElementRef = "RVT #1", Note = "listino",
        Breakdown = new QuantityBreakdown { ParUg = 1, Lung = 4, HPeso = 3 }, Complete = true,
        Deductions = [new WindowDeduction { Label = "Finestra", AreaM2 = 2, Kind = DeductionKind.Apertura }],
        SalPercentuali = sal.ToList(),
    };

    private static double? Netto(AssignmentInput a) => MeasurementRows.Compute(a.Breakdown, a.Complete, a.Deductions).Net;

    [Fact]
    public void SalExportAdjuster_ScalaMisuraEDetrazioni_ComplessivoAlPiu100_SenzaAvanzamentoEsce()
    {
        var muro = Muro(70, 50);
        var sal2 = Assert.Single(SalExportAdjuster.Apply([muro, Muro(0, 0)], 1, "SAL 2"));
        var righe = MeasurementRows.Compute(sal2.Breakdown, sal2.Complete, sal2.Deductions);
        // Phase index 1 is 50%: gross 12 becomes 6, the window −2 becomes −1, and the net is 5;
        // Muro(0, 0) drops out.
        Assert.Equal((6.0, -1.0, 5.0), (righe.Gross!.Value, righe.Deductions[0].Quantity, righe.Net!.Value));
        Assert.Equal("SAL 2: 50% — listino", sal2.Note);
        // The input assignment is left unscaled.
        Assert.Equal(1.0, muro.Breakdown.ParUg);

        // The cumulative 70 + 50 = 120% is capped at 100%, so the net is 10.
        Assert.Equal(10.0, Netto(Assert.Single(SalExportAdjuster.Apply([muro], null, "SAL complessivo"))));
        // Index 2 lies past the two stored percentages.
        Assert.Empty(SalExportAdjuster.Apply([muro], 2, "SAL 3"));
    }

    [Fact]
    public void SalReportItems_PerElemento_ConPercentuale_ElementiSenzaAvanzamentoEscono()
    {
        var fermo = Muro(0, 100);
        fermo.Codice = "M.02";
        var items = SalReportItems.Build(
        [
            new SalReportSource { ElementId = 1, Nome = "Muro", Assignment = Muro(70, 50) },
            new SalReportSource { ElementId = 1, Nome = "Muro", Assignment = fermo },
            new SalReportSource { ElementId = 2, Nome = "Altro", Assignment = fermo },
        ], 0, "SAL 1");

        // Element 2 has only fermo, at 0% in SAL 1, so it drops out; element 1 keeps only the 70%
        // voce.
        var item = Assert.Single(items);
        var v = Assert.Single(item.Voci);
        // 70% di (12 - 2) mq a € 10.
        Assert.Equal((70.0, 7.0, 70.0, "listino"), (v.SalPercent!.Value, v.Quantita!.Value, v.Importo, v.MisurazioneNota));
    }

    [Fact]
    public void ComputoXlsxWriter_MisureSenzaQuantitaContate_RettificaENessunaSezione()
    {
        var negativo = Muro(100);
        negativo.Deductions[0].AreaM2 = 14; // 12 - 14: netto 0, rettifica 2
        var incompleto = Muro(100);
        incompleto.Complete = false;

        using var xlsx = new MemoryStream();
        // The incomplete measure is counted as skipped; the negative one nets to 0, so the total
        // is 0.
        Assert.Equal((1, 0.0), ComputoXlsxWriter.Build(xlsx, [negativo, incompleto], null, "Computo"));
        xlsx.Position = 0;
        using var wb = new XLWorkbook(xlsx);
        var testi = wb.Worksheet("Computo").RowsUsed().Skip(2).Select(r => r.Cell(3).GetString()).ToList();
        // One header row for M.01, no WBS section row, and a correction row bringing the net back
        // to zero; the incomplete measure adds no row.
        Assert.Equal(["Muratura", "RVT #1 - listino", "Finestra", "Rettifica: quantita' netta non negativa", "Sommano mq", "Totale complessivo"], testi);
    }
}
