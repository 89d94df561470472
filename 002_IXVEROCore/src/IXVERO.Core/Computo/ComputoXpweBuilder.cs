using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using IXVERO.Core.Trees;

namespace IXVERO.Core.Computo;

/// <summary>
/// Scrive il computo nel template XPWE: inietta le voci di elenco prezzi (PweElencoPrezzi)
/// e le lavorazioni (PweVociComputo) conservando ogni altro elemento del file.
/// </summary>
public static class ComputoXpweBuilder
{
    private const string NullDate = "30/12/1899";
    private const string WbsRootCu = "{00000000-0000-0000-0000-000000000001}";
    private const string WbsUnassignedCu = "{00000000-0000-0000-0000-000000000002}";
    /// <summary>ID base per nodi WBS/categoria generati (oltre gli ID reali).</summary>
    private const int GeneratedIdBase = 1000;

    /// <summary>
    /// Ritorna (numero di elementi senza quantità netta, importoTotaleCalcolato). structureMode decide
    /// se CODICEWBS riferisce un nodo WBS dell'albero utente ("wbs"), se le voci riferiscono le
    /// categorie utente ("categorie") o se restano vuoti.
    ///
    /// wbsNodes/categorieNodes: snapshot degli alberi utente (BaseDatiWbs/BaseDatiCategorie).
    /// Se forniti, iniettano le entry PweDGWBSItem/DGSuperCategorieItem corrispondenti ai nodi
    /// realmente referenziati, così CODICEWBS/IDSpCat/etc. risolvono davvero.
    /// </summary>
    public static (int SkippedItems, double Total) Build(
        Stream templateStream,
        Stream outputStream,
        IReadOnlyList<AssignmentInput> assignments,
        string structureMode,
        IReadOnlyList<TreeNode>? wbsNodes = null,
        IReadOnlyList<TreeNode>? categorieNodes = null)
    {
        // PreserveWhitespace keeps the template's own formatting inside elements. The template
        // must contain PweElencoPrezzi and PweVociComputo, or First throws.
        var doc = XDocument.Load(templateStream, LoadOptions.PreserveWhitespace);
        var prezzario = doc.Descendants("PweElencoPrezzi").First();
        var computi = doc.Descendants("PweVociComputo").First();

        var groups = AssignmentGrouping.GroupByCodice(assignments);
        var epId = new Dictionary<string, int>();
        int nextEp = 1;
        foreach (var g in groups)
        {
            // EP IDs are 1-based, in the order each codice first appears. Each VCItem's IDEP
            // refers to them.
            epId[g.Voce.Codice] = nextEp;
            prezzario.Add(BuildEpItem(nextEp, g.Voce));
            nextEp++;
        }

        // Modalità WBS: calcola i codici dell'albero utente e indicizza i nodi per codice;
        // l'entry PweDGWBSItem viene creata per ogni nodo referenziato da almeno un VCItem.
        Dictionary<string, string>? wbsCodes = null;
        Dictionary<string, TreeNode>? wbsByCode = null;
        if (structureMode == "wbs" && wbsNodes != null && wbsNodes.Count > 0)
        {
            wbsCodes = TreeOperations.ComputeCodes(wbsNodes);
            // ToDictionary throws if two nodes share a code, and the indexer throws if
            // ComputeCodes left a node id out.
            wbsByCode = wbsNodes.ToDictionary(n => wbsCodes[n.Id], n => n);
        }

        // Modalità categorie: nodi indicizzati per codice e per id.
        Dictionary<string, string>? catCodes = null;
        Dictionary<string, TreeNode>? catByCode = null;
        Dictionary<string, TreeNode>? catById = null;
        if (structureMode == "categorie" && categorieNodes != null && categorieNodes.Count > 0)
        {
            catCodes = TreeOperations.ComputeCodes(categorieNodes);
            catByCode = categorieNodes.ToDictionary(n => catCodes[n.Id], n => n);
            catById = categorieNodes.ToDictionary(n => n.Id, n => n);
        }

        var superCategoriaIds = new Dictionary<string, int>(); // nodeId → ID in PweDGSuperCategorie (IDSpCat)
        var categoriaIds = new Dictionary<string, int>();      // nodeId → ID in PweDGCategorie (IDCat)
        var subCategoriaIds = new Dictionary<string, int>();   // nodeId → ID in PweDGSubCategorie (IDSbCat)
        var usedWbsNodes = new Dictionary<string, TreeNode>(); // nodi WBS effettivamente referenziati (per dedup)
        int nextVc = 1;
        int skippedItems = 0;
        double total = 0.0;
        foreach (var g in groups)
        {
            var v = g.Voce;
            var (misure, qty, skipped) = BuildMisure(g.Items);
            skippedItems += skipped;
            // The total is the sum of the per-voce amounts, each computed from the quantity
            // returned by BuildMisure.
            total += ComputoTotals.VoceAmount(qty, v.Prezzo);

            string wbsCode = "";
            string idSpCat = "";
            string idCat = "";
            string idSbCat = "";

            if (wbsByCode != null)
            {
                // Modalità WBS: CODICEWBS = codice del nodo referenziato dal prefisso della categoria.
                var prefix = ExtractCodePrefix(v.Categoria);
                // CodiceWBS is set only when the category text starts with a code followed by
                // whitespace and that code matches a WBS node. Otherwise it stays empty.
                if (prefix != null && wbsByCode.TryGetValue(prefix, out var n))
                {
                    wbsCode = prefix;
                    // Entries are keyed by code, so each referenced node is written once, however
                    // many voci use it.
                    usedWbsNodes[prefix] = n;
                }
            }
            else if (catByCode != null && catById != null)
            {
                // Modalità Categorie: il prefisso di CategoriaFissa individua la foglia, la cui catena
                // di antenati popola IDSpCat/IDCat/IDSbCat.
                var prefix = ExtractCodePrefix(v.CategoriaFissa);
                if (prefix != null && catByCode.TryGetValue(prefix, out var leafNode))
                {
                    var (lvSp, lvCat, lvSbCat) = ResolveCategoryChain(leafNode, catById);
                    // A node keeps the same ID across all voci. New nodes get 1000, 1001 and so
                    // on, separately for each table.
                    if (lvSp != null) idSpCat = GetOrAssignId(superCategoriaIds, lvSp.Id).ToString(CultureInfo.InvariantCulture);
                    if (lvCat != null) idCat = GetOrAssignId(categoriaIds, lvCat.Id).ToString(CultureInfo.InvariantCulture);
                    if (lvSbCat != null) idSbCat = GetOrAssignId(subCategoriaIds, lvSbCat.Id).ToString(CultureInfo.InvariantCulture);
                }
            }

            var vc = new XElement("VCItem",
                new XAttribute("ID", nextVc),
                new XElement("IDEP", epId[v.Codice]),
                new XElement("Quantita", FmtNum(qty)),
                new XElement("DataMis", NullDate),
                new XElement("Flags", 0),
                new XElement("IDSpCat", idSpCat),
                new XElement("IDCat", idCat),
                new XElement("IDSbCat", idSbCat),
                new XElement("CodiceWBS", wbsCode));
            // PweVCMisure is left out when every item of the voce was skipped.
            if (misure.Count > 0)
                vc.Add(new XElement("PweVCMisure", misure));
            computi.Add(vc);
            nextVc++;
        }

        // Inietta le entry di dizionario delle gerarchie nella sezione corrispondente
        // (rebuild completo: rimuove eventuali entry pre-esistenti per evitare duplicati su re-export).
        if (wbsByCode != null && wbsNodes != null && usedWbsNodes.Count > 0)
            WriteWbsDictionary(doc, wbsNodes, wbsCodes!, usedWbsNodes.Values.ToList());

        // These tables are written whenever category nodes were indexed. Each table is skipped if
        // no ID was assigned to it.
        if (catById != null)
        {
            WriteFlatCategoryTable(doc, "PweDGSuperCategorie", "DGSuperCategorieItem", superCategoriaIds, catById);
            WriteFlatCategoryTable(doc, "PweDGCategorie", "DGCategorieItem", categoriaIds, catById);
            WriteFlatCategoryTable(doc, "PweDGSubCategorie", "DGSubCategorieItem", subCategoriaIds, catById);
        }

        // Serializzazione senza prologo XML e senza a capo aggiunti: solo istruzioni di
        // elaborazione ed elementi top-level.
        var settings = new XmlWriterSettings
        {
            OmitXmlDeclaration = true,
            Encoding = new UTF8Encoding(false),
            NewLineHandling = NewLineHandling.None
        };
        // Only processing instructions and elements at document level are written. Comments and
        // whitespace between them are dropped, and there is no XML declaration, no BOM and no
        // added newlines.
        using (var w = XmlWriter.Create(outputStream, settings))
            foreach (var node in doc.Nodes())
                if (node is XProcessingInstruction || node is XElement)
                    node.WriteTo(w);

        return (skippedItems, total);
    }

