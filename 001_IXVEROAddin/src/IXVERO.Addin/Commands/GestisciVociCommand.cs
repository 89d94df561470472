/*
 * Lets the user manage price-list items on elements taken from the current Revit selection or,
 * when nothing is selected, from a saved selection group. When the elements carry several
 * variants, the user also picks one. The elements and the variant go to GestisciVociService.Run,
 * and its returned text decides whether a message box appears.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Revit;
using IXVERO.Addin.Views;
using IXVERO.Core.Computo;
using Autodesk.Revit.UI;

namespace IXVERO.Addin.Commands;

[Transaction(TransactionMode.Manual)]
public class GestisciVociCommand : LicensedCommand
{
    private const string Titolo = "Gestisci voci della selezione";

    protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDoc = commandData.Application.ActiveUIDocument;
        if (uiDoc == null) return Result.Cancelled;
        var doc = uiDoc.Document;

        // Ids that no longer resolve to an element are dropped.
        var selected = uiDoc.Selection.GetElementIds()
            .Select(doc.GetElement).Where(e => e != null).ToList();
        // The group picker is offered only for an empty selection, and it replaces the list
        // through its out parameter.
        if (selected.Count == 0 && !TryPickGroup(doc, out selected)) return Result.Cancelled;
        if (!TryPickVariante(doc, selected, out var variante)) return Result.Cancelled;

        var result = GestisciVociService.Run(doc, selected, variante);
        // The result is shown only when it is neither the cancel marker nor text starting with
        // 'OK'.
        if (result != GestisciVociService.Annullata && !result.StartsWith("OK"))
        {
            MessageBox.Show(result, Titolo);
        }
        return Result.Succeeded;
    }

    private static bool TryPickGroup(Document doc, out List<Element> elements)
    {
        elements = new List<Element>();
        var groups = GruppiSelezioneStorage.Read(doc);
        if (groups.Count == 0)
        {
            MessageBox.Show("Nessun elemento selezionato in Revit. Seleziona uno o piu' elementi e riprova.", Titolo);
            return false;
        }

        var dialog = new ChoiceDialog(
            "Nessun elemento selezionato in Revit. Vuoi gestire le voci di un gruppo di selezione?",
            Titolo,
            groups.Select(g => g.Name).Append("Annulla").ToArray());
        // Closing the dialog, making no choice and picking 'Annulla' all count as a cancel.
        if (dialog.ShowDialog() != true || dialog.SelectedOption == null || dialog.SelectedOption == "Annulla")
        {
            return false;
        }

        // The options were built from the group names, so a match exists, and with repeated names
        // the first group wins.
        var group = groups.First(g => g.Name == dialog.SelectedOption);
        elements = GruppiSelezioneStorage.Resolve(doc, group);
        // A group whose members are all gone from the model resolves to an empty list and is
        // rejected.
        if (elements.Count == 0)
        {
            MessageBox.Show("Il gruppo di selezione non contiene elementi presenti nel modello.", Titolo);
            return false;
        }
        return true;
    }

    // Se gli elementi hanno voci del progetto e di una variante, chiede quali gestire. Se c'e' una
    // sola variante, si gestisce quella.
    private static bool TryPickVariante(Document doc, IReadOnlyList<Element> elements, out int variante)
    {
        var varianti = elements
            .SelectMany(e => VoceEpSchemaStorage.ReadVoci(e)).Select(v => v.Variante)
            .Distinct().OrderBy(v => v).ToList();
        // The variants are sorted ascending, so a single variant is used without asking, and no
        // variants gives 0.
        variante = varianti.Count > 0 ? varianti[0] : 0;
        if (varianti.Count <= 1) return true;

        var nomi = VariantiStorage.Read(doc);
        var etichette = varianti.Select(id => VarianteInfo.LabelOf(id, nomi)).ToList();
        var dialog = new ChoiceDialog("Gli elementi hanno voci del progetto e di varianti. Quali voci vuoi gestire?",
            Titolo, etichette.Append("Annulla").ToArray());
        if (dialog.ShowDialog() != true || dialog.SelectedOption == null || dialog.SelectedOption == "Annulla") return false;
        // The index of the chosen label in etichette matches the variant's index in varianti,
        // because both lists share one order.
        variante = varianti[etichette.IndexOf(dialog.SelectedOption)];
        return true;
    }
}
