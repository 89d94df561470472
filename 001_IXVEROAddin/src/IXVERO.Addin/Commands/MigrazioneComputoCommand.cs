/*
 * Opens a modal migration window with the active project as target and the other open projects as
 * possible sources, and cancels first for a family or a missing active document.
 */
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using IXVERO.Addin.Views;
using Autodesk.Revit.UI;

namespace IXVERO.Addin.Commands;

[Transaction(TransactionMode.Manual)]
public class MigrazioneComputoCommand : LicensedCommand
{
    protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiApp = commandData.Application;
        var target = uiApp.ActiveUIDocument?.Document;
        if (target == null || target.IsFamilyDocument)
        {
            TaskDialog.Show("Migrazione computo", "Rendi attivo il modello aggiornato (un progetto, non una famiglia) e rilancia il comando.");
            return Result.Cancelled;
        }

        // The sources exclude families, linked models and the target itself, so the list may be
        // empty.
        var sources = uiApp.Application.Documents.Cast<Document>()
            .Where(d => !d.IsFamilyDocument && !d.IsLinked && !d.Equals(target))
            .ToList();
        var window = new MigrazioneComputoWindow(target, sources);
        window.ShowDialog();
        return Result.Succeeded;
    }
}
