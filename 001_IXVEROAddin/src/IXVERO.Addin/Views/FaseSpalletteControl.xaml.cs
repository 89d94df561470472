using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace IXVERO.Addin.Views;

/// <summary>
/// Controllo embeddabile fase + spallette.
/// - A NESSUNA FASE = si misura la geometria ATTUALE del modello (FaseId vuoto).
/// - SPALLETTE = modalita' 0 nessuna, 1 righe separate nella voce, 2 solo spallette.
/// - Telaio in cm nel campo, restituito in metri; davanzale come casella.
/// </summary>
public partial class FaseSpalletteControl : UserControl
{
    private const string NessunaFase = "(tutte: geometria attuale)";

    private List<(string Id, string Label)> _phases = new();
    private string _faseId = string.Empty;

    public FaseSpalletteControl()
    {
        InitializeComponent();
        SpalletteComboBox.ItemsSource = new[]
        {
            "Nessuna spalletta",
            "Spallette: righe separate nella voce",
            "Solo spallette (la voce misura solo quelle)",
        };
        SpalletteComboBox.SelectedIndex = 0;
        FaseComboBox.ItemsSource = new[] { NessunaFase };
        FaseComboBox.SelectedIndex = 0;
    }

    /// <summary>Id fase scelta; stringa vuota = geometria attuale (a nessuna fase).</summary>
    public string FaseId => SelectedPhaseId();

    /// <summary>
    /// SelectedIndex is -1 with no selection, so it is clamped to 0.
    /// </summary>
    public int SpalletteMode => System.Math.Max(0, SpalletteComboBox.SelectedIndex);
    public bool Davanzale => DavanzaleCheckBox.IsChecked == true;

    /// <summary>Vero = detrae le aperture.</summary>
    public bool DetraiAperture => DetraiApertureCheckBox.IsChecked == true;

    /// <summary>Lato: 0 se la casella "verso i locali" e' spenta, 2 se e' spuntata.</summary>
    public int Lato => VersoLocaliCheckBox.IsChecked == true ? 2 : 0;

    /// <summary>Telaio in cm (campo) -> metri; falso se non e' un numero valido.</summary>
    public bool TryGetTelaioM(out double meters)
    {
        // Commas become dots so "12,5" parses under the invariant culture, giving 0.125 m.
        bool ok = double.TryParse(TelaioTextBox.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double cm);
        meters = cm / 100.0;
        // Negative values are rejected; on a parse failure cm is 0.
        return ok && cm >= 0;
    }

    /// <summary>Aggiorna le fasi disponibili (dal progetto); la fase scelta resta.</summary>
    public void SetPhases(System.Collections.Generic.IEnumerable<(string Id, string Label)> phases)
    {
        // Read before _phases is replaced, because the selected index points into the old list.
        string current = SelectedPhaseId();
        _phases = phases.ToList();
        Rebuild(current);
    }

    /// <summary>Imposta i controlli dalle opzioni salvate.</summary>
    public void Load(string faseId, int mode, double telaioM, bool davanzale, int lato = 0, bool detraiAperture = true)
    {
        DetraiApertureCheckBox.IsChecked = detraiAperture;
        Rebuild(faseId ?? string.Empty);
        VersoLocaliCheckBox.IsChecked = lato == 2;
        SpalletteComboBox.SelectedIndex = mode >= 0 && mode <= 2 ? mode : 0;
        // 0.125 m is shown as "12.5" cm.
        TelaioTextBox.Text = (telaioM * 100.0).ToString("0.##", CultureInfo.InvariantCulture);
        DavanzaleCheckBox.IsChecked = davanzale;
    }

    private string SelectedPhaseId()
    {
        int idx = FaseComboBox.SelectedIndex;
        if (idx <= 0) return string.Empty;                       // nessuna fase
        // Past the phase list means the placeholder for a removed phase is selected, so the
        // remembered id is returned and kept in saved options.
        if (idx - 1 >= _phases.Count) return _faseId;            // "(fase non piu' presente)"
        return _phases[idx - 1].Id;
    }

    private void Rebuild(string selectId)
    {
        // Remembered so SelectedPhaseId can still return it while the placeholder is selected.
        _faseId = selectId;
        var items = new List<string> { NessunaFase };
        items.AddRange(_phases.Select(p => p.Label));
        // A non-empty id missing from the list gets a placeholder item at the end.
        bool stale = selectId.Length > 0 && _phases.All(p => p.Id != selectId);
        if (stale) items.Add("(fase non piu' presente)");

        FaseComboBox.ItemsSource = items;
        // The +1 skips the "no phase" item at index 0.
        int sel = selectId.Length == 0 ? 0 : _phases.FindIndex(p => p.Id == selectId) + 1;
        FaseComboBox.SelectedIndex = stale ? items.Count - 1 : sel;
    }
}
