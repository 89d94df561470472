using System.Collections.Concurrent;
using IXVERO.Core.Prezzario;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Views;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace IXVERO.Addin.Revit;

/// <summary>
/// External event della finestra "Elenco lavorazioni". Gira nel contesto di
/// Revit API: legge le voci e le fasi SAL dal modello, salva l'avanzamento dei SAL,
/// aggiunge fasi e legge/imposta la selezione.
/// </summary>
public class ElencoLavorazioniRequestHandler : IExternalEventHandler
{
    /// <summary>
    /// Requests come from the window and run later on the Revit API thread in Execute, so the queue
    /// is shared by two threads.
    /// </summary>
    private readonly ConcurrentQueue<Action<UIApplication>> _queue = new();

    public ElencoLavorazioniWindow? Window { get; set; }
    public ExternalEvent? Event { get; set; }

    public void Execute(UIApplication app)
    {
        // One Execute drains every pending action, so one Raise can serve several requests queued
        // before Revit calls back.
        while (_queue.TryDequeue(out var action))
        {
            // A failing action only reports its message; the actions queued after it still run.
            try { action(app); }
            catch (Exception ex) { Window?.SetStatus("Errore: " + ex.Message); }
        }
    }

    public string GetName() => "IXVERO - Elenco lavorazioni";

    public void RequestLoad() => Enqueue(app =>
    {
        var doc = ActiveDocOrFail(app);
        if (doc is null) return;
        var (rows, phases, varianti) = Collect(doc);
        Window?.OnLoaded(rows, phases, varianti);
    });

    public void RequestSave(IReadOnlyList<SalSaveItem> items) => Enqueue(app =>
    {
        var doc = ActiveDocOrFail(app);
        if (doc is null) return;

        int skipped;
        // Save failures go to OnSaveFailed instead of the generic status, so the window can tell a
        // failed save from other errors.
        try { skipped = Save(doc, items); }
        catch (Exception ex)
        {
            Window?.OnSaveFailed(ex.Message);
            return;
        }
        Window?.OnSaved(items, skipped);
    });

    /// <summary>Scrive percentuali e date SAL nelle voci degli elementi (transazione propria);
    /// restituisce quante voci non sono state applicate perche' l'elemento o la voce e' cambiato.
    /// Un errore annulla la transazione e risale al chiamante.</summary>
    public static int Save(Document doc, IReadOnlyList<SalSaveItem> items)
    {
        var skipped = 0;
        using (var tx = new Transaction(doc, "Aggiorna avanzamento SAL"))
        {
            tx.Start();
            try
            {
                // Grouping by element means each element's storage is read and written once. If
                // the element no longer exists, every item in its group counts as skipped.
                foreach (var group in items.GroupBy(i => i.ElementId))
                {
                    if (doc.GetElement(new ElementId(group.Key)) is not { } element)
                    {
                        skipped += group.Count();
                        continue;
                    }

                    // Indice voce + codice come chiave di allineamento.
                    var voci = VoceEpSchemaStorage.ReadVociAsVoceEP(element);
                    foreach (var item in group)
                    {
                        // Both the index and the code must match. If the element's voci were
                        // reordered or removed since loading, the item is skipped rather than
                        // written onto a different voce.
                        if (item.VoceIndex < voci.Count && voci[item.VoceIndex].Codice == item.Codice)
                        {
                            // The lists are copied, so later changes to the item's lists do not
                            // reach the stored voce.
                            voci[item.VoceIndex].SalPercentuali = new List<double>(item.Percentuali);
                            voci[item.VoceIndex].SalDate = new List<DateTime?>(item.Date);
                        }
                        else
                        {
                            skipped++;
                        }
                    }
                    // The element is rewritten even when every item in its group was skipped.
                    VoceEpSchemaStorage.Write(element, voci);
                }
            }
            catch
            {
                tx.RollBack();
                throw;
            }
            tx.Commit();
        }
        return skipped;
    }

    public void RequestAddSal() => Enqueue(AddSal);

