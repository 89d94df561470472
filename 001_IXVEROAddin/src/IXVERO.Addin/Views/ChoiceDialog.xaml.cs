/*
 * Shows a message with one button per option string; clicking a button stores that button's text
 * in SelectedOption and closes the dialog with a true result, so any other way of closing leaves
 * SelectedOption null.
 */
using System.Windows;
using System.Windows.Controls;
using IXVERO.Addin.Revit;

namespace IXVERO.Addin.Views;

/// <summary>Messaggio con un pulsante per ogni opzione; la scelta resta in <see cref="SelectedOption"/>.</summary>
public partial class ChoiceDialog : Window
{
    public string? SelectedOption { get; private set; }

    public ChoiceDialog(string message, string title, params string[] options)
    {
        InitializeComponent();
        RevitWindowHelper.SetAppIcon(this);
        Title = title;
        MessageTextBlock.Text = message;
        OptionsItemsControl.ItemsSource = options;
    }

    private void OptionButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedOption = (string)((Button)sender).Content;
        // Setting DialogResult closes a window opened with ShowDialog and hands true back to the
        // caller.
        DialogResult = true;
    }
}
