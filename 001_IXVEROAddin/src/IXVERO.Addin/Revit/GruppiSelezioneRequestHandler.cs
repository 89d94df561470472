/*
 * Manages named selection groups, which are kept in the document's storage as lists of element
 * UniqueIds. RequestType, GroupName and NewName must be set before the external event runs.
 * Execute then dispatches to one operation, which reads all groups, changes the list and writes it
 * back inside its own transaction. Afterwards it rebuilds the window rows and shows the returned
 * message. GruppoSelezioneRow is the display row, carrying the resolved count, the stored ids that
 * no longer resolve and a per-category breakdown. Exceptions become status text instead of
 * reaching Revit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Views;

namespace IXVERO.Addin.Revit;

/// <summary>Riga della finestra Gruppi di selezione.</summary>
public class GruppoSelezioneRow
{
    public string Name { get; set; } = string.Empty;
    public int Count { get; set; }
    /// <summary>
    /// Stored ids that no longer resolve to an element.
    /// </summary>
    public int Missing { get; set; }
    /// <summary>
    /// For example, Count 5 and Missing 2 give "5 (2 non piu' nel modello)".
    /// </summary>
    public string CountText => Missing > 0 ? $"{Count} ({Missing} non piu' nel modello)" : Count.ToString();
    public string Composizione { get; set; } = string.Empty;
}

/// <summary>Handler ExternalEvent della Gestione gruppi: ogni operazione legge lo stato
/// dall'Element Storage, modifica i gruppi e li riscrive.</summary>
public class GruppiSelezioneRequestHandler : IExternalEventHandler
{
    public GruppiSelezioneRequestType RequestType { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public string NewName { get; set; } = string.Empty;
    public GruppiSelezioneWindow? Window { get; set; }

    public void Execute(UIApplication app)
    {
        // With no window there is nowhere to report, so the request is dropped.
        if (Window is null) return;
        var uidoc = app.ActiveUIDocument;
        var doc = uidoc.Document;
        try
        {
            // Refresh and any unlisted type fall through to an empty message, so they only reload
            // the rows.
            string message = RequestType switch
            {
                GruppiSelezioneRequestType.Create => Create(doc, uidoc),
                GruppiSelezioneRequestType.AddSelection => AddSelection(doc, uidoc),
                GruppiSelezioneRequestType.RemoveSelection => RemoveSelection(doc, uidoc),
                GruppiSelezioneRequestType.SelectInRevit => SelectInRevit(doc, uidoc),
                GruppiSelezioneRequestType.Rename => Rename(doc),
                GruppiSelezioneRequestType.Delete => Delete(doc),
                _ => string.Empty
            };
            // Rows are rebuilt after every handled request, including ones that return an error
            // message, so the window shows the stored state.
            Window.OnGroupsLoaded(BuildRows(doc), message);
        }
        catch (Exception ex) { Window.SetStatus("Errore: " + ex.Message); }
    }

    public string GetName() => "IXVERO - Gruppi di selezione";

    /// <summary>
    /// Missing is stored ids minus resolved elements. Composition lists categories by descending
    /// count, with uncategorised elements under "N/A", e.g. "Muri: 3  ·  Porte: 1".
    /// </summary>
    public static List<GruppoSelezioneRow> BuildRows(Document doc)
        => GruppiSelezioneStorage.Read(doc).Select(g =>
        {
            var resolved = GruppiSelezioneStorage.Resolve(doc, g);
            var groups = resolved.GroupBy(e => e.Category?.Name ?? "N/A").OrderByDescending(x => x.Count());
            return new GruppoSelezioneRow
            {
                Name = g.Name,
                Count = resolved.Count,
                Missing = g.UniqueIds.Count - resolved.Count,
                Composizione = string.Join("  ·  ", groups.Select(x => $"{x.Key}: {x.Count()}"))
            };
        }).ToList();

    /// <summary>
    /// Selected ids that no longer resolve to an element are dropped.
    /// </summary>
    private static List<Element> SelectedElements(Document doc, UIDocument uidoc)
        => [.. uidoc.Selection.GetElementIds().Select(doc.GetElement).Where(e => e is not null)];

    public string Create(Document doc, UIDocument uidoc)
    {
        var selection = SelectedElements(doc, uidoc);
        if (selection.Count == 0)
            return "Nessun elemento selezionato in Revit: seleziona gli elementi e premi di nuovo 'Nuovo gruppo dalla selezione'.";
        var gruppi = GruppiSelezioneStorage.Read(doc);
        // The duplicate check ignores case under the current culture, while the other operations
        // look groups up by exact name.
        if (gruppi.Any(g => string.Equals(g.Name, GroupName, StringComparison.CurrentCultureIgnoreCase)))
            return $"Esiste gia' un gruppo chiamato \"{GroupName}\".";
        gruppi.Add(new GruppoSelezione { Name = GroupName, UniqueIds = selection.Select(e => e.UniqueId).ToList() });
        Save(doc, "IXVERO: nuovo gruppo di selezione", gruppi);
        return $"Gruppo \"{GroupName}\" creato con {selection.Count} elementi.";
    }

    private string AddSelection(Document doc, UIDocument uidoc)
    {
        var selection = SelectedElements(doc, uidoc);
        if (selection.Count == 0) return "Nessun elemento selezionato in Revit.";
        var gruppi = GruppiSelezioneStorage.Read(doc);
        var g = gruppi.FirstOrDefault(x => x.Name == GroupName);
        if (g is null) return "Gruppo non trovato.";
        int before = g.UniqueIds.Count;
        // The set skips ids already present. For example, 4 selected with 1 already in the group
        // gives added 3 and "1 gia' presenti".
        var existing = new HashSet<string>(g.UniqueIds);
        foreach (var e in selection)
            if (existing.Add(e.UniqueId)) g.UniqueIds.Add(e.UniqueId);
        int added = g.UniqueIds.Count - before;
        Save(doc, "IXVERO: aggiungi a gruppo di selezione", gruppi);
        return $"Aggiunti {added} elementi a \"{g.Name}\" ({selection.Count - added} gia' presenti).";
    }

    private string RemoveSelection(Document doc, UIDocument uidoc)
    {
        // An empty selection is not rejected here: the group is saved unchanged and the message
        // reports 0 removed.
        var selection = SelectedElements(doc, uidoc);
        var gruppi = GruppiSelezioneStorage.Read(doc);
        var g = gruppi.FirstOrDefault(x => x.Name == GroupName);
        if (g is null) return "Gruppo non trovato.";
        var toRemove = new HashSet<string>(selection.Select(e => e.UniqueId));
        int before = g.UniqueIds.Count;
        g.UniqueIds.RemoveAll(toRemove.Contains);
        Save(doc, "IXVERO: togli da gruppo di selezione", gruppi);
        return $"Tolti {before - g.UniqueIds.Count} elementi da \"{g.Name}\".";
    }

    public string SelectInRevit(Document doc, UIDocument uidoc)
    {
        var g = GruppiSelezioneStorage.Read(doc).FirstOrDefault(x => x.Name == GroupName);
        if (g is null) return "Gruppo non trovato.";
        // Only resolvable elements are selected, so the count can be lower than the stored id
        // count.
        var ids = GruppiSelezioneStorage.Resolve(doc, g).Select(e => e.Id).ToList();
        uidoc.Selection.SetElementIds(ids);
        return $"Selezionati in Revit {ids.Count} elementi del gruppo \"{g.Name}\".";
    }

    public string Rename(Document doc)
    {
        var gruppi = GruppiSelezioneStorage.Read(doc);
        var g = gruppi.FirstOrDefault(x => x.Name == GroupName);
        if (g is null) return "Gruppo non trovato.";
        // The group itself is excluded, so changing only the case of its own name is allowed.
        if (gruppi.Any(x => x != g && string.Equals(x.Name, NewName, StringComparison.CurrentCultureIgnoreCase)))
            return $"Esiste gia' un gruppo chiamato \"{NewName}\".";
        g.Name = NewName;
        Save(doc, "IXVERO: rinomina gruppo di selezione", gruppi);
        return $"Gruppo rinominato in \"{NewName}\".";
    }

    private string Delete(Document doc)
    {
        var gruppi = GruppiSelezioneStorage.Read(doc);
        // Exact-name removal; when nothing matches, no transaction is opened.
        if (gruppi.RemoveAll(x => x.Name == GroupName) == 0) return "Gruppo non trovato.";
        Save(doc, "IXVERO: elimina gruppo di selezione", gruppi);
        return $"Gruppo \"{GroupName}\" eliminato (gli elementi non sono toccati).";
    }

    /// <summary>
    /// Each write runs in its own named transaction, so the change appears as one undo step under
    /// that name.
    /// </summary>
    private static void Save(Document doc, string name, IReadOnlyList<GruppoSelezione> gruppi)
    {
        using var t = new Transaction(doc, name);
        t.Start();
        GruppiSelezioneStorage.Write(doc, gruppi);
        t.Commit();
    }
}
