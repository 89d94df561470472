using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Views;
using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Bridges the modeless <see cref="SimulazioneCostruzioneWindow"/> (UI thread of its own,
/// not the Revit API) with view changes (which need Revit's API context, triggered
/// through an <see cref="ExternalEvent"/>).
///
/// The window flips its view of the timeline as fast as the user drags the slider — the
/// Revit side must never block on it, and must not fall behind on stale positions either:
/// any queued "apply at position X" is skipped in favour of the most recent one
/// (<see cref="RequestApply"/>), and only one apply per slider posizione can ever be
/// queued/running at a time (<c>_applyQueued</c>, Interlocked).
///
/// Per-element data (<c>_elements</c>) is read on each load request
/// (<see cref="RequestLoad"/>), then each apply only evaluates "at date D -> hidden?" with
/// no further reading of the stored voci — so the slider stays responsive even on large models.
/// </summary>
public class SimulazioneRequestHandler : IExternalEventHandler
{
    /// <summary>
    /// Actions are queued from the window's thread and drained on Revit's thread in Execute, so the
    /// queue has to be concurrent.
    /// </summary>
    private readonly ConcurrentQueue<Action<UIApplication>> _queue = new();

    /// <summary>
    /// Elements hidden by OUR last successful apply — anything else in the view is never
    /// touched. Cleared when the elements are unhidden.
    /// </summary>
    private readonly HashSet<ElementId> _hiddenByUs = new();

    private List<(long Id, DateTime? Completamento)> _elements = new();
    private ElementId? _viewId;

    public SimulazioneCostruzioneWindow? Window { get; set; }
    public ExternalEvent? Event { get; set; }

    public void Execute(UIApplication app)
    {
        // One Raise drains every pending action. A failing action only reports its message; the
        // ones after it still run.
        while (_queue.TryDequeue(out var action))
            try { action(app); }
            catch (Exception ex) { Window?.SetStatus("Errore: " + ex.Message); }
    }

    public string GetName() => "IXVERO - Simulazione costruzione";

    /// <summary>Reads the dated elements of the model and its date range for a fresh UI
    /// slider.</summary>
    public void RequestLoad() => Enqueue(Load);

    /// <summary>Hides (or reveals) elements to match the state at <paramref name="at"/>, for
    /// the active view — coalesced so a fast drag never queues more than one pending apply.</summary>
    public void RequestApply(DateTime at, bool showIncomplete)
    {
        lock (_latestLock) _latest = (at, showIncomplete);
        // Only the first request since the last drain enqueues an apply. Later requests just
        // overwrite _latest, so a fast drag leaves at most one pending apply.
        if (Interlocked.Exchange(ref _applyQueued, 1) == 0)
            Enqueue(app =>
            {
                // The flag is cleared before _latest is read. A request that arrives after this
                // point enqueues a new apply, so the newest position is never dropped.
                Interlocked.Exchange(ref _applyQueued, 0);
                (DateTime at, bool showIncomplete) latest;
                lock (_latestLock) latest = _latest;
                Apply(app, latest.at, latest.showIncomplete);
            });
    }

    public void RequestReset() => Enqueue(app =>
    {
        Document? doc = app.ActiveUIDocument?.Document;
        if (doc is null) return;
        int restored = Unhide(doc);
        Window?.SetStatus(restored == 0 ? "Nessun elemento nascosto da IXVERO da ripristinare." : $"Ripristinati {restored} elementi nella vista.");
    });

    private (DateTime at, bool showIncomplete) _latest;
    private readonly object _latestLock = new();
    private int _applyQueued;

    private void Enqueue(Action<UIApplication> action)
    {
        _queue.Enqueue(action);
        Event?.Raise();
    }

    private void Load(UIApplication app)
    {
        Document? doc = app.ActiveUIDocument?.Document;
        if (doc is null) return;

        var range = Load(doc);
        // Reports the total number of tracked elements and how many of them have a completion
        // date.
        Window?.OnLoaded(range?.Start, range?.End, _elements.Count, _elements.Count(e => e.Completamento is not null));
    }

    /// <summary>Reads the elements with items and their completion date; returns the range of
    /// the model's SAL dates (null when there are none).</summary>
    public (DateTime Start, DateTime End)? Load(Document doc)
    {
        var elements = new List<(long Id, DateTime? Completamento)>();
        var dates = new List<DateTime?>();
        // With no schema in the document nothing is read, so _elements becomes empty.
        if (VoceEpSchemaStorage.AnySchemaExists())
        {
            foreach (Element e in ModelElements.WithProjectInfo(doc))
            {
                var voci = VoceEpSchemaStorage.ReadVoci(e);
                // Elements without voci are not tracked, so Apply never hides them.
                if (voci.Count == 0) continue;

                dates.AddRange(voci.SelectMany(v => v.SalDate));
                DateTime? completamento = ConstructionTimeline.ElementCompletion(
                    voci.Select(v => ((IReadOnlyList<double>)v.SalPercentuali, (IReadOnlyList<DateTime?>)v.SalDate)));
                elements.Add((e.Id.Value, completamento));
            }
        }
        // Replaced as a whole. Apply works only on this snapshot until the next load.
        _elements = elements;
        return ConstructionTimeline.Range(dates);
    }

    private void Apply(UIApplication app, DateTime at, bool showIncomplete)
    {
        Document? doc = app.ActiveUIDocument?.Document;
        View? view = doc?.ActiveView;
        if (doc is null || view is null || view.IsTemplate || view is ViewSheet or ViewSchedule)
        {
            Window?.SetStatus("La vista attiva non consente di nascondere elementi: attiva una pianta, una sezione, un prospetto o una vista 3D.");
            return;
        }

        try { ApplyAt(doc, view, at, showIncomplete); }
        catch (Exception ex)
        {
            Window?.SetStatus("Impossibile aggiornare la vista: " + ex.Message);
            return;
        }

        // Compares dates only, ignoring the time of day: a completion at 14:00 on a day counts as
        // built at 00:00 that same day.
        int built = _elements.Count(e => e.Completamento is DateTime d && d.Date <= at.Date),
            incomplete = _elements.Count(e => e.Completamento is null);
        Window?.OnApplied(at, built, _elements.Count, incomplete, showIncomplete);
    }

    /// <summary>Hides in the view the elements not yet completed at <paramref name="at"/> (and
    /// those without a date when they are not shown), showing again the ones we hid that are
    /// no longer to be hidden. An error rolls the transaction back and reaches the caller.</summary>
    public void ApplyAt(Document doc, View view, DateTime at, bool showIncomplete)
    {
        // _hiddenByUs refers to a single view, so the old view is restored before another view is
        // used.
        if (_viewId is not null && _viewId != view.Id)
            Unhide(doc);
        _viewId = view.Id;

        var hidden = ConstructionTimeline.HiddenAt(_elements, at, !showIncomplete);

        var target = new HashSet<ElementId>();
        foreach (long id in hidden)
        {
            var eid = new ElementId(id);
            var el = doc.GetElement(eid);
            if (el is not null && el.CanBeHidden(view))
                target.Add(eid);
        }

        // Drops ids of deleted elements so they are never passed to HideElements or
        // UnhideElements.
        _hiddenByUs.RemoveWhere(id => doc.GetElement(id) is null);
        // Elements already hidden by other means are left out, so a later restore never reveals
        // them.
        var newlyHidden = target.Where(id => !_hiddenByUs.Contains(id) && !doc.GetElement(id).IsHidden(view)).ToList();
        var newlyVisible = _hiddenByUs.Where(id => !target.Contains(id)).ToList();

        if (newlyHidden.Count > 0 || newlyVisible.Count > 0)
        {
            using var tx = new Transaction(doc, "IXVERO - Simulazione costruzione");
            tx.Start();
            try
            {
                if (newlyHidden.Count > 0)
                    view.HideElements(newlyHidden);
                if (newlyVisible.Count > 0)
                    view.UnhideElements(newlyVisible);
            }
            catch
            {
                tx.RollBack();
                throw;
            }
            tx.Commit();
            // Tracking changes only after a commit. A rollback throws before this point, so
            // _hiddenByUs still matches the view.
            foreach (var id in newlyHidden) _hiddenByUs.Add(id);
            foreach (var id in newlyVisible) _hiddenByUs.Remove(id);
        }
    }

    private int Unhide(Document doc)
    {
        // Counts every tracked id, including ids whose elements were later deleted.
        int n = _hiddenByUs.Count;
        if (n > 0 && _viewId is not null)
        {
            var view = doc.GetElement(_viewId) as View;
            if (view is not null)
            {
                var toRestore = _hiddenByUs.Where(id => doc.GetElement(id) is not null).ToList();
                if (toRestore.Count > 0)
                {
                    using var tx = new Transaction(doc, "IXVERO - Ripristina simulazione");
                    tx.Start();
                    try { view.UnhideElements(toRestore); tx.Commit(); }
                    catch { tx.RollBack(); throw; }
                }
            }
        }
        // Cleared even when the view no longer exists, so no stale state carries over.
        _hiddenByUs.Clear();
        _viewId = null;
        return n;
    }
}
