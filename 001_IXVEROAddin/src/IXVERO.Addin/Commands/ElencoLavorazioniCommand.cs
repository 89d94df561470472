/*
 * Keeps at most one modeless summary window: a second call brings the open one to the front.
 * Otherwise it wires a handler and its ExternalEvent so the window can later send requests back
 * into Revit. The first data load runs here, while the command still has API access.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.Revit;
using IXVERO.Addin.Views;

namespace IXVERO.Addin.Commands;

/// <summary>Finestra non modale "Elenco Lavorazioni" con il riepilogo aggregato per voce di
/// capitolato.</summary>
[Transaction(TransactionMode.Manual)]
public class ElencoLavorazioniCommand : LicensedCommand
{
    protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Returning early here avoids creating a second handler, event and window.
        var existing = ElencoLavorazioniWindow.Current;
        if (existing != null)
        {
            existing.Activate();
            return Result.Succeeded;
        }

        var doc = commandData.Application.ActiveUIDocument.Document;

        var handler = new ElencoLavorazioniRequestHandler();
        handler.Event = ExternalEvent.Create(handler);
        var window = new ElencoLavorazioniWindow(handler, doc.Title);
        handler.Window = window;

        var (rows, phases, varianti) = ElencoLavorazioniRequestHandler.Collect(doc);
        // Data is handed over before Show, so the window opens already filled.
        window.OnLoaded(rows, phases, varianti);
        window.Show();
        return Result.Succeeded;
    }
}
