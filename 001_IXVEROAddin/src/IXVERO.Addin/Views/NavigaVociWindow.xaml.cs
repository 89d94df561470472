/*
 * Shows the price-list entry groups (VoceGroup) assigned in the model, filtered by search text and
 * by variant, and forwards user actions to Revit. _tuttiIGruppi holds the full list. ApplyFilters
 * derives the visible list from it, the search box and _varianteFilter, and UpdateVarianteFilter
 * rebuilds the variant combo from the same list. Model work is not done here: each button stores a
 * request type and the selected groups on the shared handler and raises the ExternalEvent, which
 * Revit runs later in its API context. OnReloaded and SetStatus are the entry points for feeding
 * new data and status text back into the window.
 */
using System.Windows;
using System.Windows.Controls;
using IXVERO.Addin.Revit;
using IXVERO.Core.Navigazione;
using IXVERO.Core.Prezzario;
using Autodesk.Revit.UI;

namespace IXVERO.Addin.Views;

public partial class NavigaVociWindow : Window
{
    private readonly NavigaVociRequestHandler _handler;
    private readonly ExternalEvent _externalEvent;
    private List<VoceGroup>? _tuttiIGruppi;
    /// <summary>
    /// Null means "Tutte", with no variant filtering; otherwise only groups with that Variante
    /// pass.
    /// </summary>
    private int? _varianteFilter;
    /// <summary>
    /// True while the variant combo is being repopulated, so the SelectionChanged event this
    /// triggers neither overwrites the filter nor refilters mid-update.
    /// </summary>
    private bool _updatingFilter;

    public NavigaVociWindow(List<VoceGroup> initialGroups, NavigaVociRequestHandler handler, ExternalEvent externalEvent)
    {
        InitializeComponent();
        RevitWindowHelper.SetOwnerToRevitMainWindow(this);
        RevitWindowHelper.SetAppIcon(this);
        _handler = handler;
        _externalEvent = externalEvent;

        _tuttiIGruppi = initialGroups;
        ShowAll();
    }

    private void ShowAll()
    {
        UpdateVarianteFilter();
        ApplyFilters();
    }

    private void UpdateVarianteFilter()
    {
        // Varianti effettivamente presenti nell'elenco corrente, dedotte dalle voci stesse.
        var varianti = _tuttiIGruppi!
            .Select(g => (g.Variante, g.VarianteLabel))
            .Distinct()
            .OrderBy(x => x.Variante)
            .ToList();

        var items = new List<VarianteFilterItem> { new(null, "Tutte") };
        items.AddRange(varianti.Select(x => new VarianteFilterItem(x.Variante, x.VarianteLabel)));

        _updatingFilter = true;
        VarianteFilterCombo.ItemsSource = items;
        // Keeps the previous choice when its Id still exists in the new list, otherwise falls back
        // to "Tutte": a filter on variant 2 over data with only variants 0 and 1 resets to null.
        var selected = items.FirstOrDefault(i => i.Id == _varianteFilter) ?? items[0];
        VarianteFilterCombo.SelectedItem = selected;
        _varianteFilter = selected.Id;
        _updatingFilter = false;

        // Il selettore serve solo quando ci sono dati su cui scegliere varianti.
        var visibility = varianti.Any(x => x.Variante > 0) ? Visibility.Visible : Visibility.Collapsed;
        VarianteFilterLabel.Visibility = visibility;
        VarianteFilterCombo.Visibility = visibility;
    }