    /// <summary>Ottiene l'ID per un nodeId, o lo genera se non ancora assegnato.</summary>
    private static int GetOrAssignId(Dictionary<string, int> table, string nodeId)
    {
        if (table.TryGetValue(nodeId, out var existing)) return existing;
        // For example, the first new node gets 1000 and the third gets 1002. IDs depend on the
        // order in which nodes are first met.
        var id = GeneratedIdBase + table.Count;
        table[nodeId] = id;
        return id;
    }

    /// <summary>
    /// Una riga RGItem per ogni elemento misurato, più una per ogni detrazione e una per
    /// l'eventuale rettifica. Gli elementi senza quantità netta non producono righe e sono contati.
    /// </summary>
    private static (List<XElement> Rows, double Measured, int Skipped) BuildMisure(
        IReadOnlyList<AssignmentInput> items)
    {
        const string IDVV = "-2";

        var rows = new List<XElement>();
        double measured = 0.0;
        int skipped = 0;
        // RGItem IDs restart at 1 for each VCItem.
        int nextVw = 1;

        foreach (var item in items)
        {
            var head = string.IsNullOrEmpty(item.Note)
                ? item.ElementRef
                : $"{item.ElementRef} - {item.Note}";

            var lines = MeasurementRows.Compute(item.Breakdown, item.Complete, item.Deductions);

            // Elemento senza quantità netta: saltato e contato.
            if (lines.Net == null)
            {
                skipped++;
                continue;
            }
            measured += lines.Net.Value;

            var b = item.Breakdown;
            rows.Add(new XElement("RGItem",
                new XAttribute("ID", nextVw++),
                new XElement("IDVV", IDVV),
                new XElement("Descrizione", head),
                new XElement("PartiUguali", FmtNum(b.ParUg)),
                new XElement("Lunghezza", FmtNum(b.Lung)),
                new XElement("Larghezza", FmtNum(b.Larg)),
                new XElement("HPeso", FmtNum(b.HPeso)),
                new XElement("Quantita", FmtNum(lines.Gross)),
                new XElement("Flags", 0)));

            // Una riga per ogni detrazione, con parti uguali -1 e l'area come lunghezza.
            foreach (var deduction in lines.Deductions)
            {
                rows.Add(new XElement("RGItem",
                    new XAttribute("ID", nextVw++),
                    new XElement("IDVV", IDVV),
                    new XElement("Descrizione", deduction.Label),
                    new XElement("PartiUguali", "-1"),
                    new XElement("Lunghezza", FmtNum(deduction.AreaM2)),
                    new XElement("Larghezza", ""),
                    new XElement("HPeso", ""),
                    new XElement("Quantita", FmtNum(deduction.Quantity)),
                    new XElement("Flags", 0)));
            }

            if (lines.Adjustment > 0)
            {
                rows.Add(new XElement("RGItem",
                    new XAttribute("ID", nextVw++),
                    new XElement("IDVV", IDVV),
                    new XElement("Descrizione", "Rettifica: quantita' netta non negativa"),
                    new XElement("PartiUguali", "1"),
                    new XElement("Lunghezza", FmtNum(lines.Adjustment)),
                    new XElement("Larghezza", ""),
                    new XElement("HPeso", ""),
                    new XElement("Quantita", FmtNum(lines.Adjustment)),
                    new XElement("Flags", 0)));
            }
        }

        // Measured sums only the items that have a net quantity.
        return (rows, ComputoTotals.VoceQuantity(new[] { measured }), skipped);
    }

