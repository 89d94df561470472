/*
 * Lets the operator define a quantity rule (base measure, two coefficients, waste percentage) for
 * a price-list item and see it applied live to a reference Revit element. The constructor fills
 * the combo boxes, loads the existing rule or one derived from the unit, then clears _loading and
 * draws the first preview. After that, each input change re-reads the fields through Read and
 * recomputes the preview from ElementMeasuresReader.Read and rule.Describe. Salva validates the
 * rule and checks it on the reference element before exposing it in Rule; "Misura standard" closes
 * with Rule null.
 */
using System.Globalization;
using System.Windows;
using Autodesk.Revit.DB;
using IXVERO.Addin.Revit;
using IXVERO.Core.Computo;
using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Views;

/// <summary>
/// "Gestione quantità/UM" di una voce del prezzario: l'operatore definisce una regola di misurazione
/// (misura, coefficienti, sfrido) per l'elemento, sia quando l'U.M. della voce non ha una misura automatica
/// sia per sostituire la misura standard. Salva = regola confermata; "Misura standard" = nessuna regola.
/// </summary>
public partial class QuantitaUmWindow : Window
{
    private readonly Document _doc;
    private readonly Element _reference;
    private readonly VoceEP _voce;
    /// <summary>
    /// Stays true during construction and whenever Load writes the fields, so the change events
    /// those writes raise do not run UpdatePreview or the preset handler on half-filled fields.
    /// </summary>
    private bool _loading = true;

    /// <summary>Preset tra cui partire.</summary>
    private static readonly (string Label, QuantityBase Base, double Coef1, string Coef1Label, double Coef2, string Coef2Label)[] Presets =
    {
        ("Peso da volume x peso specifico (es. acciaio 7850 kg/mc)", QuantityBase.Volume, 7850.0, "peso specifico kg/mc", 1.0, ""),
        ("Peso da lunghezza x peso lineare (kg/m)", QuantityBase.Lunghezza, 1.0, "kg/m", 1.0, ""),
        ("Peso da area x peso per mq (kg/mq)", QuantityBase.Area, 1.0, "kg/mq", 1.0, ""),
        ("Peso da area x spessore x peso specifico (lamiere)", QuantityBase.Area, 0.01, "spessore m", 7850.0, "peso specifico kg/mc"),
        ("Da un parametro Revit (es. Peso)", QuantityBase.Parametro, 1.0, "", 1.0, ""),
        ("Valore manuale (uguale per ogni elemento)", QuantityBase.Manuale, 1.0, "", 1.0, ""),
    };

    /// <summary>
    /// Formats with the Italian culture, comma decimal and at most four decimals: 2.5 with "m"
    /// gives "2,5 m"; a missing value gives "n.d.".
    /// </summary>
    internal static string FormatMisura(double? v, string unit) => v.HasValue
        ? (v.Value.ToString("0.####", CultureInfo.GetCultureInfo("it-IT")) + " " + unit) : "n.d.";

    /// <summary>La regola confermata (Salva); null se l'utente sceglie "Misura standard".</summary>
    public QuantityRule? Rule { get; private set; }

