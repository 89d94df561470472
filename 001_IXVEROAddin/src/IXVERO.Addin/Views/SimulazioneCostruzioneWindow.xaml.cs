/*
 * Runs a modeless construction simulation: a slider counts days from the first SAL date, a timer
 * can play it forward, and buttons send load, apply and reset requests to
 * SimulazioneRequestHandler. Results return through OnLoaded, which sets the slider range, and
 * OnApplied, which writes the status line. Slider moves and the incomplete-elements checkbox each
 * send an apply with the current date. Closing stops the timer, requests a reset and clears
 * Current.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IXVERO.Addin.Revit;
namespace IXVERO.Addin.Views;

// Simulatore di costruzione: finestra non modale che mostra gli elementi completati entro la
// data scelta; letture e modifiche del modello passano dal gestore di richieste.
public partial class SimulazioneCostruzioneWindow : Window
{
    // Ultima finestra aperta; si azzera alla sua chiusura.
    public static SimulazioneCostruzioneWindow? Current { get; private set; }

    /// <summary>
    /// Italian culture gives Italian weekday and month names in the date label.
    /// </summary>
    private static readonly CultureInfo It = CultureInfo.GetCultureInfo("it-IT");

    private readonly SimulazioneRequestHandler _handler;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// First SAL date; null means no data, which blocks Apply and the slider handler.
    /// </summary>
    private DateTime? _first;
    /// <summary>
    /// Ignores control events raised before the first OnLoaded.
    /// </summary>
    private bool _loaded = false;

    public SimulazioneCostruzioneWindow(SimulazioneRequestHandler handler)
    {
        InitializeComponent();
        RevitWindowHelper.SetOwnerToRevitMainWindow(this);
        RevitWindowHelper.SetAppIcon(this);
        _handler = handler;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Each tick advances by StepDays, clamped to Maximum, and playback stops once the end is
        // reached.
        _timer.Tick += (_, _) =>
        {
            if (TimeSlider.Value >= TimeSlider.Maximum) { StopPlaying(); return; }
            TimeSlider.Value = Math.Min(TimeSlider.Maximum, TimeSlider.Value + StepDays());
        };
        Current = this;
        // Current is cleared only if it still points here, so a newer window's reference survives.
        Closed += (_, _) => { _timer.Stop(); _handler.RequestReset(); if (Current == this) Current = null; };
    }

    public void SetStatus(string text) => StatusTextBlock.Text = text;

    // Chiamato quando la lettura dei SAL è pronta.
    public void OnLoaded(DateTime? first, DateTime? last, int totalElements, int completedElements)
    {
        _loaded = true;
        if (first == null || last == null)
        {
            // Nessuna data: la finestra resta aperta con lo slider disattivato.
            _first = null;
            TimeSlider.IsEnabled = false;
            PlayButton.IsEnabled = false;
            DateTextBlock.Text = "Nessuna data inserita";
            FirstTextBlock.Text = string.Empty;
            LastTextBlock.Text = string.Empty;
            StatusTextBlock.Text = "Nessuna data nei SAL: inseriscile in 'Elenco lavorazioni' (sotto la percentuale di ogni fase) e premi 'Aggiorna dati'.";
            return;
        }
        int days = (last.Value.Date - first.Value.Date).Days;
        // Se la data iniziale non cambia la posizione resta, altrimenti si riparte dall'inizio.
        double keep = (_first == first.Value.Date) ? Math.Min(TimeSlider.Value, days) : 0;
        _first = first.Value.Date;
        // Maximum is at least 1 for a valid range even when first equals last, but then the slider
        // and play button are disabled.
        TimeSlider.Maximum = Math.Max(days, 1);
        TimeSlider.Value = keep;
        TimeSlider.IsEnabled = days > 0;
        PlayButton.IsEnabled = days > 0;
        FirstTextBlock.Text = _first.Value.ToString("dd/MM/yyyy", It);
        LastTextBlock.Text = last.Value.ToString("dd/MM/yyyy", It);
        StatusTextBlock.Text = $"{totalElements} elementi con voci, {completedElements} completati al 100% con data.";
        UpdateDateLabel();
        Apply();
    }

    public void OnApplied(DateTime at, int built, int total, int incomplete, bool showIncomplete)
    {
        StatusTextBlock.Text =
            $"Costruiti al {at:dd/MM/yyyy}: {built} di {total} elementi. "
            + (incomplete > 0 ? $"{incomplete} non arrivano al 100% (o mancano le date): {(showIncomplete ? "mostrati" : "nascosti")}." : string.Empty);
    }

    /// <summary>
    /// Falls back to today without a first date; the slider is rounded to whole days, so 9.6 means
    /// first date plus 10 days.
    /// </summary>
    private DateTime CurrentDate() => (_first ?? DateTime.Today).AddDays(Math.Round(TimeSlider.Value));

    private int StepDays()
    {
        // The selected speed item's Tag holds days per step; a missing or non-numeric Tag gives 7.
        return SpeedCombo.SelectedItem is ComboBoxItem { Tag: string tag } && int.TryParse(tag, out int days)
            ? days
            : 7;
    }

    private void UpdateDateLabel() => DateTextBlock.Text = CurrentDate().ToString("dddd d MMMM yyyy", It);

    private void Apply()
    {
        if (_first == null) return;
        _handler.RequestApply(CurrentDate(), ShowIncompleteCheck.IsChecked == true);
    }

    // --- eventi UI ---
    private void TimeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_loaded || _first == null) return;
        UpdateDateLabel();
        Apply();
    }

    private void ShowIncomplete_Changed(object sender, RoutedEventArgs e)
    {
        if (_loaded) Apply();
    }

    private void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_timer.IsEnabled)
        {
            StopPlaying();
        }
        else
        {
            // Pressing play at the end restarts from day zero.
            if (TimeSlider.Value >= TimeSlider.Maximum) TimeSlider.Value = 0;
            PlayButton.Content = "Pausa";
            _timer.Start();
        }
    }

    private void StopPlaying()
    {
        _timer.Stop();
        PlayButton.Content = "Avvia";
    }

    private void InizioButton_Click(object sender, RoutedEventArgs e)
    {
        StopPlaying();
        // Setting the value raises ValueChanged, which sends the apply request.
        TimeSlider.Value = 0;
    }

    private void AggiornaButton_Click(object sender, RoutedEventArgs e)
    {
        StopPlaying();
        StatusTextBlock.Text = "Lettura dal modello...";
        // This text stays until OnLoaded replaces it.
        _handler.RequestLoad();
    }

    private void RipristinaButton_Click(object sender, RoutedEventArgs e)
    {
        StopPlaying();
        // The slider position is kept; only the reset is requested.
        _handler.RequestReset();
    }
}