    private static XElement BuildEpItem(int id, AssignmentInput v) => new(
        "EPItem",
        new XAttribute("ID", id),
        new XElement("TipoEP", 0),
        new XElement("Tariffa", v.Codice),
        new XElement("Articolo", v.Codice),
        new XElement("DesRidotta", v.Descrizione),
        new XElement("DesEstesa", v.Descrizione),
        new XElement("DesBreve", ""),
        new XElement("UnMisura", v.Um),
        new XElement("Prezzo1", FmtNum(v.Prezzo)),
        new XElement("Prezzo2", 0), new XElement("Prezzo3", 0), new XElement("Prezzo4", 0), new XElement("Prezzo5", 0),
        new XElement("IDSpCap", 1), new XElement("IDCap", 0), new XElement("IDSbCap", 0),
        new XElement("CodiceWBSCAP", ""),
        new XElement("Flags", 0), new XElement("Data", NullDate), new XElement("AdrInternet", ""),
        new XElement("IncSIC", 0), new XElement("IncMDO", 0), new XElement("IncMAT", 0), new XElement("IncATTR", 0),
        new XElement("TagBIM", ""), new XElement("TOL", ""),
        new XElement("PweEPAnalisi"));

    /// <summary>
    /// Serializza l'albero WBS utente dentro PweDGWBS. Rimuove eventuali nodi pre-esistenti
    /// e crea un item per ogni nodo referenziato e per ogni suo antenato, con CU/CUParent
    /// derivati dagli id dei nodi ("{id}").
    /// </summary>
    private static void WriteWbsDictionary(
        XDocument doc,
        IReadOnlyList<TreeNode> wbsNodes,
        IReadOnlyDictionary<string, string> codes,
        IReadOnlyList<TreeNode> usedLeaves)
    {
        // Insieme degli id che devono esistere nel dizionario: ogni usedLeaf + suoi antenati.
        var byId = wbsNodes.ToDictionary(n => n.Id);
        var needed = new Dictionary<string, TreeNode>();
        foreach (var leaf in usedLeaves)
        {
            var cur = leaf;
            var visited = new HashSet<string>();
            // The visited set stops the climb if ParentId forms a cycle, and a parent missing from
            // byId ends it too.
            while (visited.Add(cur.Id))
            {
                needed[cur.Id] = cur;
                if (string.IsNullOrEmpty(cur.ParentId) || !byId.TryGetValue(cur.ParentId, out var parent)) break;
                cur = parent;
            }
        }

        var section = doc.Descendants("PweDGWBS").First();
        // The section is rebuilt from scratch, so exporting over a template that already holds WBS
        // items does not duplicate them.
        section.RemoveNodes();
        section.Add(new XElement("DGWBSAttiva", -1));

        // Root della gerarchia: UUID fisso, nessun antenato.
        section.Add(new XElement("DGWBSItem",
            new XAttribute("ID", GeneratedIdBase),
            new XElement("CU", WbsRootCu),
            new XElement("CUParent", ""),
            new XElement("TITOLO", "WBS"),
            new XElement("CODICE", ""),
            new XElement("CodiceExt", "")));

        // Voce fissa "<NON assegnata>" sotto il root.
        section.Add(new XElement("DGWBSItem",
            new XAttribute("ID", 1001),
            new XElement("CU", WbsUnassignedCu),
            new XElement("CUParent", WbsRootCu),
            new XElement("TITOLO", "<NON assegnata>"),
            new XElement("CODICE", ""),
            new XElement("CodiceExt", "")));

        // Item registrati in ordine CRESCENTE di profondità, ciascuno sotto il proprio
        // CUParent, preservando l'ordine ancestor-first (root → ... → leaf).
        int nextId = 1002;
        // Ordering by depth puts every parent before its children. IDs 1000 and 1001 belong to the
        // fixed root and "<NON assegnata>" entries, so nodes start at 1002.
        foreach (var node in needed.Values.OrderBy(n => CountAncestors(n, byId)))
        {
            var cu = ToCu(node.Id);
            // Top-level nodes hang under the fixed root CU.
            var parentCu = string.IsNullOrEmpty(node.ParentId)
                ? WbsRootCu
                : ToCu(node.ParentId);

            section.Add(new XElement("DGWBSItem",
                new XAttribute("ID", nextId++),
                new XElement("CU", cu),
                new XElement("CUParent", parentCu),
                new XElement("TITOLO", node.Name),
                new XElement("CODICE", codes[node.Id]),
                new XElement("CodiceExt", "")));
        }
    }