    private void AddSal(UIApplication app)
    {
        var doc = ActiveDocOrFail(app);
        if (doc is null) return;
        var phases = SalPhasesStorage.Read(doc);
        // The new phase is named from the current count: with 3 phases it becomes "SAL4".
        phases.Add($"SAL{phases.Count + 1}");
        using (var tx = new Transaction(doc, "Nuova fase SAL"))
        {
            tx.Start();
            try { SalPhasesStorage.Write(doc, phases); }
            catch (Exception ex) { tx.RollBack(); Window?.SetStatus("Impossibile aggiungere la fase SAL: " + ex.Message); return; }
            tx.Commit();
        }
        // Reloading after the commit makes every row pad to the new phase count.
        var (rows, nuove, varianti) = Collect(doc);
        Window?.OnLoaded(rows, nuove, varianti);
    }

    public void RequestShowElements(IReadOnlyCollection<long> elementIds) => Enqueue(app =>
    {
        var doc = ActiveDocOrFail(app);
        if (doc is null) return;
        // IDs of elements deleted since loading are dropped before selecting.
        var ids = elementIds.Select(i => new ElementId(i))
                            .Where(id => doc.GetElement(id) is not null).ToList();
        if (ids.Count == 0) { Window?.SetStatus("Gli elementi delle voci selezionate non esistono piu' nel modello: premi 'Aggiorna'."); return; }
        var uiDoc = app.ActiveUIDocument;
        uiDoc.Selection.SetElementIds(ids);
        // ShowElements puo' sollevare con alcune viste: la selezione resta comunque impostata.
        try { uiDoc.ShowElements(ids); } catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        Window?.SetStatus($"{ids.Count} elemento/i selezionato/i e inquadrato/i nel modello.");
    });

    public void RequestReadSelection() => Enqueue(app =>
    {
        var doc = ActiveDocOrFail(app);
        if (doc is null) return;
        var ids = app.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value).ToList();
        Window?.OnModelSelectionChanged(doc.Title, ids);
    });

    private void Enqueue(Action<UIApplication> action)
    {
        _queue.Enqueue(action);
        // With no Event the action stays queued and runs at the next Raise.
        Event?.Raise();
    }

    private Document? ActiveDocOrFail(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        // Also fails when there is no window, so no action runs without somewhere to report. Only
        // the title is compared.
        if (doc is null || Window is null || doc.Title != Window.DocumentTitle)
        {
            // Documento attivo assente o diverso da quello della finestra.
            Window?.SetStatus($"Il documento attivo non e' piu' '{Window?.DocumentTitle}': riattivalo, oppure chiudi e riapri 'Elenco lavorazioni'.");
            return null;
        }
        return doc;
    }

    /// <summary>Legge dal modello le fasi SAL, le varianti e tutte le voci EP degli elementi.</summary>
    public static (List<ElencoRow> Rows, List<string> Phases, List<Core.Computo.VarianteInfo> Varianti) Collect(Document doc)
    {
        var phases = SalPhasesStorage.Read(doc);
        var varianti = VariantiStorage.Read(doc);
        var rows = new List<ElencoRow>();
        // Senza schema registrato non ci sono voci da leggere: salta la scansione degli elementi.
        if (!VoceEpSchemaStorage.AnySchemaExists())
            return (rows, phases, varianti);

        foreach (var element in ModelElements.WithProjectInfo(doc))
        {
            var voci = VoceEpSchemaStorage.ReadVociAsVoceEP(element);
            // Elements without voci produce no rows.
            if (voci.Count == 0) continue;
            // Niente prefisso [Category]: la colonna Category separata lo mostra gia'.
            var elementLabel = $"#{element.Id.Value} - {element.Category?.Name ?? "N/A"} - {element.Name ?? string.Empty}";
            // i is the row's voce index, which Save later checks together with the code to realign
            // edits.
            for (var i = 0; i < voci.Count; i++)
            {
                var v = voci[i];
                // Allinea lo stato SAL (Percentuali + Date) al numero corrente di fasi.
                while (v.SalPercentuali.Count < phases.Count) v.SalPercentuali.Add(0);
                SalDates.PadTo(v.SalDate, phases.Count);
                // Percentuali arrotondate a interi.
                SalColumns.RoundToIntegers(v.SalPercentuali);
                rows.Add(new ElencoRow(element.Id.Value, i, elementLabel, v, Core.Computo.VarianteInfo.LabelOf(v.Variante, varianti)));
            }
        }
        return (rows, phases, varianti);
    }
}
