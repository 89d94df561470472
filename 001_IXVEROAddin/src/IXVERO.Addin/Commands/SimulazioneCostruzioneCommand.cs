using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.Revit;
using IXVERO.Addin.Views;

namespace IXVERO.Addin.Commands
{
    /// <summary>
    /// Simulazione della costruzione: apre una finestra modeless collegata a un
    /// gestore di eventi esterni e ne richiede subito il caricamento dei dati.
    /// Finestra unica: se e' gia' aperta viene riportata in primo piano.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SimulazioneCostruzioneCommand : LicensedCommand
    {
        protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Only one window exists at a time. While Current is set, another invocation just
            // brings that window forward and creates no second handler or event.
            if (SimulazioneCostruzioneWindow.Current is SimulazioneCostruzioneWindow existing)
            {
                existing.Activate();
                return Result.Succeeded;
            }

            var handler = new SimulazioneRequestHandler();
            // The handler must own its ExternalEvent and know its window before RequestLoad is
            // called. The load is requested only after Show, so the results have an open window to
            // update.
            handler.Event = ExternalEvent.Create(handler);

            var window = new SimulazioneCostruzioneWindow(handler);
            handler.Window = window;
            window.Show();
            handler.RequestLoad();

            return Result.Succeeded;
        }
    }
}
