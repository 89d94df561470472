using System.Windows;
using IXVERO.Addin.Revit;

namespace IXVERO.Addin.Views;

/// <summary>Una voce spuntabile: testo mostrato, oggetto restituito e spunta iniziale.</summary>
public class ChecklistItem
{
    public ChecklistItem(string label, object tag, bool isChecked)
    {
        Label = label;
        Tag = tag;
        IsChecked = isChecked;
    }

    public string Label { get; }
    public object Tag { get; }
    public bool IsChecked { get; set; }
}

/// <summary>Elenco di voci da spuntare; con OK <see cref="Picked"/> contiene i tag delle voci spuntate.</summary>
public partial class ChecklistDialog : Window
{
    private readonly List<ChecklistItem> _items;

    public List<object>? Picked { get; private set; }

    public ChecklistDialog(string message, string title, IEnumerable<ChecklistItem> items)
    {
        InitializeComponent();
        RevitWindowHelper.SetAppIcon(this);
        Title = title;
        MessageTextBlock.Text = message;
        _items = items.ToList();
        ItemsListBox.ItemsSource = _items;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Picked = _items.Where(i => i.IsChecked).Select(i => i.Tag).ToList();
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
