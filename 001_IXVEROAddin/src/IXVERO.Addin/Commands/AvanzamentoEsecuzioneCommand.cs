/*
 * Opens the execution-progress schedule from the WBS tree stored in the document. When the tree is
 * empty, it stops with a message instead of opening an empty window.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Views;

namespace IXVERO.Addin.Commands;

/// <summary>Cronoprogramma di esecuzione (avanzamento esecutivo) a partire dalla Struttura WBS.</summary>
[Transaction(TransactionMode.Manual)]
public class AvanzamentoEsecuzioneCommand : LicensedCommand
{
    protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument.Document;
        var tree = WbsTreeStorage.Read(doc);
        if (tree.Count == 0)
        {
            TaskDialog.Show("Avanzamento esecuzione", "Nessuna Struttura WBS trovata nel modello. Creala prima con il comando 'Struttura WBS': le sue voci diventano le righe del cronoprogramma.");
            return Result.Cancelled;
        }

        // Passing avanzamento as true is the only difference from the project schedule command,
        // which opens the same window with false.
        new CronoprogrammaWindow(doc, tree, avanzamento: true).ShowDialog();
        return Result.Succeeded;
    }
}
