using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.Reporting;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Views;
using IXVERO.Core.Prezzario;
using IXVERO.Core.Visualizzazione;

namespace IXVERO.Addin.Revit;

/// <summary>What "Applica alla vista" did: how many model elements were coloured (per
/// class, so the dialog can say "12 in esecuzione, 30 da iniziare") and how many could
/// not take an override (pinned, in a group, or otherwise protected).</summary>
public sealed class VisualizzazioneResult
{
    public string ViewName { get; set; } = string.Empty;
    /// <summary>Class key -> number of elements coloured with it.</summary>
    public Dictionary<string, int> PerClasse { get; } = new(StringComparer.Ordinal);
    public int Colorati => PerClasse.Values.Sum();
    public int NonModificabili { get; set; }
    public int Rimossi { get; set; }
}

/// <summary>
/// Bridges the modeless <see cref="VisualizzazioneModelloWindow"/> with the Revit API (same
/// pattern as <see cref="SimulazioneRequestHandler"/>). Colours the ACTIVE VIEW: every model
/// element is classified by a pure rule (<see cref="VisualizzazioneClassifier"/>) and given
/// per-element graphic overrides. The elements coloured are remembered per view
/// (<see cref="VisualizzazioneOverridesStorage"/>): re-applying first clears them, and
/// "Ripristina" clears exactly those and erases the record.
/// </summary>
public class VisualizzazioneRequestHandler : IExternalEventHandler
{
    private readonly ConcurrentQueue<Action<UIApplication>> _queue = new();

    public VisualizzazioneModelloWindow? Window { get; set; }
    public ExternalEvent? Event { get; set; }

    public void Execute(UIApplication app)
    {
        while (_queue.TryDequeue(out var action))
            try { action(app); }
            catch (Exception ex) { Window?.SetStatus("Errore: " + ex.Message); }
    }

    public string GetName() => "IXVERO - Visualizzazione Modello";

    /// <summary>The process / progress-date set of the model, to fill the dialog's dropdowns.</summary>
    public void RequestLoadPhases() => Enqueue(app =>
    {
        Document? doc = app.ActiveUIDocument?.Document;
        if (doc is null) return;
        Window?.OnPhasesLoaded(SalPhasesStorage.Read(doc));
        Window?.OnVariantiLoaded(VariantiStorage.Read(doc));
    });

    /// <summary>Colour the active view by <paramref name="criterio"/> (overwrites any
    /// previous Visualizzazione Modello colouring of that view; other graphic settings
    /// are left alone).</summary>
    public void RequestApply(VisualizzazioneCriterio criterio, VisualizzazioneSettings settings) => Enqueue(app =>
    {
        Document? doc = app.ActiveUIDocument?.Document;
        View? view = doc?.ActiveView;
        if (doc is null || view is null || !CanOverride(view))
        {
            Window?.SetStatus("La vista attiva non consente sostituzioni grafiche (es. tavola, abaco, legenda): attiva una pianta, una sezione, un prospetto o una vista 3D.");
            return;
        }
        Window?.OnApplied(criterio, Apply(doc, view, criterio, settings));
    });

