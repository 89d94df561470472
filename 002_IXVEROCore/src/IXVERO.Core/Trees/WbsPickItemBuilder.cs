namespace IXVERO.Core.Trees;

/// <summary>Direzione di spostamento di un nodo tra i suoi fratelli.</summary>
public enum MoveDirection
{
    Up,
    Down
}

/// <summary>
/// Costruisce la lista di scelta di un albero WBS o delle categorie: una voce per nodo,
/// nell'ordine della lista, con codice, profondità e percorso "codice  radice &gt; … &gt; nodo".
/// </summary>
public static class WbsPickItemBuilder
{
    public static List<WbsPickItem> Build(IReadOnlyList<TreeNode> nodes)
    {
        var codes = TreeOperations.ComputeCodes(nodes);
        var depths = TreeOperations.ComputeDepths(nodes);
        var byId = nodes.ToDictionary(n => n.Id, n => n);

        var items = new List<WbsPickItem>();
        foreach (var node in nodes)
        {
            var names = new List<string>();
            var seen = new HashSet<string>();
            for (var current = node; current != null && seen.Add(current.Id);)
            {
                names.Insert(0, current.Name);
                current = !string.IsNullOrEmpty(current.ParentId) && byId.TryGetValue(current.ParentId, out var parent)
                    ? parent
                    : null;
            }

            var breadcrumb = codes[node.Id] + "  " + string.Join(Cronoprogramma.WbsNodeMatcher.Separator, names);
            items.Add(new WbsPickItem(node, codes[node.Id], depths[node.Id], breadcrumb));
        }

        return items;
    }
}
