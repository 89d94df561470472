/*
 * Shows the new prices created for one Revit document, with a search filter, and lets the user
 * assemble a price for manual assignment. The window never reads the model itself. Its buttons
 * call request methods on the NuoviPrezziRequestHandler, and results come back through the public
 * OnReloaded and On...Loaded methods. Those methods open pick or checklist dialogs and keep the
 * choice in private fields. The WBS breadcrumb, fixed category and measurement parameters stay set
 * across price selections until removed. AssignButton_Click copies them into a new VoceEP along
 * with the chosen variant id.
 */
using System.Windows;
using IXVERO.Addin.Revit;
using IXVERO.Core.Computo;
using IXVERO.Core.Prezzario;
using IXVERO.Core.Trees;
using RevitDocument = Autodesk.Revit.DB.Document;
using RevitElement = Autodesk.Revit.DB.Element;

namespace IXVERO.Addin.Views;

public partial class NuoviPrezziWindow : Window
{
    /// <summary>
    /// Every read and assign request from this window goes through this handler.
    /// </summary>
    private readonly NuoviPrezziRequestHandler _handler;
    /// <summary>
    /// Unfiltered rows. ApplyFilter derives the displayed list from them, and OnReloaded replaces
    /// them wholesale.
    /// </summary>
    private List<NuovoPrezzoRow> _all;
    /// <summary>
    /// Breadcrumb of the chosen WBS node. It is empty when none is chosen and is copied into
    /// Categoria on assignment.
    /// </summary>
    private string _wbsCategoriaText = string.Empty;

    // Categoria fissa del prezzo di applicazione MANUALE in computo (Supercategoria / Categoria /
    // Sottocategoria).
    private string _categoriaFissaText = string.Empty;

    // Parametri Revit da riportare nella descrizione della misurazione del prezzo di applicazione.
    private List<string> _misurazioneParams = [];

    /// <summary>
    /// Points at the most recently constructed window. It is cleared when that window closes.
    /// </summary>
    public static NuoviPrezziWindow? Current { get; private set; }
    public string DocumentTitle { get; }

    public NuoviPrezziWindow(
        List<NuovoPrezzoRow> rows,
        List<VarianteInfo> varianti,
        string documentTitle,
        NuoviPrezziRequestHandler handler)
    {
        InitializeComponent();
        RevitWindowHelper.SetOwnerToRevitMainWindow(this);
        RevitWindowHelper.SetAppIcon(this);

        DocumentTitle = documentTitle;
        Title = $"Nuovi prezzi creati - {documentTitle}";
        _handler = handler;
        _all = rows;

        UpdateVarianti(varianti);
        ApplyFilter();

        Current = this;
        // Current is cleared only if it still refers to this instance, so closing an older window
        // leaves a newer one reachable.
        Closed += (_, _) => { if (ReferenceEquals(Current, this)) Current = null; };
    }

    public void SetStatus(string text) => StatusTextBlock.Text = text;

    public void OnReloaded(List<NuovoPrezzoRow> rows, List<VarianteInfo> varianti)
    {
        // The selection is remembered by Codice because the reloaded rows are new objects. If no
        // row with that code survives the filter, FirstOrDefault yields null and the selection
        // ends up empty.
        var selected = (PrezziListView.SelectedItem as NuovoPrezzoRow)?.Codice;
        _all = rows;
        UpdateVarianti(varianti);
        ApplyFilter();
        if (selected != null)
            PrezziListView.SelectedItem = (PrezziListView.ItemsSource as IEnumerable<NuovoPrezzoRow>)?
                .FirstOrDefault(r => r.Codice == selected);
    }

    private void UpdateVarianti(List<VarianteInfo> varianti)
    {
        // The previous variant id is kept so a reload preserves the choice. If that variant no
        // longer exists, the project entry is selected instead.
        var previous = (VarianteCombo.SelectedItem as VarianteFilterItem)?.Id;
        // Id 0 is always the first entry and stands for the project itself, matching the fallback
        // used in AssignButton_Click.
        var items = new List<VarianteFilterItem> { new(0, VarianteInfo.NomeProgetto) };
        items.AddRange(varianti.Select(v => new VarianteFilterItem(v.Id, v.Name)));
        VarianteCombo.ItemsSource = items;
        VarianteCombo.SelectedItem = items.FirstOrDefault(i => i.Id == previous) ?? items[0];

        // Senza varianti il selettore non serve.
        var varianteVisibility = varianti.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        VarianteLabel.Visibility = varianteVisibility;
        VarianteCombo.Visibility = varianteVisibility;
    }

