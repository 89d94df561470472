/*
 * Tests the progress features on documents built inside each test. The features are saving SAL
 * percentages and dates into stored voci, saving and applying a ribasso, and writing
 * cronoprogramma periods onto elements and exporting them to Excel. The tests also cover
 * collecting execution periods from SAL dates, coloring a view by progress and resetting it, and
 * hiding elements by date. Each test writes voci through VoceEpSchemaStorage inside a transaction,
 * calls one service, then reads back from the document, the view or the workbook.
 */
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Revit;
using IXVERO.Core.Computo;
using IXVERO.Core.Cronoprogramma;
using IXVERO.Core.Prezzario;
using IXVERO.Core.Trees;
using IXVERO.Core.Visualizzazione;

namespace IXVERO.Tests.Avanzamento;

/// <summary>Elenco lavorazioni, ribasso, cronoprogramma, avanzamento, visualizzazione e simulazione sullo stand-in di Revit.</summary>
[Collection("Revit")]
public class AvanzamentoTests
{
    /// <summary>
    /// Fixes the year, so tests name only month and day.
    /// </summary>
    private static DateTime D(int mese, int giorno) => new(2025, mese, giorno);

    /// <summary>
    /// Storage writes here run between Start and Commit; if the action throws, Commit is skipped
    /// and the using disposes the open transaction.
    /// </summary>
    private static void InTx(Document doc, Action azione)
    {
        using var t = new Transaction(doc, "test");
        t.Start();
        azione();
        t.Commit();
    }

    /// <summary>
    /// The code fills all three text fields, with unit cad and price 10; a null sal or date array
    /// becomes an empty list, so that voce has no SAL phases.
    /// </summary>
    private static VoceEP Voce(string codice, string categoria = "", double[]? sal = null, DateTime?[]? date = null) =>
        new(codice, codice, codice, "cad", 10) { Categoria = categoria, SalPercentuali = sal?.ToList() ?? new(), SalDate = date?.ToList() ?? new() };

    private static Wall Muro(Document doc, params VoceEP[] voci)
    {
        var muro = doc.Add(new Wall());
        // Without voci no storage write happens, which the view test uses for an element that
        // carries only its own override.
        if (voci.Length > 0) InTx(doc, () => VoceEpSchemaStorage.Write(muro, voci));
        return muro;
    }

    /// <summary>
    /// Two roots, S and R, with F under S; periods found on F are expected on S too.
    /// </summary>
    private static readonly List<TreeNode> Wbs = [new("S", null, "Strutture"), new("F", "S", "Fondazioni"), new("R", null, "Finiture")];

    [Fact]
    public void ElencoLavorazioni_SalvaPercentualiEDateNellaVoce_SaltaLeVociCambiate()
    {
        var doc = new Document("Elenco");
        var muro = Muro(doc, Voce("A.01"));

        // Save returns the count of skipped items: the second names B.99 while index 0 holds A.01,
        // and the third points at an id absent from the document, so only the first is written.
        int saltate = ElencoLavorazioniRequestHandler.Save(doc,
        [
            new SalSaveItem { ElementId = muro.Id.Value, VoceIndex = 0, Codice = "A.01", Percentuali = [40, 60], Date = [D(3, 10), null] },
            new SalSaveItem { ElementId = muro.Id.Value, VoceIndex = 0, Codice = "B.99", Percentuali = [100] },   // voce cambiata altrove
            new SalSaveItem { ElementId = 987654, VoceIndex = 0, Codice = "A.01", Percentuali = [100] },          // elemento eliminato
        ]);

        var voce = VoceEpSchemaStorage.ReadVociAsVoceEP(muro).Single();
        Assert.Equal(2, saltate);
        Assert.Equal(new[] { 40.0, 60.0 }, voce.SalPercentuali);
        Assert.Equal(new DateTime?[] { D(3, 10), null }, voce.SalDate);
    }

    [Fact]
    public void Ribasso_PerLavorazioneSalvatoNelProgettoERiapplicatoAiPrezzi()
    {
        var doc = new Document("Ribasso");
        InTx(doc, () => RibassoStorage.Write(doc, new RibassoSettings { Mode = RibassoMode.PerLavorazione, GeneralePercent = 5, PerCodice = { ["A.01"] = 12.5 } }));

        // A.01 has its own 12.5%: 100 × (1 − 0.125) = 87.5; B.02 has no entry and stays at 50
        // although GeneralePercent is 5.
        var r = RibassoApplier.Apply([new AssignmentInput { Codice = "A.01", Prezzo = 100 }, new AssignmentInput { Codice = "B.02", Prezzo = 50 }], RibassoStorage.Read(doc));

        Assert.Equal((87.5, 50.0), (r[0].Prezzo, r[1].Prezzo));
        Assert.False(RibassoStorage.Read(new Document("Senza ribasso")).IsActive);
    }

