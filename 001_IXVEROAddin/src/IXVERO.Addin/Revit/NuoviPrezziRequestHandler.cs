/*
 * Runs work requested by a non-modal window inside Revit's API context. Each public Request method
 * queues a closure and raises the external event. When Revit calls Execute, the queue is drained
 * and each closure runs. A closure first checks that the active document is still the one the
 * window was opened on. It then reads storage and hands the result back to the window through its
 * On... callbacks. Collect builds the saved price rows, each with its usage count, plus the
 * variant list.
 */
using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Views;
using IXVERO.Core.Computo;
using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Revit;

/// <summary>External event per la finestra "Nuovi Prezzi": la finestra e' non-modale, quindi tutte
/// le operazioni sul modello passano da una coda + <c>Raise()</c>, eseguite nel contesto API sicuro.</summary>
public class NuoviPrezziRequestHandler : IExternalEventHandler
{
    /// <summary>
    /// Concurrent because Request methods enqueue from the window side while Execute dequeues
    /// inside Revit's handler.
    /// </summary>
    private readonly ConcurrentQueue<Action<UIApplication>> _queue = new();

    public NuoviPrezziWindow? Window { get; set; }
    public ExternalEvent? Event { get; set; }

    public void Execute(UIApplication app)
    {
        // Drains the whole queue in one Execute, running actions in the order they were enqueued.
        while (_queue.TryDequeue(out var action))
        {
            try
            {
                action(app);
            }
            catch (Exception ex)
            {
                // A failing action only sets the status text; the loop goes on with the next
                // queued action.
                Window?.SetStatus("Errore: " + ex.Message);
            }
        }
    }

    public string GetName() => "IXVERO - Nuovi Prezzi";

    public void RequestReadWbsTree() =>
        Enqueue(app =>
        {
            var doc = ActiveDocOrFail(app);
            if (doc is not null)
            {
                Window?.OnWbsTreeLoaded(WbsTreeStorage.Read(doc));
            }
        });

    public void RequestReadCategorieTree() =>
        Enqueue(app =>
        {
            var doc = ActiveDocOrFail(app);
            if (doc is not null)
            {
                Window?.OnCategorieTreeLoaded(CategorieTreeStorage.Read(doc));
            }
        });

    public void RequestReadCommonParams() =>
        Enqueue(app =>
        {
            var doc = ActiveDocOrFail(app);
            if (doc is null)
            {
                return;
            }

            var selectedIds = app.ActiveUIDocument.Selection.GetElementIds();
            // With an empty selection the user gets a message box and the window gets no callback.
            if (selectedIds.Count == 0)
            {
                System.Windows.MessageBox.Show("Seleziona prima uno o piu' elementi in Revit (gli stessi a cui " +
                                "assegnerai il prezzo), poi premi di nuovo 'Scegli parametri...'.",
                    "Parametri nella descrizione della misurazione");
                return;
            }

            var selected = selectedIds.Select(doc.GetElement).ToList();
            var names = CommonParameterNamesReader.GetCommonParameterNames(doc, selected);
            // The first selected element serves as the sample; it exists because the selection
            // count is above zero.
            Window?.OnCommonParamsLoaded(doc, selected[0], names);
        });

    public void RequestAssign(VoceEP voce, int variante) =>
        Enqueue(app =>
        {
            var doc = ActiveDocOrFail(app);
            if (doc is null || Window is null)
            {
                return;
            }

            var message = VoceAssignmentService.Assign(
                doc, app.ActiveUIDocument, voce, Window, variante);
            Window.SetStatus(message);

            // Ricarica: cambia quali prezzi nuovi sono in uso e quali varianti esistono.
            var (rows, variants) = Collect(doc);
            Window.OnReloaded(rows, variants);
        });

    private void Enqueue(Action<UIApplication> action)
    {
        _queue.Enqueue(action);
        // If Event is unset the action stays queued and runs on a later Raise.
        Event?.Raise();
    }

    private Document? ActiveDocOrFail(UIApplication app)
    {
        var doc = app.ActiveUIDocument?.Document;
        // Returns null when there is no active document, no window, or a document title different
        // from the window's, after setting a status message.
        if (doc is null || Window is null || doc.Title != Window.DocumentTitle)
        {
            Window?.SetStatus($"Il documento attivo non e' piu' '{Window?.DocumentTitle}': " +
                              $"riattivalo, oppure chiudi e riapri 'Nuovi Prezzi'.");
            return null;
        }

        return doc;
    }

    /// <summary>Prezzi nuovi salvati nel documento, ciascuno con il numero di voci che lo usano
    /// nel modello, piu' l'elenco delle varianti.</summary>
    public static (List<NuovoPrezzoRow> Rows, List<VarianteInfo> Variants) Collect(Document doc)
    {
        var prices = CustomPricesStorage.Read(doc);
        // One counter per saved price code, compared ordinally; ToDictionary throws if two prices
        // share a Codice.
        var usage = prices.ToDictionary(p => p.Codice, _ => 0, StringComparer.Ordinal);
        // Skips the model scan when there are no saved prices or no voce schema exists.
        if (usage.Count > 0 && VoceEpSchemaStorage.AnySchemaExists())
        {
            foreach (var element in ModelElements.WithProjectInfo(doc))
            {
                foreach (var record in VoceEpSchemaStorage.ReadVoci(element))
                {
                    // Counts records, not elements: an element holding two voci with code "A" adds
                    // 2 to "A".
                    if (usage.ContainsKey(record.Codice))
                    {
                        usage[record.Codice]++;
                    }
                }
            }
        }

        // Rows are sorted by code with ordinal ordering, so "B" comes before "a".
        var rows = prices.OrderBy(p => p.Codice, StringComparer.Ordinal)
            .Select(p => new NuovoPrezzoRow(p, usage[p.Codice])).ToList();
        return (rows, VariantiStorage.Read(doc));
    }
}
