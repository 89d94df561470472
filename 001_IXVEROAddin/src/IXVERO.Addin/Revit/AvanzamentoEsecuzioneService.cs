using Autodesk.Revit.DB;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Core.Cronoprogramma;
using IXVERO.Core.Trees;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Raccoglie le date di avanzamento (SAL) di tutte le voci assegnate nel documento e le riporta sui nodi del cronoprogramma come DateRangeSet. Sola lettura: niente transazioni.
/// </summary>
public static class AvanzamentoEsecuzioneService
{
    /// <summary>
    /// Every model element plus Project Information contributes. Without any schema, Compute still
    /// runs, with an empty list.
    /// </summary>
    public static Dictionary<string, DateRangeSet> Collect(Document doc, IReadOnlyList<TreeNode> nodes)
    {
        var voci = new List<AvanzamentoVoce>();
        if (VoceEpSchemaStorage.AnySchemaExists())
        {
            foreach (var elem in ModelElements.WithProjectInfo(doc))
            {
                voci.AddRange(VoceEpSchemaStorage.ReadVociAsVoceEP(elem).Select(v => new AvanzamentoVoce(v.Categoria, v.SalPercentuali, v.SalDate)));
            }
        }

        return AvanzamentoEsecuzione.Compute(nodes, voci);
    }
}
