using Autodesk.Revit.DB;

namespace IXVERO.Addin.ExtensibleStorage;

/// <summary>
/// ExtensibleStorage DataStorage dell'albero WBS (lo schema resta RevitMCP_WBS_Tree per
/// i file già salvati).
/// </summary>
public static class WbsTreeStorage
{
    /// <summary>
    /// The GUID and name must stay the same as in already saved files. Changing either leaves
    /// stored WBS trees unreadable.
    /// </summary>
    private static readonly Guid SchemaGuid = new("04721df0-07fd-42ba-b23f-6f423b8f1d86");
    private const string SchemaName = "RevitMCP_WBS_Tree";

    /// <summary>Legge i nodi WBS salvati nel Document; vuoto se non c'è.</summary>
    public static List<IXVERO.Core.Trees.TreeNode> Read(Document doc)
        => FlatTreeStorage.Read(doc, SchemaGuid);

    /// <summary>Scrive tutti i nodi WBS, rimpiazzando il blocco precedente.</summary>
    public static void Write(Document doc, IReadOnlyList<IXVERO.Core.Trees.TreeNode> nodes)
        => FlatTreeStorage.Write(doc, SchemaGuid, SchemaName, nodes);
}
