using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Reporting;
using IXVERO.Addin.Views;
using IXVERO.Core.Navigazione;
using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Revit;

/// <summary>Azioni richieste dalla finestra "Naviga voci" sul modello Revit.</summary>
public enum NavigaVociRequestType
{
    /// <summary>Rilegge le voci presenti nel modello e aggiorna la finestra.</summary>
    Reload,

    /// <summary>Seleziona nel modello gli elementi delle voci attualmente selezionate in elenco.</summary>
    Select,

    /// <summary>Isola nella vista corrente solo gli elementi che rispettano il filtro d'esecuzione.</summary>
    IsolaCon,

    /// <summary>Isola nella vista corrente tutti gli altri (che NON rispettano il filtro).</summary>
    IsolaSenza,

    /// <summary>Ripristina la vista alla visualizzazione normale (mostra tutti gli elementi).</summary>
    RipristinaVista,

    /// <summary>Assegna la singola voce selezionata in elenco tramite <c>VoceAssignmentService</c>.</summary>
    AssignVoce
}

/// <summary>External event dedicato alla finestra "Naviga voci" (istanza separata da
/// <see cref="NuoviPrezziRequestHandler"/>: le due finestre sono <c>Show()</c> indipendenti e
/// possono girare in parallelo senza pestarsi la coda di richieste).</summary>
public class NavigaVociRequestHandler : IExternalEventHandler
{
    /// <summary>
    /// The window sets the request fields before Raise, and Execute reads them later on Revit's
    /// thread.
    /// </summary>
    public NavigaVociRequestType RequestType { get; set; }

    /// <summary>Elementi da selezionare: l'unione di <see cref="VoceGroup.ElementIds"/> per ogni
    /// elemento di questa collezione (passato al momento del <c>Raise()</c>, dato che l'event handler
    /// non ha accesso diretto alla finestra).</summary>
    public IReadOnlyList<VoceGroup> SelectedGroups { get; set; } = [];

    /// <summary>Filtro applicato quando <see cref="RequestType"/> è
    /// <see cref="NavigaVociRequestType.IsolaCon"/>/<see cref="NavigaVociRequestType.IsolaSenza"/>.</summary>
    public EseguitoFilterMode EseguitoFilter { get; set; }

    public NavigaVociWindow? Window { get; set; }

    /// <summary>Categorie di riferimento (livelli, griglie, simboli di vista) lasciate sempre visibili
    /// quando si isolano elementi, per capire il contesto del modello.</summary>
    private static readonly BuiltInCategory[] AlwaysVisibleCategories =
    [
        BuiltInCategory.OST_Levels,
        BuiltInCategory.OST_Grids,
        BuiltInCategory.OST_Viewers,      // simboli/marcatori di vista (prospetti, sezioni, dettagli)
        BuiltInCategory.OST_ElevationMarks
    ];

    /// <summary>Tolleranza (in unita' 0..100, non punti di percentuale) entro cui una percentuale
    /// viene considerata "completa". I dati possono arrivare spezzati su piu' righe di variante, che
    /// sommate possono dare 100.0001% o 99.999999% per arrotondamenti di registrazione: un confronto
    /// esatto <c>Sum == 100</c> li ignorerebbe (stesso valore mostrato del 100% in colonna).</summary>
    private const double CompletoEpsilon = 1e-6;

    public void Execute(UIApplication app)
    {
        if (Window is null)
        {
            return;
        }

        var uidoc = app.ActiveUIDocument;
        var doc = uidoc.Document;

        try
        {
            // An unlisted request type does nothing and shows no status.
            switch (RequestType)
            {
                case NavigaVociRequestType.Reload:
                    Window.OnReloaded(NavigaVociDataCollector.CollectVoceGroups(doc));
                    break;

                case NavigaVociRequestType.Select:
                    DoSelect(uidoc);
                    break;

                case NavigaVociRequestType.IsolaCon:
                    DoIsola(doc, keepMatches: true);
                    break;
                case NavigaVociRequestType.IsolaSenza:
                    DoIsola(doc, keepMatches: false);
                    break;

                case NavigaVociRequestType.RipristinaVista:
                    DoRipristinaVista(doc);
                    break;

                case NavigaVociRequestType.AssignVoce:
                    DoAssignVoce(doc, uidoc);
                    break;
            }
        }
        catch (Exception ex)
        {
            Window.SetStatus($"Errore: {ex.Message}");
        }
    }

    public string GetName() => "IXVERO - Naviga Voci EP";

    private void DoSelect(Autodesk.Revit.UI.UIDocument uidoc)
    {
        // The count is of distinct element ids, not of groups, so it can be smaller than the sum
        // over the voci.
        var count = Seleziona(uidoc, SelectedGroups);
        if (count == 0)
        {
            Window!.SetStatus("Nessun elemento trovato per le voci selezionate.");
            return;
        }

        Window!.SetStatus($"{count} elemento/i selezionato/i nel modello (da {SelectedGroups.Count} voce/i).");
    }

