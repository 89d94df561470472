using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Revit;
using IXVERO.Addin.Views;

namespace IXVERO.Addin.Commands
{
    /// <summary>
    /// Visualizzazione del modello per fasi: finestra modeless unica collegata
    /// a un gestore di eventi esterni; se e' gia' aperta viene riportata in
    /// primo piano.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class VisualizzazioneModelloCommand : LicensedCommand
    {
        protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Only one window exists at a time. A second invocation reactivates it and creates no
            // new handler or ExternalEvent.
            if (VisualizzazioneModelloWindow.Current is VisualizzazioneModelloWindow existing)
            {
                existing.Activate();
                return Result.Succeeded;
            }

            var handler = new VisualizzazioneRequestHandler();
            handler.Event = ExternalEvent.Create(handler);

            var window = new VisualizzazioneModelloWindow(handler);
            handler.Window = window;
            // Le fasi SAL del documento attivo si caricano subito.
            window.OnPhasesLoaded(SalPhasesStorage.Read(commandData.Application.ActiveUIDocument.Document));
            window.Show();

            return Result.Succeeded;
        }
    }
}
