using IXVERO.Addin.Revit;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Core.Computo;
using IXVERO.Core.Prezzario;
using Autodesk.Revit.DB;

namespace IXVERO.Addin.Reporting;

/// <summary>
/// Raccolta dei dati del modello Revit per il Computo metrico estimativo.
/// </summary>
public static partial class ComputoExportDataCollector
{
    /// <summary>Righe di assegnazione delle voci agli elementi del modello.</summary>
    public static List<AssignmentInput> CollectAssignments(Document doc) =>
        CollectAssignmentsWithElements(doc).Select(x => x.Assignment).ToList();

    /// <summary>
    /// The unit is trimmed and lowercased, and null counts as empty. Any spelling not listed here
    /// is neither area nor volume, so the row gets no deductions.
    /// </summary>
    private static bool IsAreaUm(string um) => (um ?? string.Empty).Trim().ToLowerInvariant() is "mq" or "m2" or "m²";
    private static bool IsVolumeUm(string um) => (um ?? string.Empty).Trim().ToLowerInvariant() is "mc" or "m3" or "m³";
}