    /// <summary>Seleziona nel modello gli elementi delle voci indicate; restituisce quanti (0 = la
    /// selezione di Revit resta com'e').</summary>
    public static int Seleziona(Autodesk.Revit.UI.UIDocument uidoc, IReadOnlyList<VoceGroup> groups)
    {
        // HashSet: due voci diverse (stesso codice, varianti differenti) o le stesse due voci di nuovo
        // attive in modo indipendente possono puntare ad overlapping di elementi; un ID elemento va
        // incluso una sola volta nel SetElementIds.
        var ids = new HashSet<int>();
        foreach (var group in groups)
        {
            foreach (var id in group.ElementIds)
            {
                ids.Add(id);
            }
        }

        // When the set is empty, SetElementIds is skipped and the current Revit selection stays as
        // it was. The stored ids are ints and are widened to long for ElementId.
        if (ids.Count > 0)
        {
            uidoc.Selection.SetElementIds(ids.Select(i => new ElementId((long)i)).ToList());
        }

        return ids.Count;
    }

    private void DoIsola(Document doc, bool keepMatches)
    {
        var view = doc.ActiveView;
        if (view is null)
        {
            Window!.SetStatus("Nessuna vista attiva su cui isolare gli elementi.");
            return;
        }

        // Any mode other than PartiallyExecuted is labelled as "all executed".
        var filterLabel = EseguitoFilter == EseguitoFilterMode.PartiallyExecuted
            ? "almeno una voce eseguita"
            : "tutte le voci eseguite";
        var mode = keepMatches ? $"con {filterLabel} (EP_Eseguito)" : $"senza {filterLabel} (EP_Eseguito)";
        int count;
        try
        {
            // Isola has already rolled back when it throws. The error is caught here, so the
            // status says isolation failed instead of the generic error.
            count = Isola(doc, view, EseguitoFilter, keepMatches, "Isola elementi " + mode);
        }
        catch (Exception ex)
        {
            Window!.SetStatus("Isolamento fallito: " + ex.Message);
            return;
        }

        if (count == 0)
        {
            Window!.SetStatus($"Nessun elemento {mode} nella vista corrente.");
            return;
        }

        Window!.SetStatus($"Isolati {count} elemento/i {mode} nella vista corrente " +
                          "(livelli, griglie e simboli di prospetto/sezione restano visibili). " +
                          "Premi 'Ripristina vista' per tornare alla visualizzazione normale.");
    }

    /// <summary>Isola temporaneamente nella vista gli elementi di modello che rispettano il filtro
    /// d'esecuzione (o, con <paramref name="keepMatches"/> falso, tutti gli altri); restituisce quanti
    /// (0 = vista invariata). Un errore annulla la transazione e risale al chiamante.</summary>
    public static int Isola(Document doc, View view, EseguitoFilterMode filter, bool keepMatches, string transactionName)
    {
        var matching = CollectElementIdsMatchingEseguito(doc, filter);
        var inView = GetModelElementIdsInView(doc, view);
        // The view ids are keyed by int so they can be compared with the int ids from storage. The
        // dictionary maps the chosen ints back to the view's own ElementId.
        var inViewByInt = inView.ToDictionary(eid => (int)eid.Value, eid => eid);
        var inViewSet = new HashSet<int>(inViewByInt.Keys);

        // Both cases are limited to model elements in the view. For example, view {1,2,3} with
        // matching {2,4}: keepMatches gives {2}, otherwise {1,3}.
        var target = new HashSet<int>(keepMatches ? matching.Intersect(inViewSet) : inViewSet.Except(matching));
        if (target.Count == 0)
        {
            return 0;
        }

        var toKeepVisible = target.Select(i => inViewByInt[i])
            // Oltre agli elementi da mostrare, lasciare sempre visibili riferimenti contestuali di Revit
            // (livelli, griglie, e simboli di prospetto/sezione): isolare un muro, un serramento o un
            // solaio esclude di default TUTTE oltre alle singole categorie di modello, rendendo
            // difficile capire su quale livello o piano l'elemento isolato si trova.
            .Concat(GetAlwaysVisibleIdsInView(doc, view))
            .ToList();

        using var tx = new Transaction(doc, transactionName);
        tx.Start();
        try
        {
            // The isolation is temporary and is undone by DisableTemporaryViewMode in
            // DoRipristinaVista. Any failure rolls back the transaction before rethrowing.
            view.IsolateElementsTemporary(toKeepVisible);
        }
        catch
        {
            tx.RollBack();
            throw;
        }
        tx.Commit();
        // The returned count excludes the always-visible reference elements.
        return target.Count;
    }

