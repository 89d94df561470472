namespace IXVERO.Core.Trees;

/// <summary>
/// Entry of a WBS picking list: a WBS node together with its code, its
/// indentation level and the path of its ancestors.
/// </summary>
public class WbsPickItem
{
    public WbsPickItem(TreeNode node, string code, int depth, string breadcrumb)
    {
        Node = node;
        Code = code;
        Depth = depth;
        Breadcrumb = breadcrumb;
    }

    public TreeNode Node { get; }

    public string Code { get; }

    public int Depth { get; }

    /// <summary>Path of the node's ancestors, shown next to the picked node.</summary>
    public string Breadcrumb { get; }

    /// <summary>
    /// Four spaces per level, then the code, two spaces and the node name. For example, depth 2 and
    /// code "1.3" give eight spaces, "1.3", two spaces, then the name.
    /// </summary>
    public string Name => new string(' ', Depth * 4) + Code + "  " + Node.Name;
}
