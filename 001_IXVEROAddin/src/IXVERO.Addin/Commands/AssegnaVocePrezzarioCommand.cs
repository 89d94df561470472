/*
 * Opens the window for assigning price-list items without blocking Revit. Requests made from the
 * window go through the handler's ExternalEvent, so they run back inside Revit's API context.
 */
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.Revit;
using IXVERO.Addin.Views;

namespace IXVERO.Addin.Commands;

/// <summary>Apre la finestra per assegnare/rimuovere voci e gestire il prezzario locale.</summary>
[Transaction(TransactionMode.Manual)]
public class AssegnaVocePrezzarioCommand : LicensedCommand
{
    protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var handler = new AssegnaVoceRequestHandler();
        var exEvent = ExternalEvent.Create(handler);
        var window = new AssegnaVoceWindow(handler, exEvent);
        // The handler gets its window reference only after construction, because the window itself
        // needs the handler and event first.
        handler.Window = window;
        window.Show();
        return Result.Succeeded;
    }
}
