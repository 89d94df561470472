/*
 * Provides a Revit dialog for reviewing and editing the price items (voci) assigned to the
 * selected elements, one ManageRow per element/voce pair, plus a growing list of SAL phase
 * columns. Picking a row copies its voce into the detail panel. Apply validates the panel, writes
 * it back to that voce and, if the user agrees, to every voce with the same code and variant, both
 * in the list and elsewhere in the model. Delete, restore, new-phase and quantity changes only
 * touch the in-memory rows. Save checks the SAL totals and closes with Saved set, so the caller
 * can read Rows and SalPhases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using Autodesk.Revit.DB;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Revit;
using IXVERO.Core.Computo;
using IXVERO.Core.Prezzario;
using IXVERO.Core.Trees;

namespace IXVERO.Addin.Views;

public partial class GestisciVociWindow : Window
{
    /// <summary>
    /// Set once in the constructor; every reader, storage lookup and sub-dialog below uses this
    /// model.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Replaced rather than mutated when a phase is added, so the list passed in by the caller
    /// stays unchanged and SalPhases exposes the current one.
    /// </summary>
    private List<string> _salPhases;
    /// <summary>
    /// Mirrors RowsListView.SelectedItem; the button handlers return early while it is null.
    /// </summary>
    private ManageRow? _selectedRow;
    /// <summary>
    /// Working copy of the selected voce's measurement parameters; it reaches the voce only when
    /// Apply runs.
    /// </summary>
    private List<string> _selectedParams = new();

    public List<ManageRow> Rows { get; }
    public bool Saved { get; private set; }

    public GestisciVociWindow(Document doc, List<ManageRow> rows, int nElementi, List<string> salPhases)
    {
        InitializeComponent();
        RevitWindowHelper.SetOwnerToRevitMainWindow(this);
        RevitWindowHelper.SetAppIcon(this);
        _doc = doc;
        Rows = rows;
        _salPhases = salPhases;
        // Rounding runs before the SAL columns are built, so the first display already shows
        // integer percentages.
        foreach (var r in rows) SalColumns.RoundToIntegers(r.Voce.SalPercentuali);
        FaseSpallette.SetPhases(PhaseHelper.List(doc));
        HeaderTextBlock.Text = $"Voci assegnate alla selezione corrente ({nElementi} elemento/i, {rows.Count} voce/i)";
        // Attach runs before Rebuild and RefreshList, so the SAL columns exist before items are
        // bound.
        SalColumns.Attach(RowsListView, null);
        RebuildSalColumns();
        RefreshList();
    }

    private void QuantitaUmButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRow == null)
        {
            MessageBox.Show("Seleziona prima una riga.", "Gestione quantità/UM");
            return;
        }

        // The quantity dialog works on the single selected element, hence nElementi is 1, and it
        // starts from the voce's current rule.
        var dlg = new QuantitaUmWindow(_doc, _selectedRow.Element, _selectedRow.Voce, _selectedRow.Voce.RegolaQuantita,
            nElementi: 1) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        // Unlike the other panel fields, the rule is stored on the voce at once and does not wait
        // for Apply.
        _selectedRow.Voce.RegolaQuantita = dlg.Rule;
        ShowQuantitaUm(_selectedRow);
        StatusTextBlock.Text = "Quantità/UM aggiornata per questa riga. Premi 'Salva tutte le modifiche' per confermare.";
    }

    private void ShowQuantitaUm(ManageRow row)
    {
        var rule = row.Voce.RegolaQuantita;
        // A null rule means the standard measure; otherwise the element's measures are read with
        // the rule's parameter only for parameter-based rules, together with the voce's side and
        // phase.
        QuantitaUmTextBlock.Text = rule == null
            ? "Misura standard IXVERO"
            : "Personalizzata: " + rule.Describe(
                ElementMeasuresReader.Read(_doc, row.Element,
                    rule.Base == QuantityBase.Parametro ? rule.ParamName : null, row.Voce.Lato, row.Voce.FaseId),
                row.Voce.Um);
    }

    private void RefreshList()
    {
        // Binds a fresh copy of Rows on each call so rows added to Rows appear; the rebinding also
        // clears the selection, which is why callers save and restore SelectedIndex around it.
        RowsListView.ItemsSource = Rows.ToList();
    }

    private void RowItem_Loaded(object sender, RoutedEventArgs e)
    {
        // Each row container queues its SAL cells for an update once it is loaded.
        if (sender is DependencyObject dep) SalColumns.QueueUpdate(dep);
    }

    private void RebuildSalColumns()
    {
        // _dynamicSalColumns holds the columns made by the previous rebuild, so they can be
        // swapped for one column per current phase.
        SalColumns.Rebuild((GridView)RowsListView.View, _salPhases, _dynamicSalColumns, "Stato");
    }

    public List<string> SalPhases => _salPhases;

    private void NuovoSalButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The name follows the phase count, e.g. with SAL1 and SAL2 present the new phase is
            // SAL3.
            _salPhases = new List<string>(_salPhases) { $"SAL{_salPhases.Count + 1}" };
            // Each row gets a 0% slot so its percentage list stays as long as the phase list.
            foreach (var r in Rows) r.Voce.SalPercentuali.Add(0);
            int selected = RowsListView.SelectedIndex;
            RebuildSalColumns();
            RefreshList();
            RowsListView.SelectedIndex = selected;
            StatusTextBlock.Text = $"Aggiunta la fase '{_salPhases[^1]}'. Premi 'Salva tutte le modifiche' per confermare.";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Impossibile aggiungere la nuova fase SAL:\n\n{ex}", "Gestisci voci della selezione");
        }
    }

    /// <summary>
    /// Initialised with the field declarations, so it already exists when the constructor calls
    /// RebuildSalColumns.
    /// </summary>
    private readonly List<GridViewColumn> _dynamicSalColumns = new();

    private void RowsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any item that is not a ManageRow, or no selection at all, disables the detail panel.
        _selectedRow = RowsListView.SelectedItem as ManageRow;
        if (_selectedRow == null)
        {
            DetailPanel.IsEnabled = false;
            return;
        }

        DetailPanel.IsEnabled = true;
        var r = _selectedRow;
        ElementoTextBlock.Text = r.ElementLabel;
        CodiceTextBox.Text = r.Voce.Codice;
        DescrizioneTextBox.Text = r.Voce.DesEstesa;
        UmTextBox.Text = r.Voce.Um;
        // Numbers are shown with two decimals in invariant culture, matching the dot-based parsing
        // in Apply.
        PrezzoTextBox.Text = r.Voce.Prezzo.ToString("F2", CultureInfo.InvariantCulture);
        IncidenzaManodoperaTextBox.Text = r.Voce.IncidenzaManodopera.ToString("F2", CultureInfo.InvariantCulture);
        IncidenzaMaterialiTextBox.Text = r.Voce.IncidenzaMateriali.ToString("F2", CultureInfo.InvariantCulture);
        IncidenzaAttrezzatureTextBox.Text = r.Voce.IncidenzaAttrezzature.ToString("F2", CultureInfo.InvariantCulture);
        IncidenzaSicurezzaTextBox.Text = r.Voce.IncidenzaSicurezza.ToString("F2", CultureInfo.InvariantCulture);
        CategoriaTextBlock.Text = string.IsNullOrEmpty(r.Voce.Categoria) ? "(nessuna)" : r.Voce.Categoria;
        CategoriaFissaTextBlock.Text = string.IsNullOrEmpty(r.Voce.CategoriaFissa) ? "(nessuna)" : r.Voce.CategoriaFissa;
        // Copied so that picking or clearing parameters cannot change the voce before Apply.
        _selectedParams = new List<string>(r.Voce.MisurazioneParams ?? new List<string>());
        ParametriTextBlock.Text = _selectedParams.Count > 0 ? string.Join(", ", _selectedParams) : "(nessuno)";
        FaseSpallette.Load(r.Voce.FaseId, r.Voce.SpalletteMode, r.Voce.SpalletteTelaioM, r.Voce.SpalletteDavanzale,
            r.Voce.Lato, r.Voce.DetraiAperture);
        ShowQuantitaUm(r);
    }

    private void ScegliCategoriaButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRow == null) return;
        // The WBS picker only changes the text block; Apply turns "(nessuna)" back into an empty
        // category.
        var tree = WbsTreeStorage.Read(_doc);
        if (tree.Count == 0)
        {
            MessageBox.Show("Nessuna struttura WBS trovata. Creala prima con il comando 'Struttura WBS'.", "Gestisci voci della selezione");
            return;
        }

        var items = WbsPickItemBuilder.Build(tree);
        var dlg = new PickListDialog("Scegli categoria WBS", "Scegli categoria WBS", items) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.Picked == null) return;

        CategoriaTextBlock.Text = dlg.Picked.Breadcrumb;
    }

    private void RimuoviCategoriaButton_Click(object sender, RoutedEventArgs e)
    {
        CategoriaTextBlock.Text = "(nessuna)";
    }

    private void ScegliCategoriaFissaButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRow == null) return;
        var tree = CategorieTreeStorage.Read(_doc);
        if (tree.Count == 0)
        {
            MessageBox.Show("Nessuna struttura categorie trovata. Creala prima con il comando 'Struttura Categorie'.", "Gestisci voci della selezione");
            return;
        }

        // The same pick-item builder turns the category tree into breadcrumb items, as for the WBS
        // tree.
        var items = WbsPickItemBuilder.Build(tree);
        var dlg = new PickListDialog("Scegli categoria (Supercategoria / Categoria / Sottocategoria)", "Scegli categoria", items) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.Picked == null) return;

        CategoriaFissaTextBlock.Text = dlg.Picked.Breadcrumb;
    }

    private void RimuoviCategoriaFissaButton_Click(object sender, RoutedEventArgs e)
    {
        CategoriaFissaTextBlock.Text = "(nessuna)";
    }

    private void ScegliParametriButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRow == null) return;
        // Only parameter names found on the selected element are offered; already chosen names
        // start checked.
        var names = CommonParameterNamesReader.GetCommonParameterNames(_doc, new[] { _selectedRow.Element });
        if (names.Count == 0)
        {
            MessageBox.Show("Nessun parametro trovato su questo elemento.", "Gestisci voci della selezione");
            return;
        }

        var items = names.Select(n => new ChecklistItem(n, n, _selectedParams.Contains(n)));
        var dlg = new ChecklistDialog("Scegli i parametri Revit da riportare nella descrizione della misurazione", "Scegli parametri", items)
        { Owner = this };

        if (dlg.ShowDialog() != true || dlg.Picked == null) return;
        // The picked values are the names themselves, since each item uses the name as both label
        // and value.
        _selectedParams = dlg.Picked.Cast<string>().ToList();
        ParametriTextBlock.Text = _selectedParams.Count > 0 ? string.Join(", ", _selectedParams) : "(nessuno)";
    }

    private void RimuoviParametriButton_Click(object sender, RoutedEventArgs e)
    {
        _selectedParams = new List<string>();
        ParametriTextBlock.Text = "(nessuno)";
    }

    private void ApplicaButton_Click(object sender, RoutedEventArgs e)
    {
        var r = _selectedRow;
        if (r == null) return;

        // Each value is read and validated first, and nothing is written to a voce until all
        // checks pass.
        var newCodice = CodiceTextBox.Text.Trim();
        var um = UmTextBox.Text.Trim();
        if (string.IsNullOrEmpty(newCodice) || string.IsNullOrEmpty(um))
        {
            MessageBox.Show("Codice e U.M. non possono essere vuoti.", "Gestisci voci della selezione");
            return;
        }

        // Commas become dots, so "12,50" and "12.50" both parse as 12.5.
        if (!double.TryParse(PrezzoTextBox.Text.Trim().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out var newPrezzo))
        {
            MessageBox.Show("Prezzo non valido.", "Gestisci voci della selezione");
            return;
        }

        // The || chain stops at the first invalid share, so the user sees only one error message.
        if (!TryParsePercent(IncidenzaManodoperaTextBox, "Manodopera", out var incMdo)
            || !TryParsePercent(IncidenzaMaterialiTextBox, "Materiali", out var incMat)
            || !TryParsePercent(IncidenzaAttrezzatureTextBox, "Attrezzature", out var incAttr)
            || !TryParsePercent(IncidenzaSicurezzaTextBox, "Sicurezza", out var incSic)) return;
        if (!FaseSpallette.TryGetTelaioM(out var telaioM))
        {
            MessageBox.Show("Ingombro del telaio non valido: inserisci i centimetri (es. 5).", "Gestisci voci della selezione");
            return;
        }

        var faseId = FaseSpallette.FaseId; var spalletteMode = FaseSpallette.SpalletteMode; var davanzale = FaseSpallette.Davanzale;
        var lato = FaseSpallette.Lato; var detraiAperture = FaseSpallette.DetraiAperture;
        var descrizione = DescrizioneTextBox.Text.Trim();
        var categoria = CategoriaTextBlock.Text == "(nessuna)" ? string.Empty : CategoriaTextBlock.Text;
        var categoriaFissa = CategoriaFissaTextBlock.Text == "(nessuna)" ? string.Empty : CategoriaFissaTextBlock.Text;

        // Apply captures newCodice as a variable, so a code typed later in the code prompt is
        // still applied. The short description is set to the same text as the full one.
        void Apply(VoceEP target)
        {
            target.Codice = newCodice;
            target.DesEstesa = descrizione;
            target.DesRidotta = descrizione;
            target.Um = um;
            target.Prezzo = newPrezzo;
            target.IncidenzaManodopera = incMdo;
            target.IncidenzaMateriali = incMat;
            target.IncidenzaAttrezzature = incAttr;
            target.IncidenzaSicurezza = incSic;
            target.Categoria = categoria;
            target.CategoriaFissa = categoriaFissa;
            target.MisurazioneParams = new List<string>(_selectedParams);
            target.FaseId = faseId;
            target.SpalletteMode = spalletteMode;
            target.SpalletteTelaioM = telaioM;
            target.SpalletteDavanzale = davanzale;
            target.Lato = lato;
            target.DetraiAperture = detraiAperture;
        }

        var voce = r.Voce;
        var oldCodice = voce.Codice;
        // Text, unit, price or share differences count as a tariff change; numbers use a 1e-9
        // tolerance, so re-entering a shown value rounded to two decimals still counts as a change
        // when the stored value had more decimals.
        var priceChanged = descrizione != (voce.DesEstesa ?? string.Empty).Trim()
            || um != voce.Um || Math.Abs(newPrezzo - voce.Prezzo) > 1e-9
            || Math.Abs(incMdo - voce.IncidenzaManodopera) > 1e-9
            || Math.Abs(incMat - voce.IncidenzaMateriali) > 1e-9
            || Math.Abs(incAttr - voce.IncidenzaAttrezzature) > 1e-9
            || Math.Abs(incSic - voce.IncidenzaSicurezza) > 1e-9;
        var codiceChanged = newCodice != oldCodice;
        // Null parameter lists and phase ids count as empty here, matching what the panel shows
        // for them.
        bool otherChanged = categoria != voce.Categoria || categoriaFissa != voce.CategoriaFissa
            || !_selectedParams.SequenceEqual(voce.MisurazioneParams ?? new List<string>())
            || faseId != (voce.FaseId ?? string.Empty) || spalletteMode != voce.SpalletteMode
            || Math.Abs(telaioM - voce.SpalletteTelaioM) > 1e-9 || davanzale != voce.SpalletteDavanzale || lato != voce.Lato || detraiAperture != voce.DetraiAperture;

        if (!priceChanged && !codiceChanged && !otherChanged)
        {
            StatusTextBlock.Text = "Nessuna modifica da applicare a questa riga.";
            return;
        }

        // Matching uses the old code and the row's variant, so the search works even when the code
        // itself is being edited.
        var (selectionDuplicates, otherElements) = FindIdentical(oldCodice, voce.Variante, r);
        var total = selectionDuplicates.Count + otherElements.Count;
        // total counts elements, while this counts voci: a list duplicate counts once, and an
        // outside element counts once per voce with the old code. The dialog's "+1" adds the
        // current voce.
        var vociIdentiche = selectionDuplicates.Count + otherElements.Sum(o => o.Item2.Count(v => string.Equals(v.Codice, oldCodice, StringComparison.Ordinal)));
        var applyToAll = false;

        if (total > 0)
        {
            var dlg = new ChoiceDialog(
                $"La voce {oldCodice} e' assegnata anche ad altri {total} elementi " +
                $"({selectionDuplicates.Count} nella selezione corrente, {otherElements.Count} nel resto del modello).\n\n" +
                $"Applicare la modifica a tutte le voci identiche assegnate oppure solo a quella dell'elemento selezionato ({r.ElementLabel})?",
                "Applica modifica",
                new[] { $"Tutte le voci identiche ({vociIdentiche + 1})", "Solo questa", "Annulla" })
            { Owner = this };
            if (dlg.ShowDialog() != true || dlg.SelectedOption is null or "Annulla") return;
            // Any confirmed choice other than "Solo questa" means the "Tutte" option.
            applyToAll = dlg.SelectedOption != "Solo questa";
        }

        // Only a tariff change with the code left as is prompts for a new code; e.g. "A.01" is
        // offered as "A.01.M".
        if (priceChanged && !codiceChanged)
        {
            var askCode = new ChoiceDialog(
                $"Hai modificato la voce {oldCodice} (descrizione, U.M., prezzo o incidenze): dopo la modifica la tariffa e' diversa da quella del prezzario.\n\nVuoi cambiare anche il codice della tariffa?",
                "Codice della tariffa",
                new[] { "Si', cambia il codice...", "No, mantieni il codice", "Annulla" })
            { Owner = this };
            if (askCode.ShowDialog() != true || askCode.SelectedOption is null or "Annulla") return;

            if (askCode.SelectedOption.StartsWith("Si"))
            {
                var inputDlg = new PromptDialog("Nuovo codice della tariffa:", "Codice della tariffa", oldCodice + ".M") { Owner = this };
                // A cancelled or blank prompt aborts the whole apply, leaving every voce
                // unchanged.
                if (inputDlg.ShowDialog() != true || string.IsNullOrWhiteSpace(inputDlg.Value)) return;
                newCodice = inputDlg.Value.Trim();
                codiceChanged = newCodice != oldCodice;
                CodiceTextBox.Text = newCodice;
            }
        }

        Apply(r.Voce);
        // Applying an edit also clears a pending delete on that row.
        r.Deleted = false;

        int addedFromOtherElements = 0;
        if (applyToAll)
        {
            foreach (var sel in selectionDuplicates) Apply(sel.Voce);
            foreach (var (element, otherVoci) in otherElements)
            {
                foreach (var v in otherVoci)
                {
                    while (v.SalPercentuali.Count < _salPhases.Count) v.SalPercentuali.Add(0);
                    SalDates.PadTo(v.SalDate, _salPhases.Count);
                    // Every voce of an outside element with this variant becomes a row, but only
                    // those with the old code are edited.
                    if (string.Equals(v.Codice, oldCodice, StringComparison.Ordinal)) Apply(v);
                    Rows.Add(new ManageRow(element, v));
                }
                // Counts elements, not voci, as the status message reports.
                addedFromOtherElements++;
            }
        }

        var selected = RowsListView.SelectedIndex;
        RefreshList();
        RowsListView.SelectedIndex = selected;

        // Matches the count offered in the dialog: the selected voce plus vociIdentiche.
        int appliedCount = applyToAll ? vociIdentiche + 1 : 1;
        StatusTextBlock.Text = $"Modifiche applicate a {appliedCount} voce/i"
            + (addedFromOtherElements > 0 ? $" ({addedFromOtherElements} elementi fuori selezione aggiunti all'elenco)" : string.Empty)
            + ". Premi 'Salva tutte le modifiche' per confermare.";
    }

    private (List<ManageRow>, List<(Element, List<VoceEP>)>) FindIdentical(string codice, int variante, ManageRow current)
    {
        // Excludes the current row and rows marked deleted; the code match is ordinal and
        // case-sensitive.
        var selectionDuplicates = Rows.Where(r => !ReferenceEquals(r, current) && !r.Deleted
            && r.Voce.Variante == variante
            && string.Equals(r.Voce.Codice, codice, StringComparison.Ordinal)).ToList();

        var otherElements = new List<(Element, List<VoceEP>)>();
        // With no voce schema in the document, no element can hold stored voci, so the model scan
        // is skipped.
        if (!VoceEpSchemaStorage.AnySchemaExists()) return (selectionDuplicates, otherElements);

        // Elements already in the list are skipped so they are not added to the list a second
        // time.
        var alreadyIncluded = new HashSet<long>(Rows.Select(r => r.Element.Id.Value));
        foreach (var element in ModelElements.WithProjectInfo(_doc))
        {
            if (alreadyIncluded.Contains(element.Id.Value)) continue;
            // The element is kept only if a voce has the code, but all its voci of this variant
            // are returned so they can be listed.
            var voci = VoceEpSchemaStorage.ReadVociAsVoceEP(element).Where(v => v.Variante == variante).ToList();
            if (voci.Any(v => string.Equals(v.Codice, codice, StringComparison.Ordinal)))
                otherElements.Add((element, voci));
        }

        return (selectionDuplicates, otherElements);
    }

    private bool TryParsePercent(TextBox box, string label, out double value)
    {
        // Accepts any float with a comma or dot decimal, e.g. "37,63" gives 37.63; no range is
        // enforced.
        if (double.TryParse(box.Text.Trim().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return true;

        MessageBox.Show($"Incidenza '{label}' non valida (deve essere un numero, es. 37.63).", "Gestisci voci della selezione");
        return false;
    }

    private void EliminaButton_Click(object sender, RoutedEventArgs e)
    {
        var r = _selectedRow;
        if (r == null) return;
        // Deleting only flags the row; the caller acts on the flag after Save.
        r.Deleted = true;
        var selected = RowsListView.SelectedIndex;
        RefreshList();
        RowsListView.SelectedIndex = selected;
        StatusTextBlock.Text = "Voce segnata per l'eliminazione. Premi 'Salva tutte le modifiche' per confermare.";
    }

    private void RipristinaButton_Click(object sender, RoutedEventArgs e)
    {
        var r = _selectedRow;
        if (r == null) return;
        r.Deleted = false;
        var selected = RowsListView.SelectedIndex;
        RefreshList();
        RowsListView.SelectedIndex = selected;
    }

    private void SalvaButton_Click(object sender, RoutedEventArgs e)
    {
        // Rows marked deleted are ignored; the 1e-6 tolerance absorbs rounding, while e.g. 60% +
        // 50% = 110% blocks saving.
        var invalid = Rows.Where(r => !r.Deleted && r.Voce.SalPercentuali.Sum() > 100 + 1e-6).ToList();
        if (invalid.Count > 0)
        {
            var detail = string.Join("\n", invalid.Select(r =>
                $"- {r.ElementLabel} · {r.Codice}: {r.Voce.SalPercentuali.Sum().ToString("0.##", CultureInfo.InvariantCulture)}%"));
            MessageBox.Show(
                $"La somma delle percentuali SAL supera il 100% per {invalid.Count} voce/i:\n\n{detail}\n\n" +
                "Correggi le percentuali prima di salvare.",
                "Gestisci voci della selezione");
            return;
        }

        // Saved is the only signal the caller gets to apply the edits; Annulla closes with it
        // false.
        Saved = true;
        Close();
    }

    private void AnnullaButton_Click(object sender, RoutedEventArgs e)
    {
        Saved = false;
        Close();
    }
}