    /// <summary>Colours the view by the criterion, after clearing IXVERO's previous colouring,
    /// and records the coloured elements on the view (own transaction).</summary>
    public static VisualizzazioneResult Apply(Document doc, View view, VisualizzazioneCriterio criterio, VisualizzazioneSettings settings)
    {
        var phases = SalPhasesStorage.Read(doc);
        // Only these criteria compute progress from amounts and SAL percentages. The others
        // classify on the number of voci and the variants alone.
        bool perVoce = criterio is VisualizzazioneCriterio.SalPrevalente or VisualizzazioneCriterio.Completati
            or VisualizzazioneCriterio.Percentuale;
        bool schemaExists = VoceEpSchemaStorage.AnySchemaExists();
        // The solid fill a per-element graphic override needs to become a visible colour.
        FillPatternElement? solidFill = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
        var result = new VisualizzazioneResult { ViewName = view.Name };
        using var tx = new Transaction(doc, "IXVERO - Visualizzazione Modello");
        tx.Start();
        // First: tidy previous colouring of this view (tracked elements) — a full reset keeps
        // the "re-apply" semantics equal to a clean pass.
        result.Rimossi = ClearTracked(doc, view);
        var coloured = new List<ElementId>();
        foreach (var element in ModelElementsInView(doc, view))
        {
            // The assigned voci are read under every criterion: the variants below need them.
            var voci = schemaExists ? VoceEpSchemaStorage.ReadVoci(element) : new List<VoceAssignmentRecord>();
            ElementState state;
            if (perVoce && voci.Count > 0)
            {
                var importi = VociReportDataCollector.Quantities(doc, element, voci);
                // Relies on importi lining up with voci by index, one entry per voce.
                var progressi = voci.Select((v, i) => new VoceProgress(importi[i].Importo, v.SalPercentuali)).ToList();
                state = ElementProgress.Compute(progressi, phases.Count);
            }
            else
            {
                state = new ElementState { NumeroVoci = voci.Count };
            }

            // Variants are recorded under every criterion.
            state.Varianti = voci.Select(v => v.Variante).Distinct().OrderBy(n => n).ToList();

            var color = VisualizzazioneClassifier.Classify(criterio, state, settings);
            // A null colour leaves the element uncoloured and keeps it out of the record.
            if (color is null) continue;
            try
            {
                view.SetElementOverrides(element.Id, BuildOverride(color, solidFill));
                coloured.Add(element.Id);
                // Counts per class key. The first element of a class starts its count at 1.
                result.PerClasse[color.ClassKey] = result.PerClasse.TryGetValue(color.ClassKey, out int c) ? c + 1 : 1;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { result.NonModificabili++; }   // pinned / grouped / protected element
        }
        // The record is overwritten with this pass's ids only. Ids cleared above but not
        // recoloured drop out of it.
        VisualizzazioneOverridesStorage.Write(view, coloured);
        tx.Commit();
        return result;
    }

    /// <summary>"Ripristina": clear the overrides this add-in set on the active view — only
    /// its own, the designer's other graphics are untouched.</summary>
    public void RequestReset() => Enqueue(app =>
    {
        Document? doc = app.ActiveUIDocument?.Document;
        View? view = doc?.ActiveView;
        if (doc is null || view is null || !CanOverride(view))
        {
            Window?.SetStatus("La vista attiva non consente sostituzioni grafiche: non c'e' nulla da ripristinare.");
            return;
        }
        int restored = Reset(doc, view);
        Window?.SetStatus(restored == 0
            ? "Nessuna sostituzione di IXVERO nella vista '" + view.Name + "'."
            : $"Ripristinati {restored} elementi nella vista '{view.Name}' (tolte solo le sostituzioni messe da IXVERO).");
    });

    /// <summary>Clears from the view the overrides IXVERO set and erases their record; returns
    /// how many elements were restored.</summary>
    public static int Reset(Document doc, View view)
    {
        using var tx = new Transaction(doc, "IXVERO - Ripristina visualizzazione");
        tx.Start();
        int restored = ClearTracked(doc, view);
        // Writing an empty list is how the record is erased.
        VisualizzazioneOverridesStorage.Write(view, Array.Empty<ElementId>());   // record erased
        tx.Commit();
        return restored;
    }

    private void Enqueue(Action<UIApplication> action)
    {
        _queue.Enqueue(action);
        Event?.Raise();
    }

    private static bool CanOverride(View view) =>
        !view.IsTemplate && view is not ViewSheet and not ViewSchedule && view.AreGraphicsOverridesAllowed();

    /// <summary>Clear the per-element overrides this add-in set on the view (the tracked
    /// elements only) — returns how many elements were cleared. Runs inside the caller's
    /// transaction.</summary>
    private static int ClearTracked(Document doc, View view)
    {
        int cleared = 0;
        foreach (var id in VisualizzazioneOverridesStorage.Read(view))
        {
            // Deleted elements are skipped and not counted as restored.
            if (doc.GetElement(id) is null) continue;   // deleted since
            try
            {
                // Default settings remove every per-element override on that element, not only the
                // colour set here.
                view.SetElementOverrides(id, new OverrideGraphicSettings());
                cleared++;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
        }
        return cleared;
    }

    /// <summary>Model elements visible in the view that may carry a per-element graphic
    /// override: model categories, not view-specific, no import/link instances.</summary>
    private static IEnumerable<Element> ModelElementsInView(Document doc, View view) =>
        new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().Where(e =>
            e.Category is { } cat && cat.CategoryType == CategoryType.Model
            && !e.ViewSpecific
            && e is not ImportInstance and not RevitLinkInstance);

    private static OverrideGraphicSettings BuildOverride(ElementColor c, FillPatternElement? solidFill)
    {
        var color = new Autodesk.Revit.DB.Color(c.R, c.G, c.B);
        var ogs = new OverrideGraphicSettings();
        if (solidFill is not null)
        {
            // The fill pattern must be SOLID (foreground) for the colour to show, on both
            // surface and cut.
            ogs.SetSurfaceForegroundPatternId(solidFill.Id);
            ogs.SetSurfaceForegroundPatternColor(color);
            ogs.SetSurfaceForegroundPatternVisible(true);
            ogs.SetCutForegroundPatternId(solidFill.Id);
            ogs.SetCutForegroundPatternColor(color);
            ogs.SetCutForegroundPatternVisible(true);
        }
        // Transparency is applied even without a solid fill.
        ogs.SetSurfaceTransparency(c.Transparency);
        return ogs;
    }
}