    private void ApplyFilter()
    {
        // Matching is a case-insensitive substring test on the code and both descriptions. For
        // example, " MUR " becomes "mur" and matches code "MUR.01". An empty or whitespace-only
        // term shows all rows.
        var term = SearchTextBox.Text.Trim().ToLowerInvariant();
        var filtered = term.Length == 0
            ? _all
            : _all.Where(r =>
                r.Codice.ToLowerInvariant().Contains(term) ||
                r.Voce.DesRidotta.ToLowerInvariant().Contains(term) ||
                r.Voce.DesEstesa.ToLowerInvariant().Contains(term)).ToList();
        PrezziListView.ItemsSource = filtered;
        // Without a term, the summary totals NAssegnazioni over all rows. For example, three rows
        // with 2, 0 and 5 assignments give "3 prezzi creati, 7 assegnazioni nel modello."
        ResultsTextBlock.Text = term.Length == 0
            ? $"{_all.Count} prezzi creati, {_all.Sum(r => r.NAssegnazioni)} assegnazioni nel modello."
            : $"{filtered.Count} risultati su {_all.Count} prezzi.";
    }

    private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();

    private void PrezziListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // This branch is also reached when the selection is cleared, for example when the filter
        // drops the selected row.
        if (PrezziListView.SelectedItem is not NuovoPrezzoRow row)
        {
            DescrizioneTextBlock.Text = "Seleziona un prezzo per vedere la descrizione estesa e le incidenze.";
            IncidenzeTextBlock.Text = string.Empty;
            return;
        }
        DescrizioneTextBlock.Text = row.Voce.DesEstesa;
        IncidenzeTextBlock.Text = row.Voce.IncidenzeStr;
    }

    /// <summary>
    /// Only issues the request; this handler shows nothing itself.
    /// </summary>
    private void ScegliWbsButton_Click(object sender, RoutedEventArgs e) => _handler.RequestReadWbsTree();

    public void OnWbsTreeLoaded(List<TreeNode> nodes)
    {
        if (nodes.Count == 0)
        {
            MessageBox.Show("Nessuna struttura WBS trovata. Creala prima con il comando 'Struttura WBS'.", "Nuovi prezzi");
            return;
        }
        // Tutti i nodi: il prezzo può riferirsi a un nodo WBS qualunque.
        var dialog = new PickListDialog("Scegli categoria WBS", "Scegli categoria WBS", WbsPickItemBuilder.Build(nodes))
        {
            Owner = this,
        };
        // Cancelling, closing or picking nothing leaves the previous WBS choice untouched.
        if (dialog.ShowDialog() != true || dialog.Picked == null) return;
        // Only the breadcrumb text is kept, not the node.
        _wbsCategoriaText = dialog.Picked.Breadcrumb;
        WbsCategoriaTextBlock.Text = dialog.Picked.Breadcrumb;
    }

    private void RimuoviWbsButton_Click(object sender, RoutedEventArgs e)
    {
        _wbsCategoriaText = string.Empty;
        // An empty string means the assigned price carries no WBS category.
        WbsCategoriaTextBlock.Text = "(nessuna)";
    }

    private void ScegliCategoriaFissaButton_Click(object sender, RoutedEventArgs e) => _handler.RequestReadCategorieTree();

    public void OnCategorieTreeLoaded(List<TreeNode> nodes)
    {
        if (nodes.Count == 0)
        {
            MessageBox.Show("Nessuna struttura categorie trovata. Creala prima con il comando 'Struttura Categorie'.",
                "Nuovi prezzi");
            return;
        }
        // Tutti i nodi: la categoria fissa può essere a qualunque livello (Supercategoria, Categoria, Sottocategoria).
        var dialog = new PickListDialog("Scegli categoria (Supercategoria / Categoria / Sottocategoria)",
            "Scegli categoria", WbsPickItemBuilder.Build(nodes))
        {
            Owner = this,
        };
        // Cancelling leaves the previous fixed category in place.
        if (dialog.ShowDialog() != true || dialog.Picked == null) return;
        _categoriaFissaText = dialog.Picked.Breadcrumb;
        CategoriaFissaTextBlock.Text = dialog.Picked.Breadcrumb;
    }

    private void RimuoviCategoriaFissaButton_Click(object sender, RoutedEventArgs e)
    {
        _categoriaFissaText = string.Empty;
        CategoriaFissaTextBlock.Text = "(nessuna)";
    }

    private void ScegliParametriButton_Click(object sender, RoutedEventArgs e) => _handler.RequestReadCommonParams();

    public void OnCommonParamsLoaded(RevitDocument doc, RevitElement referenceElement, List<string> names)
    {
        if (names.Count == 0)
        {
            MessageBox.Show("Nessun parametro in comune trovato sugli elementi selezionati.",
                "Parametri nella descrizione della misurazione");
            return;
        }

        // Parameters chosen earlier come back pre-checked. Here each item's value and label are
        // the parameter name.
        var items = names.Select(n => new ChecklistItem(n, n, _misurazioneParams.Contains(n)));
        var dialog = new ChecklistDialog("Scegli i parametri Revit da riportare nella descrizione della misurazione (riga MISURAZIONI del Computo)",
            "Scegli parametri", items)
        {
            Owner = this,
        };
        if (dialog.ShowDialog() != true || dialog.Picked == null) return;

        // Picked holds the values of the checked items, which are parameter names here. Confirming
        // with nothing checked empties the list.
        _misurazioneParams = dialog.Picked.Cast<string>().ToList();
        if (_misurazioneParams.Count == 0)
        {
            ParametriMisurazioneTextBlock.Text = "(nessuno)";
            return;
        }

        // The preview renders the chosen parameters from the reference element. When it comes back
        // empty, only the names are shown.
        var preview = ElementDimensionReader.RenderMisurazioneParams(doc, referenceElement, _misurazioneParams);
        var joined = string.Join(", ", _misurazioneParams);
        ParametriMisurazioneTextBlock.Text = string.IsNullOrEmpty(preview) ? joined : joined + " - anteprima: " + preview;
    }

    private void RimuoviParametriButton_Click(object sender, RoutedEventArgs e)
    {
        _misurazioneParams = [];
        ParametriMisurazioneTextBlock.Text = "(nessuno)";
    }

    private void AssignButton_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern both checks the selection and binds its Voce.
        if (PrezziListView.SelectedItem is not NuovoPrezzoRow { Voce: var voce })
        {
            MessageBox.Show("Seleziona prima un prezzo dall'elenco.", "Nuovi prezzi");
            return;
        }
        // Prezzo per l'applicazione MANUALE: copia del prezzo selezionato, marcata come personalizzata.
        var assigned = new VoceEP(voce.Codice, voce.DesRidotta, voce.DesEstesa, voce.Um, voce.Prezzo)
        {
            IncidenzaManodopera = voce.IncidenzaManodopera,
            IncidenzaMateriali = voce.IncidenzaMateriali,
            IncidenzaAttrezzature = voce.IncidenzaAttrezzature,
            IncidenzaSicurezza = voce.IncidenzaSicurezza,
            Prezzario = NuovoPrezzoInput.NomePrezzario,
            IsPersonalizzato = true,
            Categoria = _wbsCategoriaText,
            CategoriaFissa = _categoriaFissaText,
            MisurazioneParams = new List<string>(_misurazioneParams),
        };
        // When no variant is selected, 0 is sent, which is the project entry.
        var varianteId = (VarianteCombo.SelectedItem as VarianteFilterItem)?.Id ?? 0;
        // This text stays until something calls SetStatus.
        StatusTextBlock.Text = "Assegnazione in corso...";
        _handler.RequestAssign(assigned, varianteId);
    }
}
