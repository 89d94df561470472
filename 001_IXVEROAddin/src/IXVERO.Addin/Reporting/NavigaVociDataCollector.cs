/*
 * Builds voce groups for browsing the model by price-list entry. Each element with stored voci
 * adds one source item per voce, with a text reference to the element, and VoceGroupBuilder does
 * the grouping.
 */
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Revit;
using IXVERO.Core.Computo;
using IXVERO.Core.Navigazione;
using Autodesk.Revit.DB;

namespace IXVERO.Addin.Reporting;

public static class NavigaVociDataCollector
{
    /// <summary>Gruppi di elementi per voce del prezzario, per la navigazione "Vedi per voce".</summary>
    public static List<VoceGroup> CollectVoceGroups(Document doc)
    {
        // Without a registered schema no element can hold voci, so the model is not scanned.
        if (!VoceEpSchemaStorage.AnySchemaExists())
            return new List<VoceGroup>();
        var varianti = VariantiStorage.Read(doc);
        var sources = new List<VoceGroupSourceItem>();
        foreach (var el in ModelElements.WithProjectInfo(doc))
        {
            var voci = VoceEpSchemaStorage.ReadVoci(el);
            if (voci.Count == 0)
                continue;
            // For element 1234 in Walls named W1 this gives "RVT #1234 - Walls - W1", shared by
            // each of its voci.
            string reference = $"RVT #{el.Id.Value} - {el.Category?.Name ?? "N/A"} - {el.Name ?? string.Empty}";
            foreach (var v in voci)
                sources.Add(new VoceGroupSourceItem
                {
                    ElementId = (int)el.Id.Value, ElementRef = reference,
                    Codice = v.Codice, Descrizione = v.Descrizione, Um = v.Um,
                    Prezzo = v.Prezzo, Categoria = v.Categoria, CategoriaFissa = v.CategoriaFissa,
                    Variante = v.Variante, VarianteLabel = VarianteInfo.LabelOf(v.Variante, varianti)
                });
        }
        return VoceGroupBuilder.Build(sources);
    }
}
