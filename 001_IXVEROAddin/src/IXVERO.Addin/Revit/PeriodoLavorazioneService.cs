using Autodesk.Revit.DB;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Core.Cronoprogramma;
using IXVERO.Core.Trees;

namespace IXVERO.Addin.Revit;

/// <summary>Esito della scrittura del parametro <c>EP-PeriodoLavorazione</c> per tutto il modello.</summary>
public class PeriodoLavorazioneResult
{
    /// <summary>Elementi modello con almeno una voce EP in <c>EP-Voci</c>.</summary>
    public int ElementsWithVoci { get; set; }
    /// <summary>Valori effettivamente scritti/aggiornati nella transazione.</summary>
    public int Written { get; set; }
    /// <summary>Valori vuoti puliti perche' non piu' calcolabili (niente piu' voci, o WBS senza date).</summary>
    public int Cleared { get; set; }
    /// <summary>Elementi il cui parametro non e' scrivibile (assente o readonly): mai tentati.</summary>
    public int NotWritable { get; set; }
    /// <summary>Elementi con voci EP ma senza nessuna categoria WBS risolta nel cronoprogramma.</summary>
    public int WithoutWbs { get; set; }
}

/// <summary>Salva il cronoprogramma e riscrive <c>EP-PeriodoLavorazione</c> su tutti gli elementi
/// del modello, calcolando l'unione delle date dalle categorie WBS di ciascuno. Idempotente: se il
/// valore calcolato e' invariato rispetto a quello gia' scritto, il parametro non viene toccato.</summary>
public static class PeriodoLavorazioneService
{
    public const string ParameterName = "EP-PeriodoLavorazione";

    private static readonly SharedParamDef[] Defs =
    [
        new(ParameterName, "7aa57e9b-25de-4066-82a9-7bb2b489d746", SpecTypeId.String.Text,
            "Periodo previsto per l'esecuzione della lavorazione, dal cronoprogramma di progetto (dal ... al ...; piu' periodi separati da ';')"),
    ];

    public static PeriodoLavorazioneResult SaveAndApply(
        Document doc,
        CronoprogrammaData data,
        IReadOnlyList<TreeNode> nodes)
    {
        // The cronoprogramma and all parameter updates commit together. Any exception rolls both
        // back.
        using var tx = new Transaction(doc, "Cronoprogramma di progetto");
        tx.Start();
        try
        {
            CronoprogrammaStorage.Write(doc, data);
            var result = Apply(doc, data, nodes);
            tx.Commit();
            return result;
        }
        catch
        {
            tx.RollBack();
            throw;
        }
    }

    private static PeriodoLavorazioneResult Apply(
        Document doc,
        CronoprogrammaData data,
        IReadOnlyList<TreeNode> nodes)
    {
        var result = new PeriodoLavorazioneResult();
        if (!VoceEpSchemaStorage.AnySchemaExists())
        {
            // Nessuna voce mai scritta: niente da fare (niente schema = nessun elemento con EP-Voci).
            return result;
        }

        // Calcolo per ogni elemento: unione WBS delle sue voci -> unione date -> stringa da scrivere.
        var toWrite = new List<(Element Element, string Periodo)>();
        var clearOnly = new List<Element>(); // nessuna voce EP ma magari restava un periodo scritto in precedenza
        foreach (var element in ModelElements.WithProjectInfo(doc))
        {
            // ProjectInfo is neither written nor cleared.
            if (element is ProjectInfo)
            {
                continue;
            }

            var voci = VoceEpSchemaStorage.ReadVociAsVoceEP(element);
            if (voci.Count == 0)
            {
                clearOnly.Add(element);
                continue;
            }

            result.ElementsWithVoci++;
            var categories = WbsNodeMatcher.Resolve(nodes, voci.Select(v => v.Categoria));
            // Elements without a resolved WBS are still written, with an empty period. This clears
            // any previously written value.
            if (categories.Count == 0)
            {
                result.WithoutWbs++;
            }

            // Categories with no entry in Periods add nothing. The result is the union of the date
            // sets of the rest.
            var date = DateRangeSet.Empty;
            foreach (var cat in categories)
            {
                if (data.Periods.TryGetValue(cat, out var set))
                {
                    date = date.Union(set);
                }
            }

            toWrite.Add((element, date.Format()));
        }

        // Assicurati che il parametro esista su ogni categoria degli elementi con voci EP.
        var elementCategories = toWrite.Select(x => x.Element.Category)
            .Where(c => c is not null)
            .Distinct()
            .ToList();
        // Binding must come before LookupParameter, or elements of unbound categories return null.
        // Only categories of elements with voci are bound; clearOnly elements rely on an existing
        // binding.
        SharedParameterBinder.EnsureAllBound(doc, elementCategories, Defs);

        foreach (var (element, periodo) in toWrite)
        {
            var param = element.LookupParameter(ParameterName);
            if (param is null || param.IsReadOnly)
            {
                // An empty period on an unwritable parameter needs no write, so it is not counted.
                if (periodo.Length > 0)
                {
                    result.NotWritable++;
                }
                continue;
            }

            // A parameter without a value counts as empty, so an empty computed period causes no
            // Set.
            var current = param.HasValue ? param.AsString() ?? string.Empty : string.Empty;
            if (current != periodo)
            {
                param.Set(periodo);
                if (periodo.Length > 0)
                {
                    result.Written++;
                }
                else
                {
                    // Counted when an element with voci loses its period, for example after its
                    // WBS dates were removed.
                    result.Cleared++;
                }
            }
        }

        // Senza voci EP ma con un valore ancora scritto (es. voci rimosse in precedenza):
        // non lasciare dati stantii sul modello.
        foreach (var element in clearOnly)
        {
            var param = element.LookupParameter(ParameterName);
            if (param is not null && !param.IsReadOnly && param.HasValue && !string.IsNullOrEmpty(param.AsString()))
            {
                param.Set(string.Empty);
                result.Cleared++;
            }
        }

        return result;
    }
}
