/*
 * Runs the computo jobs on a two-beam model whose stored voci give a known total of 77.50. The
 * jobs are XPWE export from the bundled template and Excel export grouped by WBS, a one-phase
 * accounting export with a 10% ribasso, HTML reports of voci and of SAL amounts, quantity reload
 * after a length change, migration of voci to another document by UniqueId, and the precedence of
 * QuantityRuleResolver rules. Each test calls Modello for a fresh document, so ribasso writes and
 * parameter changes do not carry over between tests.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Reporting;
using IXVERO.Addin.Revit;
using IXVERO.Core.Computo;
using IXVERO.Core.Migrazione;
using IXVERO.Core.Prezzario;
using IXVERO.Core.Reporting;

namespace IXVERO.Tests.Computo;

/// <summary>I lavori di computo sul modello dello stand-in, dietro le finestre, nell'ordine dei comandi.</summary>
[Collection("Revit")]
public class ComputoJobsTests
{
    /// <summary>
    /// Metres per foot; lengths are set in feet, Revit's internal unit, so 5 / Ft gives a 5 m beam.
    /// </summary>
    private const double Ft = 0.3048;

    private static VoceEP Voce(string codice, string um, double prezzo, string wbs, params double[] sal) =>
        new(codice, "Voce " + codice, "Voce " + codice, um, prezzo) { Categoria = wbs, SalPercentuali = sal.ToList() };

    private static void InTransazione(Document doc, Action azione)
    {
        using var t = new Transaction(doc, "test");
        t.Start();
        azione();
        t.Commit();
    }

    /// <summary>Trave 1 (5 m, A.01 SAL 50|30) e Trave 2 (2 m, A.01 SAL 100 e B.02 a corpo SAL 0|40): computo € 77,50.</summary>
    private static (Document Doc, Element T1, Element T2) Modello(string titolo = "Modello")
    {
        // The total comes from A.01 at 10 on 5 m and 2 m, which is 70, plus B.02 counted as one
        // cad at 7.5, giving 77.50.
        var doc = new Document(titolo);
        var t1 = doc.Add(new Element { Name = "Trave 1" }, BuiltInCategory.OST_StructuralFraming);
        t1.AddParameter("Lunghezza", 5 / Ft, SpecTypeId.Length);
        var t2 = doc.Add(new Element { Name = "Trave 2" }, BuiltInCategory.OST_StructuralFraming);
        t2.AddParameter("Lunghezza", 2 / Ft, SpecTypeId.Length);
        InTransazione(doc, () =>
        {
            VoceEpSchemaStorage.Write(t1, [Voce("A.01", "m", 10, "1 Strutture", 50, 30)]);
            // B.02 has an empty WBS, so the Excel export lists it in the section for voci without
            // WBS.
            VoceEpSchemaStorage.Write(t2, [Voce("A.01", "m", 10, "1 Strutture", 100), Voce("B.02", "cad", 7.5, "", 0, 40)]);
        });
        return (doc, t1, t2);
    }

    /// <summary>
    /// The template file sits beside the assembly of ComputoExportDataCollector; the caller
    /// disposes the stream.
    /// </summary>
    private static Stream Template() => File.OpenRead(Path.Combine(
        Path.GetDirectoryName(typeof(ComputoExportDataCollector).Assembly.Location)!, "ComputoTemplate.xpwe"));

    private static (double Total, XDocument Xml) Xpwe(IReadOnlyList<AssignmentInput> voci)
    {
        using var output = new MemoryStream();
        using (var template = Template())
        {
            // Build returns how many assignments it skipped and the total; every call through this
            // helper expects none skipped.
            var (skipped, total) = ComputoXpweBuilder.Build(template, output, voci, null!);
            Assert.Equal(0, skipped);
            return (total, XDocument.Parse(Encoding.UTF8.GetString(output.ToArray())));
        }
    }

    private static RibassoSettings Ribasso10(Document doc)
    {
        // Written and then read back, so tests use the settings as saved in the document.
        InTransazione(doc, () => RibassoStorage.Write(doc, new RibassoSettings { Mode = RibassoMode.Generale, GeneralePercent = 10 }));
        return RibassoStorage.Read(doc);
    }

    [Fact]
    public void EsportaComputo_XpweDalTemplate_EXlsxPerSezioniWbs()
    {
        var (doc, t1, _) = Modello();
        var raw = VarianteScope.Intero.Filter(ComputoExportDataCollector.CollectAssignments(doc));

        var (total, xml) = Xpwe(raw);
        Assert.Equal(77.5, total);
        // One price-list item per distinct code, even though A.01 is on both beams.
        Assert.Equal(["A.01", "B.02"], xml.Descendants("EPItem").Select(e => (string)e.Element("Tariffa")!));
        // The A.01 quantities add up, 5 + 2 = 7 m; B.02 is 1 cad.
        Assert.Equal(["7", "1"], xml.Descendants("VCItem").Select(e => (string)e.Element("Quantita")!));
        Assert.StartsWith($"RVT #{t1.Id.Value} - ", (string)xml.Descendants("RGItem").First().Element("Descrizione")!);

        using var xlsx = new MemoryStream();
        Assert.Equal((0, 77.5), ComputoXlsxWriter.Build(xlsx, raw, "wbs", "Computo metrico"));
        xlsx.Position = 0;
        using var wb = new XLWorkbook(xlsx);
        // The first two used rows are skipped before the item rows; column 3 holds the text.
        var righe = wb.Worksheet("Computo metrico").RowsUsed().Skip(2).Select(r => r.Cell(3).GetString()).ToList();
        Assert.Equal("1 Strutture", righe[0]);
        // The section without WBS follows the subtotal of the Strutture section.
        Assert.True(righe.IndexOf("Voci senza Struttura WBS") > righe.IndexOf("Sommano m"));
        var totale = wb.Worksheet(1).RowsUsed().Last();
        // The last used row carries the grand total in column 11.
        Assert.Equal(("Totale complessivo", 77.5), (totale.Cell(3).GetString(), totale.Cell(11).GetDouble()));
    }

    // SAL 1: 50% di 5 m + 100% di 2 m = 4,5 m a € 9 (ribasso 10%) = € 40,50.
    [Fact]
    public void EsportaContabilita_Sal1_ConRibasso()
    {
        var (doc, _, _) = Modello();
        var ribasso = Ribasso10(doc);
        var items = ComputoExportDataCollector.CollectAssignmentsWithElements(doc);
        // Phase index 0 is SAL 1; B.02 has 0% there, so it drops out and only the two A.01 rows
        // remain.
        var data = SalExportAdjuster.Apply(RibassoApplier.Apply(items.Select(x => x.Assignment).ToList(), ribasso), 0, "SAL 1");

        var (total, xml) = Xpwe(data);
        Assert.Equal(40.5, total);
        Assert.Equal(2, xml.Descendants("RGItem").Count());
        Assert.Contains("SAL 1: 50% — Ribasso 10%", (string)xml.Descendants("RGItem").First().Element("Descrizione")!);
        // The Excel writer reaches the same total as the XPWE builder.
        Assert.Equal(40.5, ComputoXlsxWriter.Build(new MemoryStream(), data, null, "Contabilità").Total);
    }

    // Tutti i SAL: 80% di 5 m + 2 m = 6 m a € 9 + 40% di B.02 a € 6,75 = € 56,70.
    [Fact]
    public void ReportVociSal_TuttiISal_ImportiComeLaContabilita()
    {
        var (doc, _, _) = Modello();
        var ribasso = Ribasso10(doc);
        // A null phase sums all phases: Trave 1 at 80%, Trave 2 at 100% and B.02 at 40%.
        var items = SalReportItems.Build(ComputoExportDataCollector.CollectAssignmentsWithElements(doc).Select(x => new SalReportSource
        {
            ElementId = (int)x.Element.Id.Value, Categoria = x.Element.Category?.Name ?? "N/A", Nome = x.Element.Name ?? string.Empty,
            Assignment = RibassoApplier.ApplyOne(x.Assignment, ribasso)
        }), null, "SAL complessivo");

        var html = VociReportHtmlBuilder.Build(items, doc.Title, DateTime.Now, new VociReportHtmlBuilder.Options());
        Assert.Contains("€ " + 56.7.ToString("N2", CultureInfo.InvariantCulture), html);
        // All three voci stay, since each has some progress across the phases.
        Assert.Equal(new[] { "A.01", "A.01", "B.02" }, items.SelectMany(i => i.Voci).Select(v => v.Codice));
        Assert.Contains(">% SAL<", html);
    }

    [Fact]
    public void ReportVociEp_HtmlConLeVociEIlTotale()
    {
        var (doc, _, _) = Modello();
        var items = VarianteScope.Intero.Filter(VociReportDataCollector.Collect(doc));

        var html = VociReportHtmlBuilder.Build(items, doc.Title, DateTime.Now, new VociReportHtmlBuilder.Options());
        Assert.Contains(">A.01<", html);
        Assert.Contains(">B.02<", html);
        // No ribasso is written in this test, so the full 77.50 appears.
        Assert.Contains("€ 77.50", html);
    }

    [Fact]
    public void AggiornaQuantita_DopoUnParametroCambiato_RiportaSoloLElementoVariato()
    {
        var (doc, t1, t2) = Modello();
        InTransazione(doc, () =>
        {
            // Writes the current rollup parameters, so a stored EP_ImportoTotale exists before the
            // length changes.
            foreach (var el in new[] { t1, t2 }) RollupParamsWriter.Update(doc, el, VoceEpSchemaStorage.ReadVociAsVoceEP(el));
        });
        InTransazione(doc, () => t1.LookupParameter("Lunghezza").Set(6 / Ft));

        List<RollupUpdateResult> results = [];
        // Assigned inside the lambda because the reload must run within the transaction.
        InTransazione(doc, () => results = QuantityReloadService.ReloadAll(doc));

        var r = Assert.Single(results);
        // Only Trave 1 changed: 5 m × 10 = 50 before and 6 m × 10 = 60 after, delta 10; Trave 2 is
        // not reported.
        Assert.Equal((t1.Id.Value, 50.0, 60.0, 10.0), (r.ElementId, r.ImportoPrima, r.ImportoDopo, r.Delta));
        Assert.Equal(60.0, t1.LookupParameter("EP_ImportoTotale").AsDouble());
    }

    [Fact]
    public void MigrazioneComputo_TraDueDocumenti_PerUniqueId_ConReport()
    {
        var (source, t1, _) = Modello("Sorgente");
        Ribasso10(source);
        var target = new Document("Aggiornato", source.Application);
        // Same UniqueId as Trave 1, but a new id and a 6 m length.
        var nuovo = target.Add(new Element { Name = "Trave 1", UniqueId = t1.UniqueId }, BuiltInCategory.OST_StructuralFraming, id: 7001);
        nuovo.AddParameter("Lunghezza", 6 / Ft, SpecTypeId.Length);
        target.Add(new Element { Name = "Trave 3" }, BuiltInCategory.OST_StructuralFraming, id: 7002);

        var report = MigrazioneComputoService.Run(source, target, new MigrazioneOptions());

        // Trave 1 is migrated, Trave 2 has no match in the target, and Trave 3, absent from the
        // source, is reported as new.
        Assert.Equal((1, 1, 1), (report.Count(MigrationOutcome.Migrato), report.Count(MigrationOutcome.NonRiassociato), report.NewElements.Count));
        var migrato = report.Elements.Single(e => e.Outcome == MigrationOutcome.Migrato);
        Assert.Equal((MatchMethod.UniqueId, (long?)7001), (migrato.Method, migrato.TargetId));
        Assert.Equal("A.01", Assert.Single(VoceEpSchemaStorage.ReadVoci(nuovo)).Codice);
        // The target total is A.01 recomputed on 6 m, which is 60. The amount not reassociated is
        // Trave 2's 20 + 7.5 = 27.5. The source total carries no ribasso.
        Assert.Equal((77.5, 60.0, 27.5), (report.SourceTotal, report.TargetTotal, report.ImportoNonRiassociato));
        Assert.Contains("Ribasso d'asta", report.ProjectData);
        // The ribasso setting is carried over to the target document.
        Assert.Equal(RibassoMode.Generale, RibassoStorage.Read(target).Mode);

        using var xlsx = new MemoryStream();
        report.WriteXlsx(xlsx);
        xlsx.Position = 0;
        using var wb = new XLWorkbook(xlsx);
        // The label is in column 1 and the count is in the cell to its right.
        var migrati = wb.Worksheet("Riepilogo").Column(1).CellsUsed().Single(c => c.GetString() == "Elementi migrati");
        Assert.Equal(1, migrati.CellRight().GetDouble());
    }

    [Fact]
    public void QuantityRuleResolver_RegolaDellaVoce_PoiStoricaDelCodice_AltrimentiMisuraStandard()
    {
        var doc = new Document();
        var el = doc.Add(new Element(), BuiltInCategory.OST_GenericModel);
        el.AddParameter("Lunghezza", 5 / Ft, SpecTypeId.Length);
        el.AddParameter("Pezzi", 4);
        // Keys ignore case, so "a.01" below finds the A.01 rule.
        var storiche = new Dictionary<string, QuantityRule>(StringComparer.OrdinalIgnoreCase)
        {
            ["A.01"] = new QuantityRule { Base = QuantityBase.Lunghezza, Coef1 = 2 }
        };

        var propria = new QuantityRule { Base = QuantityBase.Parametro, ParamName = "Pezzi", SfridoPercent = 10 };
        Assert.True(QuantityRuleResolver.TryResolve(doc, el, propria, "A.01", "cad", storiche, out var q, out var formula));
        // The voce's own rule wins over the historical one: 4 pieces plus 10% waste gives 4.4 cad.
        // Rounding absorbs the float error of 4 × 1.1, and the formula uses a comma decimal.
        Assert.Equal((4.4, "Pezzi 4 +10% = 4,4 cad"), (Math.Round(q!.Value, 9), formula));

        Assert.True(QuantityRuleResolver.TryResolve(doc, el, null, "a.01", "m", storiche, out q, out _));
        // With no own rule, the historical A.01 rule applies to the length: 5 m × 2 = 10.
        Assert.Equal(10.0, q!.Value, 9);

        Assert.True(QuantityRuleResolver.TryResolve(doc, el, new QuantityRule(), "Z.09", "mc", storiche, out q, out formula));
        // An empty rule on an unknown code still resolves, with no quantity and a formula ending
        // in n.d.
        Assert.Null(q);
        Assert.EndsWith("= n.d.", formula);

        // With no rule and no historical entry the call returns false, with a null quantity and an
        // empty formula.
        Assert.False(QuantityRuleResolver.TryResolve(doc, el, null, "Z.09", "m", storiche, out q, out formula));
        Assert.Equal((null, ""), (q, formula));
    }
}
