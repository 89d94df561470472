namespace IXVERO.Core.Trees;

public class TreeNode
{
    public TreeNode(string id, string? parentId, string name)
    {
        Id = id;
        ParentId = parentId;
        Name = name;
    }

    /// <summary>Identificatore stabile e univoco del nodo.</summary>
    public string Id { get; }

    /// <summary>null = radice.</summary>
    public string? ParentId { get; set; }

    public string Name { get; set; }
}

/// <summary>
/// Operazioni sull'albero memorizzato come vettore lineare ordinato.
///
/// Terminologia:
///  - "siblings": nodi con lo stesso ParentId, in ordine di inserimento.
///  - "subtree range": [nodo, ultimo discendente] nel vettore lineare.
///    Poiché i discendenti (transitivi) sono consecutivi, l'intero range
///    va spostato come blocco.
///  - Insert: il nuovo nodo va SUBITO DOPO l'intero range del nodo di riferimento,
///    come figlio del riferimento oppure con il suo stesso parent; senza
///    riferimento nasce come radice ALLA FINE del modello.
/// </summary>
public static class TreeOperations
{
    /// <summary>
    /// Returns -1 when no node has the id. The callers below use the result without checking it.
    /// </summary>
    public static int IndexOf(IReadOnlyList<TreeNode> nodes, string nodeId)
    {
        for (int i = 0; i < nodes.Count; i++)
            if (nodes[i].Id == nodeId) return i;
        return -1;
    }

    /// <summary>
    /// Siblings come out in the order of the linear list. A null parentId selects the roots.
    /// </summary>
    public static List<TreeNode> Children(IReadOnlyList<TreeNode> nodes, string? parentId)
        => nodes.Where(n => n.ParentId == parentId).ToList();

    /// <summary>
    /// True se <paramref name="node"/> è discendente (transitivo) di <paramref name="ancestorId"/>.
    /// La risalita è protetta da un insieme di nodi già visitati, così un ParentId
    /// circolare non la fa girare all'infinito.
    /// </summary>
    private static bool IsDescendant(IReadOnlyDictionary<string, TreeNode> nodesById, TreeNode node, string ancestorId)
    {
        var current = node.ParentId;
        var seen = new HashSet<string>();
        // An empty ParentId ends the walk the same way null does.
        while (!string.IsNullOrEmpty(current))
        {
            if (current == ancestorId) return true;
            // An id seen twice means a cycle, so the walk stops and the answer is false.
            if (!seen.Add(current)) break;
            // A ParentId that matches no node ends the walk, as if a root were reached.
            current = nodesById.TryGetValue(current, out var parent) ? parent.ParentId : null;
        }
        return false;
    }

    /// <summary>Ultimo indice (inclusivo) del range del sottoalbero che inizia a <paramref name="startIndex"/>.</summary>
    private static int SubtreeEndIndex(IReadOnlyList<TreeNode> nodes, int startIndex)
    {
        var rootId = nodes[startIndex].Id;
        // ToDictionary throws on duplicate ids, so every Id in the list must be unique.
        var byId = nodes.ToDictionary(n => n.Id, n => n);
        int end = startIndex;
        for (int i = startIndex + 1; i < nodes.Count; i++)
        {
            // The range ends at the first node that is not a descendant. This holds only if all
            // descendants directly follow their root.
            if (!IsDescendant(byId, nodes[i], rootId)) break;
            end = i;
        }
        return end;
    }

    /// <summary>
    /// Code "1.2.3" tra pari, in ordine di inserimento: ogni nodo aggiunge il suo
    /// numero progressivo al Code del genitore.
    /// </summary>
    public static Dictionary<string, string> ComputeCodes(IReadOnlyList<TreeNode> nodes)
    {
        var counter = new Dictionary<string, int>();
        var codes = new Dictionary<string, string>();
        foreach (var node in nodes)
        {
            // Roots with a null or an empty ParentId share one counter under the empty key.
            var key = node.ParentId ?? string.Empty;
            int next = counter.TryGetValue(key, out var c) ? c + 1 : 1;
            counter[key] = next;
            // The parent's code exists only if the parent appears earlier in the list. Otherwise
            // the child gets a bare top-level number. For example, the third child of a node coded
            // "2" gets "2.3".
            codes[node.Id] = !string.IsNullOrEmpty(node.ParentId) && codes.TryGetValue(node.ParentId, out var parentCode)
                ? $"{parentCode}.{next}"
                : $"{next}";
        }

        return codes;
    }

