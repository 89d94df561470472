using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace IXVERO.Core.Computo;

/// <summary>
/// Fonde in UNA sola riga le detrazioni dello stesso tipo di un elemento (aperture o spallette),
/// es. "Spallette: 4 aperture (RVT #…)", sommando le aree arrotondate al centesimo.
///
/// Aperture e spallette restano due righe distinte: ciascun tipo viene fuso solo con sé stesso.
/// </summary>
public static class DeductionMerge
{
    public static List<WindowDeduction> PerElemento(
        IReadOnlyList<WindowDeduction> lines, bool aperture, bool spallette)
    {
        // Copy, so the caller's list is never the one returned, even when nothing is merged.
        var result = new List<WindowDeduction>(lines);
        if (aperture) result = Merge(result, DeductionKind.Apertura, "A detrarre");
        if (spallette) result = Merge(result, DeductionKind.Spallette, "Spallette");
        return result;
    }

    private static List<WindowDeduction> Merge(List<WindowDeduction> lines, DeductionKind kind, string prefix)
    {
        var same = lines.Where(l => l.Kind == kind).ToList();
        // With fewer than two lines of this kind there is nothing to merge and the list comes back
        // unchanged.
        if (same.Count < 2) return lines;

        var ids = same.Select(l => RvtId.Match(l.Label))
            .Where(m => m.Success)
            .Select(m => "#" + m.Groups[1].Value)
            .ToList();

        var merged = new WindowDeduction
        {
            Kind = kind,
            AreaM2 = same.Sum(l => Rounding.ToCents(l.AreaM2)),
            Label = $"{prefix}: {same.Count} aperture" + (ids.Count > 0
                ? " (RVT " + string.Join(", ", ids) + ")"
                : string.Empty),
        };

        // Nel punto in cui stava la prima del blocco, rispetto alle righe di altro tipo.
        var position = lines.IndexOf(same[0]);
        var rest = lines.Where(l => l.Kind != kind).ToList();
        // The insert index counts other-kind lines before the first merged one. Example: [X, A, Y,
        // A] gives index 1, so the result is [X, merged, Y].
        rest.Insert(lines.Take(position).Count(l => l.Kind != kind), merged);
        return rest;
    }

    /// <summary>Id Revit nell'etichetta della destinazione, es. "RVT #374677".</summary>
    private static readonly Regex RvtId = new(@"RVT #(\d+)");
}
