/*
 * Records which elements carry graphic overrides in a view. It stores their ElementIds in an
 * entity on that view itself, not on ProjectInformation, so each view keeps its own list. An empty
 * list deletes the view's entity instead of storing nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace IXVERO.Addin.ExtensibleStorage;

/// <summary>Elementi con override grafico nella vista, salvati come ES sulla vista stessa;
/// una lista vuota cancella l'entita'.</summary>
public static class VisualizzazioneOverridesStorage
{
    private static readonly Guid SchemaGuid = new("5c0e9a7d-3f21-4b8e-a6d4-9e1f2b7c4a63");
    private const string SchemaName = "IXVERO_VisualizzazioneOverrides";

    public static List<ElementId> Read(View view)
    {
        var schema = Schema.Lookup(SchemaGuid);
        if (schema == null) return new List<ElementId>();
        var entity = view.GetEntity(schema);
        // A view that never had overrides recorded returns an empty list.
        if (!entity.IsValid()) return new List<ElementId>();
        return entity.Get<IList<ElementId>>(schema.GetField("ElementIds")).ToList();
    }

    public static void Write(View view, IReadOnlyCollection<ElementId> ids)
    {
        // The schema is looked up or built even when the list is empty, because DeleteEntity needs
        // it.
        var schema = GetOrCreateSchema();
        // With zero ids the entity is removed, so a later Read on that view returns an empty list.
        if (ids.Count == 0)
        {
            view.DeleteEntity(schema);
            return;
        }
        var entity = new Entity(schema);
        entity.Set<IList<ElementId>>(schema.GetField("ElementIds"), ids.ToList());
        view.SetEntity(entity);
    }

    private static Schema GetOrCreateSchema()
    {
        var existing = Schema.Lookup(SchemaGuid);
        if (existing != null) return existing;
        var sb = new SchemaBuilder(SchemaGuid);
        sb.SetSchemaName(SchemaName);
        sb.SetReadAccessLevel(AccessLevel.Public);
        sb.SetWriteAccessLevel(AccessLevel.Public);
        sb.AddArrayField("ElementIds", typeof(ElementId));
        return sb.Finish();
    }
}
