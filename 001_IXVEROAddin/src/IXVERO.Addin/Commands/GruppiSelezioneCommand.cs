/*
 * Opens the selection-groups window modelessly and returns at once.
 */
using Autodesk.Revit.Attributes;
using IXVERO.Addin.Revit;
using IXVERO.Addin.Views;
using Autodesk.Revit.UI;

namespace IXVERO.Addin.Commands;

[Transaction(TransactionMode.Manual)]
public class GruppiSelezioneCommand : LicensedCommand
{
    protected override Result Run(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument.Document;
        var handler = new GruppiSelezioneRequestHandler();
        var external = ExternalEvent.Create(handler);

        // The window gets the handler and its ExternalEvent, and raising that event makes Revit
        // run the handler's Execute where the API can be called.
        var win = new GruppiSelezioneWindow(handler, external, GruppiSelezioneRequestHandler.BuildRows(doc));
        handler.Window = win;
        win.Show();
        return Result.Succeeded;
    }
}
