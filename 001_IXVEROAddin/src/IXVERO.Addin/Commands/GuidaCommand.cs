using System.Diagnostics;
using System.IO;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace IXVERO.Addin.Commands;

// Non serve alcuna finestra: apre il manuale (pacchetto) come pagina nel browser. Transazione in sola
// lettura: nessuna modifica al modello.
[Transaction(TransactionMode.ReadOnly)]
public class GuidaCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
        var path = Path.Combine(assemblyDir, "Guida.html");
        if (!File.Exists(path))
        {
            TaskDialog.Show("Guida IXVERO", "File della guida non trovato accanto all'add-in.");
            return Result.Cancelled;
        }
        // UseShellExecute = true makes the shell open the HTML file with the default handler
        // instead of trying to run it as an executable.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return Result.Succeeded;
    }
}