    private void VarianteFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingFilter || VarianteFilterCombo.SelectedItem is not VarianteFilterItem selected) return;
        _varianteFilter = selected.Id;
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        if (_tuttiIGruppi == null) return;
        var query = SearchTextBox.Text;

        var filtered = VoceGroupSearch.Filter(_tuttiIGruppi, query)
            .Where(g => _varianteFilter == null || g.Variante == _varianteFilter.Value)
            .ToList();
        VociListView.ItemsSource = filtered;

        // Counts distinct elements across the shown groups: groups with elements {1,2} and {2,3}
        // count 3, not 4.
        var totalElements = filtered.SelectMany(g => g.ElementIds).Distinct().Count();
        // The overall wording is used only when there is no search text and no variant filter; any
        // active filter switches to the "results out of total" wording.
        ResultsTextBlock.Text = string.IsNullOrWhiteSpace(query) && _varianteFilter == null
            ? $"{_tuttiIGruppi.Count} voci di elenco prezzi assegnate, su {totalElements} elemento/i — scorri l'elenco o digita per filtrare."
            : $"{filtered.Count} risultati su {_tuttiIGruppi.Count} voci ({totalElements} elemento/i).";
    }

    public void OnReloaded(List<VoceGroup> groups)
    {
        // The list is replaced before the search text is cleared, because clearing may fire
        // TextChanged and ApplyFilters must then read the new groups.
        _tuttiIGruppi = groups;
        SearchTextBox.Text = string.Empty;
        ShowAll();
        StatusTextBlock.Text = "Elenco aggiornato.";
    }

    public void SetStatus(string text) => StatusTextBlock.Text = text;

    private void Raise(NavigaVociRequestType type, IReadOnlyList<VoceGroup>? selectedGroups = null)
    {
        _handler.RequestType = type;
        // A null selection becomes an empty array, so the handler always receives a non-null list.
        _handler.SelectedGroups = selectedGroups ?? Array.Empty<VoceGroup>();
        _externalEvent.Raise();
    }

    private void AggiornaButton_Click(object sender, RoutedEventArgs e)
    {
        StatusTextBlock.Text = "Aggiornamento in corso...";
        Raise(NavigaVociRequestType.Reload);
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilters();

    private void VociListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With several rows selected, SelectedItem is the first one, so the details pane shows a
        // single group.
        if (VociListView.SelectedItem is not VoceGroup group)
        {
            DescrizioneEstesaTextBlock.Text = "Seleziona una o piu' voci per vedere i dettagli.";
            ElementiTextBlock.Text = string.Empty;
            return;
        }

        var descrizioneEstesa = group.Descrizione;
        var associations = new List<string>();
        if (!string.IsNullOrEmpty(group.CategoriaWbsStr))
            associations.Add("Categoria WBS: " + group.CategoriaWbsStr);
        if (!string.IsNullOrEmpty(group.CategoriaFissaStr))
            associations.Add("Categoria (Struttura Categorie): " + group.CategoriaFissaStr);
        if (associations.Count > 0)
            descrizioneEstesa = string.Join("\n", associations) + "\n\n" + descrizioneEstesa;

        DescrizioneEstesaTextBlock.Text = descrizioneEstesa;
        ElementiTextBlock.Text = group.ElementiLines;
    }

    private void SelezionaButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = VociListView.SelectedItems.Cast<VoceGroup>().ToList();
        if (selected.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "Seleziona prima una o piu' voci dall'elenco (Ctrl/Shift per piu' di una).",
                "Naviga Voci EP", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        StatusTextBlock.Text = "Selezione in corso...";
        Raise(NavigaVociRequestType.Select, selected);
    }

    private void AssegnaButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = VociListView.SelectedItems.Cast<VoceGroup>().ToList();
        // Assigning takes exactly one entry, unlike selecting, which accepts several.
        if (selected.Count != 1)
        {
            System.Windows.MessageBox.Show(
                "Seleziona esattamente una voce dall'elenco (non piu' di una) da assegnare alla selezione corrente.",
                "Naviga Voci EP", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        StatusTextBlock.Text = "Assegnazione in corso...";
        Raise(NavigaVociRequestType.AssignVoce, selected);
    }

    private void IsolaConButton_Click(object sender, RoutedEventArgs e) =>
        IsolaPerCriterioEseguito(NavigaVociRequestType.IsolaCon);

    private void IsolaSenzaButton_Click(object sender, RoutedEventArgs e) =>
        IsolaPerCriterioEseguito(NavigaVociRequestType.IsolaSenza);

    private void IsolaPerCriterioEseguito(NavigaVociRequestType type)
    {
        var dlg = new ChoiceDialog(
            "In base a quale criterio vuoi isolare gli elementi, quando hanno piu' voci associate " +
            "con EP_Eseguito diversi tra loro?",
            "Naviga Voci EP",
            new[] { "Almeno una voce eseguita", "Tutte le voci eseguite" })
        { Owner = this };

        // Cancelling the dialog leaves both the handler's EseguitoFilter and the view untouched.
        if (dlg.ShowDialog() != true) return;

        // Any answer other than the exact "Tutte le voci eseguite" text maps to PartiallyExecuted.
        _handler.EseguitoFilter = dlg.SelectedOption == "Tutte le voci eseguite"
            ? EseguitoFilterMode.AllExecuted
            : EseguitoFilterMode.PartiallyExecuted;

        StatusTextBlock.Text = "Isolamento in corso...";
        Raise(type);
    }

    private void RipristinaVistaButton_Click(object sender, RoutedEventArgs e)
    {
        StatusTextBlock.Text = "Ripristino in corso...";
        Raise(NavigaVociRequestType.RipristinaVista);
    }
}
