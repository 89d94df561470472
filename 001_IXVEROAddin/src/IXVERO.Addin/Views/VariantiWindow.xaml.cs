/*
 * Modal window listing the document's variants that only records the user's choice. Each button
 * sets Action, and where needed Selected and ChosenName, then closes with DialogResult true. The
 * create, open, rename or delete itself is left to whoever showed the window. Chiudi closes with
 * DialogResult false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using IXVERO.Addin.Revit;
using IXVERO.Core.Computo;

namespace IXVERO.Addin.Views;

public partial class VariantiWindow : Window
{
    private readonly List<VarianteInfo> _varianti;

    public VariantiAction Action { get; private set; }
    public VarianteInfo? Selected { get; private set; }
    public string? ChosenName { get; private set; }

    public VariantiWindow(List<VarianteInfo> varianti)
    {
        InitializeComponent();
        RevitWindowHelper.SetAppIcon(this); // icona IXVERO nella barra del titolo
        _varianti = varianti;
        VariantiList.ItemsSource = varianti;
        // Preselecting the first row lets Apri, Rinomina and Elimina work without a click; an
        // empty list stays unselected, and those buttons then show the warning from
        // RequireSelection.
        if (varianti.Count > 0)
        {
            VariantiList.SelectedIndex = 0;
        }
    }

    private bool RequireSelection()
    {
        if (VariantiList.SelectedItem is VarianteInfo v)
        {
            Selected = v;
            return true;
        }

        MessageBox.Show("Seleziona prima una variante dall'elenco.", "Varianti");
        return false;
    }

    private void Finish(VariantiAction action)
    {
        Action = action;
        // Setting DialogResult on a window opened with ShowDialog closes it, so Action must be
        // assigned before this line.
        DialogResult = true;
    }

    private void Nuova_Click(object sender, RoutedEventArgs e)
    {
        // The suggestion is the name CreateNext would give the next variant from the current list;
        // only its Name is used.
        string suggerito = VarianteInfo.CreateNext(_varianti).Name;

        // -1 is passed as ignoreId because no existing variant is being renamed; Rinomina passes
        // the selected variant's Id instead.
        string? name = AskName("Nome della nuova variante:", suggerito, -1);
        // Cancelling the name prompt returns without closing this window, so the user can still
        // pick another action.
        if (name == null)
        {
            return;
        }

        ChosenName = name;
        Finish(VariantiAction.Nuova);
    }

    private void Apri_Click(object sender, RoutedEventArgs e)
    {
        if (RequireSelection())
        {
            Finish(VariantiAction.Apri);
        }
    }

    private void Rinomina_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireSelection())
        {
            return;
        }

        string? name = AskName($"Nuovo nome per \"{Selected!.Name}\":", Selected.Name, Selected.Id);
        if (name == null)
        {
            return;
        }

        ChosenName = name;
        Finish(VariantiAction.Rinomina);
    }

    private void Elimina_Click(object sender, RoutedEventArgs e)
    {
        if (RequireSelection())
        {
            Finish(VariantiAction.Elimina);
        }
    }

    private void Chiudi_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Chiede un nome ridando il campo finche' il nome non e' valido:
    /// il dialogo non viene chiuso con un errore.
    /// </summary>
    private string? AskName(string prompt, string initial, int ignoreId)
    {
        string current = initial;
        while (true)
        {
            var dialog = new PromptDialog(prompt, "Varianti", current) { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return null;
            }

            // A null Value becomes empty and the text is trimmed before validation; the trimmed
            // text is also what the reopened prompt shows after an error.
            current = (dialog.Value ?? string.Empty).Trim();
            string? error = VarianteInfo.ValidateName(current, _varianti, ignoreId);
            if (error == null)
            {
                return current;
            }

            // After the message the loop reopens the prompt with the rejected text, repeating
            // until a valid name or a cancel.
            MessageBox.Show(error, "Varianti");
        }
    }
}
