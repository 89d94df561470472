/*
 * Collects the fields of a new price-list entry as raw text and validates them through
 * NuovoPrezzoInput.TryBuild against the codes already in use. When the dialog closes with true,
 * the built VoceEP is handed back through Voce. NuovoPrezzoRow pairs an entry with its assignment
 * count for list binding.
 */
using System.Windows;
using IXVERO.Addin.Revit;
using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Views;

public partial class NuovoPrezzoWindow : Window
{
    private readonly List<string> _existingCodici;

    public VoceEP? Voce { get; private set; }

    public NuovoPrezzoWindow(IEnumerable<string> existingCodici)
    {
        InitializeComponent();
        RevitWindowHelper.SetAppIcon(this);
        // Copied into a private list, so later changes to the caller's sequence do not affect
        // validation.
        _existingCodici = new List<string>(existingCodici);
        CodiceTextBox.Focus();
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (!new NuovoPrezzoInput
        {
            Codice = CodiceTextBox.Text,
            Um = UmComboBox.Text,
            Prezzo = PrezzoTextBox.Text,
            DesRidotta = DesRidottaTextBox.Text,
            DesEstesa = DesEstesaTextBox.Text,
            IncManodopera = IncMdoTextBox.Text,
            IncMateriali = IncMatTextBox.Text,
            IncAttrezzature = IncAttrTextBox.Text,
            IncSicurezza = IncSicTextBox.Text,
        }.TryBuild(_existingCodici, out var voce, out var error))
        {
            // On failure the message is shown and the dialog stays open for correction.
            ErrorTextBlock.Text = error;
            return;
        }
        // Voce is set before DialogResult, so a caller that sees true always finds it filled.
        Voce = voce;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

/// <summary>
/// Riga mostrata nell'elenco: la voce di elenco prezzi e il conteggio delle assegnazioni gia' presenti.
/// </summary>
public sealed class NuovoPrezzoRow
{
    public NuovoPrezzoRow(VoceEP voce, int assegnazioni)
    {
        Voce = voce;
        NAssegnazioni = assegnazioni;
    }

    public VoceEP Voce { get; }
    public int NAssegnazioni { get; }

    // Esposti tutti insieme per il binding WPF, senza dover passare da Voce.X nel template.
    public string Codice => Voce.Codice;
    public string Um => Voce.Um;
    public string PrezzoStr => Voce.PrezzoStr;
    public string DesRidotta => Voce.DesRidotta;
}
