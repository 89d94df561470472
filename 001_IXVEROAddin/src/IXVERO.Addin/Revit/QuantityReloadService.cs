using Autodesk.Revit.DB;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Core.Computo;

namespace IXVERO.Addin.Revit;

/// <summary>Un elemento il cui importo EP_ImportoTotale (sulle informazioni di progetto, la somma degli EP_ImportoTotale_n) è cambiato con l'aggiornamento delle quantità.</summary>
public class RollupUpdateResult
{
    public long ElementId { get; set; }
    public string Categoria { get; set; } = string.Empty;
    public string Nome { get; set; } = string.Empty;
    public double ImportoPrima { get; set; }
    public double ImportoDopo { get; set; }

    /// <summary>Variazione in euro, al centesimo.</summary>
    public double Delta => Rounding.ToCents(ImportoDopo - ImportoPrima);
}

/// <summary>
/// "Aggiorna quantità": ricalcola dai parametri attuali i totali EP_* di ogni elemento con voci
/// (serve una transazione aperta) e riporta gli elementi il cui importo è cambiato.
/// </summary>
public static class QuantityReloadService
{
    private const string ImportoParam = "EP_ImportoTotale";

    /// <summary>
    /// RollupParamsWriter.Update writes parameters, so the caller must have a transaction open.
    /// </summary>
    public static List<RollupUpdateResult> ReloadAll(Document doc)
    {
        var results = new List<RollupUpdateResult>();
        if (!VoceEpSchemaStorage.AnySchemaExists())
            return results;
        foreach (var el in ModelElements.WithProjectInfo(doc))
        {
            var voci = VoceEpSchemaStorage.ReadVociAsVoceEP(el);
            if (voci.Count == 0)
                continue;
            // The amount is read before and after Update on the same element to measure the
            // change.
            double prima = Importo(el);
            RollupParamsWriter.Update(doc, el, voci);
            var r = new RollupUpdateResult
            {
                ElementId = el.Id.Value, Categoria = el.Category?.Name ?? "N/A", Nome = el.Name ?? string.Empty,
                ImportoPrima = prima, ImportoDopo = Importo(el)
            };
            // Delta is rounded to cents, so changes under half a cent are not reported.
            if (r.Delta != 0)
                results.Add(r);
        }
        return results;
    }

    /// <summary>
    /// On ProjectInfo, EP_ImportoTotale_1, _2 and so on are summed up to the first missing index:
    /// with _1 and _2 present and _3 missing, two values are summed, and any _4 after the gap is
    /// ignored. On other elements a missing or non-Double parameter reads as 0.
    /// </summary>
    private static double Importo(Element el) => el is ProjectInfo
        ? Enumerable.Range(1, int.MaxValue - 1).Select(n => el.LookupParameter($"{ImportoParam}_{n}")).TakeWhile(q => q is not null).Sum(q => q!.AsDouble())
        : el.LookupParameter(ImportoParam) is { StorageType: StorageType.Double } p ? p.AsDouble() : 0.0;
}