    [Fact]
    public void Cronoprogramma_SalvaScriveIlPeriodoSugliElementiDelNodo_EsportaInExcel()
    {
        var doc = new Document("Crono");
        // The category text puts this wall under Fondazioni (F) and the next one under Finiture
        // (R), which gets no period.
        var fondazioni = Muro(doc, Voce("A.01", "1.1  Strutture > Fondazioni"));
        var finiture = Muro(doc, Voce("B.01", "2  Finiture"));
        var data = new CronoprogrammaData { Unit = ScaleUnit.Settimane, Start = D(3, 3), Count = 3 };
        data.Periods["F"] = DateRangeSet.Empty.Add(D(3, 3), D(3, 12));

        var esito = PeriodoLavorazioneService.SaveAndApply(doc, data, Wbs);

        string Periodo(Element e) => e.LookupParameter(PeriodoLavorazioneService.ParameterName).AsString() ?? "";
        // Both walls carry voci, but only the one under F is written.
        Assert.Equal((2, 1), (esito.ElementsWithVoci, esito.Written));
        Assert.Equal(("dal 03/03/2025 al 12/03/2025", ""), (Periodo(fondazioni), Periodo(finiture)));
        Assert.Equal("20250303-20250312", CronoprogrammaStorage.Read(doc).Periods["F"].ToStorage());

        // Tolto il periodo, il salvataggio svuota il parametro
        var vuoto = new CronoprogrammaData { Unit = ScaleUnit.Settimane, Start = D(3, 3), Count = 3 };
        // Saving without the F period clears the value written before, on the one element that had
        // it.
        Assert.Equal(1, PeriodoLavorazioneService.SaveAndApply(doc, vuoto, Wbs).Cleared);
        Assert.Equal("", Periodo(fondazioni));

        using var stream = new MemoryStream();
        CronoprogrammaXlsxWriter.Build(stream,
            [new CronoRow("1", "Strutture", 0, true, DateRangeSet.Empty), new CronoRow("1.1", "Fondazioni", 1, false, data.Periods["F"])],
            new TimeScale(ScaleUnit.Settimane, D(3, 5), 3), "Cronoprogramma di progetto", null);
        stream.Position = 0;
        using var libro = new XLWorkbook(stream);
        var ws = libro.Worksheet(1);
        var riga = CronoprogrammaXlsxWriter.HeaderRow + 2;
        Assert.Equal(D(3, 3), ws.Cell(CronoprogrammaXlsxWriter.HeaderRow, 3).GetDateTime());   // inizio allineato al lunedi'
        Assert.Equal(("1.1", "Fondazioni"), (ws.Cell(riga, 1).GetString(), ws.Cell(riga, 2).GetString()));
        // Week columns start at column 3: week one, D(3,3) to D(3,9), lies wholly inside the
        // period D(3,3) to D(3,12), so it gets the full color.
        Assert.Equal(CronoprogrammaXlsxWriter.FullColor.Color.ToArgb(), ws.Cell(riga, 3).Style.Fill.BackgroundColor.Color.ToArgb());
        // Week two, D(3,10) to D(3,16), is covered only up to D(3,12), so it gets the partial
        // color; week three starts after the period and stays unfilled.
        Assert.Equal(CronoprogrammaXlsxWriter.PartialColor.Color.ToArgb(), ws.Cell(riga, 4).Style.Fill.BackgroundColor.Color.ToArgb());
        Assert.Equal(XLFillPatternValues.None, ws.Cell(riga, 5).Style.Fill.PatternType);

        // Un titolo lungo, con barra e parentesi quadre, non è un nome di foglio valido ma resta il titolo.
        using var lungo = new MemoryStream();
        // With no rows the title still goes into cell A1, which is checked verbatim below.
        CronoprogrammaXlsxWriter.Build(lungo, [], new TimeScale(ScaleUnit.Settimane, D(3, 5), 3), "Cronoprogramma di progetto 2025/2026 [lotto A]", null);
        lungo.Position = 0;
        Assert.Equal("Cronoprogramma di progetto 2025/2026 [lotto A]", new XLWorkbook(lungo).Worksheet(1).Cell(1, 1).GetString());
    }

    [Fact]
    public void AvanzamentoEsecuzione_PeriodiDalleDateSalDiTuttiGliElementi()
    {
        var doc = new Document("Avanzamento");
        Muro(doc, Voce("A.01", "1.1  Strutture > Fondazioni", [30, 70], [D(3, 5), D(3, 12)]));
        Muro(doc, Voce("A.02", "1.1  Strutture > Fondazioni", [100], [D(3, 20)]), Voce("B.01", "2  Finiture", [0], [D(3, 20)]));

        var per = AvanzamentoEsecuzioneService.Collect(doc, Wbs).ToDictionary(kv => kv.Key, kv => kv.Value.ToStorage());

        // The two dates of A.01 form one span, D(3,5) to D(3,12), and A.02 adds the single day
        // D(3,20). S repeats F's periods as its parent, and R is absent because B.01's only share
        // is 0%.
        Assert.Equal(new Dictionary<string, string> { ["F"] = "20250305-20250312;20250320-20250320", ["S"] = "20250305-20250312;20250320-20250320" }, per);
    }

