/*
 * Shows a window that lets the user pick a colouring criterion and a colour for each class, saves
 * those choices to a per-user text file, and passes apply and reset requests to a
 * VisualizzazioneRequestHandler. The static Current property points to the open instance. Phase
 * and variant lists arrive through OnPhasesLoaded and OnVariantiLoaded, and they rebuild the rows
 * only when the list has changed and the active criterion uses it. BuildRows makes the
 * ClasseColoreRow list bound to ClassiItemsControl. OnApplied uses that same list to turn result
 * keys into labels for the status line. Settings are written on every apply and when the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IXVERO.Addin.Revit;
using IXVERO.Core.Computo;
using IXVERO.Core.Visualizzazione;

namespace IXVERO.Addin.Views;

/// <summary>
/// Finestra non modale: scegli un criterio e i colori e premi
/// 'Applica alla vista attiva' quante volte vuoi. Puoi lasciarla aperta e cambiare vista.
/// </summary>
public partial class VisualizzazioneModelloWindow : Window
{
    /// <summary>L'unica istanza aperta della finestra (null se chiusa).</summary>
    public static VisualizzazioneModelloWindow? Current { get; private set; }

    /// <summary>
    /// The handler only receives requests from this window; the window keeps no other link to the
    /// model.
    /// </summary>
    private readonly VisualizzazioneRequestHandler _handler;
    private readonly VisualizzazioneSettings _settings;
    /// <summary>
    /// These lists start empty, so the first call to OnPhasesLoaded or OnVariantiLoaded with a
    /// non-empty list always counts as a change.
    /// </summary>
    private List<string> _phases = new();
    private List<VarianteInfo> _varianti = new();
    /// <summary>
    /// This holds the rows currently bound to the UI. OnApplied also reads it to turn result keys
    /// back into labels and ordering.
    /// </summary>
    private List<ClasseColoreRow> _rows = new();

    public VisualizzazioneModelloWindow(VisualizzazioneRequestHandler handler)
    {
        InitializeComponent();
        RevitWindowHelper.SetOwnerToRevitMainWindow(this);
        RevitWindowHelper.SetAppIcon(this);
        _handler = handler;
        // _settings must be assigned before the radio button is checked further down, because
        // selecting a criterion reads and writes _settings.Criterio.
        _settings = LoadSettings();
        // A new instance replaces any previous one as Current.
        Current = this;

        // Ogni volta che la finestra torna attiva, riallinea le fasi SAL al progetto:
        // se non sono cambiate, OnPhasesLoaded non ricostruisce nulla.
        Activated += (_, _) =>
        {
            _handler.RequestLoadPhases();
        };

        Closed += (_, _) =>
        {
            SaveSettings();
            // The reference check stops an older window that closes late from clearing Current
            // while a newer window is open.
            if (ReferenceEquals(Current, this)) Current = null;
        };

        // RadioFor falls back to the ConVoce button for any criterion it does not list.
        RadioFor(_settings.Criterio).IsChecked = true;
        StatusTextBlock.Text = "Scegli un criterio e i colori, poi premi 'Applica alla vista attiva'. " +
                               "Puoi lasciare aperta la finestra e cambiare vista.";
    }

    public void SetStatus(string text) => StatusTextBlock.Text = text;

    public void OnPhasesLoaded(List<string> phases)
    {
        // Se non e' cambiato nulla non va ricostruito nulla.
        if (phases.SequenceEqual(_phases)) return;
        // The window keeps the caller's list instance and does not copy it. While another
        // criterion is active, the phases are only stored so they are ready when SalPrevalente is
        // chosen.
        _phases = phases;
        if (_settings.Criterio == VisualizzazioneCriterio.SalPrevalente) BuildRows();
    }

    public void OnVariantiLoaded(List<VarianteInfo> varianti)
    {
        // Come per le fasi: idempotente.
        if (varianti.Select(v => (v.Id, v.Name)).SequenceEqual(_varianti.Select(v => (v.Id, v.Name)))) return;
        _varianti = varianti;
        if (_settings.Criterio == VisualizzazioneCriterio.Variante) BuildRows();
    }

    public void OnApplied(VisualizzazioneCriterio criterio, VisualizzazioneResult result)
    {
        // With nothing coloured, the status mentions how many old overrides were removed, and only
        // when that count is above zero.
        if (result.Colorati == 0)
        {
            StatusTextBlock.Text = $"Vista '{result.ViewName}': nessun elemento rientra nelle classi attive di " +
                                   $"questo criterio.{(result.Rimossi > 0 ? $" Tolti i colori precedenti da {result.Rimossi} elementi." : string.Empty)}";
            return;
        }

        // Il riepilogo riprende i nomi della riga (es. "1 voce: 12") invece delle
        // chiavi tecniche, e segue l'ordine degli elenchi.
        var labels = _rows.ToDictionary(r => r.Key, r => r.Label);
        var rowIndex = _rows.Select((r, i) => (r.Key, i)).ToDictionary(x => x.Key, x => x.i);
        // Keys that match a row sort by that row's position. Other keys go after them, ranked by
        // 1000 plus their leading number. Example: rows [A, B] and result keys "3x", B, A give A
        // (0), B (1), "3x" (1003). OrderBy is stable, so keys with equal rank keep the order they
        // have in PerClasse.
        var ordered = result.PerClasse
            .OrderBy(p => rowIndex.TryGetValue(p.Key, out var idx) ? idx : 1000 + LeadingNumber(p.Key))
            .Select(p => $"{(labels.TryGetValue(p.Key, out var l) ? l : p.Key)}: {p.Value}");
        var message = $"Vista '{result.ViewName}': colorati {result.Colorati} elementi — {string.Join(" · ", ordered)}.";
        if (result.NonModificabili > 0)
            message += $" {result.NonModificabili} elementi non accettano sostituzioni in questa vista.";
        StatusTextBlock.Text = message;
    }

    private void Criterio_Checked(object sender, RoutedEventArgs e)
    {
        // Any sender that does not match a known radio button maps to ConVoce.
        _settings.Criterio = CriterioFor((RadioButton)sender);
        BuildRows();
    }

    /// <summary>Ricostruisce descrizione, righe colore e caselle attiva in base al criterio.</summary>
    private void BuildRows()
    {
        // Durante il caricamento della finestra i controlli possono non esistere ancora.
        if (ClassiItemsControl is null || DescrizioneTextBlock is null) return;

        // La casella 'attiva' si puo' spegnere solo dove ha senso.
        switch (_settings.Criterio)
        {
            case VisualizzazioneCriterio.ConVoce:
                DescrizioneTextBlock.Text = "Colora gli elementi della vista che hanno almeno una voce di elenco prezzi assegnata.";
                // Criteria with a single class pass canDisable false, because turning off the only
                // class would leave nothing to colour.
                _rows = new() { Row(VisualizzazioneSettings.Keys.ConVoce, "Con almeno una voce", false) };
                break;
            case VisualizzazioneCriterio.NumeroVoci:
                DescrizioneTextBlock.Text = "Colora gli elementi secondo quante voci hanno assegnate. " +
                                            "Togli la spunta a una classe per lasciarne invariati gli elementi.";
                _rows = new()
                {
                    Row(VisualizzazioneSettings.Keys.Voci1, "1 voce", true),
                    Row(VisualizzazioneSettings.Keys.Voci2, "2 voci", true),
                    Row(VisualizzazioneSettings.Keys.Voci3Piu, "3 o più voci", true)
                };
                break;
            case VisualizzazioneCriterio.SenzaVoce:
                DescrizioneTextBlock.Text = "Colora gli elementi di modello della vista che non hanno nessuna voce assegnata: " +
                                            "utile per trovare cosa manca nel computo.";
                _rows = new() { Row(VisualizzazioneSettings.Keys.SenzaVoce, "Nessuna voce assegnata", false) };
                break;
            case VisualizzazioneCriterio.SalPrevalente:
                DescrizioneTextBlock.Text = _phases.Count == 0
                    ? "Nel progetto non ci sono ancora fasi SAL: creane una con '+ Nuovo SAL' in Elenco lavorazioni."
                    : "Colora ogni elemento con il SAL in cui ha la percentuale maggiore (media delle sue voci pesata " +
                      "sull'importo; a parità vince il SAL più vecchio). Gli elementi senza avanzamento restano invariati.";
                // SAL keys come from the phase's index, not its name. For example, the third phase
                // always uses Sal(2), so its saved colour follows the position in the list.
                _rows = _phases
                    .Select((p, i) => Row(VisualizzazioneSettings.Keys.Sal(i), p))
                    .ToList();
                break;
            case VisualizzazioneCriterio.Variante:
                DescrizioneTextBlock.Text = _varianti.Count == 0
                    ? "Nel progetto non ci sono varianti: creale con il pulsante 'Varianti' in 'Assegna Voce EP'. " +
                      "Per ora gli elementi con voci risultano tutti 'Progetto'."
                    : "Colora ogni elemento secondo la variante delle sue voci: solo progetto, una singola variante, oppure " +
                      "voci di piu' varianti insieme. Togli la spunta a una classe per lasciarne invariati gli elementi.";
                // The order is fixed: Progetto first, then one row per variant in the order
                // received, then the mixed class last. OnApplied follows this order in its
                // summary.
                var rows = new List<ClasseColoreRow>
                {
                    Row(VisualizzazioneSettings.Keys.VarianteProgetto, "Progetto (senza varianti)")
                };
                rows.AddRange(_varianti.Select(v =>
                    Row(VisualizzazioneSettings.Keys.Variante(v.Id), v.Name)));
                rows.Add(Row(VisualizzazioneSettings.Keys.VarianteMista, "Voci di piu' varianti insieme"));
                _rows = rows;
                break;
            case VisualizzazioneCriterio.Completati:
                DescrizioneTextBlock.Text = "Colora gli elementi realizzati al 100% (tutte le voci completate, somma dei SAL). " +
                                            "Attiva la seconda classe per colorare anche quelli non ancora completati.";
                _rows = new()
                {
                    Row(VisualizzazioneSettings.Keys.Completati, "Realizzati al 100%"),
                    Row(VisualizzazioneSettings.Keys.NonCompletati, "Con voci, non completati")
                };
                break;
            case VisualizzazioneCriterio.Percentuale:
                DescrizioneTextBlock.Text = "Colora gli elementi con voci con una sfumatura tra i due colori, secondo la percentuale " +
                                            "realizzata (media delle voci pesata sull'importo). Anche la trasparenza passa dal primo " +
                                            "al secondo valore.";
                // Both gradient ends are needed to interpolate, so neither can be turned off.
                _rows = new()
                {
                    Row(VisualizzazioneSettings.Keys.Gradiente0, "0% realizzato", false),
                    Row(VisualizzazioneSettings.Keys.Gradiente100, "100% realizzato", false)
                };
                break;
        }

        // A new list is assigned on every rebuild, so the ItemsControl regenerates all of its
        // items.
        ClassiItemsControl.ItemsSource = _rows;
    }

    private void Campione_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag holds a ClasseColoreRow opens the picker; any other sender is
        // ignored.
        if (sender is not Button { Tag: ClasseColoreRow row }) return;
        // This is the Windows Forms colour dialog, disposed by using. It opens on the row's
        // current colour with the full custom-colour panel showing.
        using var dialog = new System.Windows.Forms.ColorDialog
        {
            Color = row.DrawingColor,
            FullOpen = true,
            AnyColor = true
        };
        // Only the red, green and blue channels are copied to the row. Cancelling leaves the row
        // unchanged.
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            row.SetColor(dialog.Color.R, dialog.Color.G, dialog.Color.B);
    }

    private void ApplicaButton_Click(object sender, RoutedEventArgs e)
    {
        // SalPrevalente with no phases has no classes at all, so the request is not sent.
        if (_settings.Criterio == VisualizzazioneCriterio.SalPrevalente && _phases.Count == 0)
        {
            StatusTextBlock.Text = "Nessuna fase SAL nel progetto: non c'e' nulla da colorare con questo criterio.";
            return;
        }
        // Saving first means the file on disk matches what was applied, even if Revit fails later.
        SaveSettings();
        StatusTextBlock.Text = "Applicazione in corso...";
        // The handler gets a settings object rebuilt from the serialized text, not the _settings
        // field itself.
        _handler.RequestApply(_settings.Criterio, VisualizzazioneSettings.Parse(_settings.Serialize()));
    }

    private void RipristinaButton_Click(object sender, RoutedEventArgs e)
    {
        StatusTextBlock.Text = "Ripristino in corso...";
        // Reset takes no criterion or settings from the window.
        _handler.RequestReset();
    }

    private static int LeadingNumber(string text)
    {
        // Only the digits at the start of the text count. For example, "12abc" gives 12, and "abc"
        // or an empty string gives 0.
        var digits = new string(text.TakeWhile(char.IsDigit).ToArray());
        return digits.Length > 0 ? int.Parse(digits, System.Globalization.CultureInfo.InvariantCulture) : 0;
    }

    /// <summary>
    /// This is the reverse of CriterioFor; unknown values map to the ConVoce button.
    /// </summary>
    private RadioButton RadioFor(VisualizzazioneCriterio criterio) => criterio switch
    {
        VisualizzazioneCriterio.NumeroVoci => NumeroVociRadio,
        VisualizzazioneCriterio.SenzaVoce => SenzaVoceRadio,
        VisualizzazioneCriterio.SalPrevalente => SalPrevalenteRadio,
        VisualizzazioneCriterio.Completati => CompletatiRadio,
        VisualizzazioneCriterio.Percentuale => PercentualeRadio,
        VisualizzazioneCriterio.Variante => VarianteRadio,
        _ => ConVoceRadio
    };

    /// <summary>
    /// Buttons are matched by reference. Null or any other control falls through to ConVoce.
    /// </summary>
    private VisualizzazioneCriterio CriterioFor(RadioButton? radio)
    {
        if (ReferenceEquals(radio, NumeroVociRadio)) return VisualizzazioneCriterio.NumeroVoci;
        if (ReferenceEquals(radio, SenzaVoceRadio)) return VisualizzazioneCriterio.SenzaVoce;
        if (ReferenceEquals(radio, SalPrevalenteRadio)) return VisualizzazioneCriterio.SalPrevalente;
        if (ReferenceEquals(radio, CompletatiRadio)) return VisualizzazioneCriterio.Completati;
        if (ReferenceEquals(radio, PercentualeRadio)) return VisualizzazioneCriterio.Percentuale;
        if (ReferenceEquals(radio, VarianteRadio)) return VisualizzazioneCriterio.Variante;
        return VisualizzazioneCriterio.ConVoce;
    }

    // Le preferenze sono per-utente (AppData\Roaming). Un file mancante o illeggibile
    // non blocca mai l'avvio della finestra: si riparte dai default.
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "IXVERO", "VisualizzazioneModello.txt");

    /// <summary>
    /// A missing file gives default settings. I/O and permission errors are caught and also give
    /// defaults.
    /// </summary>
    private static VisualizzazioneSettings LoadSettings()
    {
        try
        {
            return File.Exists(SettingsPath)
                ? VisualizzazioneSettings.Parse(File.ReadAllText(SettingsPath))
                : new VisualizzazioneSettings();
        }
        catch (IOException)
        {
            return new VisualizzazioneSettings();
        }
        catch (UnauthorizedAccessException)
        {
            return new VisualizzazioneSettings();
        }
    }

    private void SaveSettings()
    {
        try
        {
            // This creates the IXVERO folder under the roaming AppData folder if it is missing,
            // and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // The whole file is overwritten with the current serialized settings each time.
            File.WriteAllText(SettingsPath, _settings.Serialize());
        }
        catch (IOException)
        {
            // Tenere traccia delle preferenze non deve mai bloccare la finestra.
        }
        catch (UnauthorizedAccessException)
        {
            // Tenere traccia delle preferenze non deve mai bloccare la finestra.
        }
    }

    /// <summary>
    /// Each row starts with the colour saved in _settings for its key. canDisable defaults to true,
    /// so only the single-class and gradient rows pass false.
    /// </summary>
    private ClasseColoreRow Row(string key, string label, bool canDisable = true) =>
        new(key, label, _settings.Get(key), canDisable);
}
