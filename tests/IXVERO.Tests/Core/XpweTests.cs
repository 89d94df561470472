/*
 * Tests reading and writing XPWE XML. XpweParser reads price-list items from a file.
 * ComputoXpweBuilder fills an empty XPWE template with the price list, the computo items and,
 * depending on the mode, the WBS or category dictionaries. Inputs are built with the helpers Voce
 * and Build, and results are checked by reading the output back as XML.
 */
using System.Xml.Linq;
using IXVERO.Core.Computo;
using IXVERO.Core.Prezzario;
using IXVERO.Core.Trees;

namespace IXVERO.Tests.Core;

public class XpweTests
{
    /// <summary>
    /// XpweParser.Parse reads from a path, so the items are wrapped in the minimal document
    /// structure and written to a temp file. The file is deleted even if parsing throws.
    /// </summary>
    private static List<VoceEP> ParseTesto(string epItems)
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, $"<PweDocumento><PweMisurazioni><PweElencoPrezzi>{epItems}</PweElencoPrezzi></PweMisurazioni></PweDocumento>");
            return XpweParser.Parse(path);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Parser_LeggeCodiceDescrizioneUmPrezzo()
    {
        // Tariffa has surrounding spaces to show that the code is trimmed. IncMDO feeds
        // IncidenzaManodopera.
        var voci = ParseTesto("<EPItem ID=\"1\"><Tariffa> A.01 </Tariffa><DesRidotta>Muratura</DesRidotta><DesEstesa>Muratura in laterizio</DesEstesa>" +
                              "<UnMisura>mq</UnMisura><Prezzo1>12.5</Prezzo1><IncMDO>30.25</IncMDO></EPItem>");

        var v = Assert.Single(voci);
        Assert.Equal(("A.01", "Muratura", "Muratura in laterizio", "mq", 12.5, 30.25),
            (v.Codice, v.DesRidotta, v.DesEstesa, v.Um, v.Prezzo, v.IncidenzaManodopera));
    }

    [Fact]
    public void Parser_SaltaVociSenzaUm_PrezzoConVirgolaVaZero()
    {
        // The second item has no UnMisura and is dropped. The first has a price with a comma
        // decimal.
        var voci = ParseTesto("<EPItem><Tariffa>B.01</Tariffa><DesRidotta>Scavo</DesRidotta><UnMisura>mc</UnMisura><Prezzo1>12,50</Prezzo1></EPItem>" +
                              "<EPItem><Tariffa>C.01</Tariffa><Prezzo1>3</Prezzo1></EPItem>");

        var v = Assert.Single(voci);
        Assert.Equal("B.01", v.Codice);
        // "12,50" is not read as a number here, so the price falls to 0 rather than becoming 12.5
        // or 1250.
        Assert.Equal(0.0, v.Prezzo);
        Assert.Equal("Scavo", v.DesEstesa); // senza DesEstesa vale la ridotta
    }

    /// <summary>
    /// An empty skeleton holding every section the builder fills: the category dictionaries, the
    /// WBS, the price list and the computo items.
    /// </summary>
    private const string Template =
        "<PweDocumento><PweDatiGenerali><PweDGCapitoliCategorie><PweDGSuperCategorie/><PweDGCategorie/><PweDGSubCategorie/></PweDGCapitoliCategorie>" +
        "<PweDGWBS/></PweDatiGenerali><PweMisurazioni><PweElencoPrezzi/><PweVociComputo/></PweMisurazioni></PweDocumento>";

    /// <summary>
    /// The element quantity is ParUg × Lung. Setting Complete to false marks an element with no net
    /// quantity.
    /// </summary>
    private static AssignmentInput Voce(string codice, double prezzo, double parUg, double lung, bool complete = true) => new()
    {
        Codice = codice, Descrizione = "Voce " + codice, Um = "mq", Prezzo = prezzo, ElementRef = "RVT #1",
        Breakdown = new QuantityBreakdown { ParUg = parUg, Lung = lung }, Complete = complete,
    };

    /// <summary>
    /// Returns the builder's skipped count and total, plus the written document. The output stream
    /// is rewound before loading because writing leaves it at the end.
    /// </summary>
    private static (int Skipped, double Total, XDocument Out) Build(IReadOnlyList<AssignmentInput> voci, string mode = "",
        IReadOnlyList<TreeNode>? wbs = null, IReadOnlyList<TreeNode>? cat = null)
    {
        using var input = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Template));
        using var output = new MemoryStream();
        var (skipped, total) = ComputoXpweBuilder.Build(input, output, voci, mode, wbs, cat);
        output.Position = 0;
        return (skipped, total, XDocument.Load(output));
    }

    [Fact]
    public void Computo_RaggruppaPerCodiceConDetrazioniETotalePerVoce()
    {
        var muro = Voce("A.01", 10, 1, 12);
        muro.Deductions.Add(new WindowDeduction { Label = "Finestra (RVT #10)", AreaM2 = 1.5, Kind = DeductionKind.Apertura });
        // There are two A.01 elements and one B.02. The two A.01 elements share one price-list
        // entry and one computo item.
        var voci = new[] { muro, Voce("A.01", 10, 2, 2.5), Voce("B.02", 3.333, 1, 3) };

        var (skipped, total, doc) = Build(voci);

        Assert.Equal(0, skipped);
        // A.01: (12 - 1.5 + 5) x 10 = 155; B.02: 3 x 3.333 = 9.999 -> 10.00
        Assert.Equal(165.0, total);
        // ComputoTotals.Total over (code, quantity, price) triples, with the deduction already
        // netted (12 − 1.5 = 10.5), must give the same 165.
        Assert.Equal(ComputoTotals.Total(new (string, double?, double)[] { ("A.01", 10.5, 10), ("A.01", 5, 10), ("B.02", 3, 3.333) }), total);
        // Price-list entries follow the order in which codes first appear.
        Assert.Equal(new[] { "A.01", "B.02" }, doc.Descendants("EPItem").Select(e => (string)e.Element("Tariffa")!));
        var vc = doc.Descendants("VCItem").ToList();
        Assert.Equal(new[] { "15.5", "3" }, vc.Select(e => (string)e.Element("Quantita")!));
        // IDEP points to each item's price-list entry by its position, starting at 1.
        Assert.Equal(new[] { "1", "2" }, vc.Select(e => (string)e.Element("IDEP")!));
        var righe = vc[0].Descendants("RGItem").ToList();
        // Each element line becomes a measurement row: 1 × 12, then the opening as −1.5, then 2 ×
        // 2.5 = 5.
        Assert.Equal(new[] { "12", "-1.5", "5" }, righe.Select(r => (string)r.Element("Quantita")!));
        // The deduction row carries −1 in PartiUguali as well as its negative quantity.
        Assert.Equal("-1", (string)righe[1].Element("PartiUguali")!);
    }

    [Fact]
    public void Computo_ModoWbs_CodiceWbsEDizionarioDeiNodiUsati()
    {
        var nodi = Alberi.Wbs();
        var voce = Voce("A.01", 10, 1, 2);
        // Categoria holds a pick-list path. In "wbs" mode it resolves to node B, code 1.2.
        voce.Categoria = "1.2  Edificio > Piano primo";
        var vuota = Voce("A.01", 10, 1, 2, complete: false);

        var (skipped, total, doc) = Build(new[] { voce, vuota }, "wbs", wbs: nodi);

        // Only the complete element is measured: 1 × 2 × 10 = 20.
        Assert.Equal(1, skipped); // l'elemento senza quantita' netta viene contato e non misurato
        Assert.Equal(20.0, total);
        Assert.Equal("1.2", (string)doc.Descendants("VCItem").Single().Element("CodiceWBS")!);
        var items = doc.Descendants("DGWBSItem").ToList();
        // The WBS dictionary opens with a root item and an unassigned item. It then holds only the
        // used node B and its ancestor R1; A, A1 and R2 are left out.
        Assert.Equal(new[] { "WBS", "<NON assegnata>", "Edificio", "Piano primo" }, items.Select(i => (string)i.Element("TITOLO")!));
        // CUParent names the parent by its id in braces.
        Assert.Equal(("1.2", "{R1}"), ((string)items[3].Element("CODICE")!, (string)items[3].Element("CUParent")!));
    }

    [Fact]
    public void Computo_ModoCategorie_TieneGliUltimiTreLivelli()
    {
        var nodi = new List<TreeNode> { new("a", null, "Lotto"), new("b", "a", "Edificio"), new("c", "b", "Strutture"), new("d", "c", "Pilastri") };
        var voce = Voce("A.01", 10, 1, 2);
        // The fixed category path has four levels, one more than the three fields (super, normal
        // and sub category) can hold.
        voce.CategoriaFissa = "1.1.1.1  Lotto > Edificio > Strutture > Pilastri";

        var (_, _, doc) = Build(new[] { voce }, "categorie", cat: nodi);

        var vc = doc.Descendants("VCItem").Single();
        // Each category field points to id 1000. Each dictionary holds a single entry, named from
        // the last three levels, so the top level "Lotto" is dropped.
        Assert.Equal(new[] { "1000", "1000", "1000" }, new[] { "IDSpCat", "IDCat", "IDSbCat" }.Select(n => (string)vc.Element(n)!));
        Assert.Equal(new[] { "Edificio", "Strutture", "Pilastri" },
            new[] { "DGSuperCategorieItem", "DGCategorieItem", "DGSubCategorieItem" }
                .Select(n => (string)doc.Descendants(n).Single().Element("DesSintetica")!));
    }
}
