using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Reporting;
using IXVERO.Addin.Revit;
using IXVERO.Addin.Views;
using IXVERO.Core.Computo;
using IXVERO.Core.Prezzario;
using IXVERO.Core.Trees;

namespace IXVERO.Tests.Assegnazione;

/// <summary>Strutture, assegnazione delle voci EP, gestione, nuovi prezzi, navigazione e gruppi sullo stand-in di Revit.</summary>
[Collection("Revit")]
public class AssegnazioneTests
{
    private const double Ft = 0.3048;

    /// <summary>
    /// Runs the action between Start and Commit. If the action throws, Commit is skipped and the
    /// transaction is only disposed.
    /// </summary>
    private static void InTx(Document doc, Action azione)
    {
        using var t = new Transaction(doc, "test");
        t.Start();
        azione();
        t.Commit();
    }

    /// <summary>Muro di <paramref name="lung"/> x <paramref name="alt"/> m, spesso 30 cm.</summary>
    private static Wall Muro(Document doc, double lung = 5, double alt = 3)
    {
        // The thickness is 30 cm, so a default 5 x 3 m wall gives 15 mq and 4.5 mc. The expected
        // amounts in the tests below are built on these numbers.
        var muro = doc.Add(new Wall { Width = 0.3 / Ft });
        // The length is bound to CURVE_ELEM_LENGTH as well as to the name, while the height is
        // found by name only.
        muro.AddParameter("Lunghezza", lung / Ft, SpecTypeId.Length, BuiltInParameter.CURVE_ELEM_LENGTH);
        muro.AddParameter("Altezza", alt / Ft, SpecTypeId.Length);
        return muro;
    }

    /// <summary>
    /// The code doubles as the short description. A positive eseguito becomes a single SAL
    /// percentage, otherwise the SAL list is empty; the navigation test relies on this.
    /// </summary>
    private static VoceEP Voce(string codice, string um = "mq", double prezzo = 10, int variante = 0, double eseguito = 0) =>
        new(codice, codice, "Descrizione " + codice, um, prezzo)
        {
            Variante = variante, Prezzario = "Regione.xpwe", SalPercentuali = eseguito > 0 ? [eseguito] : [],
        };

    /// <summary>Quel che VoceAssignmentService.Assign fa nella sua transazione: parametri EP_* legati,
    /// voci scritte nello storage dell'elemento, riepilogo EP_* aggiornato.</summary>
    private static void Assegna(Document doc, Element el, params VoceEP[] voci) => InTx(doc, () =>
    {
        // The EP_* parameters for the element's category must be bound before Update writes them,
        // so this call comes first.
        EpRollupParameters.EnsureAll(doc, [el.Category]);
        VoceEpSchemaStorage.Write(el, voci);
        RollupParamsWriter.Update(doc, el, voci.ToList(), null);
    });

    /// <summary>
    /// LookupParameter gives null for an unbound name, so these helpers fail with
    /// NullReferenceException instead of returning a default.
    /// </summary>
    private static double Num(Element el, string nome) => el.LookupParameter(nome).AsDouble();
    private static string Txt(Element el, string nome) => el.LookupParameter(nome).AsString();

    [Fact]
    public void AssegnaVoce_DalPrezzarioXpwe_VoceNelloStorageEImportoSulMuro()
    {
        // A minimal XPWE with one EPItem is written to a temporary file. The file is deleted as
        // soon as Parse has read it.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "<PweDocumento><PweMisurazioni><PweElencoPrezzi><EPItem ID=\"1\"><Tariffa>A.01</Tariffa>" +
            "<DesRidotta>Intonaco</DesRidotta><DesEstesa>Intonaco civile</DesEstesa><UnMisura>mq</UnMisura><Prezzo1>12.5</Prezzo1>" +
            "</EPItem></PweElencoPrezzi></PweMisurazioni></PweDocumento>");
        var voce = XpweParser.Parse(path).Single();
        File.Delete(path);
        var doc = new Document("Assegna");
        var muro = Muro(doc);

        Assegna(doc, muro, voce);

        var letta = VoceEpSchemaStorage.ReadVociAsVoceEP(muro).Single();
        Assert.Equal(("A.01", "Intonaco civile", "mq", 12.5), (letta.Codice, letta.DesEstesa, letta.Um, letta.Prezzo));
        // For a single item in variant 0 the EP_Variante text stays empty.
        Assert.Equal(("A.01", "mq", 12.5, ""), (Txt(muro, "EP_Codice"), Txt(muro, "EP_UM"), Num(muro, "EP_PrezzoUnitario"), Txt(muro, "EP_Variante")));
        Assert.Equal(187.5, Num(muro, "EP_ImportoTotale"));   // 5 x 3 mq x 12.50