    public QuantitaUmWindow(Document doc, Element reference, VoceEP voce, QuantityRule? existing, int nElementi = 1)
    {
        InitializeComponent();
        RevitWindowHelper.SetOwnerToRevitMainWindow(this);
        RevitWindowHelper.SetAppIcon(this);
        _doc = doc;
        _reference = reference;
        _voce = voce;
        // Decides both the header text and, together with an existing rule, whether the
        // standard-measure button is offered.
        var automatic = UmClassifier.IsAutomatic(voce.Um);
        HeaderTextBlock.Text = automatic
            ? $"Voce {voce.Codice} (U.M. \"{voce.Um}\"): IXVERO la misura in automatico. Qui puoi computare l'elemento con una "
              + "regola tua (misura, coefficienti, sfrido) invece della misura standard."
            : $"La voce {voce.Codice} ha U.M. \"{voce.Um}\": nell'elemento non c'è una misura che le corrisponda in automatico. "
              + $"Indica come calcolare la quantità (in {voce.Um}).";
        NoteTextBlock.Text = (nElementi > 1
                                 ? $"Il calcolo vale per i {nElementi} elementi di questa assegnazione, ognuno con le proprie misure. "
                                 : "Il calcolo vale solo per questo elemento. ")
                             + "Non viene memorizzato per la voce: le assegnazioni successive partono dalla misura standard. "
                             + "La riga di calcolo compare nella misurazione del computo; si modifica da 'Gestisci voci della selezione'.";
        // The standard button appears only when there is an automatic measure to fall back on or
        // an existing rule to drop.
        StandardButton.Visibility = automatic || existing != null ? Visibility.Visible : Visibility.Collapsed;

        // Combo index 0 is the custom entry, so preset i sits at combo index i+1; the preset
        // handler subtracts one.
        PresetComboBox.ItemsSource = new[] { "(personalizzato)" }.Concat(Presets.Select(p => p.Label)).ToList();
        // Items follow Enum.GetValues order, and Load and Read map SelectedIndex straight to
        // QuantityBase, which assumes the enum values run 0, 1, 2… in that order.
        BaseComboBox.ItemsSource = Enum.GetValues(typeof(QuantityBase)).Cast<QuantityBase>()
            .Select(QuantityRule.BaseLabel).ToList();
        ParamComboBox.ItemsSource = ElementMeasuresReader.NumericParameterNames(doc, reference);

        // Runs while _loading is still true, so the preview is computed once, after all fields are
        // set.
        Load(existing ?? DefaultFor(voce.Um));
        _loading = false;
        UpdatePreview();
    }

    /// <summary>Regola di partenza dall'U.M.: i preset coprono le più comuni, il resto parte dalla base più ovvia.</summary>
    private static QuantityRule DefaultFor(string um)
    {
        // Normalises the unit before matching, so "M.Q." becomes "mq" and maps to Area. Unmatched
        // automatic units get Manuale; any other unit gets null and falls back to the first
        // preset, weight from volume with 7850.
        QuantityBase? b = (um ?? string.Empty).Trim().ToLowerInvariant().Replace(".", string.Empty) switch
        {
            "mq" or "m2" or "m²" => QuantityBase.Area,
            "mc" or "m3" or "m³" => QuantityBase.Volume,
            "ml" or "m" => QuantityBase.Lunghezza,
            _ when UmClassifier.IsAutomatic(um) => QuantityBase.Manuale,
            _ => null,
        };
        return b.HasValue ? new QuantityRule { Base = b.Value } : FromPreset(0);
    }

    private static QuantityRule FromPreset(int index)
    {
        var p = Presets[index];
        return new QuantityRule { Base = p.Base, Coef1 = p.Coef1, Coef1Label = p.Coef1Label, Coef2 = p.Coef2, Coef2Label = p.Coef2Label };
    }

    private void Load(QuantityRule rule)
    {
        BaseComboBox.SelectedIndex = (int)rule.Base;
        ParamComboBox.Text = rule.ParamName;
        // Written with a dot; TryNumber accepts either a dot or a comma when reading it back.
        Coef1TextBox.Text = rule.Coef1.ToString("0.####", CultureInfo.InvariantCulture);
        Coef1LabelTextBox.Text = rule.Coef1Label;
        Coef2TextBox.Text = rule.Coef2.ToString("0.####", CultureInfo.InvariantCulture);
        Coef2LabelTextBox.Text = rule.Coef2Label;
        SfridoTextBox.Text = rule.SfridoPercent.ToString("0.##", CultureInfo.InvariantCulture);
        // Resets the preset combo to the custom entry; the preset handler restores the chosen
        // index afterwards.
        PresetComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// A comma is turned into a dot before invariant parsing, so "7850,5" reads as 7850.5.
    /// </summary>
    private static bool TryNumber(string text, out double value)
        => double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>La regola così come è scritta nei campi; null se un numero non è valido.</summary>
    private QuantityRule? Read()
    {
        // Returns null when no base is selected or any of the three numbers fails to parse. An
        // empty parameter name is not checked here; Salva checks it.
        if (BaseComboBox.SelectedIndex < 0 || !TryNumber(Coef1TextBox.Text, out var c1) ||
            !TryNumber(Coef2TextBox.Text, out var c2) || !TryNumber(SfridoTextBox.Text, out var sfrido)) return null;
        return new QuantityRule
        {
            Base = (QuantityBase)BaseComboBox.SelectedIndex,
            ParamName = ParamComboBox.Text.Trim(),
            Coef1 = c1, Coef1Label = Coef1LabelTextBox.Text.Trim(),
            Coef2 = c2, Coef2Label = Coef2LabelTextBox.Text.Trim(),
            SfridoPercent = sfrido,
        };
    }

    // ----- eventi -----

    private void PresetComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Skips changes made during loading and the custom entry, which only marks the fields as
        // hand-edited.
        if (_loading || PresetComboBox.SelectedIndex <= 0) return;
        // Guards Load's own writes, including its reset of the preset index, so they neither
        // re-enter this handler nor trigger previews.
        _loading = true;
        var keep = PresetComboBox.SelectedIndex;
        Load(FromPreset(keep - 1));
        PresetComboBox.SelectedIndex = keep;
        _loading = false;
        UpdatePreview();
    }