    /// <summary>
    /// Livello di indentazione di ogni nodo: quanti antenati ha.
    /// La risalita al genitore è protetta da un insieme di id visitati, come in
    /// IsDescendant: senza scudo un ParentId circolare farebbe girare il
    /// contatore all'infinito.
    /// </summary>
    public static Dictionary<string, int> ComputeDepths(IReadOnlyList<TreeNode> nodes)
    {
        var byId = nodes.ToDictionary(n => n.Id, n => n);
        var depths = new Dictionary<string, int>();
        foreach (var node in nodes)
        {
            int d = 0;
            var current = node.ParentId;
            var seen = new HashSet<string>();
            while (!string.IsNullOrEmpty(current))
            {
                // A repeated id means a cycle and stops the count.
                if (!seen.Add(current)) break;
                d++;
                // The level is counted before the lookup, so a ParentId that matches no node still
                // adds one level.
                current = byId.TryGetValue(current, out var parent) ? parent.ParentId : null;
            }

            depths[node.Id] = d;
        }

        return depths;
    }

    /// <summary>
    /// Inserisce un nuovo nodo subito dopo il sottoalbero del riferimento, come suo
    /// figlio o come suo fratello; senza riferimento lo aggiunge in coda come radice.
    /// </summary>
    public static List<TreeNode> AddNode(IReadOnlyList<TreeNode> nodes, string? refNodeId, string name, bool asChild, string newId)
    {
        // Without a reference the new node is appended as a root, whatever asChild says.
        if (refNodeId is null)
        {
            var list = nodes.ToList();
            list.Add(new TreeNode(newId, null, name));
            return list;
        }

        int refIdx = IndexOf(nodes, refNodeId);
        var reference = nodes[refIdx];
        // Inserting after the whole subtree keeps the reference's descendants contiguous. As a
        // child, the new node becomes the reference's last child. As a sibling, it becomes the
        // sibling that directly follows the reference.
        int subEnd = SubtreeEndIndex(nodes, refIdx);
        string? parentId = asChild ? reference.Id : reference.ParentId;

        var result = new List<TreeNode>();
        result.AddRange(nodes.Take(subEnd + 1));
        result.Add(new TreeNode(newId, parentId, name));
        result.AddRange(nodes.Skip(subEnd + 1));
        return result;
    }

    /// <summary>
    /// Cancella un nodo e il suo intero sottoalbero. Restituisce lo stack
    /// risultante e il blocco rimosso (radice e discendenti).
    /// </summary>
    public static (List<TreeNode> NewNodes, List<TreeNode> RemovedBlock) DeleteNode(
        IReadOnlyList<TreeNode> nodes, string nodeId)
    {
        int idx = IndexOf(nodes, nodeId);
        int end = SubtreeEndIndex(nodes, idx);
        // For example, idx 3 and end 5 remove the three nodes at 3, 4 and 5.
        var removed = nodes.Skip(idx).Take(end - idx + 1).ToList();
        var newNodes = nodes.Take(idx).Concat(nodes.Skip(end + 1)).ToList();
        return (newNodes, removed);
    }

    /// <summary>
    /// Rinomina un nodo, senza altre modifiche alla struttura.
    /// </summary>
    public static List<TreeNode> RenameNode(IReadOnlyList<TreeNode> nodes, string nodeId, string newName)
    {
        int idx = IndexOf(nodes, nodeId);
        // The shared TreeNode is changed in place, so the input list sees the new name too. The
        // returned list holds the same node objects.
        nodes[idx].Name = newName;
        return nodes.ToList();
    }

