/*
 * Asks which part of the estimate to include when the document has variants. It reads the variants
 * from storage and maps the entry picked in the dialog back to a VarianteScope. Without variants
 * it returns the full scope and shows nothing.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Core.Computo;

namespace IXVERO.Addin.Views;

/// <summary>
/// Sceglie quali varianti includere
/// nei prezzari comparativi.
/// </summary>
public static class VarianteScopeChooser
{
    private const string OpzioneIntero = "Computo intero (progetto e varianti)";
    private const string OpzioneProgetto = "Solo progetto (senza varianti)";

    /// <summary>
    /// False se l'utente chiude senza scegliere. Senza varianti non
    /// resta nulla da decidere: si usa l'intero.
    /// </summary>
    public static bool TryChoose(Document doc, string title, out VarianteScope scope)
    {
        // The out value is set first, so it is Intero both on the no-variant path and when the
        // user cancels.
        scope = VarianteScope.Intero;
        var varianti = VariantiStorage.Read(doc);
        if (varianti.Count == 0)
        {
            return true;
        }

        var opzioni = new List<string> { OpzioneIntero, OpzioneProgetto };
        foreach (var v in varianti)
        {
            opzioni.Add("Solo " + v.Name);
        }

        var dialog = new ChoiceDialog(
            "Nel progetto ci sono delle varianti. Quali voci vuoi includere?",
            title, opzioni.ToArray());
        if (dialog.ShowDialog() != true || dialog.SelectedOption == null)
        {
            return false;
        }

        // Options are positional: 0 is the full estimate, 1 is project only, and from 2 on each
        // entry matches varianti at index minus 2. With two variants, picking the fourth entry
        // (idx 3) selects varianti[1].
        int idx = opzioni.IndexOf(dialog.SelectedOption);
        scope = idx == 0 ? VarianteScope.Intero
            : idx == 1 ? VarianteScope.SoloProgetto
            : VarianteScope.Solo(varianti[idx - 2].Id, varianti[idx - 2].Name);
        return true;
    }
}
