/*
 * Stores a tree of nodes as three parallel string arrays (node ids, parent ids, names) in one
 * Extensible Storage entity on the document's ProjectInformation. The caller supplies the schema
 * GUID and name, so several trees can each have their own schema. Write builds the schema on first
 * use and replaces the whole entity, and Read rebuilds the nodes in array order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using IXVERO.Core.Trees;

namespace IXVERO.Addin.ExtensibleStorage;

public static class FlatTreeStorage
{
    public static List<TreeNode> Read(Document doc, Guid schemaGuid)
    {
        var schema = Schema.Lookup(schemaGuid);
        // A schema not yet registered, or a project with no entity for it, yields an empty list
        // rather than an error.
        if (schema == null) return new List<TreeNode>();
        var entity = doc.ProjectInformation.GetEntity(schema);
        if (!entity.IsValid()) return new List<TreeNode>();
        var ids = entity.Get<IList<string>>(schema.GetField("NodeIds"));
        var parents = entity.Get<IList<string>>(schema.GetField("ParentIds"));
        var names = entity.Get<IList<string>>(schema.GetField("Names"));
        var nodes = new List<TreeNode>();
        // The node count comes from NodeIds alone, so a shorter ParentIds or Names array leaves
        // the missing entries empty.
        for (int i = 0; i < ids.Count; i++)
        {
            var pid = i < parents.Count ? parents[i] : string.Empty;
            var name = i < names.Count ? names[i] : string.Empty;
            // An empty parent id marks a root: ids ["a","b"] with parents ["","a"] give root a and
            // child b under a.
            nodes.Add(new TreeNode(ids[i], string.IsNullOrEmpty(pid) ? null : pid, name));
        }
        return nodes;
    }

    public static void Write(Document doc, Guid schemaGuid, string schemaName, IReadOnlyList<TreeNode> nodes)
    {
        var schema = GetOrCreateSchema(schemaGuid, schemaName);
        var entity = new Entity(schema);
        entity.Set<IList<string>>(schema.GetField("NodeIds"), nodes.Select(n => n.Id).ToList());
        // A null parent is stored as an empty string, which Read turns back into null.
        entity.Set<IList<string>>(schema.GetField("ParentIds"), nodes.Select(n => n.ParentId ?? string.Empty).ToList());
        entity.Set<IList<string>>(schema.GetField("Names"), nodes.Select(n => n.Name).ToList());
        // Replaces any entity of this schema already on ProjectInformation, and like any document
        // change it needs an open transaction.
        doc.ProjectInformation.SetEntity(entity);
    }

    private static Schema GetOrCreateSchema(Guid schemaGuid, string schemaName)
    {
        var existing = Schema.Lookup(schemaGuid);
        if (existing != null) return existing;
        var builder = new SchemaBuilder(schemaGuid);
        builder.SetSchemaName(schemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddArrayField("NodeIds", typeof(string));
        builder.AddArrayField("ParentIds", typeof(string));
        builder.AddArrayField("Names", typeof(string));
        return builder.Finish();
    }
}
