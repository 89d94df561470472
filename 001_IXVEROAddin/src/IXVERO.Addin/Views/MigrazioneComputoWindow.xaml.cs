/*
 * Lets the user pick one open Revit document as the source and migrate its computo into the target
 * document. It then shows a text summary of the returned MigrationReport and can save that report
 * as an .xlsx file. The constructor fills the source combo, and it disables the migration controls
 * when there are no candidates. MigraButton_Click asks for confirmation, reads the two options,
 * runs the migration under a wait cursor and stores the report in _report. SalvaReportButton_Click
 * depends on that stored report, so saving only works after a successful run.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Autodesk.Revit.DB;
using IXVERO.Addin.Revit;
using IXVERO.Core.Migrazione;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace IXVERO.Addin.Views;

public partial class MigrazioneComputoWindow : Window
{
    private readonly Document _target;
    /// <summary>
    /// Null until a migration succeeds; it is set by MigraButton_Click and read by the save
    /// handler.
    /// </summary>
    private MigrationReport? _report;

    public MigrazioneComputoWindow(Document target, IEnumerable<Document> candidates)
    {
        InitializeComponent();
        RevitWindowHelper.SetOwnerToRevitMainWindow(this);
        RevitWindowHelper.SetAppIcon(this);

        _target = target;
        TargetTextBlock.Text = string.IsNullOrEmpty(target.PathName)
            ? target.Title
            : $"{target.Title}  ({target.PathName})";

        // Each document is wrapped so the combo can show Title plus PathName when the document has
        // a path, and Title alone when it is unsaved.
        var items = candidates.Select(d => new SourceItem(d)).ToList();
        SourceComboBox.ItemsSource = items;
        if (items.Count > 0)
        {
            SourceComboBox.SelectedIndex = 0;
            return;
        }

        // Reached only with an empty candidate list: migration is blocked and a notice is shown
        // instead of an empty combo.
        SourceComboBox.IsEnabled = false;
        MigraButton.IsEnabled = false;
        NoSourceTextBlock.Visibility = Visibility.Visible;
    }

    private void MigraButton_Click(object sender, RoutedEventArgs e)
    {
        if (SourceComboBox.SelectedItem is not SourceItem item) return;

        var confirm = MessageBox.Show(
            $"Migrare il computo da:\n  {item.Doc.Title}\n\nal modello aggiornato:\n  {_target.Title}?",
            "Migrazione computo", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        var opt = new MigrazioneOptions
        {
            SostituisciVociEsistenti = SostituisciRadio.IsChecked == true,
            CopiaDatiProgetto = DatiProgettoCheckBox.IsChecked == true,
        };

        try
        {
            SetBusyCursor(true);
            _report = MigrazioneComputoService.Run(item.Doc, _target, opt);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Migrazione non riuscita, nessuna modifica al modello aggiornato:\n\n" + ex.Message,
                            "Migrazione computo");
            return;
        }
        finally
        {
            // The finally block restores the cursor on both the success path and the failure path.
            SetBusyCursor(false);
        }

        ElencoLavorazioniWindow.Current?.MarkStale();
        // After a run both inputs stay disabled, so the same window cannot start a second
        // migration.
        MigraButton.IsEnabled = false;
        SourceComboBox.IsEnabled = false;
        ResultBorder.Visibility = Visibility.Visible;
        SalvaReportButton.Visibility = Visibility.Visible;
        ResultTextBlock.Text = Summary(_report);
    }

    private static string Summary(MigrationReport r)
    {
        var it = System.Globalization.CultureInfo.GetCultureInfo("it-IT");
        // The variation sign is printed separately from the absolute value: source 1000 and target
        // 1200 give delta 200 and "+€ 200,00", while target 950 gives "-€ 50,00". Amounts use
        // it-IT N2, so 1234.5 prints as 1.234,50.
        var delta = r.TargetTotal - r.SourceTotal;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Elementi con voci nel sorgente: {r.Elements.Count}");
        sb.AppendLine($"  migrati: {r.Count(MigrationOutcome.Migrato)} (di cui per ElementId, da verificare: {r.CountByElementId})");
        if (r.Count(MigrationOutcome.VociEsistentiMantenute) > 0)
            sb.AppendLine($"  con voci gia' presenti, mantenute: {r.Count(MigrationOutcome.VociEsistentiMantenute)}");
        sb.AppendLine($"  non riassociati (non piu' presenti): {r.Count(MigrationOutcome.NonRiassociato)}, " +
                      $"importo € {r.ImportoNonRiassociato.ToString("N2", it)}");
        sb.AppendLine($"Nuovi elementi senza voci nelle categorie computate: {r.NewElements.Count}");
        sb.AppendLine();
        sb.AppendLine($"Computo sorgente: € {r.SourceTotal.ToString("N2", it)}");
        sb.AppendLine($"Computo aggiornato: € {r.TargetTotal.ToString("N2", it)}");
        sb.Append($"Variazione: {(delta >= 0 ? "+" : "-")}€ {Math.Abs(delta).ToString("N2", it)}");

        if (r.ProjectData.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine();
            sb.Append("Dati di progetto copiati: " + string.Join(", ", r.ProjectData));
        }
        foreach (var w in r.Warnings)
        {
            sb.AppendLine();
            sb.Append("Avviso: " + w);
        }
        return sb.ToString();
    }

    private void SalvaReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_report == null) return;

        var dlg = new SaveFileDialog
        {
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName = $"Migrazione computo_{SafeFileName(_target.Title)}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            Title = "Salva il report della migrazione",
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            using (var fs = File.Create(dlg.FileName)) _report.WriteXlsx(fs);
            // Opens the saved workbook with the shell's default program; an exception from either
            // writing or opening ends up in the same message.
            Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Impossibile salvare il report:\n\n" + ex.Message, "Migrazione computo");
        }
    }

    /// <summary>
    /// Replaces each character that Windows rejects in file names with '_' and keeps the length, so
    /// a title such as "A/B" becomes "A_B".
    /// </summary>
    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private void SetBusyCursor(bool busy)
    {
        System.Windows.Input.Mouse.OverrideCursor = busy ? System.Windows.Input.Cursors.Wait : null;
    }

    private void ChiudiButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Il modello sorgente, nella voce della combo.</summary>
    private sealed class SourceItem
    {
        public SourceItem(Document doc)
        {
            Doc = doc;
            Label = string.IsNullOrEmpty(doc.PathName) ? doc.Title : $"{doc.Title}  ({doc.PathName})";
        }

        public Document Doc { get; }
        public string Label { get; }
    }
}
