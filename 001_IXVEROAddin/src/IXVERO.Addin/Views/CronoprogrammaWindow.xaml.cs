/*
 * Shows one row per WBS node beside a time grid of work periods, and either edits and saves the
 * project schedule or, in progress mode, displays periods computed from the progress reports as
 * read-only. The constructor fills the `_periods` dictionary, from model storage or from
 * `AvanzamentoEsecuzioneService`, builds the rows and an initial `TimeScale`, then calls
 * `Rebuild`. `Rebuild` reads unit, start and column count back from the controls and hands rows,
 * scale and the same `_periods` instance to `GridControl`. The `_loading` flag stops
 * control-change handlers from rebuilding while the code itself is setting those controls. Grid
 * edits mark the window dirty, saving goes through `PeriodoLavorazioneService`, and closing with
 * unsaved edits asks whether to save first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Revit;
using IXVERO.Core.Cronoprogramma;
using IXVERO.Core.Trees;

namespace IXVERO.Addin.Views
{
    /// <summary>
    /// Cronoprogramma di progetto: una riga per ogni nodo della WBS, con i periodi
    /// di lavorazione disegnati su una scala temporale regolabile (unità, data di
    /// inizio e numero di colonne).
    ///
    /// Il salvataggio scrive il cronoprogramma nel modello e applica il periodo agli
    /// elementi. In modalità avanzamento la griglia è in sola lettura e i periodi
    /// sono calcolati dai SAL.
    /// </summary>
    public partial class CronoprogrammaWindow : Window
    {
        private readonly Document _doc;
        private readonly List<TreeNode> _nodes;
        /// <summary>
        /// In progress mode this is a fresh `CronoprogrammaData`, so unit, start and count fall
        /// back to its defaults instead of values stored in the model.
        /// </summary>
        private readonly CronoprogrammaData _saved;
        /// <summary>
        /// Keyed by node Id. `Rebuild` passes this exact instance to the grid, so removing a key
        /// here shows up after `GridControl.Refresh`.
        /// </summary>
        private readonly Dictionary<string, DateRangeSet> _periods = new();
        private List<CronoGridRow> _rows = new();

        private TimeScale _scale;
        /// <summary>
        /// Starts true so that setting the combo, picker and count box in the constructor does not
        /// fire `Rebuild` before the rows and scale exist.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Set by `MarkDirty` and cleared only by a successful `SaveAndApply`; `OnClosing` uses it
        /// to decide whether to prompt.
        /// </summary>
        private bool _dirty;
        private readonly bool _avanzamento;

        private string WindowTitle => _avanzamento ? "Avanzamento esecuzione" : "Cronoprogramma di progetto";

        public CronoprogrammaWindow(Document doc, List<TreeNode> nodes, bool avanzamento = false)
        {
            InitializeComponent();
            RevitWindowHelper.SetOwnerToRevitMainWindow(this);
            RevitWindowHelper.SetAppIcon(this);

            _doc = doc;
            _nodes = nodes;
            _avanzamento = avanzamento;
            _saved = avanzamento ? new CronoprogrammaData() : CronoprogrammaStorage.Read(doc);

            if (avanzamento)
            {
                LoadAvanzamento();
            }
            else
            {
                // Periodi salvati per le WBS del modello attuale (quelli di rami rimossi si ignorano)
                var known = new HashSet<string>(nodes.Select(n => n.Id));
                // Only entries whose key is a node Id in the current tree are copied, so saved
                // periods for nodes no longer present are dropped from the window and from the
                // next save.
                foreach (var kv in _saved.Periods.Where(kv => known.Contains(kv.Key)))
                    _periods[kv.Key] = kv.Value;
            }

            var codes = TreeOperations.ComputeCodes(nodes);
            var depths = TreeOperations.ComputeDepths(nodes);
            // Collects every Id that some node names as its parent; a row counts as having
            // children exactly when its Id is in this set.
            var parents = new HashSet<string>(nodes.Where(n => !string.IsNullOrEmpty(n.ParentId)).Select(n => n.ParentId));

            // The `codes` and `depths` indexers throw `KeyNotFoundException` if either computed
            // dictionary lacks an entry for a node.
            _rows = nodes
                .Select(n => new CronoGridRow(n.Id, codes[n.Id], n.Name, depths[n.Id], parents.Contains(n.Id)))
                .ToList();

            var unit = _saved.Unit;
            // Start falls back from the saved start, to the earliest date in any period, to today.
            var start = _saved.Start ?? First() ?? DateTime.Today;
            // A saved count of zero or less means no count was stored, so the unit's default
            // column count is used.
            var count = _saved.Count > 0 ? _saved.Count : TimeScale.DefaultCount(unit);

            // Avanzamento: le colonne coprono tutto il periodo dell'avanzamento
            if (avanzamento)
            {
                // `Last()` is null when no period has a date; the count then stays at the saved or
                // default value.
                var end = Last();
                if (end != null)
                    count = TimeScale.CountToCover(unit, start, end.Value);
            }

            _scale = new TimeScale(unit, start, count);

            // Selecting by index relies on the combo items being in the same order as the
            // `ScaleUnit` values, while `CurrentUnit` reads the unit back from each item's Tag.
            UnitCombo.SelectedIndex = (int)unit;
            StartPicker.SelectedDate = _scale.Start;
            CountBox.Text = _scale.Count.ToString();
            // Controls are filled from `_scale` while `_loading` is still true, so their change
            // events do not trigger a rebuild.
            _loading = false;

            Title = WindowTitle;
            if (avanzamento)
            {
                // L'avanzamento è calcolato dai SAL del progetto: in questa finestra
                // si guarda soltanto, e si aggiorna con «Aggiorna dati dal modello».
                GridControl.ReadOnly = true;
                ClearRowButton.Visibility = Visibility.Collapsed;
                SaveButton.Visibility = Visibility.Collapsed;
                RefreshButton.Visibility = Visibility.Visible;
                HintTextBlock.Text =
                    "Calcolato in automatico dai SAL e dalle date inseriti in 'Elenco lavorazioni': per ogni " +
                    "lavorazione sono spuntati i giorni dei lavori di ciascun SAL con avanzamento, dal giorno " +
                    "dopo il SAL precedente alla data del SAL (il primo SAL conta solo il giorno della sua data). " +
                    "Una riga con sottolivelli mostra l'intero ramo. Per cambiare il risultato modifica SAL e " +
                    "date, poi 'Aggiorna dati dal modello'.";
            }

            // Handlers are attached only after setup, and the final `Rebuild` is the first time
            // the grid receives data.
            GridControl.MetricsChanged += (_, _) => UpdateScrollBars();
            GridControl.DataChanged += (_, _) => MarkDirty();
            GridControl.HoverTextChanged += (_, text) => StatusTextBlock.Text = text;

            Rebuild();
        }

        // ---- periodi -------------------------------------------------------

        private IEnumerable<DateRangeSet> AllRanges() => _periods.Values;

        /// <summary>
        /// The asterisk in the title is the visible sign that `OnClosing` will ask about saving.
        /// </summary>
        private void MarkDirty()
        {
            _dirty = true;
            Title = WindowTitle + " *";
        }

        private void LoadAvanzamento()
        {
            // Clearing before refilling drops nodes that no longer have any progress in the model.
            _periods.Clear();
            foreach (var kv in AvanzamentoEsecuzioneService.Collect(_doc, _nodes))
                _periods[kv.Key] = kv.Value;
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadAvanzamento();
            // With no dated periods there is nothing to fit, so only the grid is repainted and the
            // current scale is kept.
            if (First() == null)
            {
                GridControl.Refresh();
                StatusTextBlock.Text = "Nessun avanzamento: inserisci percentuali e date dei SAL in 'Elenco lavorazioni'.";
                return;
            }
            FitButton_Click(sender, e);
            // Set after `FitButton_Click` so it replaces whatever status text that method wrote.
            StatusTextBlock.Text = "Dati riletti dal modello.";
        }

        // ---- scala e griglia ------------------------------------------------

        private ScaleUnit CurrentUnit => UnitCombo.SelectedItem is ComboBoxItem c &&
                                         Enum.TryParse(c.Tag as string, out ScaleUnit u)
            ? u
            : ScaleUnit.Settimane;

        /// <summary>
        /// Rilegge la scala dai controlli e ripopola la griglia. Il conteggio delle
        /// colonne e' quello inserito.
        /// </summary>
        private void Rebuild()
        {
            // The scale is rebuilt from the controls, not from the previous `_scale`, so any
            // control edit takes effect here.
            _scale = new TimeScale(CurrentUnit, StartPicker.SelectedDate ?? DateTime.Today, ParseCount());

            // Writing the normalised values back would otherwise raise `SelectedDateChanged` and
            // call `Rebuild` again recursively.
            _loading = true;
            StartPicker.SelectedDate = _scale.Start;
            CountBox.Text = _scale.Count.ToString();
            _loading = false;

            GridControl.SetData(_rows, _scale, _periods);
            UpdateScrollBars();
        }

        /// <summary>
        /// Empty, non-numeric, zero or negative text gives the unit's default count, and large
        /// values are capped. For example, "2000" becomes 1500 and "abc" becomes
        /// `DefaultCount(CurrentUnit)`.
        /// </summary>
        private int ParseCount() =>
            int.TryParse(CountBox.Text.Trim(), out var n) && n > 0
                ? Math.Min(n, 1500)
                : TimeScale.DefaultCount(CurrentUnit);

        private void UnitCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the selection change raised while the constructor or `Rebuild` is setting
            // the combo.
            if (_loading) return;

            // Cambiando l'unità, il conteggio proposto segue la densità tipica di quella
            // scala (e, se ci sono periodi, le dà abbastanza colonne per coprirli)
            var unit = CurrentUnit;
            var start = StartPicker.SelectedDate ?? DateTime.Today;
            var count = TimeScale.DefaultCount(unit);
            var end = Last();
            // Keeps the default density but widens the scale so columns reach from the current
            // start to the latest period end.
            if (end != null) count = Math.Max(count, TimeScale.CountToCover(unit, start, end.Value));

            _loading = true;
            CountBox.Text = count.ToString();
            _loading = false;
            Rebuild();
        }

        private void StartPicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loading) Rebuild();
        }

        /// <summary>
        /// The column count is committed only on focus loss or Enter, not on every keystroke.
        /// </summary>
        private void CountBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!_loading) Rebuild();
        }

        private void CountBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter && !_loading) Rebuild();
        }

        /// <summary>
        /// Latest end over all period sets, or null when the dictionary is empty or no set has an
        /// end date.
        /// </summary>
        private DateTime? Last()
        {
            var all = AllRanges().Select(r => r.Last).Where(d => d != null).Select(d => d!.Value).ToList();
            return all.Count > 0 ? all.Max() : null;
        }

        /// <summary>
        /// Earliest start over all period sets, or null under the same conditions as `Last`.
        /// </summary>
        private DateTime? First()
        {
            var all = AllRanges().Select(r => r.First).Where(d => d != null).Select(d => d!.Value).ToList();
            return all.Count > 0 ? all.Min() : null;
        }

        private void FitButton_Click(object sender, RoutedEventArgs e)
        {
            var first = First();
            var last = Last();
            if (first == null || last == null)
            {
                StatusTextBlock.Text = "Nessun periodo inserito.";
                return;
            }
            var unit = CurrentUnit;
            _loading = true;
            // The start is aligned to the unit boundary containing the earliest date, and the
            // count is chosen to reach the latest date. Both are set under `_loading` so a single
            // `Rebuild` follows.
            StartPicker.SelectedDate = TimeScale.Align(unit, first.Value);
            CountBox.Text = TimeScale.CountToCover(unit, first.Value, last.Value).ToString();
            _loading = false;
            Rebuild();
        }

        private void ClearRowButton_Click(object sender, RoutedEventArgs e)
        {
            var row = GridControl.SelectedItem;
            if (row == null)
            {
                StatusTextBlock.Text = "Seleziona prima una riga (clicca sul nome della lavorazione).";
                return;
            }
            // Removes all periods of the node in one step. When the node had none, `Remove`
            // returns false and nothing is marked dirty or refreshed.
            if (_periods.Remove(row.NodeId))
            {
                MarkDirty();
                GridControl.Refresh();
                StatusTextBlock.Text = $"Periodi di '{row.Name}' tolti.";
            }
        }

        private void UpdateScrollBars()
        {
            // The scroll range is the content beyond the viewport, clamped at 0. For example,
            // extent 1000 and viewport 400 give Maximum 600 and ViewportSize 400. `LargeChange` is
            // kept at least 1 so a zero-height viewport still pages.
            VBar.Maximum = Math.Max(0, GridControl.ExtentHeight - GridControl.ViewportHeight);
            VBar.ViewportSize = GridControl.ViewportHeight;
            VBar.LargeChange = Math.Max(1, GridControl.ViewportHeight);
            VBar.SmallChange = 24;
            VBar.Value = GridControl.VerticalOffset;
            // The bar is hidden when all content fits.
            VBar.Visibility = VBar.Maximum > 0 ? Visibility.Visible : Visibility.Collapsed;

            HBar.Maximum = Math.Max(0, GridControl.ExtentWidth - GridControl.ViewportWidth);
            HBar.ViewportSize = GridControl.ViewportWidth;
            HBar.LargeChange = Math.Max(1, GridControl.ViewportWidth);
            HBar.SmallChange = 22;
            HBar.Value = GridControl.HorizontalOffset;
            HBar.Visibility = HBar.Maximum > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void VBar_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
        {
            // Scrollbars drive the grid's offsets directly; the grid reports its metrics back
            // through `MetricsChanged`.
            GridControl.VerticalOffset = e.NewValue;
        }

        private void HBar_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
        {
            GridControl.HorizontalOffset = e.NewValue;
        }

        // ---- salvataggio ----------------------------------------------------

        private CronoprogrammaData Snapshot()
        {
            // Captures the current scale so the next opening restores the same unit, start and
            // column count.
            var data = new CronoprogrammaData
            {
                Unit = _scale.Unit,
                Start = _scale.Start,
                Count = _scale.Count
            };
            // Empty period sets are left out of the stored data.
            foreach (var kv in _periods.Where(kv => !kv.Value.IsEmpty))
                data.Periods[kv.Key] = kv.Value;
            return data;
        }

        /// <returns>true se salvato e applicato</returns>
        private bool SaveAndApply()
        {
            try
            {
                // Any exception here skips the lines below, so `_dirty` stays true and closing
                // will prompt again.
                var result = PeriodoLavorazioneService.SaveAndApply(_doc, Snapshot(), _nodes);
                _dirty = false;
                // Solo il cronoprogramma ha un titolo con «*»: l'avanzamento non si salva
                Title = "Cronoprogramma di progetto";

                // The cleared count is added only when positive. Further paragraphs are appended
                // for elements without a WBS category, elements in non-writable categories, and
                // the case of no elements with price-list items.
                var msg = $"Cronoprogramma salvato nel modello.\n\n" +
                          $"Parametro EP-PeriodoLavorazione: " +
                          $"scritto su {result.Written} elementi" +
                          (result.Cleared > 0 ? $", svuotato su {result.Cleared}" : "") +
                          $" (elementi con voci assegnate: {result.ElementsWithVoci}).";
                if (result.WithoutWbs > 0)
                    msg += $"\n\n{result.WithoutWbs} elementi hanno voci senza una categoria WBS " +
                           "presente nella struttura: restano senza periodo.";
                if (result.NotWritable > 0)
                    msg += $"\n\n{result.NotWritable} elementi appartengono a categorie Revit " +
                           "che non accettano il parametro condiviso: periodo non scritto.";
                if (result.ElementsWithVoci == 0)
                    msg += "\n\nNessun elemento ha voci di elenco prezzi assegnate: " +
                           "il cronoprogramma è salvato, ma non c'è nessun elemento a cui scrivere il periodo.";

                MessageBox.Show(this, msg, "Cronoprogramma di progetto", MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Salvataggio del cronoprogramma fallito:\n\n" + ex.Message,
                    "Cronoprogramma di progetto", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e) => SaveAndApply();

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"{(_avanzamento ? "Avanzamento_esecuzione" : "Cronoprogramma")}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                Title = _avanzamento ? "Salva l'avanzamento dell'esecuzione in Excel" : "Salva il cronoprogramma in Excel"
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // Rows follow the tree order. A node without an entry exports
                // `DateRangeSet.Empty`, so every node appears in the file even with no periods.
                var exportRows = _rows.Select(r =>
                    new CronoRow(r.Code, r.Name, r.Depth, r.HasChildren,
                        _periods.TryGetValue(r.NodeId, out var p) ? p : DateRangeSet.Empty)).ToList();
                // `using` closes the stream even if building the workbook throws. Exporting does
                // not change `_dirty`.
                using (var stream = System.IO.File.Create(dlg.FileName))
                {
                    CronoprogrammaXlsxWriter.Build(stream, exportRows, _scale, WindowTitle,
                        _avanzamento
                            ? "Colore pieno = lavori eseguiti per tutto il periodo; colore chiaro = eseguiti " +
                              "solo in parte. Calcolato da IXVERO dai SAL e dalle date di 'Elenco lavorazioni'."
                            : null);
                }
                MessageBox.Show(this, $"Cronoprogramma esportato in:\n{dlg.FileName}",
                    "Cronoprogramma di progetto", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.IO.IOException ex)
            {
                MessageBox.Show(this, "Impossibile scrivere il file (è aperto in Excel?):\n\n" + ex.Message,
                    "Cronoprogramma di progetto", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Esportazione del cronoprogramma fallita:\n\n" + ex.Message,
                    "Cronoprogramma di progetto", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!_dirty) return;

            var answer = MessageBox.Show(
                this,
                "Ci sono modifiche non salvate. Salvarle nel modello e applicarle agli elementi?",
                "Cronoprogramma di progetto",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);
            // Cancel keeps the window open, and so does Yes when saving fails. No closes without
            // saving.
            if (answer == MessageBoxResult.Cancel || (answer == MessageBoxResult.Yes && !SaveAndApply()))
                e.Cancel = true;
        }
    }
}
