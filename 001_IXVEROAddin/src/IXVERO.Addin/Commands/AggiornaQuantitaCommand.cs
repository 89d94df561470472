using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.Revit;
using IXVERO.Addin.Views;

namespace IXVERO.Addin.Commands;

/// <summary>Forza il refresh delle quantita' delle misurazioni delle voci e dei totali per fase dai parametri sorgente.</summary>
[Transaction(TransactionMode.Manual)]
public class AggiornaQuantitaCommand : LicensedCommand
{
    protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument.Document;
        List<RollupUpdateResult> results;
        using (var t = new Autodesk.Revit.DB.Transaction(doc, "Aggiorna quantita' EP"))
        {
            t.Start();
            // ReloadAll changes the model, so it must run inside the open transaction.
            results = QuantityReloadService.ReloadAll(doc);
            t.Commit();
        }

        // The summary opens only after the commit, so the reloaded quantities are already saved
        // when the results are shown.
        new ReloadSummaryWindow(results).ShowDialog();
        return Result.Succeeded;
    }
}
