/*
 * Shows a Revit model's computation items in a modeless WPF list, grouped and sorted by WBS or
 * category, with per-phase SAL columns, and filtered by model selection and by variant. OnLoaded
 * receives the loaded rows, phases and variants, rebuilds the SAL columns and the variant combo,
 * then recreates the grouped view. An edit that leaves a row dirty (its Snapshot differs from its
 * Baseline) restarts a debounce timer; when the timer fires, FlushSave copies the dirty rows into
 * SalSaveItems for the request handler. OnSaved and OnSaveFailed take the outcome of that save.
 * Pending edits are flushed before a reload, before adding a SAL phase, and when the window
 * closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using IXVERO.Addin.Revit;
using IXVERO.Core.Computo;
using IXVERO.Core.Prezzario;
using WpfBrushes = System.Windows.Media.Brushes;

namespace IXVERO.Addin.Views
{
    /// <summary>
    /// Finestra non modale dell'elenco computo: tutte le voci del computo
    /// raggruppate per WBS o per categoria,
    /// con i campi SAL pianificati per fase. Resta aperta sopra Revit (modeless)
    /// mentre si lavora sul modello: le modifiche vengono salvate automaticamente
    /// nelle transazioni dell'ExternalEvent.
    /// </summary>
    public partial class ElencoLavorazioniWindow : Window, IStyleConnector
    {
        /// <summary>
        /// Points to the most recently constructed window. Closed clears it only if it still refers
        /// to this instance, so an older window closing does not unregister a newer one.
        /// </summary>
        public static ElencoLavorazioniWindow Current { get; private set; }

        /// <summary>
        /// Compared in OnModelSelectionChanged so that selection changes from other documents are
        /// ignored.
        /// </summary>
        public string DocumentTitle { get; }
        private readonly ElencoLavorazioniRequestHandler _handler;
        /// <summary>
        /// Debounce timer: every dirty edit stops and restarts it, so a save is requested once,
        /// SaveDelay after the last edit.
        /// </summary>
        private readonly DispatcherTimer _saveTimer;
        /// <summary>
        /// Kept across loads and handed to SalColumns.Rebuild each time together with the current
        /// phases.
        /// </summary>
        private readonly List<GridViewColumn> _dynamicSalColumns = new List<GridViewColumn>();
        private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(700);

        private List<ElencoRow> _rows = new List<ElencoRow>();
        private List<string> _phases = new List<string>();
        private ListCollectionView _view;
        /// <summary>
        /// Set by MarkStale and consumed by the Activated handler.
        /// </summary>
        private bool _stale;
        /// <summary>
        /// False until the first OnLoaded, so neither activation nor a grouping change acts on an
        /// empty, never-loaded list.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// An empty model selection is stored as null rather than an empty set, so selecting
        /// nothing shows every row.
        /// </summary>
        private HashSet<long> _selectionFilter;   // null = nessun filtro
        /// <summary>
        /// 0 selects the rows of the project entry.
        /// </summary>
        private int? _varianteFilter;             // null = tutte
        /// <summary>
        /// Set while the combo's items and selection are assigned in code, so
        /// VarianteFilter_Changed ignores those programmatic changes.
        /// </summary>
        private bool _updatingVarianteFilter;

        // Intestazione dei gruppi e template della cella descrizione, scelti tramite la
        // casella sopra l'elenco: forma ridotta su una riga con tooltip, o testo completo a capo.
        private const string GroupHeaderTemplateXaml =
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            "<TextBlock FontWeight=\"Bold\" Margin=\"0,8,0,2\">" +
            "<Run Text=\"{Binding Name, Mode=OneWay}\"/><Run Text=\" (\"/>" +
            "<Run Text=\"{Binding ItemCount, Mode=OneWay}\"/><Run Text=\" voci)\"/>" +
            "</TextBlock></DataTemplate>";

        private const string DescrizioneRidottaTemplateXaml =
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            "<TextBlock Text=\"{Binding DesRidotta, Mode=OneTime}\" " +
            "ToolTip=\"{Binding DesEstesa, Mode=OneTime}\"/>" +
            "</DataTemplate>";

        private const string DescrizioneCompletaTemplateXaml =
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            "<TextBlock Text=\"{Binding DesEstesa, Mode=OneTime}\" TextWrapping=\"Wrap\" " +
            "Margin=\"0,2,0,2\"/>" +
            "</DataTemplate>";

        private const double DescrizioneRidottaWidth = 230;
        private const double DescrizioneCompletaWidth = 520;

        public ElencoLavorazioniWindow(ElencoLavorazioniRequestHandler handler, string documentTitle)
        {
            InitializeComponent();
            RevitWindowHelper.SetOwnerToRevitMainWindow(this);
            RevitWindowHelper.SetAppIcon(this);

            _handler = handler;
            DocumentTitle = documentTitle;
            Title = "Elenco Lavorazioni - " + documentTitle;

            // The group header shows the group name and the number of items in the group.
            RowsListView.GroupStyle.Add(new GroupStyle
            {
                HeaderTemplate = (DataTemplate)XamlReader.Parse(GroupHeaderTemplateXaml)
            });
            // OnRowChanged is the callback that drives autosave after each SAL edit.
            SalColumns.Attach(RowsListView, OnRowChanged);
            ApplyDescrizioneTemplate();

            _saveTimer = new DispatcherTimer { Interval = SaveDelay };
            // Stopping the timer first makes each tick a one-shot save.
            _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); FlushSave(); };

            Current = this;
            Activated += (_, _) =>
            {
                // A reload replaces _rows, so it is skipped while edits are unsaved; _stale then
                // stays true and a later activation retries once the rows are clean.
                if (_stale && _loaded && !_rows.Any(r => r.IsDirty))
                {
                    _stale = false;
                    _handler.RequestLoad();
                }
            };
            // Sends unsaved edits before the window goes away.
            Closing += (_, _) => { _saveTimer.Stop(); FlushSave(); };
            Closed += (_, _) => { if (ReferenceEquals(Current, this)) Current = null; };
        }

        /// <summary>Il documento e' cambiato in background: ricarica al ritorno a Revit.</summary>
        public void MarkStale() => _stale = true;

        public void SetStatus(string text) => StatusTextBlock.Text = text;

        public void OnLoaded(List<ElencoRow> rows, List<string> phases, List<VarianteInfo> varianti)
        {
            _rows = rows;
            _phases = phases;
            _loaded = true;
            // Columns are rebuilt before grouping so the new view is shown with the current phase
            // columns.
            SalColumns.Rebuild((GridView)RowsListView.View, _phases, _dynamicSalColumns, null);
            // Runs before ApplyGrouping so the view's filter uses the reconciled _varianteFilter
            // value.
            UpdateVarianteFilter(varianti);
            ApplyGrouping();
            StatusTextBlock.Text = phases.Count == 0
                ? $"{rows.Count} voci assegnate. Nessuna fase SAL definita: premi '+ Nuovo SAL' per crearne una."
                : $"{rows.Count} voci assegnate, {phases.Count} fase/i SAL. Le modifiche vengono salvate automaticamente nel modello.";
            // The selection filter survives reloads, so its status is appended.
            if (_selectionFilter != null) StatusTextBlock.Text += " " + SelectionFilterStatus();
        }

        public void OnModelSelectionChanged(string documentTitle, ICollection<long> selectedIds)
        {
            if (SoloSelezioneCheck.IsChecked != true || documentTitle != DocumentTitle) return;
            // An empty selection becomes null, which turns the filter off.
            HashSet<long> nuovo = selectedIds.Count > 0 ? new HashSet<long>(selectedIds) : null;
            // Returns early when nothing changed: both are null, or both hold the same ids. For
            // example, {5,7} against {7,5} passes SetEquals, so no refresh is done.
            if (_selectionFilter == null ? nuovo == null : nuovo != null && _selectionFilter.SetEquals(nuovo)) return;
            _selectionFilter = nuovo;
            RefreshFilter();
            StatusTextBlock.Text = SelectionFilterStatus();
        }

        private string SelectionFilterStatus()
        {
            if (_selectionFilter == null) return "Nessun elemento selezionato nel modello: sono mostrate tutte le voci.";
            // Rows are counted, and elements are counted separately after Distinct because one
            // element can have several items. Element 5 with two items plus element 7 with one
            // gives "3 voci di 2 elemento/i".
            var match = _rows.Where(r => _selectionFilter.Contains(r.ElementId)).ToList();
            return match.Count == 0
                ? $"Nessuna voce assegnata agli elementi selezionati ({_selectionFilter.Count})."
                : $"Mostrate {match.Count} voci di {match.Select(r => r.ElementId).Distinct().Count()} elemento/i selezionato/i nel modello.";
        }

        private void UpdateVarianteFilter(List<VarianteInfo> varianti)
        {
            // null means all variants and 0 means the project; the model's variants follow with
            // their ids.
            var items = new List<VarianteFilterItem>
            {
                new VarianteFilterItem(null, "Tutte"),
                new VarianteFilterItem(0, VarianteInfo.NomeProgetto)
            };
            items.AddRange(varianti.Select(v => new VarianteFilterItem(v.Id, v.Name)));
            _updatingVarianteFilter = true;
            VarianteFilterCombo.ItemsSource = items;
            // Keeps the previous choice if it still exists. Otherwise it falls back to "Tutte"; if
            // variant 3 was removed, the filter resets to null.
            var scelta = items.FirstOrDefault(i => i.Id == _varianteFilter) ?? items[0];
            VarianteFilterCombo.SelectedItem = scelta;
            _varianteFilter = scelta.Id;
            _updatingVarianteFilter = false;
            // The controls are hidden when there are no variants, but the filter is still
            // reconciled above.
            var visibility = varianti.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            VarianteFilterLabel.Visibility = visibility;
            VarianteFilterCombo.Visibility = visibility;
        }

        private void VarianteFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingVarianteFilter || !(VarianteFilterCombo.SelectedItem is VarianteFilterItem item)) return;
            _varianteFilter = item.Id;
            RefreshFilter();
        }

        private void RefreshFilter() => _view?.Refresh();

        public void OnSaved(IReadOnlyList<SalSaveItem> items, int conflicts)
        {
            // Le modifiche ancora in corso restano dirty, le altre sono persistite.
            var byKey = _rows.ToDictionary(r => (r.ElementId, r.VoceIndex));
            foreach (var item in items)
            {
                if (byKey.TryGetValue((item.ElementId, item.VoceIndex), out var row))
                    row.Baseline = item.Snapshot;
            }
            if (conflicts > 0)
            {
                // For example, 5 items sent with 2 conflicts reports 3 saved, then reloads to pick
                // up the other changes.
                StatusTextBlock.Text = $"Salvate {items.Count - conflicts} modifiche; " +
                    $"{conflicts} non applicate perche' l'elemento o la voce e' cambiato altrove. Ricarico l'elenco...";
                _handler.RequestLoad();
            }
            else
            {
                StatusTextBlock.Text = $"Salvato nel modello ({DateTime.Now:HH:mm:ss}).";
                // Se e' arrivato altro input durante il salvataggio, salva di nuovo tra poco.
                if (_rows.Any(r => r.IsDirty))
                {
                    _saveTimer.Stop();
                    _saveTimer.Start();
                }
            }
        }

        public void OnSaveFailed(string error)
        {
            // Baselines are left unchanged, so the rows stay dirty. The next dirty edit restarts
            // the timer and FlushSave resends every dirty row.
            StatusTextBlock.Text = "Salvataggio fallito: " + error +
                ". Le modifiche restano nella finestra; verranno ritentate alla prossima modifica.";
        }

        private void OnRowChanged(ISalRow row)
        {
            // An edit that returns a row to its baseline values is not dirty and does not schedule
            // a save.
            if (row is ElencoRow r && r.IsDirty)
            {
                StatusTextBlock.Text = "Modifica in corso, salvataggio automatico...";
                _saveTimer.Stop();
                _saveTimer.Start();
            }
        }

        private void FlushSave()
        {
            // The percentage and date lists are copied so that later edits do not change the
            // queued items. The Snapshot taken here becomes the Baseline once OnSaved confirms the
            // save.
            var pending = _rows.Where(r => r.IsDirty).Select(r => new SalSaveItem
            {
                ElementId = r.ElementId,
                VoceIndex = r.VoceIndex,
                Codice = r.Codice,
                Percentuali = new List<double>(r.Voce.SalPercentuali),
                Date = new List<DateTime?>(r.Voce.SalDate),
                Snapshot = r.Snapshot
            }).ToList();
            // With nothing dirty, no save request is made.
            if (pending.Count > 0) _handler.RequestSave(pending);
        }

        private void ApplyGrouping()
        {
            string propName = WbsRadio.IsChecked == true ? nameof(ElencoRow.WbsGroup) : nameof(ElencoRow.CategoriaGroup);
            // A new view is built on every call. Its filter reads the filter fields when it is
            // evaluated, so a filter change only needs RefreshFilter.
            var view = new ListCollectionView(_rows);
            view.Filter = o => o is ElencoRow r
                && (_selectionFilter == null || _selectionFilter.Contains(r.ElementId))
                && (_varianteFilter == null || r.Voce.Variante == _varianteFilter);
            view.GroupDescriptions.Add(new PropertyGroupDescription(propName));
            // Sorting on the grouping property first keeps the groups in alphabetical order;
            // within a group, rows sort by code and then by element label.
            view.SortDescriptions.Add(new SortDescription(propName, ListSortDirection.Ascending));
            view.SortDescriptions.Add(new SortDescription(nameof(ElencoRow.Codice), ListSortDirection.Ascending));
            view.SortDescriptions.Add(new SortDescription(nameof(ElencoRow.ElementLabel), ListSortDirection.Ascending));
            _view = view;
            RowsListView.ItemsSource = view;
        }

        private void ApplyDescrizioneTemplate()
        {
            bool completa = DescrizioneCompletaCheck.IsChecked == true;
            // The template is parsed again on each toggle, and the column width changes with it.
            DescrizioneColumn.CellTemplate =
                (DataTemplate)XamlReader.Parse(completa ? DescrizioneCompletaTemplateXaml : DescrizioneRidottaTemplateXaml);
            DescrizioneColumn.Width = completa ? DescrizioneCompletaWidth : DescrizioneRidottaWidth;
        }

        private void DescrizioneCompleta_Changed(object sender, RoutedEventArgs e) => ApplyDescrizioneTemplate();

        private void MostraNelModelloButton_Click(object sender, RoutedEventArgs e)
        {
            // Several selected items of the same element yield one id.
            var ids = RowsListView.SelectedItems.OfType<ElencoRow>().Select(r => r.ElementId).Distinct().ToList();
            if (ids.Count == 0)
            {
                StatusTextBlock.Text = "Seleziona prima una o piu' voci nell'elenco.";
                return;
            }
            _handler.RequestShowElements(ids);
        }

        private void SoloSelezione_Changed(object sender, RoutedEventArgs e)
        {
            if (SoloSelezioneCheck.IsChecked == true)
            {
                // Only requests the current selection; the filter itself is set in
                // OnModelSelectionChanged.
                _handler.RequestReadSelection();
                return;
            }
            _selectionFilter = null;
            RefreshFilter();
            StatusTextBlock.Text = $"{_rows.Count} voci assegnate: filtro per selezione disattivato.";
        }

        private void Raggruppamento_Changed(object sender, RoutedEventArgs e)
        {
            if (_loaded) ApplyGrouping();
        }

        // Ogni riga della lista, quando viene caricata, mette in coda l'aggiornamento
        // delle colonne SAL.
        private void RowItem_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is DependencyObject d) SalColumns.QueueUpdate(d);
        }

        private void AggiornaButton_Click(object sender, RoutedEventArgs e)
        {
            // Edits are flushed before the reload request so they are sent before the rows are
            // replaced; _stale is cleared because this reload covers it.
            _saveTimer.Stop();
            FlushSave();
            StatusTextBlock.Text = "Aggiornamento in corso...";
            _stale = false;
            _handler.RequestLoad();
        }

        private void NuovoSalButton_Click(object sender, RoutedEventArgs e)
        {
            // Edits are flushed first so they are sent before the new SAL phase is requested.
            _saveTimer.Stop();
            FlushSave();
            StatusTextBlock.Text = "Aggiunta della nuova fase SAL...";
            _handler.RequestAddSal();
        }
    }

    /// <summary>Una voce (voce di un elemento del modello) nell'elenco.</summary>
    public class ElencoRow : ISalRow
    {
        /// <summary>
        /// Placeholder group names for items whose category field is null or whitespace.
        /// </summary>
        private const string NoWbs = "(senza categoria WBS)";
        private const string NoCategoria = "(senza categoria)";

        public ElencoRow(long elementId, int voceIndex, string elementLabel, VoceEP voce, string varianteLabel = VarianteInfo.NomeProgetto)
        {
            VarianteLabel = varianteLabel;
            ElementId = elementId;
            VoceIndex = voceIndex;
            ElementLabel = elementLabel;
            Voce = voce;
            // Starting Baseline equal to the current Snapshot makes a new row clean.
            Baseline = Snapshot;
        }

        public long ElementId { get; }
        public int VoceIndex { get; }
        public string ElementLabel { get; }
        public VoceEP Voce { get; }
        public string VarianteLabel { get; }
        /// <summary>
        /// Snapshot of the last values known to be in the model; OnSaved updates it.
        /// </summary>
        public string Baseline { get; set; }

        public string Codice => Voce.Codice;
        public string Um => Voce.Um;
        public string PrezzoStr => Voce.PrezzoStr;
        public string DesEstesa => Voce.DesEstesa ?? string.Empty;
        // Una riga sola: oltre 80 caratteri la descrizione viene troncata e il testo
        // completo resta nel tooltip della cella.
        public string DesRidotta
        {
            get
            {
                var text = Voce.DesEstesa ?? string.Empty;
                // A 100-character description becomes its first 80 characters plus "...", 83
                // characters in all.
                return text.Length <= 80 ? text : text.Substring(0, 80) + "...";
            }
        }
        public string WbsGroup => string.IsNullOrWhiteSpace(Voce.Categoria) ? NoWbs : Voce.Categoria;
        public string CategoriaGroup => string.IsNullOrWhiteSpace(Voce.CategoriaFissa) ? NoCategoria : Voce.CategoriaFissa;
        /// <summary>
        /// Percentages use the round-trip "R" format with invariant culture, so the text is the
        /// same on every system and only a real value change alters it. [50, 25.5] gives "50|25.5#"
        /// followed by the formatted dates.
        /// </summary>
        public string Snapshot => string.Join("|", Voce.SalPercentuali.Select(p => p.ToString("R", CultureInfo.InvariantCulture)))
                                  + "#" + SalDates.Format(Voce.SalDate);

        /// <summary>Modifiche non ancora salvate rispetto all'ultimo valore noto su Revit.</summary>
        public bool IsDirty => Snapshot != Baseline;
    }
}
