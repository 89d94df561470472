/*
 * Keeps the ordered list of progress-phase labels as one string array in a ProjectInformation
 * entity; Write creates the schema on first use and replaces the whole list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace IXVERO.Addin.ExtensibleStorage;

/// <summary>Etichette delle fasi di stato di avanzamento, salvate in ProjectInformation come
/// FlatTreeStorage.</summary>
public static class SalPhasesStorage
{
    private static readonly Guid SchemaGuid = new("b7e21c4a-9f3d-4e6b-8a1c-2d5f7e9b3c6a");
    private const string SchemaName = "RevitMCP_SalPhases";

    public static List<string> Read(Document doc)
    {
        var schema = Schema.Lookup(SchemaGuid);
        // With no schema or no entity, the result is an empty list.
        if (schema == null) return new();
        var entity = doc.ProjectInformation.GetEntity(schema);
        if (!entity.IsValid()) return new();
        // Labels come back in the order Write stored them.
        return entity.Get<IList<string>>(schema.GetField("Labels")).ToList();
    }

    public static void Write(Document doc, IReadOnlyList<string> labels)
    {
        var schema = GetOrCreateSchema();
        var entity = new Entity(schema);
        // Replaces any earlier labels entirely and, like any document change, needs an open
        // transaction.
        entity.Set<IList<string>>(schema.GetField("Labels"), labels.ToList());
        doc.ProjectInformation.SetEntity(entity);
    }

    private static Schema GetOrCreateSchema()
    {
        var existing = Schema.Lookup(SchemaGuid);
        if (existing != null) return existing;
        var sb = new SchemaBuilder(SchemaGuid);
        sb.SetSchemaName(SchemaName);
        sb.SetReadAccessLevel(AccessLevel.Public);
        sb.SetWriteAccessLevel(AccessLevel.Public);
        sb.AddArrayField("Labels", typeof(string));
        return sb.Finish();
    }
}
