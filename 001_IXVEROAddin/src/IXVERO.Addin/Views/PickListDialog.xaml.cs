/*
 * Modal picker over WbsPickItem entries. OK, or a double-click with an item selected, stores that
 * item in Picked and closes with DialogResult true. Cancel closes with false and leaves Picked
 * null.
 */
using System.Windows;
using System.Windows.Input;
using IXVERO.Addin.Revit;
using IXVERO.Core.Trees;

namespace IXVERO.Addin.Views;

public partial class PickListDialog : Window
{
    public WbsPickItem? Picked { get; private set; }

    public PickListDialog(string prompt, string title, IEnumerable<WbsPickItem> items)
    {
        InitializeComponent();
        RevitWindowHelper.SetAppIcon(this);
        Title = title;
        PromptTextBlock.Text = prompt;
        ItemsListBox.ItemsSource = items;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) => Accept();

    private void ItemsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Accept();

    private void Accept()
    {
        // With no selection the dialog stays open, which also covers a double-click on empty
        // space.
        if (ItemsListBox.SelectedItem is not WbsPickItem item) return;
        Picked = item;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
