/*
 * Exports the model's price-list assignments as an accounting file, either XPWE built from a
 * template or XLSX, after a chain of modal choices. The data flows from the collected assignments
 * through a variant-scope filter, the stored discount (ribasso), the chosen SAL phase adjustment
 * and an optional deduction merge. One of two builders then writes the file and returns the
 * unmatched-measurement count and the total. Any dialog closed without confirmation, and any step
 * that leaves nothing to export, returns Cancelled.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using IXVERO.Addin.Reporting;
using IXVERO.Addin.Views;
using IXVERO.Core.Computo;
using Autodesk.Revit.UI;

namespace IXVERO.Addin.Commands;

[Transaction(TransactionMode.Manual)]
public class EsportaContabilitaCommand : LicensedCommand
{
    protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument.Document;
        // Each item pairs an assignment with its element, and only the Assignment part is used
        // from here on.
        var items = ComputoExportDataCollector.CollectAssignmentsWithElements(doc);
        if (items.Count == 0)
        {
            TaskDialog.Show("Esporta Contabilita", "Nessuna voce di elenco prezzi assegnata nel modello. Usa prima il comando 'Assegna Voce EP'.");
            return Result.Cancelled;
        }

        if (!VarianteScopeChooser.TryChoose(doc, "Esporta Contabilita", out var scope)) return Result.Cancelled;
        // The filter on the assignment's Variante runs before the SAL and discount steps, so a
        // scope with no items stops here with its own message.
        items = items.Where(x => scope.Includes(x.Assignment.Variante)).ToList();
        if (items.Count == 0)
        {
            TaskDialog.Show("Esporta Contabilita", $"Nessuna voce assegnata per: {scope.Description}.");
            return Result.Cancelled;
        }
        // The suffix only marks partial scopes in the suggested file name: the full scope adds
        // nothing, and any other adds '_' plus the file-safe description.
        var suffix = scope.IsAll ? string.Empty : "_" + scope.FileSafeDescription;

        var sals = Addin.ExtensibleStorage.SalPhasesStorage.Read(doc);
        if (sals.Count == 0)
        {
            TaskDialog.Show("Esporta Contabilita", "Non e' ancora stata definita nessuna fase SAL (Stato Avanzamento Lavori). " +
                "Apri 'Assegna Voce EP' > 'Gestisci voci della selezione', crea almeno una fase con '+ Nuovo SAL' " +
                "e assegna le percentuali di completamento alle voci, poi ripeti l'esportazione.");
            return Result.Cancelled;
        }

        // The overall option comes first, ahead of the phase names, and is recognised later by
        // comparing the selected text with the same literal.
        var choices = new List<string> { "Complessiva (tutti i SAL)" };
        choices.AddRange(sals);
        var salDialog = new ChoiceDialog("Vuoi esportare la contabilita' complessiva (la percentuale totale raggiunta finora, " +
            "somma di tutte le fasi SAL) oppure solo l'avanzamento di un singolo SAL (solo la percentuale " +
            "attribuita a quella specifica fase)?",
            "Esporta Contabilita", choices.ToArray());
        if (salDialog.ShowDialog() != true) return Result.Cancelled;

        var chosenSal = salDialog.SelectedOption;
        // The overall option maps to a null index, meaning all phases, while a phase maps to its
        // position in sals: picking the second stored phase gives 1.
        int? targetSalIndex = chosenSal == "Complessiva (tutti i SAL)" ? null : sals.IndexOf(chosenSal);
        var salDescription = chosenSal == "Complessiva (tutti i SAL)" ? "SAL complessivo" : chosenSal;

        var ribasso = Addin.ExtensibleStorage.RibassoStorage.Read(doc);
        // The discount is applied to the bare assignments first. The SAL adjustment then works on
        // the discounted list, tagged with the phase name or 'SAL complessivo'.
        var assignmentData = Core.Computo.SalExportAdjuster.Apply(
            Core.Computo.RibassoApplier.Apply(items.Select(x => x.Assignment).ToList(), ribasso),
            targetSalIndex, salDescription);
        // An empty adjusted list is reported as no item having a completion percentage above zero
        // for the chosen option.
        if (assignmentData.Count == 0)
        {
            TaskDialog.Show("Esporta Contabilita", $"Nessuna voce ha una percentuale di completamento maggiore di zero per '{chosenSal}'. Assegna le percentuali in 'Gestisci voci della selezione', poi ripeti l'esportazione.");
            return Result.Cancelled;
        }

        var structureDialog = new ChoiceDialog(
            "Vuoi strutturare la contabilita' raggruppandola per sezioni secondo la Struttura WBS (albero libero) " +
            "o la Struttura Categorie (Supercategoria/Categoria/Sottocategoria)? Le voci senza la classificazione " +
            "scelta finiranno in una sezione a parte, in fondo. " +
            "Scegli 'Nessuna' per l'ordine attuale (solo raggruppate per tariffa, senza sezioni).",
            "Esporta Contabilita",
            "Struttura WBS", "Struttura Categorie", "Nessuna");
        if (structureDialog.ShowDialog() != true) return Result.Cancelled;
        // The builders take the structure as a key: 'wbs', 'categorie', or null for 'Nessuna',
        // which keeps the grouping by price code only.
        var structure = structureDialog.SelectedOption switch
        {
            "Struttura WBS" => "wbs",
            "Struttura Categorie" => "categorie",
            _ => null
        };

        // The merge step receives the same list that is later counted and written, so whatever it
        // does to that list carries into the export, and false cancels.
        if (!DeductionMergeChooser.TryApply(assignmentData, "Esporta Contabilita")) return Result.Cancelled;

        var formatDialog = new ChoiceDialog(
            "In che formato vuoi salvare la contabilita'?\n\n" +
            "Formato XPWE (.xpwe): per importarla in un programma di computo, preservando la Struttura WBS/Categorie.\n" +
            "Formato Excel (.xlsx): per consultarla o modificarla a mano; la struttura compare come righe di sezione.",
            "Esporta Contabilita",
            "Formato XPWE (.xpwe)", "Formato Excel (.xlsx)");
        if (formatDialog.ShowDialog() != true) return Result.Cancelled;
        bool isXpwe = formatDialog.SelectedOption == "Formato XPWE (.xpwe)";

        // XPWE parte sempre dal template nella cartella dell'add-in.
        string? templatePath = null;
        if (isXpwe)
        {
            // The template is looked up beside the executing assembly and checked before the save
            // dialog, so a missing template stops the command before any file name is asked for.
            templatePath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!, "ComputoTemplate.xpwe");
            if (!File.Exists(templatePath))
            {
                TaskDialog.Show("Esporta Contabilita", "Template ComputoTemplate.xpwe non trovato nella cartella dell'add-in.");
                return Result.Cancelled;
            }
        }

        // Both dialogs suggest 'Contabilita', the scope suffix and the current time as
        // yyyyMMdd_HHmm, and they differ only in extension, filter and title.
        var dialog = !isXpwe
            ? new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"Contabilita{suffix}_{System.DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                Title = "Salva il file Excel della contabilita'"
            }
            : new Microsoft.Win32.SaveFileDialog
            {
                Filter = "XPWE (*.xpwe)|*.xpwe",
                FileName = $"Contabilita{suffix}_{System.DateTime.Now:yyyyMMdd_HHmm}.xpwe",
                Title = "Salva il file XPWE della contabilita' (importabile nei software di computo)"
            };
        if (dialog.ShowDialog() != true) return Result.Cancelled;

        // The summary counts price codes, not measurements: three measurements on two distinct
        // Codice values give 2.
        int priceCount = assignmentData.Select(a => a.Codice).Distinct().Count();
        // Each tree is read only for its own structure choice, so both stay null for 'Nessuna'.
        var wbsTree = structure == "wbs" ? ExtensibleStorage.WbsTreeStorage.Read(doc) : null;
        var categorieTree = structure == "categorie" ? ExtensibleStorage.CategorieTreeStorage.Read(doc) : null;
        int unmatched;
        double totalAmount;
        // File.Create creates or truncates the chosen file, and the using block closes it, and the
        // template stream, before the summary is shown.
        using (var outputStream = File.Create(dialog.FileName))
        {
            if (isXpwe)
            {
                // XPWE output reads the template and receives the trees, while XLSX gets no
                // template and only the sheet name 'Contabilità'.
                using var templateStream = File.OpenRead(templatePath!);
                (unmatched, totalAmount) = ComputoXpweBuilder.Build(templateStream, outputStream, assignmentData, structure, wbsTree, categorieTree);
            }
            else
            {
                (unmatched, totalAmount) = ComputoXlsxWriter.Build(outputStream, assignmentData, structure, "Contabilità");
            }
        }

        // The total comes from the builder rather than being summed here, and N2 shows it with two
        // decimals in the current culture.
        var riepilogo = $"{scope.Description}: esportate {priceCount} voci di elenco prezzi ({chosenSal}) — {assignmentData.Count} misurazioni accorpate sotto le " +
                      $"rispettive voci quando condividono la stessa tariffa, totale € {totalAmount:N2} — in:\n{dialog.FileName}";
        if (ribasso.IsActive)
        {
            riepilogo += $"\n\nPrezzi con {RibassoApplier.Describe(ribasso)} (listino nella nota di ogni misurazione).";
        }
        // A nonzero unmatched count from the builder adds a note that points to the 'RVT #' marker
        // in measurement descriptions.
        if (unmatched > 0)
        {
            riepilogo += $"\n\n{unmatched} misurazione/i non hanno trovato i parametri Revit necessari per calcolare la quantita': " +
                       "lasciate a 0, da completare manualmente nel programma di computo (cerca 'RVT #' nella descrizione della misurazione per identificare l'elemento).";
        }
        TaskDialog.Show("Esporta Contabilita", riepilogo);
        return Result.Succeeded;
    }
}
