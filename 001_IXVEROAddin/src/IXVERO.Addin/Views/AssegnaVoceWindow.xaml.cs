/*
 * Drives a WPF window for choosing a price-list entry (VoceEP) and assigning it to Revit elements,
 * a named group or the whole project. Entries come from an XPWE file parsed locally and from
 * custom prices read from the model. Every Revit operation goes through Raise, which copies the
 * window's state into the shared AssegnaVoceRequestHandler and raises the ExternalEvent. The
 * handler later answers through the public On… callbacks, which update lists and open pickers.
 * Variant windows (variante > 0) register in a static map so that static helpers can activate,
 * retitle or close them by number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IXVERO.Addin.Revit;
using IXVERO.Core.Prezzario;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using System.Windows;

namespace IXVERO.Addin.Views;

public partial class AssegnaVoceWindow : Window
{
    /// <summary>
    /// Open variant windows keyed by variant number; the base window (variante 0) is never added,
    /// and a later window for the same number overwrites the entry.
    /// </summary>
    private static readonly Dictionary<int, AssegnaVoceWindow> OpenVariants = new();
    /// <summary>
    /// Sentinel first item of the group combo; SelectedGruppo turns it into an empty string,
    /// meaning the current Revit selection.
    /// </summary>
    private const string SelezioneCorrente = "(selezione corrente di Revit)";
    /// <summary>
    /// Shared request object: Raise overwrites its properties each time, so a second Raise before
    /// the event runs replaces the first request's values.
    /// </summary>
    private readonly AssegnaVoceRequestHandler _handler;
    private readonly ExternalEvent _externalEvent;
    /// <summary>
    /// Entries shown in the list: custom prices first, then the parsed XPWE entries; rebuilt by
    /// RebuildAvailable.
    /// </summary>
    private List<VoceEP> _vociDisponibili = new();
    private List<VoceEP> _prezzarioVoci = new();
    private List<VoceEP> _customVoci = new();
    /// <summary>
    /// Null until an XPWE file parses with at least one entry; used for the status text and as the
    /// Prezzario name of non-custom entries.
    /// </summary>
    private string? _xpwePath;
    /// <summary>
    /// Breadcrumb of the chosen WBS node, or empty for none; copied into voce.Categoria on
    /// assignment.
    /// </summary>
    private string _wbsCategoriaText = string.Empty;
    private string _categoriaFissaText = string.Empty;
    private List<string> _misurazioneParams = new();
    /// <summary>
    /// 0 for the base panel, greater than 0 for a variant window.
    /// </summary>
    private readonly int _variante;

    public ExternalEvent RevitEvent => _externalEvent;

    /// <summary>Porta in primo piano la finestra della variante se già aperta; restituisce false se non esiste.</summary>
    public static bool TryActivate(int variante)
    {
        // Returns false when no window for this variant is registered, so the caller can create
        // one.
        if (!OpenVariants.TryGetValue(variante, out var window)) return false;
        window.Activate();
        return true;
    }

    /// <summary>Dopo il rename della variante la finestra aperta segue il nome nuovo (titolo).</summary>
    public static void RenameVariante(int variante, string name)
    {
        if (OpenVariants.TryGetValue(variante, out var window)) window.Title = TitleFor(name);
    }

    /// <summary>Chiude la finestra della variante se aperta (es. la variante è stata eliminata).</summary>
    public static void CloseVariante(int variante)
    {
        if (OpenVariants.TryGetValue(variante, out var window)) window.Close();
    }

    private static string TitleFor(string name) => $"Assegna Voce di Elenco Prezzi - {name}";

    public AssegnaVoceWindow(AssegnaVoceRequestHandler handler, ExternalEvent externalEvent,
        int variante = 0, string? varianteName = null)
    {
        // Must run before any control is touched below.
        InitializeComponent();
        _variante = variante;
        if (variante > 0)
        {
            Title = TitleFor(varianteName ?? $"Variante_{variante}");
            // Variants can be opened or created only from the base panel.
            VariantiButton.Visibility = Visibility.Collapsed;  // apri/crea varianti: solo dal pannello base
            OpenVariants[variante] = this;
            // The ReferenceEquals check stops a closing window from removing a newer window
            // registered under the same number.
            Closed += (_, _) => { if (OpenVariants.TryGetValue(variante, out var w) && ReferenceEquals(w, this)) OpenVariants.Remove(variante); };
        }
        RevitWindowHelper.SetOwnerToRevitMainWindow(this);
        RevitWindowHelper.SetAppIcon(this);
        _handler = handler;
        _externalEvent = externalEvent;
        // Loads the remembered price list synchronously; custom prices arrive later through
        // OnCustomPricesLoaded and are put in front of it.
        LoadLastXpwe();
        // Starts with only the sentinel; real group names are fetched when the dropdown opens.
        GruppoComboBox.ItemsSource = new List<string> { SelezioneCorrente };
        GruppoComboBox.SelectedIndex = 0;
        Raise(AssegnaVoceRequestType.ReadCustomPrices);
    }

    private void Raise(AssegnaVoceRequestType type, VoceEP? voce = null, bool genericoProgetto = false, double quantita = 1.0,
        bool quantitaUm = false)
    {
        _handler.GruppoName = SelectedGruppo;
        _handler.QuantitaUmPersonalizzata = quantitaUm;
        _handler.GenericoProgetto = genericoProgetto;
        _handler.QuantitaGenerica = quantita;
        _handler.Window = this;
        _handler.Variante = _variante;
        _handler.RequestType = type;
        _handler.VoceToAssign = voce;
        // The handler runs later in Revit's API context and reports back through the On… methods
        // of this window.
        _externalEvent.Raise();
    }

    public void SetStatus(string text) => StatusTextBlock.Text = text;

    private void LoadLastXpwe()
    {
        // Path saved by the last successful LoadXpwe.
        var last = LastXpwePathStore.Read();
        if (string.IsNullOrEmpty(last)) return;
        // A missing file only shows a message; the lists stay empty and the path is kept in the
        // store.
        if (!File.Exists(last))
        {
            FileStatusTextBlock.Text = $"Ultimo prezzario non trovato: {last}";
            return;
        }
        LoadXpwe(last);
    }

    private void LoadXpwe(string path)
    {
        FileStatusTextBlock.Text = "Lettura in corso...";
        var voci = XpweParser.Parse(path);
        // An empty parse keeps the previous entries and path and is not remembered.
        if (voci.Count == 0)
        {
            FileStatusTextBlock.Text = "Nessuna voce trovata nel file selezionato.";
            return;
        }
        _prezzarioVoci = voci;
        _xpwePath = path;
        RebuildAvailable();
        // Saved only after a successful parse, so the next window reopens this file.
        LastXpwePathStore.Save(path);
    }

    private void RebuildAvailable()
    {
        // Example: 2 custom prices and 300 file entries give 302 items, with the custom ones at
        // the top.
        _vociDisponibili = _customVoci.Concat(_prezzarioVoci).ToList();

        var parts = new List<string>();
        if (_xpwePath is not null) parts.Add($"{Path.GetFileName(_xpwePath)} — {_prezzarioVoci.Count} voci");
        if (_customVoci.Count > 0) parts.Add($"{_customVoci.Count} prezzi creati");
        // Status is only overwritten when there is something to report, so earlier error messages
        // stay visible otherwise.
        if (parts.Count > 0) FileStatusTextBlock.Text = string.Join(" + ", parts);

        var enabled = _vociDisponibili.Count > 0;
        SearchTextBox.IsEnabled = enabled;
        AssignButton.IsEnabled = enabled;
        // The quantity-per-unit button stays disabled in project mode, matching Assign, which
        // never sends quantitaUm for project assignments.
        AssignQuantitaUmButton.IsEnabled = enabled && !(GenericoCheckBox.IsChecked ?? false);

        // ShowAll resets the list to the full set, dropping any filter currently applied.
        if (enabled) ShowAll();
    }

    public void OnPhasesLoaded(List<(string Id, string Name)> phases)
    {
        FaseSpallette.SetPhases(phases);
    }

    public void OnCustomPricesLoaded(List<VoceEP> voci)
    {
        _customVoci = voci;
        RebuildAvailable();
    }

    public void OnCustomPriceSaved(VoceEP voce)
    {
        // Inserted at the front so the new price appears first in the rebuilt list.
        _customVoci.Insert(0, voce);
        // Clears the filter so the search box matches the unfiltered list RebuildAvailable shows
        // and the new entry can be selected.
        SearchTextBox.Text = string.Empty;
        RebuildAvailable();
        VociListView.SelectedItem = voce;
        VociListView.ScrollIntoView(voce);
        StatusTextBlock.Text = $"Prezzo {voce.Codice} creato e salvato nel modello: e' selezionato, premi 'Assegna alla selezione corrente'.";
    }

    private void NuovoPrezzoButton_Click(object sender, RoutedEventArgs e)
    {
        // Gives the dialog the codes of all entries currently available.
        var dialog = new NuovoPrezzoWindow(_vociDisponibili.Select(v => v.Codice)) { Owner = this };
        // Cancelling, or confirming without a Voce, raises nothing.
        if (dialog.ShowDialog() != true || dialog.Voce is null) return;
        StatusTextBlock.Text = "Salvataggio del nuovo prezzo...";
        Raise(AssegnaVoceRequestType.SaveCustomPrice, voce: dialog.Voce);
    }

    private void ShowAll()
    {
        VociListView.ItemsSource = _vociDisponibili;
        ResultsTextBlock.Text = $"{_vociDisponibili.Count} voci disponibili — scorri l'elenco o digita per filtrare.";
    }

    private void LoadButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "File XPWE (*.xpwe)|*.xpwe",
            Title = "Seleziona il file XPWE del prezzario",
        };
        if (dialog.ShowDialog() == true) LoadXpwe(dialog.FileName);
    }

    private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // With no entries the box is disabled anyway; this also avoids replacing an empty source.
        if (_vociDisponibili.Count == 0) return;
        // Case-insensitive substring match on Codice or DesRidotta; for example "a01" matches a
        // code "A01.002".
        var term = SearchTextBox.Text.Trim().ToLowerInvariant();
        if (term.Length == 0)
        {
            ShowAll();
            return;
        }
        var filtered = _vociDisponibili.Where(v =>
            v.Codice.ToLowerInvariant().Contains(term) ||
            v.DesRidotta.ToLowerInvariant().Contains(term)).ToList();
        VociListView.ItemsSource = filtered;
        ResultsTextBlock.Text = $"{filtered.Count} risultati su {_vociDisponibili.Count} voci.";
    }

    private void VociListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var selected = VociListView.SelectedItem as VoceEP;
        DescrizioneEstesaTextBlock.Text = selected is not null ? selected.DesEstesa
            : "Seleziona una voce per vedere la descrizione estesa.";
        IncidenzeTextBlock.Text = selected is not null ? selected.IncidenzeStr : string.Empty;
    }

    private void ScegliWbsButton_Click(object sender, RoutedEventArgs e) => Raise(AssegnaVoceRequestType.ReadWbsTree);

    public void OnWbsTreeLoaded(List<IXVERO.Core.Trees.TreeNode> nodes)
    {
        // The handler returns an empty list when no WBS tree exists in the model.
        if (nodes.Count == 0)
        {
            System.Windows.MessageBox.Show("Nessuna struttura WBS trovata. Creala prima con il comando 'Struttura WBS'.",
                "Assegna voce di elenco prezzi");
            return;
        }
        var items = IXVERO.Core.Trees.WbsPickItemBuilder.Build(nodes);
        var dialog = new PickListDialog("Scegli categoria WBS", "Scegli categoria WBS", items) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Picked is null) return;
        _wbsCategoriaText = dialog.Picked.Breadcrumb;
        WbsCategoriaTextBlock.Text = dialog.Picked.Breadcrumb;
    }

    private void RimuoviWbsButton_Click(object sender, RoutedEventArgs e)
    {
        _wbsCategoriaText = string.Empty;
        WbsCategoriaTextBlock.Text = "(nessuna)";
    }

    private void ScegliCategoriaFissaButton_Click(object sender, RoutedEventArgs e) => Raise(AssegnaVoceRequestType.ReadCategorieTree);

    public void OnCategorieTreeLoaded(List<IXVERO.Core.Trees.TreeNode> nodes)
    {
        if (nodes.Count == 0)
        {
            System.Windows.MessageBox.Show("Nessuna struttura categorie trovata. Creala prima con il comando 'Struttura Categorie'.",
                "Assegna voce di elenco prezzi");
            return;
        }
        var items = IXVERO.Core.Trees.WbsPickItemBuilder.Build(nodes);
        var dialog = new PickListDialog("Scegli categoria (Supercategoria / Categoria / Sottocategoria)", "Scegli categoria", items) { Owner = this };
        // A cancelled picker keeps the previous category.
        if (dialog.ShowDialog() != true || dialog.Picked is null) return;
        _categoriaFissaText = dialog.Picked.Breadcrumb;
        CategoriaFissaTextBlock.Text = dialog.Picked.Breadcrumb;
    }

    private void RimuoviCategoriaFissaButton_Click(object sender, RoutedEventArgs e)
    {
        _categoriaFissaText = string.Empty;
        CategoriaFissaTextBlock.Text = "(nessuna)";
    }

    private void ScegliParametriButton_Click(object sender, RoutedEventArgs e) => Raise(AssegnaVoceRequestType.ReadCommonParams);

    public void OnCommonParamsLoaded(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element? referenceElement, List<string> names)
    {
        if (names.Count == 0)
        {
            System.Windows.MessageBox.Show("Nessun parametro in comune trovato sugli elementi selezionati.",
                "Parametri nella descrizione della misurazione");
            return;
        }
        // Names already chosen start checked, so reopening the dialog edits the current choice.
        var items = names.Select(n => new ChecklistItem(n, n, _misurazioneParams.Contains(n)));
        var dialog = new ChecklistDialog("Scegli i parametri Revit da riportare nella descrizione della misurazione (riga MISURAZIONI del Computo)", "Scegli parametri", items) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Picked is null) return;
        // An empty confirmed choice clears the parameters, same as the remove button.
        _misurazioneParams = dialog.Picked.Cast<string>().ToList();
        if (_misurazioneParams.Count == 0)
        {
            ParametriMisurazioneTextBlock.Text = "(nessuno)";
            return;
        }
        // Builds a preview from the reference element; when it renders nothing, only the parameter
        // names are shown.
        var rendered = ElementDimensionReader.RenderMisurazioneParams(doc, referenceElement, _misurazioneParams);
        var nominali = string.Join(", ", _misurazioneParams);
        ParametriMisurazioneTextBlock.Text = string.IsNullOrEmpty(rendered) ? nominali : $"{nominali} - anteprima: {rendered}";
    }

    private void RimuoviParametriButton_Click(object sender, RoutedEventArgs e)
    {
        _misurazioneParams = new List<string>();
        ParametriMisurazioneTextBlock.Text = "(nessuno)";
    }

    private void AssignButton_Click(object sender, RoutedEventArgs e) => Assign(quantitaUm: false);

    private void AssignQuantitaUmButton_Click(object sender, RoutedEventArgs e) => Assign(quantitaUm: true);

    private void Assign(bool quantitaUm)
    {
        var voce = VociListView.SelectedItem as VoceEP;
        if (voce is null)
        {
            System.Windows.MessageBox.Show("Seleziona prima una voce dalla lista.", "Assegna voce di elenco prezzi");
            return;
        }
        // The selected VoceEP object in the list is modified in place; custom prices take
        // NuovoPrezzoInput.NomePrezzario, file entries the XPWE file name, or empty when no file
        // is loaded.
        voce.Prezzario = voce.IsPersonalizzato
            ? NuovoPrezzoInput.NomePrezzario
            : _xpwePath is not null ? Path.GetFileName(_xpwePath) : string.Empty;
        voce.Categoria = _wbsCategoriaText;
        voce.CategoriaFissa = _categoriaFissaText;
        // A copy, so the entry does not share the window's list.
        voce.MisurazioneParams = new List<string>(_misurazioneParams);
        // Frame depth is validated before raising; on failure nothing is sent, though the fields
        // set above remain on the entry.
        if (!FaseSpallette.TryGetTelaioM(out var telaioM))
        {
            System.Windows.MessageBox.Show(
                "Ingombro del telaio non valido: inserisci i centimetri (es. 5).",
                "Assegna voce di elenco prezzi");
            return;
        }
        voce.FaseId = FaseSpallette.FaseId;
        voce.SpalletteMode = FaseSpallette.SpalletteMode;
        voce.SpalletteTelaioM = telaioM;
        voce.SpalletteDavanzale = FaseSpallette.Davanzale;
        voce.Lato = FaseSpallette.Lato;
        voce.DetraiAperture = FaseSpallette.DetraiAperture;
        var progetto = GenericoCheckBox.IsChecked ?? false;
        double quantita = 1.0;
        // Quantity is parsed only in project mode; otherwise it stays 1.0.
        if (progetto && !TryParseQuantita(QuantitaGenericaTextBox.Text, out quantita))
        {
            System.Windows.MessageBox.Show(
                "Quantita' non valida: inserisci un numero (es. 1 oppure 2,5).",
                "Assegna voce generica di progetto");
            return;
        }
        StatusTextBlock.Text = "Assegnazione in corso...";
        // Per-unit quantity applies only to element or group assignments, never to project
        // assignments.
        Raise(AssegnaVoceRequestType.Assign, voce, genericoProgetto: progetto, quantita: quantita,
            quantitaUm: quantitaUm && !progetto);
    }

    private void GenericoCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        var progetto = GenericoCheckBox.IsChecked ?? false;
        QuantitaGenericaTextBox.IsEnabled = progetto;
        GruppoComboBox.IsEnabled = !progetto;
        // Also requires AssignButton to be enabled, which RebuildAvailable ties to having entries.
        AssignQuantitaUmButton.IsEnabled = !progetto && AssignButton.IsEnabled;
        AssignButton.Content = progetto ? "Assegna al progetto"
            : SelectedGruppo.Length > 0 ? "Assegna al gruppo" : "Assegna alla selezione corrente";
    }

    /// <summary>
    /// Accepts a comma decimal separator: "2,5" becomes "2.5" and parses to 2.5 in invariant
    /// culture; negative values are rejected, zero is accepted.
    /// </summary>
    private static bool TryParseQuantita(string text, out double value)
        => double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
           && value >= 0.0;

    private void VariantiButton_Click(object sender, RoutedEventArgs e) => Raise(AssegnaVoceRequestType.Varianti);

    /// <summary>
    /// Empty when nothing or the sentinel is selected.
    /// </summary>
    private string SelectedGruppo =>
        GruppoComboBox.SelectedItem is string s && s != SelezioneCorrente ? s : string.Empty;

    /// <summary>
    /// Group names are re-read each time the dropdown opens; the result arrives in OnGruppiLoaded.
    /// </summary>
    private void GruppoComboBox_DropDownOpened(object sender, EventArgs e)
        => Raise(AssegnaVoceRequestType.ReadGruppi);

    private void GruppoComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var willGroup = SelectedGruppo.Length > 0;
        // Same label rule as GenericoCheckBox_Changed: project mode wins over a selected group.
        AssignButton.Content = GenericoCheckBox.IsChecked ?? false
            ? "Assegna al progetto"
            : willGroup ? "Assegna al gruppo" : "Assegna alla selezione corrente";
    }

    public void OnGruppiLoaded(List<string> names)
    {
        // Read before ItemsSource is replaced, since replacing the source drops the current
        // selection.
        var current = SelectedGruppo;
        var items = new List<string> { SelezioneCorrente };
        items.AddRange(names);
        GruppoComboBox.ItemsSource = items;
        // Keeps the previous group if it still exists, otherwise falls back to the current
        // selection.
        GruppoComboBox.SelectedItem = items.Contains(current) ? current : SelezioneCorrente;
    }

    private void GestisciGenericheButton_Click(object sender, RoutedEventArgs e)
    {
        StatusTextBlock.Text = "Apertura gestione voci generiche di progetto...";
        Raise(AssegnaVoceRequestType.ManageGeneriche);
    }
}
