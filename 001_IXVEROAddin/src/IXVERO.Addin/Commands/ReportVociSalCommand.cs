/*
 * Builds the SAL progress report. It collects the price-list item assignments together with their
 * elements and keeps the ones inside the chosen variant scope. It then reads the SAL phases stored
 * in the document and asks whether to report overall progress or a single phase. Each assignment
 * goes through the document's discount setting before SalReportItems.Build turns it into rows, and
 * VociReportHtmlBuilder renders them with headings that depend on the choice. Every empty stage
 * shows a message and returns Cancelled without writing anything; otherwise the HTML overwrites a
 * fixed temp file and opens with the default application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Reporting;
using IXVERO.Addin.Views;
using IXVERO.Core.Computo;
using IXVERO.Core.Reporting;

namespace IXVERO.Addin.Commands
{
    /// <summary>
    /// Report dedicato al Computo metrico — Stato Avanzamento Lavori (SAL):
    /// raccoglie tutte le voci di elenco prezzi assegnate nel modello, filtrate
    /// per il campo-variante scelto, poi lascia scegliere a runtime
    /// l'avanzamento da riportare:
    ///  - complessivo: la somma di tutte le fasi SAL (massimo 100% per voce);
    ///  - oppure un singolo SAL: solo l'avanzamento attribuito a quella fase.
    /// I prezzi tengono conto del ribasso impostato nel documento. Layout HTML
    /// condiviso con il report Voci EP.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class ReportVociSalCommand : LicensedCommand
    {
        /// <summary>
        /// Title shared by every message box and by the variant-scope chooser.
        /// </summary>
        private const string Titolo = "Report Voci SAL";
        /// <summary>
        /// The selected text is compared with this label to tell overall mode apart from a single
        /// phase.
        /// </summary>
        private const string OpzioneComplessiva = "Complessiva (tutti i SAL)";

        protected override Result Run(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;

            // Checked before the scope dialog, so the user is not asked for a variant when the
            // model has no assignment at all.
            var assignments = ComputoExportDataCollector.CollectAssignmentsWithElements(doc);
            if (assignments.Count == 0)
            {
                TaskDialog.Show(Titolo, "Nessuna voce di elenco prezzi assegnata nel modello. Usa prima il comando 'Assegna Voce EP'.");
                return Result.Cancelled;
            }

            // Scelta del campo-variante di riferimento
            if (!VarianteScopeChooser.TryChoose(doc, Titolo, out var scope))
            {
                return Result.Cancelled;
            }
            // The second empty check separates "nothing in this scope" from "nothing in the
            // model".
            assignments = assignments.Where(x => scope.Includes(x.Assignment.Variante)).ToList();
            if (assignments.Count == 0)
            {
                TaskDialog.Show(Titolo, "Nessuna voce assegnata per: " + scope.Description + ".");
                return Result.Cancelled;
            }

            // The stored order of the phases gives the index later passed as phaseIndex.
            List<string> phases = SalPhasesStorage.Read(doc);
            if (phases.Count == 0)
            {
                TaskDialog.Show(Titolo,
                    "Non e' ancora stata definita nessuna fase SAL (Stato Avanzamento Lavori). "
                    + "Crea almeno una fase con '+ Nuovo SAL' in 'Elenco lavorazioni' "
                    + "(o in 'Gestisci voci della selezione') e assegna le percentuali di "
                    + "completamento alle voci, poi ripeti il report.");
                return Result.Cancelled;
            }

            // Scelta dell'avanzamento da riportare: il complessivo (tutte le fasi
            // sommate) oppure un solo SAL alla volta.
            var choices = new List<string> { OpzioneComplessiva };
            // The overall option is always first, followed by the phases in stored order.
            choices.AddRange(phases);
            var chooser = new ChoiceDialog(
                "Vuoi il report complessivo (la percentuale totale raggiunta finora, "
                + "somma di tutte le fasi SAL) oppure solo l'avanzamento di un singolo "
                + "SAL (solo la percentuale attribuita a quella fase)?",
                Titolo, choices.ToArray());
            // ShowDialog returns a nullable bool, and anything but true counts as a cancel.
            if (chooser.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            string selected = chooser.SelectedOption;
            // Null means overall; otherwise it is the position of the chosen name, e.g. phases
            // ["SAL 1", "SAL 2"] and choice "SAL 2" give 1. IndexOf returns the first match.
            int? phaseIndex = selected == OpzioneComplessiva ? null : phases.IndexOf(selected);
            string phaseLabel = selected == OpzioneComplessiva ? "SAL complessivo" : selected;

            // The discount is read once and applied to every assignment through ApplyOne. When
            // IsActive is set, its description is also appended to the Period text.
            RibassoSettings ribasso = RibassoStorage.Read(doc);
            // The element id is cast from its long Value to int, a missing category becomes "N/A"
            // and a missing name becomes empty.
            List<ElementVociReportItem> items = SalReportItems.Build(
                assignments.Select(x => new SalReportSource
                {
                    ElementId = (int)x.Element.Id.Value,
                    Categoria = x.Element.Category?.Name ?? "N/A",
                    Nome = x.Element.Name ?? string.Empty,
                    Assignment = RibassoApplier.ApplyOne(x.Assignment, ribasso)
                }),
                phaseIndex, phaseLabel);

            string docName = string.IsNullOrEmpty(doc.Title) ? "Documento senza nome" : doc.Title;
            // The texts vary on two axes: phaseIndex null or not for heading, period and total,
            // and scope.IsAll for the eyebrow.
            string html = VociReportHtmlBuilder.Build(items, docName, DateTime.Now, new VociReportHtmlBuilder.Options
            {
                Eyebrow = scope.IsAll
                    ? "Contabilità — Stato Avanzamento Lavori"
                    : "Contabilità — Stato Avanzamento Lavori — " + scope.Description,
                Heading = phaseIndex == null ? "Voci SAL complessivo" : "Voci " + selected,
                Period = (phaseIndex == null
                        ? "Complessivo: somma di tutte le fasi SAL (massimo 100% per voce)"
                        : "Solo l'avanzamento attribuito a " + selected)
                    + (ribasso.IsActive ? " — prezzi con " + RibassoApplier.Describe(ribasso) : string.Empty),
                TotalLabel = phaseIndex == null ? "Totale SAL complessivo" : "Totale " + selected,
                TotalTooltip = "Calcolato per voce come in 'Esporta Contabilità': quantità e detrazioni scalate "
                               + "della percentuale SAL, righe arrotondate al centesimo, quantità totale × prezzo. "
                               + "I sub-totali degli elementi sono arrotondati elemento per elemento.",
                EmptyMessage = "Nessuna voce ha una percentuale di completamento maggiore di zero per "
                               + "'" + selected + "'. Assegna le percentuali in 'Elenco lavorazioni' o in "
                               + "'Gestisci voci della selezione', poi ripeti il report."
            });

            // This file name differs from the Voci EP report's, so the two reports do not
            // overwrite each other.
            string path = Path.Combine(Path.GetTempPath(), "revit_ep_sal_report.html");
            File.WriteAllText(path, html, System.Text.Encoding.UTF8);
            // UseShellExecute lets the shell open the .html path with its associated application.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

            return Result.Succeeded;
        }
    }
}
