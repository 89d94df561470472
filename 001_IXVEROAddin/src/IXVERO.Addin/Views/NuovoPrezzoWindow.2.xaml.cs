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
            ErrorTextBlock.Text = error;
            return;
        }
        Voce = voce;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