    /// <summary>
    /// Sposta il blocco [nodo, ultimo discendente] di una posizione tra i fratelli
    /// (su/giu), senza toccare la gerarchia. Il blocco occupa un range contiguo
    /// e i discendenti di un nodo sono sempre consecutivi nel vettore lineare:
    /// basta scambiarlo con il sottoalbero del fratello adiacente, senza alcun
    /// ricalcolo.
    /// </summary>
    public static (List<TreeNode> NewNodes, bool Moved) MoveNode(
        IReadOnlyList<TreeNode> nodes, string nodeId, MoveDirection direction)
    {
        int nodeIdx = IndexOf(nodes, nodeId);
        var node = nodes[nodeIdx];
        var siblings = Children(nodes, node.ParentId);
        int sibIdx = siblings.FindIndex(s => s.Id == nodeId);

        // The first sibling cannot move up and the last cannot move down. The result is an
        // unchanged copy with Moved false.
        if (direction == MoveDirection.Up && sibIdx == 0) return (nodes.ToList(), false);
        if (direction == MoveDirection.Down && sibIdx == siblings.Count - 1) return (nodes.ToList(), false);

        int mineStart = nodeIdx;
        int mineEnd = SubtreeEndIndex(nodes, nodeIdx);
        var mine = nodes.Skip(mineStart).Take(mineEnd - mineStart + 1).ToList();

        string otherId = direction == MoveDirection.Up ? siblings[sibIdx - 1].Id : siblings[sibIdx + 1].Id;
        int otherStart = IndexOf(nodes, otherId);
        int otherEnd = SubtreeEndIndex(nodes, otherStart);
        var other = nodes.Skip(otherStart).Take(otherEnd - otherStart + 1).ToList();

        // Adjacent siblings' blocks touch only if the contiguity rule holds. The span then holds
        // exactly the two blocks, and every node outside it is kept in prefix or suffix.
        int spanStart = Math.Min(mineStart, otherStart);
        int spanEnd = Math.Max(mineEnd, otherEnd);
        var prefix = nodes.Take(spanStart).ToList();
        var suffix = nodes.Skip(spanEnd + 1).ToList();

        var newNodes = new List<TreeNode>(nodes.Count);
        newNodes.AddRange(prefix);
        if (direction == MoveDirection.Up)
        {
            newNodes.AddRange(mine);
            newNodes.AddRange(other);
        }
        else
        {
            newNodes.AddRange(other);
            newNodes.AddRange(mine);
        }

        newNodes.AddRange(suffix);
        return (newNodes, true);
    }

    /// <summary>
    /// Indenta il nodo come figlio del fratello che lo precede immediatamente,
    /// portandosi dietro il suo sottoalbero: il blocco in sé è già contiguo,
    /// va solo cambiato il ParentId.
    /// </summary>
    public static (List<TreeNode> NewNodes, bool Indented) IndentNode(IReadOnlyList<TreeNode> nodes, string nodeId)
    {
        int idx = IndexOf(nodes, nodeId);
        var node = nodes[idx];
        var siblings = Children(nodes, node.ParentId);
        int sibIdx = siblings.FindIndex(s => s.Id == nodeId);
        // The first sibling has no preceding sibling to become its parent.
        if (sibIdx == 0) return (nodes.ToList(), false);

        // The preceding sibling's subtree ends right before this node, so the block already sits
        // where that sibling's last child belongs. The node object is changed in place.
        node.ParentId = siblings[sibIdx - 1].Id;
        return (nodes.ToList(), true);
    }

    /// <summary>
    /// Annulla un livello: il blocco [nodo, ultimo discendente] viene estratto
    /// ed inserito appena dopo il sottoalbero del suo genitore. Il parent del
    /// blocco viene promosso al nonno; i discendenti restano consecutivi.
    /// </summary>
    public static (List<TreeNode> NewNodes, bool OutDented) OutdentNode(IReadOnlyList<TreeNode> nodes, string nodeId)
    {
        int idx = IndexOf(nodes, nodeId);
        var node = nodes[idx];
        // A root has no level left to remove.
        if (string.IsNullOrEmpty(node.ParentId)) return (nodes.ToList(), false);

        var byId = nodes.ToDictionary(n => n.Id, n => n);
        // The indexer throws if the ParentId matches no node.
        var parent = byId[node.ParentId];
        string? grandParentId = parent.ParentId;

        int subStart = idx;
        int subEnd = SubtreeEndIndex(nodes, subStart);
        var block = nodes.Skip(subStart).Take(subEnd - subStart + 1).ToList();
        // Only the block's root is re-parented; the descendants keep their ParentId. This changes
        // the shared node object.
        block[0].ParentId = grandParentId;

        // The block is removed before the parent's range is measured; otherwise that range would
        // still include the block.
        var withoutBlock = nodes.Take(subStart).Concat(nodes.Skip(subEnd + 1)).ToList();
        int fatherIdx = IndexOf(withoutBlock, parent.Id);
        int fatherEnd = SubtreeEndIndex(withoutBlock, fatherIdx);

        var result = new List<TreeNode>(nodes.Count);
        // The block lands right after the parent's remaining subtree, as the sibling that follows
        // the parent.
        result.AddRange(withoutBlock.Take(fatherEnd + 1));
        result.AddRange(block);
        result.AddRange(withoutBlock.Skip(fatherEnd + 1));
        return (result, true);
    }
}
