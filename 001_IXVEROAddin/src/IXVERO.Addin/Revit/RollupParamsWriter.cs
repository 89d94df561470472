using Autodesk.Revit.DB;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Reporting;
using IXVERO.Core.Computo;
using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Scrive sull'elemento i parametri riepilogativi EP_* dichiarati da <see cref="EpRollupParameters"/>,
/// ricavati dalle sue voci con <see cref="RollupCalculator"/>: codici, descrizione, U.M., prezzo,
/// importo totale (quantita' misurata x prezzo), prezzario, WBS, area delle aperture detratte e
/// varianti. Sulle informazioni di progetto scrive un gruppo di parametri per voce
/// (<see cref="ProjectGenericVoceWriter"/>). Serve una transazione aperta.
/// </summary>
public static class RollupParamsWriter
{
    /// <summary>Aggiorna i parametri EP_* dell'elemento; senza <paramref name="varianti"/> i nomi
    /// delle varianti si leggono da <see cref="VariantiStorage"/>.</summary>
    public static void Update(Document doc, Element el, IReadOnlyList<VoceEP> voci, IReadOnlyList<VarianteInfo>? varianti = null)
    {
        varianti ??= VariantiStorage.Read(doc);
        var quantita = Quantities(doc, el, voci);
        if (el is ProjectInfo)
        {
            ProjectGenericVoceWriter.Write(doc, el, voci, quantita, varianti);
            return;
        }

        // Elementi che non hanno ancora i parametri (es. modello di destinazione di una migrazione).
        if (el.Category is { } category && el.LookupParameter("EP_ImportoTotale") is null)
            EpRollupParameters.EnsureAll(doc, new[] { category });

        var summary = RollupCalculator.Compute(voci.Select((v, i) => Input(v, quantita[i])).ToList());
        foreach (var (name, value) in Values(summary, VariantNames(voci, varianti)))
            Set(el, name, value);
        Set(el, "EP_AreaDetratta", ElementDimensionReader.GetHostedWindowAreaFt2(doc, el));
    }

    /// <summary>Nomi delle varianti delle voci (il progetto base non compare), separati da virgola.</summary>
    internal static string VariantNames(IEnumerable<VoceEP> voci, IReadOnlyList<VarianteInfo> varianti)
        => string.Join(", ", voci.Select(v => v.Variante).Where(id => id != 0).Distinct().OrderBy(id => id)
            .Select(id => VarianteInfo.LabelOf(id, varianti)));

    internal static RollupInput Input(VoceEP v, double? quantita) => new()
    {
        Codice = v.Codice, DesEstesa = v.DesEstesa, Um = v.Um, Prezzo = v.Prezzo,
        Prezzario = v.Prezzario, Categoria = v.Categoria, Quantita = quantita,
    };

    /// <summary>I parametri del riepilogo (senza l'area detratta) con i loro valori.</summary>
    internal static (string Name, object Value)[] Values(RollupSummary s, string varianti) =>
    [
        ("EP_Codice", s.Codice), ("EP_Descrizione", s.Descrizione), ("EP_UM", s.Um),
        ("EP_PrezzoUnitario", s.Prezzo), ("EP_ImportoTotale", s.ImportoTotale),
        ("EP_Prezzario", s.Prezzario), ("EP_CategoriaWBS", s.Wbs), ("EP_Variante", varianti),
    ];

    /// <summary>Scrive il valore se il parametro c'e', e' scrivibile ed e' del tipo giusto.</summary>
    internal static void Set(Element el, string name, object value)
    {
        var p = el.LookupParameter(name);
        if (p is null || p.IsReadOnly) return;
        if (value is string text && p.StorageType == StorageType.String) p.Set(text);
        else if (value is double number && p.StorageType == StorageType.Double) p.Set(number);
    }

    /// <summary>
    /// Quantita' di ogni voce sull'elemento, misurata come nei rapporti e nella migrazione
    /// (<see cref="VociReportDataCollector.Quantities"/>): quantita' fissa, regola di quantita'
    /// oppure misure dell'elemento con le detrazioni delle aperture della voce.
    /// </summary>
    private static List<double?> Quantities(Document doc, Element el, IReadOnlyList<VoceEP> voci)
        => VociReportDataCollector.Quantities(doc, el, voci.Select(v => new VoceAssignmentRecord
        {
            Codice = v.Codice, Um = v.Um, Prezzo = v.Prezzo, QuantitaFissa = v.QuantitaFissa,
            RegolaQuantita = v.RegolaQuantita, Lato = v.Lato, FaseId = v.FaseId ?? string.Empty,
            Variante = v.Variante, SpalletteMode = v.SpalletteMode, SpalletteTelaioM = v.SpalletteTelaioM,
            SpalletteDavanzale = v.SpalletteDavanzale, DetraiAperture = v.DetraiAperture,
        }).ToList()).Select(q => q.Quantita).ToList();
}
