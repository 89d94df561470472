/*
 * Stores the project's variant registry on ProjectInformation as an int array of ids and a string
 * array of names, matched by position. Read pairs them back by index into VarianteInfo records,
 * and Write replaces the whole registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using IXVERO.Core.Computo;

namespace IXVERO.Addin.ExtensibleStorage;

/// <summary>Anagrafica varianti di progetto, salvata in ProjectInformation come due array
/// paralleli (Ids e Names).</summary>
public static class VariantiStorage
{
    private static readonly Guid SchemaGuid = new("3b8f5d27-9a1e-4c60-b2d4-7e1a6f0c9b53");
    private const string SchemaName = "IXVERO_Varianti";

    public static List<VarianteInfo> Read(Document doc)
    {
        var result = new List<VarianteInfo>();
        var schema = Schema.Lookup(SchemaGuid);
        if (schema == null) return result;
        var entity = doc.ProjectInformation.GetEntity(schema);
        if (!entity.IsValid()) return result;
        var ids = entity.Get<IList<int>>(schema.GetField("Ids"));
        var names = entity.Get<IList<string>>(schema.GetField("Names"));
        // Only as many variants as the shorter array are read, so a trailing id with no name is
        // dropped.
        int count = Math.Min(ids.Count, names.Count);
        for (int i = 0; i < count; i++)
            result.Add(new VarianteInfo(ids[i], names[i]));
        return result;
    }

    public static void Write(Document doc, IReadOnlyList<VarianteInfo> varianti)
    {
        // The schema is built only when it is not yet registered in the session.
        var schema = Schema.Lookup(SchemaGuid) ?? CreateSchema();
        var entity = new Entity(schema);
        // Ids and names are written from the same list, so index i of each array belongs to the
        // same variant.
        entity.Set<IList<int>>(schema.GetField("Ids"), varianti.Select(v => v.Id).ToList());
        entity.Set<IList<string>>(schema.GetField("Names"), varianti.Select(v => v.Name).ToList());
        doc.ProjectInformation.SetEntity(entity);
    }

    private static Schema CreateSchema()
    {
        var sb = new SchemaBuilder(SchemaGuid);
        sb.SetSchemaName(SchemaName);
        sb.SetReadAccessLevel(AccessLevel.Public);
        sb.SetWriteAccessLevel(AccessLevel.Public);
        sb.AddArrayField("Ids", typeof(int));
        sb.AddArrayField("Names", typeof(string));
        return sb.Finish();
    }
}
