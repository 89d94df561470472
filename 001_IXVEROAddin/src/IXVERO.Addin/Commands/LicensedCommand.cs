/*
 * Base for the licensed commands. Revit calls Execute, which derives a command key from the class
 * name and asks the license evaluator whether the current state allows that command. It then
 * starts a background license check, and either runs the subclass's Run or shows a blocking dialog
 * that offers the License panel or the website.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.Licenza;
using IXVERO.Addin.Views;
using IXVERO.Core.Licenza;

namespace IXVERO.Addin.Commands;

// Base dei comandi: controlla il piano della licenza prima di eseguire il comando e propone di
// sbloccarlo (sul sito o dal pannello Licenza).
public abstract class LicensedCommand : IExternalCommand
{
    internal const string IndirizzoAbbonamento = "https://licenze.example/abbonamento.html";
    internal const string IndirizzoPrezzi = "https://licenze.example/#prezzi";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var comando = GetType().Name;
        // 'GestisciVociCommand' becomes 'GestisciVoci', and a name without the suffix is used as
        // it is.
        if (comando.EndsWith("Command")) comando = comando[..^"Command".Length];
        var accesso = LicenseEvaluator.Accesso(LicenseManager.Stato, comando);
        // Access is decided on the state read before this background check starts.
        LicenseManager.ControllaInBackground(false);
        if (!accesso.Consentito)
        {
            MostraBlocco(accesso);
            return Result.Cancelled;
        }
        return Run(commandData, ref message, elements);
    }

    // Dialogo (senza icona) con le opzioni: pagina del sito per abbonarsi o elenco piani, pannello
    // Licenza per la chiave.
    private static void MostraBlocco(CommandAccess accesso)
    {
        // The heading names the required plan when there is one, and otherwise it depends on
        // whether a key is stored.
        var dialog = new TaskDialog("Licenza")
        {
            MainInstruction = accesso.PianoRichiesto is { } piano ? $"Comando del piano {PlanCatalog.Nome(piano)}"
                : LicenseManager.Chiave != null ? "Licenza non valida: solo consultazione" : "Licenza necessaria",
            MainContent = accesso.Messaggio,
            CommonButtons = TaskDialogCommonButtons.Close
        };
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Apri il pannello Licenza");
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
            LicenseManager.Chiave == null ? "Vedi i piani sul sito" : "Gestisci l'abbonamento sul sito");

        // Close and any other result do nothing. The second link opens the pricing page when there
        // is no key and the subscription page when there is one.
        switch (dialog.Show())
        {
            case TaskDialogResult.CommandLink1:
                LicenzaWindow.Apri();
                break;
            case TaskDialogResult.CommandLink2:
                ApriSito(LicenseManager.Chiave == null ? IndirizzoPrezzi : IndirizzoAbbonamento);
                break;
        }
    }

    internal static void ApriSito(string indirizzo)
    {
        Process.Start(new ProcessStartInfo(indirizzo) { UseShellExecute = true });
    }

    protected abstract Result Run(ExternalCommandData commandData, ref string message, ElementSet elements);
}
