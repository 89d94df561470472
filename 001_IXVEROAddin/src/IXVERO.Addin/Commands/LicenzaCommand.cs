using Autodesk.Revit.Attributes;
using IXVERO.Addin.Views;
using Autodesk.Revit.UI;

namespace IXVERO.Addin.Commands;

// Apre il pannello Licenza. Lo stesso pannello e' proposto anche dai comandi quando la licenza non
// li consente.
[Transaction(TransactionMode.ReadOnly)]
public class LicenzaCommand : IExternalCommand
{
    /// <summary>
    /// This command does not derive from LicensedCommand, so the panel opens even when no license
    /// allows any command.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        LicenzaWindow.Apri();
        return Result.Succeeded;
    }
}
