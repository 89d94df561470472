using System;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.Reporting;
using IXVERO.Addin.Views;
using IXVERO.Core.Reporting;

namespace IXVERO.Addin.Commands
{
    /// <summary>
    /// Report delle voci di prezzario assegnate agli elementi del modello,
    /// filtrate per il campo-variante scelto. Il report e' generato in HTML,
    /// salvato nella cartella temporanea e aperto con l'applicazione predefinita.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class ReportVociPrezzarioCommand : LicensedCommand
    {
        /// <summary>
        /// The variant scope is chosen before any data is read, so cancelling the chooser costs
        /// nothing.
        /// </summary>
        protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;

            // Scelta del campo-variante di riferimento
            if (!VarianteScopeChooser.TryChoose(doc, "Report Voci EP", out var scope))
            {
                return Result.Cancelled;
            }

            // Everything is collected first and the scope filter runs afterwards. If no item
            // matches, the builder gets an empty list and shows EmptyMessage.
            var items = scope.Filter(VociReportDataCollector.Collect(doc));

            string docName = string.IsNullOrEmpty(doc.Title) ? "Documento senza nome" : doc.Title;
            var options = new VociReportHtmlBuilder.Options();
            // With the "all" scope the builder keeps its default heading and empty message. Only a
            // restricted scope overrides both, so that they name it.
            if (!scope.IsAll)
            {
                options.Heading = "Voci di elenco prezzi — " + scope.Description;
                options.EmptyMessage = "Nessuna voce assegnata per: " + scope.Description + ".";
            }

            string html = VociReportHtmlBuilder.Build(items, docName, DateTime.Now, options);

            // The file name in the temp folder is fixed, so each run overwrites the previous Voci
            // EP report.
            string path = Path.Combine(Path.GetTempPath(), "revit_ep_voci_report.html");
            File.WriteAllText(path, html, System.Text.Encoding.UTF8);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

            return Result.Succeeded;
        }
    }
}
