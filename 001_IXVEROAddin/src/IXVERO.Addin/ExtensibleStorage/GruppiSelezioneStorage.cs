/*
 * Saves named selection groups on ProjectInformation as two parallel string arrays: the group
 * names and, for each group, its element UniqueIds joined by '|'. Read splits each joined string
 * back into a list, and Resolve maps a group's UniqueIds to the elements still present in the
 * document. Write replaces every stored group at once, so callers pass the full list each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace IXVERO.Addin.ExtensibleStorage;

/// <summary>Gruppo nominato di elementi (selezione salvata), identificati per UniqueId.</summary>
public class GruppoSelezione
{
    public string Name { get; set; } = string.Empty;
    public List<string> UniqueIds { get; set; } = new();
}

/// <summary>Gruppi di selezione salvati nell'Extensible Storage del documento: Names e Members sono due
/// array paralleli e Members contiene gli id separati da '|'.</summary>
public static class GruppiSelezioneStorage
{
    /// <summary>
    /// The fixed GUID is what lets Read find the schema that an earlier Write registered.
    /// </summary>
    private static readonly Guid SchemaGuid = new("b7d2e4a9-5c31-4f86-8a0d-6e3f1c9b2d58");
    private const string SchemaName = "IXVERO_GruppiSelezione";
    private const char Sep = '|';

    public static List<GruppoSelezione> Read(Document doc)
    {
        var result = new List<GruppoSelezione>();
        var schema = Schema.Lookup(SchemaGuid);
        // With no registered schema or no entity on the project, there are simply no groups.
        if (schema == null) return result;
        var entity = doc.ProjectInformation.GetEntity(schema);
        if (!entity.IsValid()) return result;
        var names = entity.Get<IList<string>>(schema.GetField("Names"));
        var members = entity.Get<IList<string>>(schema.GetField("Members"));
        // The group count follows Names, and a group without a matching Members entry gets an
        // empty id list.
        for (int i = 0; i < names.Count; i++)
        {
            var ids = i < members.Count ? members[i] : string.Empty;
            // Empty pieces are dropped, so "a||b" gives two ids and an empty string gives none.
            result.Add(new GruppoSelezione
            {
                Name = names[i],
                UniqueIds = ids.Split(new[] { Sep }, StringSplitOptions.RemoveEmptyEntries).ToList(),
            });
        }
        return result;
    }

    public static void Write(Document doc, IReadOnlyList<GruppoSelezione> gruppi)
    {
        // CreateSchema runs only when the lookup finds nothing, so the GUID is registered once per
        // session.
        var schema = Schema.Lookup(SchemaGuid) ?? CreateSchema();
        var entity = new Entity(schema);
        entity.Set<IList<string>>(schema.GetField("Names"), gruppi.Select(g => g.Name).ToList());
        // Each group's ids are flattened into one string, for example ["x","y"] becomes "x|y".
        entity.Set<IList<string>>(schema.GetField("Members"), gruppi.Select(g => string.Join(Sep.ToString(), g.UniqueIds)).ToList());
        doc.ProjectInformation.SetEntity(entity);
    }

    /// <summary>Risolve un gruppo negli elementi presenti nel documento (esclusi quelli cancellati).</summary>
    public static List<Element> Resolve(Document doc, GruppoSelezione gruppo)
    {
        // GetElement with a UniqueId gives null for elements no longer in the document, and those
        // are filtered out.
        return gruppo.UniqueIds.Select(doc.GetElement).Where(e => e != null).ToList();
    }

    private static Schema CreateSchema()
    {
        var sb = new SchemaBuilder(SchemaGuid);
        sb.SetSchemaName(SchemaName);
        sb.SetReadAccessLevel(AccessLevel.Public);
        sb.SetWriteAccessLevel(AccessLevel.Public);
        sb.AddArrayField("Names", typeof(string));
        sb.AddArrayField("Members", typeof(string));
        return sb.Finish();
    }
}
