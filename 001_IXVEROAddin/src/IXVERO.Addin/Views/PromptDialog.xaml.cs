/*
 * Modal prompt for one line of text. The default value is pre-selected, so typing replaces it. OK
 * stores the text in Value, while Cancel leaves Value null.
 */
using System.Windows;
using IXVERO.Addin.Revit;

namespace IXVERO.Addin.Views;

public partial class PromptDialog : Window
{
    public string? Value { get; private set; }

    public PromptDialog(string prompt, string title, string defaultValue = "")
    {
        InitializeComponent();
        RevitWindowHelper.SetAppIcon(this);
        Title = title;
        PromptTextBlock.Text = prompt;
        ValueTextBox.Text = defaultValue;
        ValueTextBox.Focus();
        ValueTextBox.SelectAll();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // The text is stored exactly as typed, with no trimming or validation.
        Value = ValueTextBox.Text;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
