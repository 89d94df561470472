/*
 * Runs the requests of the voice-assignment window inside Revit's external event, where the
 * document can be read and changed. Callers set RequestType and the matching input properties,
 * then Execute sends the request to a read branch or a write routine. Results go back through the
 * window's callbacks or its status line. Writes (custom prices, new, renamed or deleted variants)
 * each open their own named Transaction. Rename and delete also rewrite the rollup parameters of
 * every element that holds entries of that variant, then notify the other open windows.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Views;
using IXVERO.Core.Computo;
using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Each value picks one branch of the switch in Execute; any other value matches no case, so
/// Execute does nothing.
/// </summary>
public enum AssegnaVoceRequestType
{
    ReadWbsTree = 0,
    ReadCategorieTree = 1,
    ReadCommonParams = 2,
    Assign = 3,
    ManageGeneriche = 4,
    Varianti = 5,
    ReadCustomPrices = 6,
    SaveCustomPrice = 7,
    ReadGruppi = 8
}

/// <summary>
/// One handler can serve several windows, because OpenVarianteWindow passes this same instance to
/// each window it creates, so the request properties must be set again just before each request.
/// </summary>
public class AssegnaVoceRequestHandler : IExternalEventHandler
{
    public AssegnaVoceRequestType RequestType { get; set; }
    public VoceEP? VoceToAssign { get; set; }
    /// <summary>
    /// When empty, GroupElements returns null and Assign receives null; a name that matches no
    /// stored group gives an empty list instead.
    /// </summary>
    public string GruppoName { get; set; } = string.Empty;
    public AssegnaVoceWindow? Window { get; set; }
    // Variante di destinazione
    public int Variante { get; set; }
    // Voce generica di progetto: scrive sulla Info Progetto invece che sulla selezione
    public bool GenericoProgetto { get; set; }
    // Quantita' della voce generica di progetto
    public double QuantitaGenerica { get; set; } = 1.0;
    /// <summary>
    /// Passed only on the selection/group path of DoAssign; the project-level path ignores it.
    /// </summary>
    public bool QuantitaUmPersonalizzata { get; set; }

    private List<Element>? GroupElements(Document doc)
    {
        if (string.IsNullOrEmpty(GruppoName))
        {
            return null;
        }

        // Picks the first stored group whose name is equal to GruppoName, compared
        // case-sensitively with ==.
        var g = GruppiSelezioneStorage.Read(doc).FirstOrDefault(x => x.Name == GruppoName);

        return g == null ? new List<Element>() : GruppiSelezioneStorage.Resolve(doc, g);
    }

    public void Execute(UIApplication app)
    {
        // Without a window there is nowhere to report results, so the request is dropped without
        // any message.
        if (Window == null)
        {
            return;
        }

        var uidoc = app.ActiveUIDocument;
        var doc = uidoc.Document;

        try
        {
            switch (RequestType)
            {
                case AssegnaVoceRequestType.ReadWbsTree:
                    Window.OnWbsTreeLoaded(WbsTreeStorage.Read(doc));
                    break;

                case AssegnaVoceRequestType.ReadCategorieTree:
                    Window.OnCategorieTreeLoaded(CategorieTreeStorage.Read(doc));
                    break;

                case AssegnaVoceRequestType.ReadCommonParams:
                    DoReadCommonParams(doc, uidoc);
                    break;

                case AssegnaVoceRequestType.Assign:
                    DoAssign(doc, uidoc);
                    break;

                case AssegnaVoceRequestType.ManageGeneriche:
                    DoManageGeneriche(doc);
                    break;

                case AssegnaVoceRequestType.Varianti:
                    DoVarianti(doc);
                    break;

                // One request fills three lists at once: custom prices, group names and the
                // document's phases.
                case AssegnaVoceRequestType.ReadCustomPrices:
                    Window.OnCustomPricesLoaded(CustomPricesStorage.Read(doc));
                    Window.OnGruppiLoaded(GruppiSelezioneStorage.Read(doc).Select(g => g.Name).ToList());
                    Window.OnPhasesLoaded(PhaseHelper.List(doc));
                    break;

                case AssegnaVoceRequestType.SaveCustomPrice:
                    DoSaveCustomPrice(doc);
                    break;

                case AssegnaVoceRequestType.ReadGruppi:
                    Window.OnGruppiLoaded(GruppiSelezioneStorage.Read(doc).Select(g => g.Name).ToList());
                    break;
            }
        }
        catch (Exception ex)
        {
            // An exception from any branch, including one thrown inside a transaction block, ends
            // up as status text and does not propagate to Revit.
            Window.SetStatus("Errore: " + ex.Message);
        }
    }

    public string GetName() => "IXVERO - Assegna Voce EP";

    private void DoReadCommonParams(Document doc, UIDocument uidoc)
    {
        var selected = uidoc.Selection.GetElementIds();
        // With nothing selected, the user gets a message box and OnCommonParamsLoaded is never
        // called.
        if (selected.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "Seleziona prima uno o piu' elementi in Revit (gli stessi a cui assegnerai la voce), poi premi di nuovo 'Scegli parametri...'.",
                "Parametri nella descrizione della misurazione");
            return;
        }

        var elements = selected.Select(id => doc.GetElement(id)).ToList();
        var commonNames = CommonParameterNamesReader.GetCommonParameterNames(doc, elements);
        // The selection is known to be non-empty here, so elements[0] always exists; the first
        // selected element goes to the window together with the names common to all of them.
        Window!.OnCommonParamsLoaded(doc, elements[0], commonNames);
    }

    private void DoAssign(Document doc, UIDocument uidoc)
    {
        if (VoceToAssign == null)
        {
            return;
        }

        // With GenericoProgetto set, the entry is written with QuantitaGenerica, and the group and
        // custom-unit flag are ignored. Otherwise it goes to the group's elements or to the
        // selection. Either way, the returned string becomes the status.
        Window!.SetStatus(GenericoProgetto
            ? VoceAssignmentService.AssignToProject(doc, VoceToAssign, QuantitaGenerica, Variante)
            : VoceAssignmentService.Assign(doc, uidoc, VoceToAssign, Window, Variante, GroupElements(doc), QuantitaUmPersonalizzata));
    }

    private void DoSaveCustomPrice(Document doc)
    {
        if (VoceToAssign == null)
        {
            return;
        }

        var list = CustomPricesStorage.Read(doc);

        // I prezzi con codice gia' presente non si sovrascrivono: non si salvano nuovamente.
        if (list.Any(v => string.Equals(v.Codice, VoceToAssign.Codice, StringComparison.OrdinalIgnoreCase)))
        {
            Window!.SetStatus($"Esiste gia' un prezzo creato con codice \"{VoceToAssign.Codice}\": non salvato.");
            return;
        }

        // The new price is appended and the whole list is rewritten in one transaction. The window
        // hears of it only after the commit.
        list.Add(VoceToAssign);

        using (var tr = new Transaction(doc, "IXVERO: crea nuovo prezzo"))
        {
            tr.Start();
            CustomPricesStorage.Write(doc, list);
            tr.Commit();
        }

        Window!.OnCustomPriceSaved(VoceToAssign);
    }

    private void DoVarianti(Document doc)
    {
        // Rename and delete reopen the dialog with a freshly read list. New, open and cancel leave
        // the loop, and so does any action not handled by the switch, through the return below it.
        while (true)
        {
            var varianti = VariantiStorage.Read(doc);
            var dlg = new VariantiWindow(varianti) { Owner = Window };
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            switch (dlg.Action)
            {
                case VariantiAction.Nuova:
                    var varList = VariantiStorage.Read(doc);
                    var info = new VarianteInfo(VarianteInfo.CreateNext(varList).Id, dlg.ChosenName);
                    varList.Add(info);
                    using (var tr = new Transaction(doc, "IXVERO: nuova variante"))
                    {
                        tr.Start();
                        VariantiStorage.Write(doc, varList);
                        tr.Commit();
                    }
                    // The transaction is committed before the window opens, so the new variant is
                    // already stored when the window starts using its Id.
                    OpenVarianteWindow(info);
                    return;

                case VariantiAction.Apri:
                    OpenVarianteWindow(dlg.Selected!);
                    return;

                case VariantiAction.Rinomina:
                    RenameVariante(doc, dlg.Selected!, dlg.ChosenName);
                    continue;

                case VariantiAction.Elimina:
                    DeleteVariante(doc, dlg.Selected!);
                    continue;
            }

            return;
        }
    }

    private void OpenVarianteWindow(VarianteInfo info)
    {
        // If TryActivate reports true for this Id, no second window is created for the same
        // variant.
        if (AssegnaVoceWindow.TryActivate(info.Id))
        {
            return;
        }

        // The new window shares this handler and the current window's RevitEvent, so its requests
        // run through the same Execute.
        var win = new AssegnaVoceWindow(this, Window!.RevitEvent, info.Id, info.Name);
        win.Show();
        Window.SetStatus(info.Name + ": finestra di assegnazione aperta.");
    }

    // Elementi con lavorazioni di una variante (ProjectInformation + categorie modello), raggruppate per elemento
    private static List<(Element Elem, List<VoceEP> Voci)> ElementsWithVariante(Document doc, int variante)
    {
        var result = new List<(Element, List<VoceEP>)>();
        // Without any schema the list is returned empty, with no scan of the model.
        if (!VoceEpSchemaStorage.AnySchemaExists())
        {
            return result;
        }

        foreach (var elem in ModelElements.WithProjectInfo(doc))
        {
            var voci = VoceEpSchemaStorage.ReadVociAsVoceEP(elem);
            if (voci.Any(v => v.Variante == variante))
            {
                // An element's whole entry list is kept, not only the matching entries, because
                // the rollup and the deletion need every entry of that element.
                result.Add((elem, voci));
            }
        }

        return result;
    }

    // Rinomina: aggiorna l'elenco varianti e i parametri riepilogativi degli elementi coinvolti
    private void RenameVariante(Document doc, VarianteInfo info, string newName)
    {
        // Only the variant with a matching Id gets the new name; the others are kept as they are.
        // The rollup below receives this updated list, so the summaries show the new name.
        var varList = VariantiStorage.Read(doc)
            .Select(v => v.Id == info.Id ? new VarianteInfo(v.Id, newName) : v)
            .ToList();
        var elements = ElementsWithVariante(doc, info.Id);

        using (var tr = new Transaction(doc, "IXVERO: rinomina variante"))
        {
            tr.Start();
            VariantiStorage.Write(doc, varList);
            foreach (var (elem, voci) in elements)
            {
                RollupParamsWriter.Update(doc, elem, voci, varList);
            }
            tr.Commit();
        }

        AssegnaVoceWindow.RenameVariante(info.Id, newName);
        ElencoLavorazioniWindow.Current?.MarkStale();
        Window?.SetStatus($"Variante rinominata: {info.Name} -> {newName}.");
    }

    // Elimina la variante: via le sue voci da tutti gli elementi e dalla Info Progetto, poi dall'elenco (altre varianti e progetto base intoccati)
    private void DeleteVariante(Document doc, VarianteInfo info)
    {
        var elements = ElementsWithVariante(doc, info.Id);
        // Example: two elements holding 3 and 1 entries of this variant give count 4 over
        // elements.Count 2; entries of other variants are not counted.
        var count = elements.Sum(e => e.Voci.Count(v => v.Variante == info.Id));

        var conferma = System.Windows.MessageBox.Show(
            count == 0
                ? $"Eliminare la variante \"{info.Name}\"? Non ha voci assegnate."
                : $"Eliminare la variante \"{info.Name}\"?\n\nVerranno eliminate {count} voci assegnate su {elements.Count} elemento/i. Il progetto base e le altre varianti non vengono toccati. L'operazione si puo' annullare con Annulla di Revit.",
            "Elimina variante",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (conferma != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // The list without the deleted variant is used both for the rollup and for the final
        // write, so summaries no longer mention it.
        var varList = VariantiStorage.Read(doc).Where(v => v.Id != info.Id).ToList();

        using (var tr = new Transaction(doc, "IXVERO: elimina variante"))
        {
            tr.Start();
            foreach (var (elem, voci) in elements)
            {
                var kept = voci.Where(v => v.Variante != info.Id).ToList();
                // Each element is rewritten with its remaining entries, even when none remain.
                VoceEpSchemaStorage.Write(elem, kept);
                RollupParamsWriter.Update(doc, elem, kept, varList);
            }
            VariantiStorage.Write(doc, varList);
            tr.Commit();
        }

        // Windows are closed and the list is marked stale only after the commit has succeeded.
        AssegnaVoceWindow.CloseVariante(info.Id);
        ElencoLavorazioniWindow.Current?.MarkStale();
        Window?.SetStatus($"Variante \"{info.Name}\" eliminata ({count} voci).");
    }

    private void DoManageGeneriche(Document doc)
    {
        // Only ProjectInformation is passed, so just the project-level generic entries of the
        // current Variante are managed.
        var elements = new List<Element> { doc.ProjectInformation };
        var msg = GestisciVociService.Run(doc, elements, Variante);
        // The service's sentinel result is replaced by a readable message, which is also shown in
        // a message box before it becomes the status.
        if (msg == GestisciVociService.NessunaVoce)
        {
            msg = "Nessuna voce generica di progetto assegnata.";
            System.Windows.MessageBox.Show(msg, "Voci generiche di progetto");
        }
        Window!.SetStatus(msg);
    }
}
