/*
 * Tests for tree editing in TreeOperations (moving, indenting and outdenting nodes with their
 * subtrees, and recomputing dotted codes), plus the pick-list builder and the matcher that turns
 * code-and-name paths back into node ids. Every test starts from a fresh copy of the same small
 * WBS from Alberi.Wbs. Node order is checked through Alberi.Ordine, so each case states the full
 * resulting order.
 */
using IXVERO.Core.Cronoprogramma;
using IXVERO.Core.Trees;

namespace IXVERO.Tests.Core;

internal static class Alberi
{
    /// <summary>Edificio(1) > [Piano terra(1.1) > Stanza(1.1.1), Piano primo(1.2)]; Esterni(2).</summary>
    public static List<TreeNode> Wbs() => new()
    {
        new("R1", null, "Edificio"), new("A", "R1", "Piano terra"), new("A1", "A", "Stanza"),
        new("B", "R1", "Piano primo"), new("R2", null, "Esterni"),
    };

    /// <summary>
    /// Joins the ids with commas in list order, so a whole reordering can be compared as one
    /// string.
    /// </summary>
    public static string Ordine(IEnumerable<TreeNode> nodi) => string.Join(",", nodi.Select(n => n.Id));
}

public class AlberiTests
{
    /// <summary>
    /// Moving B up and moving A down give the same order, because a move takes the node and its
    /// children past the adjacent sibling's whole subtree. At either end of the siblings the list
    /// comes back unchanged and the flag is false.
    /// </summary>
    [Theory]
    [InlineData("B", MoveDirection.Up, "R1,B,A,A1,R2", true)]   // scambio con il fratello e il suo sottoalbero
    [InlineData("A", MoveDirection.Down, "R1,B,A,A1,R2", true)] // il nodo si porta dietro i figli
    [InlineData("A", MoveDirection.Up, "R1,A,A1,B,R2", false)]  // primo tra i fratelli
    [InlineData("R2", MoveDirection.Down, "R1,A,A1,B,R2", false)] // ultimo tra i fratelli
    public void SpostaNodo_ConSottoalberoFraIFratelli(string id, MoveDirection dir, string ordine, bool spostato)
    {
        var (nodi, moved) = TreeOperations.MoveNode(Alberi.Wbs(), id, dir);

        Assert.Equal(ordine, Alberi.Ordine(nodi));
        Assert.Equal(spostato, moved);
    }

    [Fact]
    public void Indenta_DiventaFiglioDelFratelloPrecedente()
    {
        var nodi = Alberi.Wbs();
        nodi.Add(new("R3", null, "Verde"));

        var (indentati, ok) = TreeOperations.IndentNode(nodi, "R3");

        Assert.True(ok);
        // R3 joins as a third root with code 3. Indenting makes it the last child of its previous
        // sibling R2, so its code becomes 2.1.
        Assert.Equal("2.1", TreeOperations.ComputeCodes(indentati)["R3"]);
        Assert.False(TreeOperations.IndentNode(Alberi.Wbs(), "A").Indented); // primo fratello: niente
    }

    [Fact]
    public void Disindenta_SpostaIlBloccoDopoIlSottoalberoDelGenitore()
    {
        var (nodi, ok) = TreeOperations.OutdentNode(Alberi.Wbs(), "A");

        Assert.True(ok);
        // Outdenting A makes it a root placed right after what remains of R1's subtree, so B moves
        // up under R1. The codes shift: A becomes 2, A1 becomes 2.1, and R2 moves from 2 to 3.
        Assert.Equal("R1,B,A,A1,R2", Alberi.Ordine(nodi));
        var codici = TreeOperations.ComputeCodes(nodi);
        Assert.Equal(("2", "2.1", "3"), (codici["A"], codici["A1"], codici["R2"]));
        Assert.False(TreeOperations.OutdentNode(Alberi.Wbs(), "R1").OutDented); // radice: niente
    }

    [Fact]
    public void ListaDiScelta_CodiceProfonditaEPercorso()
    {
        var items = WbsPickItemBuilder.Build(Alberi.Wbs());

        // Items follow tree order, so index 3 is B. Its breadcrumb is the code, two spaces, then
        // the ancestor names joined by " > ". Depth counts from 0 at the roots.
        Assert.Equal("1.2  Edificio > Piano primo", items[3].Breadcrumb);
        Assert.Equal(("1.1.1", 2), (items[2].Code, items[2].Depth));
    }

    [Fact]
    public void Matcher_PercorsoEsattoOppureSoloNomi()
    {
        var ids = WbsNodeMatcher.Resolve(Alberi.Wbs(), new[]
        {
            "1.2  Edificio > Piano primo",   // percorso esatto
            "7.7  edificio > piano terra",   // codice superato: vale il percorso dei nomi
            "Esterni",                       // solo nomi, senza codice
            "", "9  Inesistente",
        });

        // The outdated "7.7" still resolves to A because the lowercase names match. Empty and
        // unknown entries give no id, and the order of the result is not asserted.
        Assert.Equal(new[] { "A", "B", "R2" }, ids.OrderBy(i => i));
    }
}
