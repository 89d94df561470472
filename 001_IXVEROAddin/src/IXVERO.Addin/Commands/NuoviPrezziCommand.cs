/*
 * Collects the new-price rows and variants from the active document and shows them in a modeless
 * window wired to a request handler and its ExternalEvent.
 */
using IXVERO.Addin.Revit;
using IXVERO.Addin.Views;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace IXVERO.Addin.Commands;

// Finestra non modale per i nuovi prezzi creati nel modello: se e' gia' aperta, la riporta in primo
// piano.
[Transaction(TransactionMode.Manual)]
public class NuoviPrezziCommand : LicensedCommand
{
    protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Current holds the open instance, and when it is set no data is collected again.
        var esistente = NuoviPrezziWindow.Current;
        if (esistente != null)
        {
            esistente.Activate();
            return Result.Succeeded;
        }

        var doc = commandData.Application.ActiveUIDocument.Document;
        var (rows, varianti) = NuoviPrezziRequestHandler.Collect(doc);
        if (rows.Count == 0)
        {
            TaskDialog.Show("Nuovi prezzi", "Nel modello non c'e' ancora nessun prezzo creato. Usa 'Crea nuovo prezzo' in 'Assegna Voce EP'.");
            return Result.Cancelled;
        }

        var handler = new NuoviPrezziRequestHandler();
        // The handler keeps its own ExternalEvent, and the window reference is set on it
        // afterwards.
        handler.Event = ExternalEvent.Create(handler);
        // An untitled document shows 'Documento senza nome' as the window caption.
        var win = new NuoviPrezziWindow(rows, varianti, string.IsNullOrEmpty(doc.Title) ? "Documento senza nome" : doc.Title, handler);
        handler.Window = win;
        win.Show();
        return Result.Succeeded;
    }
}
