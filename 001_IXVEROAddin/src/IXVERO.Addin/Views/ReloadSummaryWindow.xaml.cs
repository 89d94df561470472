using System.Globalization;
using System.Windows;
using IXVERO.Addin.Revit;
using IXVERO.Core.Computo;

namespace IXVERO.Addin.Views;

/// <summary>
/// Riepilogo dopo "Aggiorna quantità": informativo (nessuna scelta). Elenca gli elementi la cui
/// quantità è cambiata rispetto all'ultima assegnazione, con il Δ in euro per elemento e il totale
/// subito sotto la lista.
/// </summary>
public partial class ReloadSummaryWindow : Window
{
    public ReloadSummaryWindow(IReadOnlyList<RollupUpdateResult> results)
    {
        InitializeComponent();
        RevitWindowHelper.SetOwnerToRevitMainWindow(this);
        RevitWindowHelper.SetAppIcon(this);

        HeaderTextBlock.Text = results.Count > 0
            ? $"{results.Count} elemento/i con quantita' aggiornate rispetto all'ultima assegnazione:"
            : "Aggiornamento completato.";

        // An empty result hides the list and the total and shows only the empty-state text.
        if (results.Count == 0)
        {
            ResultsListView.Visibility = Visibility.Collapsed;
            EmptyStateTextBlock.Visibility = Visibility.Visible;
            TotaleTextBlock.Text = string.Empty;
            return;
        }

        // Più impattanti prima, così l'attenzione va subito a quello che ha pesato sul computo.
        ResultsListView.ItemsSource = results.OrderByDescending(r => Math.Abs(r.Delta)).ToList();

        // The signed sum lets increases and decreases offset each other. The sign goes before the
        // euro symbol, so deltas +10 and -25.5 give "-€ 15.50". A zero total shows "+".
        double totalDelta = results.Sum(r => r.Delta);
        string sign = totalDelta >= 0 ? "+" : "-";
        TotaleTextBlock.Text = $"Variazione totale: {sign}€ {Math.Abs(totalDelta).ToString("N2", CultureInfo.InvariantCulture)}";
    }

    private void ChiudiButton_Click(object sender, RoutedEventArgs e) => Close();
}