    private static int CountAncestors(TreeNode node, IReadOnlyDictionary<string, TreeNode> byId)
    {
        int n = 0;
        var pid = node.ParentId;
        var visited = new HashSet<string>();
        while (!string.IsNullOrEmpty(pid) && visited.Add(pid))
        {
            n++;
            // A parent id not found in byId still counts as one level, and then the climb stops.
            pid = byId.TryGetValue(pid, out var p) ? p.ParentId : null;
        }
        return n;
    }

    /// <summary>
    /// Materializza una categoria (Super/Cat/Sub) come item in PweDGSuperCategorie /
    /// PweDGCategorie / PweDGSubCategorie, in ordine di ID. DesSintetica dal nome del nodo,
    /// gli altri campi a valori fissi.
    /// </summary>
    private static void WriteFlatCategoryTable(
        XDocument doc,
        string containerTag,
        string itemTag,
        IReadOnlyDictionary<string, int> assignedIds,
        IReadOnlyDictionary<string, TreeNode> byId)
    {
        // With no assigned IDs, the template's section is left as it is.
        if (assignedIds.Count == 0) return;
        var section = doc.Descendants(containerTag).First();
        section.RemoveNodes();
        // Items are ordered by ID, which is the order in which nodes were first referenced.
        foreach (var kv in assignedIds.OrderBy(kv => kv.Value))
        {
            var n = byId[kv.Key];
            section.Add(new XElement(itemTag,
                new XAttribute("ID", kv.Value),
                new XElement("DesSintetica", n.Name),
                new XElement("DesEstesa", ""),
                new XElement("DataInit", NullDate),
                new XElement("Durata", 0),
                new XElement("CodFase", ""),
                new XElement("Percentuale", 0),
                new XElement("Codice", "")));
        }
    }