        // La copia che porta la regola di quantità ha liste proprie: modificarla non cambia la voce.
        var copia = voce.Copia();
        // These additions must leave voce untouched, which shows that Copia gives the copy its own
        // SAL lists.
        copia.SalPercentuali.Add(50);
        copia.SalDate.Add(new DateTime(2025, 3, 5));
        Assert.Equal((0, 0), (voce.SalPercentuali.Count, voce.SalDate.Count));
    }

    [Fact]
    public void Rollup_PiuVoci_RiepilogoImportoSommatoENomiDelleVarianti()
    {
        var doc = new Document("Rollup");
        var muro = Muro(doc);
        // Only variant 1 has a saved name, so variant 2 falls back to its generated name.
        InTx(doc, () => VariantiStorage.Write(doc, [new VarianteInfo(1, "Variante A")]));
        var voci = new[] { Voce("A.01"), Voce("B.02", "m", 4, variante: 1), Voce("C.03", "cad", 100, variante: 2) };

        Assegna(doc, muro, voci);

        // With three items the codes are joined with ", ". Because their units differ, the unit is
        // "varie" and the unit price is 0.
        Assert.Equal(("A.01, B.02, C.03", "varie", 0.0, "Regione.xpwe"),
            (Txt(muro, "EP_Codice"), Txt(muro, "EP_UM"), Num(muro, "EP_PrezzoUnitario"), Txt(muro, "EP_Prezzario")));
        Assert.Equal(270.0, Num(muro, "EP_ImportoTotale"));   // 15 mq x 10 + 5 m x 4 + 1 cad x 100
        Assert.Equal("Variante A, Variante 2", Txt(muro, "EP_Variante"));   // nome salvato, altrimenti "Variante N"

        // Rinomina variante: il gestore passa l'elenco aggiornato.
        InTx(doc, () => RollupParamsWriter.Update(doc, muro, voci.ToList(), [new VarianteInfo(1, "Demolizioni")]));
        Assert.Equal("Demolizioni, Variante 2", Txt(muro, "EP_Variante"));
    }

    [Fact]
    public void Rollup_FinestraOspitata_AreaDetrattaDaMqEVolumeDaMc()
    {
        var doc = new Document("Finestra");
        var muro = Muro(doc);
        // The window is hosted by the wall, which is how the rollup finds the opening to deduct:
        // 1.2 x 1.5 m = 1.8 m2, and 1.8 x 0.3 = 0.54 mc.
        var finestra = doc.Add(new FamilyInstance { Host = muro }, BuiltInCategory.OST_Windows);
        finestra.AddParameter("Larghezza", 1.2 / Ft, SpecTypeId.Length);
        finestra.AddParameter("Altezza", 1.5 / Ft, SpecTypeId.Length);
        var nonDetratta = Voce("A.02");
        // With deduction turned off this item keeps the full 15 mq, which gives the 15 x 10 term
        // below.
        nonDetratta.DetraiAperture = false;

        Assegna(doc, muro, Voce("A.01"), nonDetratta, Voce("M.01", "mc", 100));

        // The area is stored in square feet, so multiplying by Ft twice gives m2. The check is to
        // 6 decimal places.
        Assert.Equal(1.8, Num(muro, "EP_AreaDetratta") * Ft * Ft, 6);
        // (15 - 1.8) x 10 + 15 x 10 + (4.5 - 0.54) mc x 100
        Assert.Equal(132 + 150 + 396.0, Num(muro, "EP_ImportoTotale"), 6);
    }

    [Fact]
    public void SharedParameterBinder_AggiungeCategorieAlLegameConGuidFisso_RipristinaIlFileUtente()
    {
        var doc = new Document("Parametri");
        doc.Application.SharedParametersFilename = "utente.txt";
        var muro = Muro(doc);
        var porta = doc.Add(new FamilyInstance(), BuiltInCategory.OST_Doors);

        // The first call binds only the wall category, which is why the door has no EP_Codice yet.
        InTx(doc, () => EpRollupParameters.EnsureAll(doc, [muro.Category]));
        Assert.Null(porta.LookupParameter("EP_Codice"));
        InTx(doc, () => EpRollupParameters.EnsureAll(doc, [porta.Category]));

        // Binding the door category afterwards keeps the binding that already exists on walls.
        Assert.NotNull(muro.LookupParameter("EP_ImportoTotale"));
        var def = Assert.IsType<ExternalDefinition>(porta.LookupParameter("EP_Codice").Definition);
        Assert.Equal(new Guid("29914eb0-09f6-4782-a603-6178c2139376"), def.GUID);
        // The shared-parameter file name set by the user must be the same after binding.
        Assert.Equal("utente.txt", doc.Application.SharedParametersFilename);
    }

    [Fact]
    public void VociGeneriche_QuantitaFissaPerVoceSulleInfoDiProgetto_EliminazioneRiallineaIGruppi()
    {
        var doc = new Document("Generiche");
        var pi = doc.ProjectInformation;
        var voci = new List<VoceEP> { Voce("S.01", "cad", 250), Voce("N.01", "h", 40) };
        (voci[0].QuantitaFissa, voci[1].QuantitaFissa) = (2, 10);
        InTx(doc, () => { VoceEpSchemaStorage.Write(pi, voci); RollupParamsWriter.Update(doc, pi, voci); });

        Assert.Equal(new double?[] { 2, 10 }, VoceEpSchemaStorage.ReadVociAsVoceEP(pi).Select(v => v.QuantitaFissa));
        Assert.Equal((500.0, 400.0), (Num(pi, "EP_ImportoTotale_1"), Num(pi, "EP_ImportoTotale_2")));

        var righe = VoceEpSchemaStorage.ReadVociAsVoceEP(pi).Select(v => new ManageRow(pi, v)).ToList();
        righe[0].Deleted = true;
        GestisciVociService.Salva(doc, righe, 0, [], []);

        // After deleting the first row, N.01 moves into slot _1 and slot _2 is reset to "" and 0.
        Assert.Equal(("N.01", 10.0, 400.0), (Txt(pi, "EP_Codice_1"), Num(pi, "EP_Quantita_1"), Num(pi, "EP_ImportoTotale_1")));
        Assert.Equal(("", 0.0), (Txt(pi, "EP_Codice_2"), Num(pi, "EP_ImportoTotale_2")));
    }

    [Fact]
    public void GestisciVoci_ModificaEdEliminaNellaVariante_AltreVariantiRestano()
    {
        var doc = new Document("Gestisci");
        var muro = Muro(doc);
        Assegna(doc, muro, Voce("A.01"), Voce("B.02", "m", 4), Voce("V.01", "cad", 50, variante: 1));
        // Only the variant-0 rows are passed to Salva, so the variant-1 item must survive
        // untouched.
        var righe = VoceEpSchemaStorage.ReadVociAsVoceEP(muro).Where(v => v.Variante == 0).Select(v => new ManageRow(muro, v)).ToList();
        righe[0].Voce.Prezzo = 20;
        righe[1].Deleted = true;

        // The last argument is the list of SAL phases that ends up in SalPhasesStorage, as the
        // final assert checks.
        Assert.Equal(1, GestisciVociService.Salva(doc, righe, 0, ["SAL1"], ["SAL1", "SAL2"]));

        var voci = VoceEpSchemaStorage.ReadVociAsVoceEP(muro);
        // The item kept from the other variant comes first in storage, followed by the edited one.
        Assert.Equal([("V.01", 50.0), ("A.01", 20.0)], voci.Select(v => (v.Codice, v.Prezzo)));
        Assert.Equal(350.0, Num(muro, "EP_ImportoTotale"));   // 15 mq x 20 + 1 cad x 50
        Assert.Equal(["SAL1", "SAL2"], SalPhasesStorage.Read(doc));
    }

    [Fact]
    public void NuoviPrezzi_PrezzoCreatoSalvatoEContatoQuandoAssegnato()
    {
        var doc = new Document("Nuovi prezzi");
        var muro = Muro(doc);
        InTx(doc, () => CustomPricesStorage.Write(doc, [new VoceEP("NP.01", "Nuovo", "", "cad", 80), new VoceEP("NP.02", "Altro", "", "m", 5)]));

        Assegna(doc, muro, CustomPricesStorage.Read(doc)[0]);

        var (righe, _) = NuoviPrezziRequestHandler.Collect(doc);
        // Each new price is counted by the elements it is assigned to: NP.01 is assigned to the
        // wall, NP.02 to nothing.
        Assert.Equal([("NP.01", 1), ("NP.02", 0)], righe.Select(r => (r.Codice, r.NAssegnazioni)));
        Assert.Equal(("Prezzi personalizzati", 80.0), (Txt(muro, "EP_Prezzario"), Num(muro, "EP_ImportoTotale")));
    }

    [Fact]
    public void NavigaVoci_SelezionaPerVoce_IsolaSecondoLeVociEseguite()
    {
        var doc = new Document("Naviga");
        var vista = doc.Add(new View());
        doc.ActiveView = vista;
        // The level is created to show that it appears among the isolated ids next to the matching
        // wall.
        var livello = doc.Add(new Element(), BuiltInCategory.OST_Levels);
        var (eseguito, aMeta, aperto) = (Muro(doc), Muro(doc), Muro(doc));
        // A.01 is fully executed on the first wall. The second wall adds B.02 with no progress,
        // and the third has B.02 at 40%.
        Assegna(doc, eseguito, Voce("A.01", eseguito: 100));
        Assegna(doc, aMeta, Voce("A.01", eseguito: 100), Voce("B.02"));
        Assegna(doc, aperto, Voce("B.02", eseguito: 40));
        var uidoc = new UIDocument(doc);

        var gruppoA = NavigaVociDataCollector.CollectVoceGroups(doc).Single(g => g.Codice == "A.01");
        Assert.Equal(2, NavigaVociRequestHandler.Seleziona(uidoc, [gruppoA]));
        Assert.Equal([eseguito.Id, aMeta.Id], uidoc.Selection.GetElementIds());

        Assert.Equal(1, NavigaVociRequestHandler.Isola(doc, vista, EseguitoFilterMode.AllExecuted, true, "t"));
        // The values are sorted before comparing because the order of the isolated ids is not part
        // of the check.
        Assert.Equal([livello.Id.Value, eseguito.Id.Value], vista.TemporaryIsolatedElementIds.Select(i => i.Value).Order());
        Assert.Equal(2, NavigaVociRequestHandler.Isola(doc, vista, EseguitoFilterMode.PartiallyExecuted, true, "t"));
        Assert.Equal(1, NavigaVociRequestHandler.Isola(doc, vista, EseguitoFilterMode.PartiallyExecuted, false, "t"));
        Assert.Contains(aperto.Id, vista.TemporaryIsolatedElementIds);
    }

    [Fact]
    public void GruppiSelezione_SalvatoRinominatoERiselezionato_SenzaGliElementiEliminati()
    {
        var doc = new Document("Gruppi");
        var (a, b) = (Muro(doc), Muro(doc));
        var uidoc = new UIDocument(doc);
        uidoc.Selection.SetElementIds([a.Id, b.Id]);
        var gestore = new GruppiSelezioneRequestHandler { GroupName = "Piano terra" };
        gestore.Create(doc, uidoc);
        gestore.GroupName = "Esterni";
        gestore.Create(doc, uidoc);

        gestore.NewName = "piano terra";
        // Renaming "Esterni" to "piano terra" is rejected because it clashes with "Piano terra",
        // so the name comparison ignores case.
        Assert.StartsWith("Esiste gia'", gestore.Rename(doc));   // nome gia' usato da un altro gruppo
        (gestore.GroupName, gestore.NewName) = ("Piano terra", "PT");
        gestore.Rename(doc);
        // The wall is deleted after the group was saved. Reselecting the group must skip it, and
        // the row must count it as no longer in the model.
        InTx(doc, () => doc.Delete(b.Id));
        uidoc.Selection.SetElementIds([]);
        gestore.GroupName = "PT";
        gestore.SelectInRevit(doc, uidoc);

        Assert.Equal([a.Id], uidoc.Selection.GetElementIds());
        var riga = GruppiSelezioneRequestHandler.BuildRows(doc)[0];
        Assert.Equal(("PT", "1 (1 non piu' nel modello)", "Muri: 1"), (riga.Name, riga.CountText, riga.Composizione));
    }

    [Fact]
    public void StruttureWbsECategorie_ModificateESalvateSuSchemiSeparati()
    {
        var doc = new Document("WBS");
        // Each TreeOperations call returns a new list, so nodi is reassigned after every step.
        var nodi = TreeOperations.AddNode([], null, "Strutture", false, "S");
        nodi = TreeOperations.AddNode(nodi, "S", "Fondazioni", true, "F");
        nodi = TreeOperations.RenameNode(nodi, "F", "Plinti");

        // The WBS tree and the category tree are written in separate transactions and read back
        // separately. This shows that neither write overwrites the other's schema.
        InTx(doc, () => WbsTreeStorage.Write(doc, nodi));
        InTx(doc, () => CategorieTreeStorage.Write(doc, [new TreeNode("C", null, "Opere edili")]));

        var letti = WbsTreeStorage.Read(doc);
        Assert.Equal([("S", (string?)null, "Strutture"), ("F", "S", "Plinti")], letti.Select(n => (n.Id, n.ParentId, n.Name)));
        Assert.Equal("Opere edili", CategorieTreeStorage.Read(doc).Single().Name);
    }
}