    [Fact]
    public void Visualizzazione_ColoraPerAvanzamento_RipristinaTogliSoloLeProprieSostituzioni()
    {
        var doc = new Document("Vista");
        var vista = doc.ActiveView = doc.Add(new View { Name = "Pianta" });
        FillPatternElement.Create(doc, new FillPattern("Pieno", true));
        InTx(doc, () => SalPhasesStorage.Write(doc, ["SAL 1", "SAL 2"]));
        // finito has 100% in the first phase; inCorso has 20% then 30%, 50% in all; progettista
        // has no voci, only its own 40% transparency override.
        var finito = Muro(doc, Voce("A.01", sal: [100, 0]));
        var inCorso = Muro(doc, Voce("A.02", sal: [20, 30]));
        var progettista = Muro(doc);
        InTx(doc, () => vista.SetElementOverrides(progettista.Id, new OverrideGraphicSettings().SetSurfaceTransparency(40)));
        var settings = new VisualizzazioneSettings();

        var sal = VisualizzazioneRequestHandler.Apply(doc, vista, VisualizzazioneCriterio.SalPrevalente, settings);
        // finito falls in Sal0 and inCorso in Sal1, where its larger share lies; progettista is in
        // no class.
        Assert.Equal(new Dictionary<string, int> { ["Sal0"] = 1, ["Sal1"] = 1 }, sal.PerClasse);
        Assert.Equal(settings.Get("Sal1").R, vista.GetElementOverrides(inCorso.Id).SurfaceForegroundPatternColor.Red);

        var completati = VisualizzazioneRequestHandler.Apply(doc, vista, VisualizzazioneCriterio.Completati, settings);
        // Only finito reaches 100%; Rimossi counts the two overrides left by the previous
        // coloring.
        Assert.Equal((1, 2), (completati.PerClasse["Completati"], completati.Rimossi));
        Assert.Null(vista.GetElementOverrides(inCorso.Id).SurfaceForegroundPatternColor);   // "non completati" spenta di default

        var percentuale = VisualizzazioneRequestHandler.Apply(doc, vista, VisualizzazioneCriterio.Percentuale, settings);
        // inCorso's 20 + 30 = 50 falls in the 50-60% band; keys are sorted because dictionary
        // order is not guaranteed.
        Assert.Equal(new[] { "100%", "50-60%" }, percentuale.PerClasse.Keys.Order(StringComparer.Ordinal));

        // Reset clears only the two elements this tool colored: the progettista's transparency
        // survives and the stored record is left empty.
        Assert.Equal(2, VisualizzazioneRequestHandler.Reset(doc, vista));
        Assert.Null(vista.GetElementOverrides(finito.Id).SurfaceForegroundPatternColor);
        Assert.Equal(40, vista.GetElementOverrides(progettista.Id).Transparency);
        Assert.Empty(VisualizzazioneOverridesStorage.Read(vista));
    }

    [Fact]
    public void Simulazione_NascondeAllaDataGliElementiNonAncoraCompletati()
    {
        var doc = new Document("Simulazione");
        var vista = doc.Add(new View { Name = "3D" });
        var primo = Muro(doc, Voce("A.01", sal: [100], date: [D(3, 10)]));
        var secondo = Muro(doc, Voce("A.02", sal: [40, 60], date: [D(3, 5), D(3, 20)]));
        var incompleto = Muro(doc, Voce("A.03", sal: [50], date: [D(3, 5)]));
        var handler = new SimulazioneRequestHandler();

        // Load returns the earliest and the latest SAL date over all elements.
        Assert.Equal((D(3, 5), D(3, 20)), handler.Load(doc));
        handler.ApplyAt(doc, vista, D(3, 15), showIncomplete: false);
        // At D(3,15) only primo is complete; secondo stands at 40% and incompleto at 50%, so both
        // are hidden.
        Assert.Equal((false, true, true), (primo.IsHidden(vista), secondo.IsHidden(vista), incompleto.IsHidden(vista)));

        handler.ApplyAt(doc, vista, D(3, 25), showIncomplete: true);
        // At D(3,25) secondo has reached 100%, and incompleto is shown because showIncomplete is
        // true.
        Assert.Equal((false, false, false), (primo.IsHidden(vista), secondo.IsHidden(vista), incompleto.IsHidden(vista)));

        // Un elemento nascosto dalla simulazione e poi eliminato non blocca le applicazioni successive.
        handler.ApplyAt(doc, vista, D(3, 15), showIncomplete: false);
        // secondo is deleted while still hidden by the previous application.
        InTx(doc, () => doc.Delete(secondo.Id));
        handler.ApplyAt(doc, vista, D(3, 25), showIncomplete: true);
        Assert.False(incompleto.IsHidden(vista));
    }
}