    /// <summary>
    /// Estrae il codice numerico prefisso (es. "1.2.3") seguito da uno spazio all'inizio di un
    /// breadcrumb. Null se assente o malformato.
    /// </summary>
    private static string? ExtractCodePrefix(string breadcrumb)
    {
        if (string.IsNullOrEmpty(breadcrumb)) return null;
        // Whitespace must follow the code directly. "1.2 Muri" gives "1.2", while "1.2" on its own
        // gives null.
        var m = System.Text.RegularExpressions.Regex.Match(breadcrumb, @"^([\d]+(?:\.[\d]+)*)\s");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Risolve la catena (Super, Cat, Sub) salendo da leaf fino alla radice: dopo l'inversione
    /// il primo nodo diventa SuperCategoria, il secondo Categoria, il terzo SubCategoria.
    /// </summary>
    private static (TreeNode? Sp, TreeNode? Cat, TreeNode? SbCat) ResolveCategoryChain(
        TreeNode leaf,
        IReadOnlyDictionary<string, TreeNode> byId)
    {
        var chain = new List<TreeNode>();
        var cur = leaf;
        var visited = new HashSet<string>();
        while (visited.Add(cur.Id))
        {
            chain.Add(cur);
            if (string.IsNullOrEmpty(cur.ParentId) || !byId.TryGetValue(cur.ParentId, out var parent)) break;
            cur = parent;
        }
        chain.Reverse(); // root first
        // Tiene al più 3 livelli (SuperCategoria/Categoria/SubCategoria); se la
        // catena è più lunga ne tiene gli ULTIMI 3, ovvero i più specifici.
        if (chain.Count > 3) chain = chain.Skip(chain.Count - 3).ToList();
        var sp = chain.Count >= 1 ? chain[0] : null;
        var c = chain.Count >= 2 ? chain[1] : null;
        var sb = chain.Count >= 3 ? chain[2] : null;
        return (sp, c, sb);
    }

    /// <summary>Conversione del <c>nodeId</c> <c>"110"</c> nel formato CU <c>"{110}"</c>.</summary>
    private static string ToCu(string id) =>
        id.StartsWith("{", StringComparison.Ordinal) ? id : "{" + id + "}";

    private static string FmtNum(double? v) =>
        v?.ToString("0.####################", CultureInfo.InvariantCulture) ?? "";
}
