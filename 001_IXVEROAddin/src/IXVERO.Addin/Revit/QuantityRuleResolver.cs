using Autodesk.Revit.DB;
using IXVERO.Core.Computo;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Quantità di un elemento per una voce secondo la sua regola di quantità o, se la voce non ne ha,
/// secondo la regola storica di progetto del suo codice; misure lette da <see cref="ElementMeasuresReader"/>.
/// </summary>
public static class QuantityRuleResolver
{
    /// <summary>
    /// False se nessuna regola vale per la voce (si usa la misura standard). Con una regola:
    /// <paramref name="quantity"/> è il valore calcolato (null se la misura di base manca) e
    /// <paramref name="description"/> la formula leggibile.
    /// </summary>
    public static bool TryResolve(Document doc, Element el, QuantityRule? rule, string codice, string um,
        IReadOnlyDictionary<string, QuantityRule> legacyRules, out double? quantity, out string description,
        int lato = 0, string? faseId = null)
    {
        if (rule == null && !legacyRules.TryGetValue(codice ?? string.Empty, out rule))
        {
            quantity = null;
            description = string.Empty;
            return false;
        }
        var measures = ElementMeasuresReader.Read(doc, el,
            rule.Base == QuantityBase.Parametro ? rule.ParamName : null, lato, faseId);
        quantity = rule.Compute(measures);
        description = rule.Describe(measures, um);
        return true;
    }
}
