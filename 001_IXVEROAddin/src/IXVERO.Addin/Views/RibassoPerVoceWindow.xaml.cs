using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using IXVERO.Addin.Revit;
using IXVERO.Core.Computo;

namespace IXVERO.Addin.Views;

/// <summary>Riga della tabella: una voce del prezzario dell'offerta con il ribasso (in %) modificabile
/// direttamente nella cella; la colonna "Ribassato" si aggiorna in tempo reale al prezzo scontato.</summary>
public class RibassoRow : INotifyPropertyChanged
{
    public string Codice { get; set; } = string.Empty;
    public string Descrizione { get; set; } = string.Empty;
    public string Um { get; set; } = string.Empty;
    public double Prezzo { get; set; }

    /// <summary>Prezzo unitario formattato per la colonna sola lettura.</summary>
    public string PrezzoStr => "€ " + Prezzo.ToString("N2", CultureInfo.InvariantCulture);

    private string _percentText = "0";
    /// <summary>Percentuale di ribasso come testo (l'operatore può mettere "25" o "25,5").</summary>
    public string PercentText
    {
        get => _percentText;
        // RibassatoStr is derived from _percentText, so both properties are notified on every
        // change.
        set { _percentText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PercentText))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RibassatoStr))); }
    }

    /// <summary>Percentuale valida 0-100 ⇒ true + valore (accetta anche la virgola come separatore).</summary>
    public bool TryGetPercent(out double percent)
    {
        // Blank text counts as 0 and a comma counts as a decimal point. The parsed value must also
        // pass RibassoApplier.IsValidPercent.
        return double.TryParse((string.IsNullOrWhiteSpace(_percentText) ? "0" : _percentText.Trim().Replace(",", ".")),
                               NumberStyles.Float, CultureInfo.InvariantCulture, out percent)
               && RibassoApplier.IsValidPercent(percent);
    }

    /// <summary>Prezzo a colonna destra: il prezzo scontato se la percentuale è valida, "—" altrimenti.</summary>
    public string RibassatoStr => TryGetPercent(out var p)
        ? "€ " + RibassoApplier.DiscountedPrice(Prezzo, p).ToString("N2", CultureInfo.InvariantCulture)
        : "—";

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>"Ribasso" a livello della VOCE: l'operatore imposta la % di ribasso voce per voce (o la stessa
/// per tutte) e al "Salva" <see cref="Result"/> contiene i ribassi da applicare.</summary>
public partial class RibassoPerVoceWindow : Window
{
    private readonly List<RibassoRow> _rows;

    /// <summary>Ribassi per voce da applicare al "Salva": codice → percentuale. Solo le voci con
    /// ribasso maggiore di zero.</summary>
    public Dictionary<string, double> Result { get; } = new();

    /// <param name="rows">Le voci da elencare, ognuna col suo prezzo.</param>
    /// <param name="current">Ribassi già impostati: precompilano le righe.</param>
    public RibassoPerVoceWindow(IEnumerable<RibassoRow> rows, RibassoSettings current)
    {
        InitializeComponent();
        RevitWindowHelper.SetAppIcon(this);
        _rows = rows.OrderBy(r => r.Codice).ToList();
        foreach (var row in _rows)
            if (current.PerCodice.TryGetValue(row.Codice, out var pct) && pct > 0) row.PercentText = pct.ToString("0.##", CultureInfo.InvariantCulture);
        Grid.ItemsSource = _rows;
    }

    private void ApplyAll_Click(object sender, RoutedEventArgs e)
    {
        if (!double.TryParse(AllTextBox.Text.Trim().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !RibassoApplier.IsValidPercent(v))
        {
            MessageBox.Show("Percentuale non valida: inserisci un numero tra 0 e 100.", "Ribasso per lavorazione");
            return;
        }
        // Overwrites every row's individual value. Each setter refreshes that row's discounted
        // price.
        foreach (var r in _rows) r.PercentText = v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // CommitEdit: se l'utente era ancora dentro una cella (non l'ha confermata con Invio/Tab) la
        // chiusura del dialog non deve perdere l'ultimo valore digitato.
        Grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        // Cleared on every attempt. If a row is invalid, the method returns before DialogResult,
        // so the dialog stays open and the next Save rebuilds Result from scratch.
        Result.Clear();
        foreach (var row in _rows)
        {
            if (!row.TryGetPercent(out var pct))
            {
                MessageBox.Show($"Ribasso non valido per la voce {row.Codice}: inserisci un numero tra 0 e 100.", "Ribasso per lavorazione");
                return;
            }
            // Rows at zero are left out, so a code absent from Result means no discount for that
            // voce.
            if (pct > 0) Result[row.Codice] = pct;
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
