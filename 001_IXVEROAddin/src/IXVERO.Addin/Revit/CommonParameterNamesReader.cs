using Autodesk.Revit.DB;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Restituisce i nomi dei parametri comuni a tutti gli elementi della selezione, ricavati da parametri di istanza e di tipo, esclusi quelli che iniziano con "EP_". Ordinati in modo ordinale.
/// </summary>
public static class CommonParameterNamesReader
{
    public static List<string> GetCommonParameterNames(Document doc, IReadOnlyList<Element> elements)
    {
        // Null means no element processed yet. This keeps it distinct from an intersection that
        // became empty.
        HashSet<string>? common = null;
        foreach (var e in elements)
        {
            var names = new HashSet<string>();
            var type = ElementDimensionReader.GetElementType(doc, e);
            foreach (var target in new[] { e, type })
            {
                if (target == null)
                {
                    continue;
                }

                // If enumeration fails, the names already read for this target are kept and the
                // rest are skipped.
                try
                {
                    foreach (Parameter p in target.Parameters)
                    {
                        var n = SafeName(p);
                        if (!string.IsNullOrEmpty(n) && !n!.StartsWith("EP_"))
                        {
                            names.Add(n);
                        }
                    }
                }
                catch
                {
                    // parametro non leggibile
                }
            }

            // Instance and type names are merged per element, then intersected. For example,
            // {A,B,C} and {B,C,D} give {B,C}.
            common = common == null ? names : new HashSet<string>(common.Intersect(names));
        }

        // An empty selection or no shared name returns an empty list.
        return (common == null || common.Count == 0)
            ? new List<string>()
            : common.OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    private static string? SafeName(Parameter p)
    {
        try
        {
            return p.Definition.Name;
        }
        catch
        {
            return null;
        }
    }
}
