/*
 * Exports the model's price-list assignments as a quantity-only bill of quantities, either as XPWE
 * built on a template beside the add-in assembly or as an Excel workbook. Run collects the
 * assignments and narrows them to the chosen variants. It then asks for the grouping, passes the
 * list through DeductionMergeChooser, and asks for the format and target file before calling the
 * builder for that format. Every dialog can cancel before any file is created. The read-only
 * transaction mode lets the command read the document but not change it.
 */
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Reporting;
using IXVERO.Addin.Views;
using IXVERO.Core.Computo;

namespace IXVERO.Addin.Commands;

/// <summary>Esporta un computo metrico "computistico" a sola quantita', in due formati: XPWE
/// (via template + ComputoXpweBuilder, importabile nei software di computo) o Excel XLSX
/// (via ComputoXlsxWriter, consultabile/modificabile direttamente). Qui si gestisce la
/// raccolta dati da Revit, la scelta del formato/file e la struttura (WBS o Categorie) in
/// cui raggruppare il computo.</summary>
[Transaction(TransactionMode.ReadOnly)]
public class EsportaComputoCommand : LicensedCommand
{
    protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument.Document;

        var raw = ComputoExportDataCollector.CollectAssignments(doc);
        if (raw.Count == 0)
        {
            TaskDialog.Show("Esporta Computo", "Nessuna voce di elenco prezzi assegnata nel modello. Usa prima il comando 'Assegna Voce EP'.");
            return Result.Cancelled;
        }

        // Scegli quali varianti esportare.
        if (!VarianteScopeChooser.TryChoose(doc, "Esporta Computo", out var scope)) return Result.Cancelled;
        // Filtering can leave nothing even when the model has assignments, hence the second empty
        // check.
        raw = scope.Filter(raw);
        if (raw.Count == 0)
        {
            TaskDialog.Show("Esporta Computo", "Nessuna voce assegnata per: " + scope.Description + ".");
            return Result.Cancelled;
        }
        // Exporting all variants adds no suffix; otherwise the scope's file-safe description goes
        // between "Computo" and the timestamp in the proposed file name.
        var fileSuffix = scope.IsAll ? string.Empty : "_" + scope.FileSafeDescription;

        var structureChoice = new ChoiceDialog(
            "Vuoi strutturare il computo raggruppandolo per sezioni secondo la Struttura WBS " +
            "(albero libero) o la Struttura Categorie (Supercategoria/Categoria/Sottocategoria)? " +
            "Le voci senza la classificazione scelta finiranno in una sezione a parte, in fondo. " +
            "Scegli 'Nessuna' per l'ordine attuale (solo raggruppate per tariffa, senza sezioni).",
            "Esporta Computo", "Struttura WBS", "Struttura Categorie", "Nessuna");
        if (structureChoice.ShowDialog() != true) return Result.Cancelled;
        // The chosen label becomes the grouping key passed to both builders: "wbs", "categorie",
        // or null for no sections.
        var groupingMode = structureChoice.SelectedOption switch
        {
            "Struttura WBS" => "wbs",
            "Struttura Categorie" => "categorie",
            _ => null
        };

        // This receives the list after variant filtering, and a false result cancels the whole
        // export.
        if (!DeductionMergeChooser.TryApply(raw, "Esporta Computo")) return Result.Cancelled;

        var formatChoice = new ChoiceDialog(
            "In che formato vuoi salvare il computo?\n\n" +
            "Formato XPWE (.xpwe): per importarla in un programma di computo, preservando la Struttura WBS/Categorie.\n" +
            "Formato Excel (.xlsx): per consultarla o modificarla a mano; la struttura compare come righe di sezione.",
            "Esporta Computo", "Formato XPWE (.xpwe)", "Formato Excel (.xlsx)");
        if (formatChoice.ShowDialog() != true) return Result.Cancelled;
        // Any option other than the XPWE label, which here can only be the Excel one, selects the
        // XLSX writer.
        bool isXpwe = formatChoice.SelectedOption == "Formato XPWE (.xpwe)";

        // Template XPWE (solo per il formato corrispondente). Il formato Excel non ha bisogno
        // di alcun template esterno.
        string? template = null;
        if (isXpwe)
        {
            // The template is looked up in the folder of the executing assembly and checked before
            // the save dialog opens, so a missing template stops the export before the user picks
            // a file.
            template = Path.Combine(
                Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!,
                "ComputoTemplate.xpwe");
            if (!File.Exists(template))
            {
                TaskDialog.Show("Esporta Computo", "Template ComputoTemplate.xpwe non trovato nella cartella dell'add-in.");
                return Result.Cancelled;
            }
        }

        // Proposed names carry a timestamp to the minute, so two exports in the same minute
        // suggest the same name.
        var dlg = isXpwe
            ? new Microsoft.Win32.SaveFileDialog
            {
                Filter = "XPWE (*.xpwe)|*.xpwe",
                FileName = $"Computo{fileSuffix}_{DateTime.Now:yyyyMMdd_HHmm}.xpwe",
                Title = "Salva il file XPWE del computo (importabile nei software di computo)"
            }
            : new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"Computo{fileSuffix}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                Title = "Salva il file Excel del computo"
            };
        if (dlg.ShowDialog() != true) return Result.Cancelled;

        // Counted on the filtered list, so a code with several measurements counts once.
        var distinctCodes = raw.Select(a => a.Codice).Distinct().Count();
        // Only the tree for the chosen grouping is read; the other stays null, and both stay null
        // for "Nessuna". The Excel writer receives only the grouping key, not these trees.
        var wbs = groupingMode == "wbs" ? WbsTreeStorage.Read(doc) : null;
        var categorie = groupingMode == "categorie" ? CategorieTreeStorage.Read(doc) : null;

        int withoutParams;
        double importoTotale;
        // File.Create replaces any existing file at the chosen path. The stream closes when the
        // builder returns, so the file is complete before the summary appears.
        using (var output = File.Create(dlg.FileName))
        {
            if (isXpwe)
            {
                // The template is read from this input stream while the XPWE is written to the
                // output stream, so both stay open during the build.
                using var input = File.OpenRead(template!);
                (withoutParams, importoTotale) = ComputoXpweBuilder.Build(
                    input, output, raw, groupingMode, wbs, categorie);
            }
            else
            {
                (withoutParams, importoTotale) = ComputoXlsxWriter.Build(
                    output, raw, groupingMode, worksheetName: "Computo metrico");
            }
        }

        // The summary reports distinct items and measurements separately: 12 measurements spread
        // over 5 codes are reported as 5 items and 12 measurements. The total is the amount
        // returned by the builder.
        var summary =
            $"{scope.Description}: esportate {distinctCodes} voci di elenco prezzi ({raw.Count} misurazioni accorpate " +
            $"sotto le rispettive voci quando condividono la stessa tariffa, totale € {importoTotale:N2}) in:\n{dlg.FileName}";
        // The note is added only when some measurements lacked the Revit parameters needed for
        // their quantity; those were exported with quantity 0.
        if (withoutParams > 0)
        {
            summary +=
                $"\n\n{withoutParams} misurazione/i non hanno trovato i parametri Revit necessari per calcolare la quantita': " +
                "lasciate a 0, da completare manualmente nel programma di computo (cerca 'RVT #' nella descrizione della misurazione per identificare l'elemento).";
        }

        TaskDialog.Show("Esporta Computo", summary);
        return Result.Succeeded;
    }
}
