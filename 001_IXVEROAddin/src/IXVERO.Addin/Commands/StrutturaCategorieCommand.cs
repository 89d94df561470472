/*
 * Opens the category-structure window for the active document as a modal dialog and returns
 * Succeeded however the window is closed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.Views;

namespace IXVERO.Addin.Commands
{
    /// <summary>
    /// Manual transaction mode lets the window start its own transactions on the document.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class StrutturaCategorieCommand : LicensedCommand
    {
        protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            var window = new StrutturaCategorieWindow(doc);
            window.ShowDialog();
            return Result.Succeeded;
        }
    }
}