    private void Input_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loading) UpdatePreview();
    }

    /// <summary>Misura dell'elemento di riferimento -> calcolo della regola corrente, sul momento.</summary>
    private void UpdatePreview()
    {
        var rule = Read();
        // Also checks the combo directly, so the parameter field stays visible while an invalid
        // number makes rule null.
        bool needsParam = (rule?.Base == QuantityBase.Parametro) || BaseComboBox.SelectedIndex == (int)QuantityBase.Parametro;
        ParamLabel.Visibility = needsParam ? Visibility.Visible : Visibility.Collapsed;
        ParamComboBox.Visibility = needsParam ? Visibility.Visible : Visibility.Collapsed;

        // The parameter name is passed only for the Parametro base. The element's measures are
        // still read when rule is null, so the measures panel stays filled while numbers are being
        // corrected.
        var m = ElementMeasuresReader.Read(_doc, _reference, rule?.Base == QuantityBase.Parametro ? rule.ParamName : null,
                                           _voce.Lato, _voce.FaseId);
        MeasuresTextBlock.Text = $"{_reference.Category?.Name ?? "Elemento"} \"{_reference.Name}\"  (id {_reference.Id.Value})\n"
            + $"Lunghezza {FormatMisura(m.LengthM, "m")}   ·   Altezza {FormatMisura(m.HeightM, "m")}   ·   Larghezza {FormatMisura(m.WidthM, "m")}\n"
            + $"Area {FormatMisura(m.AreaM2, "mq")}   ·   Volume {FormatMisura(m.VolumeM3, "mc")}   ·   Sviluppo {FormatMisura(m.SviluppoM, "m")}"
            + (needsParam ? $"\nParametro \"{ParamComboBox.Text.Trim()}\": " + FormatMisura(m.ParamValue, string.Empty) : string.Empty);

        // The measures have already been shown; only the computed line is replaced by the hint.
        if (rule == null) { PreviewTextBlock.Text = "Controlla i numeri inseriti (coefficienti e sfrido)."; return; }
        PreviewTextBlock.Text = rule.Describe(m, _voce.Um);
    }

    private void Salva_Click(object sender, RoutedEventArgs e)
    {
        var rule = Read();
        if (rule == null) { MessageBox.Show("Controlla i numeri inseriti (coefficienti e sfrido).", "Gestione quantità/UM"); return; }
        // ParamName is trimmed in Read, so a name made only of spaces counts as missing.
        if (rule.Base == QuantityBase.Parametro && rule.ParamName.Length == 0)
        {
            MessageBox.Show("Scegli il parametro Revit da cui leggere il valore.", "Gestione quantità/UM"); return;
        }
        // Se sull'elemento di riferimento la regola non dà un valore, si chiede conferma prima di applicarla.
        var m = ElementMeasuresReader.Read(_doc, _reference,
            rule.Base == QuantityBase.Parametro ? rule.ParamName : null, _voce.Lato, _voce.FaseId);
        // A null result means the measure is not available on the reference element. Any answer
        // but Yes keeps the dialog open without saving.
        if (rule.Compute(m) == null && MessageBox.Show(
                "Sull'elemento di riferimento la misura scelta non è disponibile (n.d.): per elementi simili la quantità "
                + "risulterà non calcolabile. Applicare comunque?", "Gestione quantità/UM",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Rule = rule;
        DialogResult = true;
    }

    /// <summary>
    /// The caller tells "no rule" (Rule null, DialogResult true) apart from cancel (DialogResult
    /// false, Rule left as it was) only through DialogResult.
    /// </summary>
    private void Standard_Click(object sender, RoutedEventArgs e) { Rule = null; DialogResult = true; }
    private void Annulla_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
}