    private void DoAssignVoce(Document doc, Autodesk.Revit.UI.UIDocument uidoc)
    {
        // Exactly one group is required, because the assignment uses a single representative voce
        // and its variant.
        if (SelectedGroups.Count != 1)
        {
            Window!.SetStatus("Seleziona esattamente una voce dall'elenco (non piu' di una) prima di assegnarla.");
            return;
        }

        var group = SelectedGroups[0];
        var representative = ResolveRepresentativeVoce(doc, group);
        if (representative is null)
        {
            Window!.SetStatus($"Impossibile ritrovare i dettagli completi della voce '{group.Codice}': " +
                              $"gli elementi di origine non sono piu' disponibili.");
            return;
        }

        var message = VoceAssignmentService.Assign(
            doc, uidoc, representative, Window!, group.Variante);
        Window!.SetStatus(message);
        // The list is re-collected because the assignment can change which groups exist and their
        // elements.
        Window!.OnReloaded(NavigaVociDataCollector.CollectVoceGroups(doc));
    }

    /// <summary>Ritrova la <see cref="VoceEP"/> esatta dal modello per un gruppo di elementi sempre
    /// aggregati insieme (stesso codice e variante, dato che il raggruppamento di
    /// <see cref="NavigaVociDataCollector"/> è per quella chiave composita): la prima voce letta da
    /// uno qualsiasi degli elementi elencati corrisponde per definizione a quel gruppo. Restituisce
    /// <c>null</c> se nessuno degli elementi elencati è ancora leggibile (cancellati/sostituiti dopo
    /// che la lista è stata caricata).</summary>
    private static VoceEP? ResolveRepresentativeVoce(Document doc, VoceGroup group)
    {
        foreach (var id in group.ElementIds)
        {
            // Elements deleted since the list was loaded are skipped, and the next id in the group
            // is tried.
            var element = doc.GetElement(new ElementId((long)id));
            if (element is null)
            {
                continue;
            }

            var match = VoceEpSchemaStorage.ReadVociAsVoceEP(element)
                .FirstOrDefault(v => v.Codice == group.Codice && v.Variante == group.Variante);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    private void DoRipristinaVista(Document doc)
    {
        var view = doc.ActiveView;
        if (view is null)
        {
            Window!.SetStatus("Nessuna vista attiva da ripristinare.");
            return;
        }

        using var tx = new Transaction(doc, "Ripristina vista temporanea");
        tx.Start();
        try
        {
            // This clears any temporary hide/isolate on the view, including the one set by Isola.
            // A failure is rolled back and reported, not rethrown.
            view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
        }
        catch (Exception ex)
        {
            tx.RollBack();
            Window!.SetStatus("Ripristino fallito: " + ex.Message);
            return;
        }
        tx.Commit();

        Window!.SetStatus("Vista ripristinata: tutti gli elementi sono di nuovo visibili.");
    }

    /// <summary>Raccoglie gli id Revit (interi) di tutti gli elementi modello con EP_Storage che
    /// soddisfano il filtro d'esecuzione indicato.</summary>
    private static HashSet<int> CollectElementIdsMatchingEseguito(Document doc, EseguitoFilterMode mode)
    {
        var ids = new HashSet<int>();
        // With no schema registered, no element can hold records, so the model scan is skipped.
        if (!VoceEpSchemaStorage.AnySchemaExists())
        {
            return ids;
        }

        // The scan is not limited to any view; the caller intersects the result with the elements
        // in the view.
        foreach (var element in ModelElements.WithProjectInfo(doc))
        {
            var records = VoceEpSchemaStorage.ReadVoci(element);
            if (records.Count == 0)
            {
                continue;
            }

            // A record counts as complete when its SAL percentages sum to at least 100 -
            // CompletoEpsilon, with the sum capped at 100. For example, 60 + 40.0000001 gives
            // true, 99.9999995 gives true, and 99.99 gives false.
            var flags = records.Select(v => Math.Min(100.0, v.SalPercentuali.Sum()) >= 100.0 - CompletoEpsilon).ToList();
            if (EseguitoFilterEvaluator.Matches(flags, mode))
            {
                ids.Add((int)element.Id.Value);
            }
        }

        return ids;
    }

    /// <summary>Tutti gli elementi di categoria modello presenti nella vista indicata, per poter
    /// calcolare il loro insieme da isolare.</summary>
    private static List<ElementId> GetModelElementIdsInView(Document doc, View view)
    {
        var ids = new List<ElementId>();
        foreach (var element in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
        {
            var category = element.Category;
            // Elements without a category and non-model categories are skipped, so annotations are
            // never counted or isolated as targets.
            if (category is null || category.CategoryType != CategoryType.Model)
            {
                continue;
            }

            ids.Add(element.Id);
        }

        return ids;
    }

    private static List<ElementId> GetAlwaysVisibleIdsInView(Document doc, View view)
    {
        var ids = new List<ElementId>();
        foreach (var category in AlwaysVisibleCategories)
        {
            // One collector runs per category. Only elements present in this view are added to the
            // kept set.
            var elements = new FilteredElementCollector(doc, view.Id)
                .OfCategory(category)
                .WhereElementIsNotElementType();
            ids.AddRange(elements.Select(e => e.Id));
        }

        return ids;
    }
}
