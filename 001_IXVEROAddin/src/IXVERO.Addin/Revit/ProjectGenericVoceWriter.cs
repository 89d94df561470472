using Autodesk.Revit.DB;
using IXVERO.Core.Computo;
using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Voci generiche di progetto, assegnate alle informazioni di progetto: per la voce n (da 1) un
/// gruppo di parametri condivisi EP_Codice_n ... EP_Variante_n e EP_Quantita_n, la quantita' fissa
/// della voce (che lo storage delle voci non contiene). I GUID del gruppo n derivano da quelli fissi
/// di <see cref="EpRollupParameters"/>, quindi restano gli stessi in ogni documento.
/// </summary>
public static class ProjectGenericVoceWriter
{
    private static readonly SharedParamDef Quantita = new("EP_Quantita", "5c0e8f3a-71d2-4b6e-9a45-d3f1c8b72e90", SpecTypeId.Number,
        "Quantita' fissa della voce generica di progetto");

    /// <summary>Quantita' fissa della voce generica n. <paramref name="index"/> (da 1); null se manca.</summary>
    public static double? ReadQuantita(Element projectInfo, int index)
    {
        var p = projectInfo.LookupParameter($"{Quantita.Name}_{index}");
        return p is { HasValue: true, StorageType: StorageType.Double } ? p.AsDouble() : null;
    }

    /// <summary>Scrive un gruppo di parametri per voce e svuota i gruppi delle voci non piu' presenti.
    /// Serve una transazione aperta.</summary>
    public static void Write(Document doc, Element projectInfo, IReadOnlyList<VoceEP> voci, IReadOnlyList<double?> quantita, IReadOnlyList<VarianteInfo> varianti)
    {
        if (projectInfo.Category is { } category)
            SharedParameterBinder.EnsureAllBound(doc, new[] { category }, Enumerable.Range(1, voci.Count).SelectMany(DefsFor).ToList());

        for (int i = 0; i < voci.Count; i++)
        {
            var summary = RollupCalculator.Compute(new[] { RollupParamsWriter.Input(voci[i], quantita[i]) });
            var varianteNames = RollupParamsWriter.VariantNames(new[] { voci[i] }, varianti);
            foreach (var (name, value) in Fields(summary, varianteNames, quantita[i] ?? 0.0))
                RollupParamsWriter.Set(projectInfo, $"{name}_{i + 1}", value);
        }

        for (int n = voci.Count + 1; projectInfo.LookupParameter($"EP_Codice_{n}") is not null; n++)
            foreach (var (name, value) in Fields(new RollupSummary(), string.Empty, 0.0))
                RollupParamsWriter.Set(projectInfo, $"{name}_{n}", value);
    }

    private static IEnumerable<(string Name, object Value)> Fields(RollupSummary summary, string varianti, double quantita)
        => RollupParamsWriter.Values(summary, varianti).Append((Quantita.Name, quantita));

    /// <summary>Le definizioni del gruppo n: quelle del riepilogo (senza l'area detratta) e la quantita'.</summary>
    private static IEnumerable<SharedParamDef> DefsFor(int n)
    {
        var names = Fields(new RollupSummary(), string.Empty, 0.0).Select(f => f.Name).ToHashSet();
        return EpRollupParameters.Defs.Append(Quantita).Where(d => names.Contains(d.Name))
            .Select(d => new SharedParamDef($"{d.Name}_{n}", IndexGuid(d.Guid, n), d.Spec,
                $"{d.Description} (voce generica di progetto n. {n})"));
    }

    /// <summary>GUID fisso del parametro n-esimo: quello di base con gli ultimi due byte combinati con n.</summary>
    private static string IndexGuid(string guid, int n)
    {
        var bytes = new Guid(guid).ToByteArray();
        bytes[15] ^= (byte)n;
        bytes[14] ^= (byte)(n >> 8);
        return new Guid(bytes).ToString();
    }
}
