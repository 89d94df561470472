/*
 * Collects the price-item groups from the active document once, then shows the navigation window
 * modelessly, with an ExternalEvent so that the window's later requests run through the handler in
 * Revit's API context.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using IXVERO.Addin.Reporting;
using IXVERO.Addin.Revit;
using IXVERO.Addin.Views;
using Autodesk.Revit.UI;

namespace IXVERO.Addin.Commands;

[Transaction(TransactionMode.Manual)]
public class NavigaVociEPCommand : LicensedCommand
{
    protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument.Document;
        var groups = NavigaVociDataCollector.CollectVoceGroups(doc);

        var handler = new NavigaVociRequestHandler();
        var external = ExternalEvent.Create(handler);
        var win = new NavigaVociWindow(groups, handler, external);
        handler.Window = win;
        win.Show();
        return Result.Succeeded;
    }
}
