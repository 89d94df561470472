/*
 * Lets the user set the contractor's discount on the accounting to one general percentage, to
 * per-code percentages, or to off, and saves the result in the document. Run reads the current
 * settings and offers a choice. It then either prompts for one percentage or shows a per-code
 * window fed by CollectRows, and writes the new settings in one transaction. Each branch carries
 * over the values of the mode it does not edit, so switching modes keeps earlier general or
 * per-code percentages.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Revit;
using IXVERO.Addin.Views;
using IXVERO.Core.Computo;

namespace IXVERO.Addin.Commands;

/// <summary>Attiva/aggiorna/disattiva il ribasso offerto dall'impresa applicato alla
/// contabilita' (prezzi unitari nei report SAL).</summary>
[Transaction(TransactionMode.Manual)]
public class AttivaRibassoCommand : LicensedCommand
{
    private const string Titolo = "Ribasso";
    private const string OpzioneGenerale = "Ribasso generale unico";
    private const string OpzioneVoce = "Ribasso per lavorazione";
    private const string OpzioneDisattiva = "Disattiva ribasso";

    protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument.Document;
        var current = RibassoStorage.Read(doc);

        var options = new List<string> { OpzioneGenerale, OpzioneVoce };
        // The disable option is offered only when a discount is currently active.
        if (current.IsActive) options.Add(OpzioneDisattiva);

        var choice = new ChoiceDialog(
            $"Ribasso attuale: {RibassoApplier.Describe(current)}.\n\n" +
            "Come vuoi applicare il ribasso offerto dall'impresa? Il ribasso riduce il prezzo " +
            "unitario di ogni voce (prezzo di listino x (1 - ribasso%)) in 'Esporta Contabilita' e 'Report Voci SAL'.",
            Titolo, options.ToArray());
        if (choice.ShowDialog() != true) return Result.Cancelled;

        RibassoSettings newSettings;
        switch (choice.SelectedOption)
        {
            case OpzioneGenerale:
            {
                // The previous percentage is prefilled only when the general mode is the one in
                // force; with the "0.##" format, 12.5 shows as "12.5" and 10 as "10".
                string initialGenerale = current.Mode == RibassoMode.Generale
                    ? current.GeneralePercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                    : string.Empty;
                var prompt = new PromptDialog(
                    "Percentuale di ribasso da applicare a tutte le voci (0-100):",
                    Titolo,
                    defaultValue: initialGenerale);
                if (prompt.ShowDialog() != true) return Result.Cancelled;

                // Commas become dots before an invariant-culture parse, so "12,5" and "12.5" both
                // give 12.5. Empty input, text that does not parse, or values rejected by
                // IsValidPercent all end the command without saving.
                if (!double.TryParse((prompt.Value ?? string.Empty).Trim().Replace(",", "."),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var percent) || !RibassoApplier.IsValidPercent(percent))
                {
                    TaskDialog.Show(Titolo, "Percentuale non valida: inserisci un numero tra 0 e 100.");
                    return Result.Cancelled;
                }

                // A percentage of exactly 0 is stored as entered but switches the mode to Off.
                newSettings = new RibassoSettings
                {
                    Mode = percent > 0 ? RibassoMode.Generale : RibassoMode.Off,
                    GeneralePercent = percent,
                    PerCodice = current.PerCodice
                };
                break;
            }
            case OpzioneVoce:
            {
                var rows = CollectRows(doc);
                if (rows.Count == 0)
                {
                    TaskDialog.Show(Titolo, "Nessuna voce di elenco prezzi assegnata nel modello. Usa prima il comando 'Assegna Voce EP'.");
                    return Result.Cancelled;
                }

                var dialog = new RibassoPerVoceWindow(rows, current);
                if (dialog.ShowDialog() != true) return Result.Cancelled;

                // An empty result from the per-code window switches the mode to Off, while the
                // stored general percentage is kept.
                newSettings = new RibassoSettings
                {
                    Mode = dialog.Result.Count > 0 ? RibassoMode.PerLavorazione : RibassoMode.Off,
                    GeneralePercent = current.GeneralePercent,
                    PerCodice = dialog.Result
                };
                break;
            }
            default:
                // Reached by the disable option; both the general and the per-code values are
                // kept, so a later activation can start from them.
                newSettings = new RibassoSettings
                {
                    Mode = RibassoMode.Off,
                    GeneralePercent = current.GeneralePercent,
                    PerCodice = current.PerCodice
                };
                break;
        }

        // Settings are written only after every dialog has been confirmed; cancelling at any
        // earlier point returns without changing the document.
        using (var t = new Autodesk.Revit.DB.Transaction(doc, "IXVERO: imposta ribasso"))
        {
            t.Start();
            RibassoStorage.Write(doc, newSettings);
            t.Commit();
        }

        TaskDialog.Show(Titolo, newSettings.IsActive
            ? $"Ribasso attivo: {RibassoApplier.Describe(newSettings)}. Verra' applicato alle prossime esportazioni di contabilita' e ai report SAL."
            : "Ribasso disattivato: la contabilita' usa i prezzi di listino.");
        return Result.Succeeded;
    }

    /// <summary>Voci di elenco prezzi distinte assegnate nel modello, con il prezzo
    /// memorizzato sulla voce.</summary>
    private static List<RibassoRow> CollectRows(Document doc)
    {
        var byCode = new Dictionary<string, RibassoRow>();
        // When this check fails, an empty list is returned without scanning elements, and Run then
        // reports that no item is assigned.
        if (!VoceEpSchemaStorage.AnySchemaExists()) return new List<RibassoRow>();

        foreach (var el in ModelElements.WithProjectInfo(doc))
        {
            foreach (var v in VoceEpSchemaStorage.ReadVoci(el))
            {
                // The first element found with a code supplies the row's description, unit and
                // price; later occurrences of that code are skipped, even if their stored price
                // differs.
                if (byCode.ContainsKey(v.Codice)) continue;
                byCode[v.Codice] = new RibassoRow
                {
                    Codice = v.Codice,
                    Descrizione = v.Descrizione,
                    Um = v.Um,
                    Prezzo = v.Prezzo
                };
            }
        }

        return byCode.Values.ToList();
    }
}
