using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Risoluzione delle fasi del progetto Revit per le voci di computo: la fase torna sui fori ospitati
/// (<see cref="ElementDimensionReader"/>) e sulle misure dei locali (<see cref="VoceMeasure"/>).
/// In Revit le fasi sono in ordine cronologico; una fase non piu' nel
/// progetto fa tornare l'ultima fase del progetto.
/// </summary>
public static class PhaseHelper
{
    /// <summary>UniqueId → fase; null per una stringa vuota o un UniqueId obsoleto.</summary>
    public static ElementId? Resolve(Document doc, string? faseUniqueId)
    {
        if (string.IsNullOrEmpty(faseUniqueId))
            return null;
        // The lookup is by UniqueId. An element that is not a Phase also gives null.
        return doc.GetElement(faseUniqueId) is Phase phase ? phase.Id : null;
    }

    /// <summary>Come <see cref="Resolve"/>, ma altrimenti l'ultima fase del progetto.</summary>
    public static ElementId ResolveOrLast(Document doc, string? faseUniqueId)
    {
        var direct = Resolve(doc, faseUniqueId);
        if (direct is not null)
            return direct;
        // doc.Phases is in chronological order, so the last one iterated is the latest. With no
        // phases the result is InvalidElementId.
        var last = ElementId.InvalidElementId;
        foreach (Phase p in doc.Phases)
            last = p.Id;
        return last;
    }

    /// <summary>Fasi del progetto nell'ordine cronologico Revit: UniqueId + nome per scegliere.</summary>
    public static List<(string UniqueId, string Name)> List(Document doc)
    {
        var list = new List<(string UniqueId, string Name)>();
        foreach (Phase phase in doc.Phases)
            list.Add((phase.UniqueId, phase.Name));
        return list;
    }

    /// <summary>L'elemento nasce in una fase precedente o uguale alla fase misurata e non e' gia' demolito prima di essa.</summary>
    public static bool IsPresent(Document doc, Element element, ElementId phaseId)
    {
        // Phase positions are rebuilt on every call.
        var order = new Dictionary<ElementId, int>();
        int i = 0;
        foreach (Phase phase in doc.Phases)
            order[phase.Id] = i++;
        if (!order.TryGetValue(phaseId, out int measuredIndex))
            return true;                          // fase sconosciuta: presente

        var created = element.CreatedPhaseId;
        // An element with no valid creation phase, or one outside the project, is never excluded
        // here.
        if (created != ElementId.InvalidElementId && order.TryGetValue(created, out int c) && c > measuredIndex)
            return false;                         // nasce in una fase successiva
        var demolished = element.DemolishedPhaseId;
        // The check uses <=, so an element demolished in the measured phase already counts as
        // absent.
        if (demolished != ElementId.InvalidElementId && order.TryGetValue(demolished, out int d) && d <= measuredIndex)
            return false;                         // gia' demolito in questa fase
        return true;
    }
}
