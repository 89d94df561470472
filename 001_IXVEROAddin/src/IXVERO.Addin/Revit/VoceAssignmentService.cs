/*
 * Assigns a price-list item (VoceEP) either to Revit elements or project-wide to the project
 * information, and returns an Italian status message. Assign builds the target list from an
 * explicit group or the Revit selection. Without an explicit group it may extend the list to
 * same-type elements through AskTypeScope. It then splits each element's stored items by variant
 * and asks whether to keep or replace them. Next it settles the quantity rule: a custom dialog,
 * automatic UM with LacksOwnMeasures and AskMissingMeasures, or the dialog for non-automatic UM.
 * Finally it writes every element inside one transaction. Both entry points mutate the passed voce
 * and mark the works-list window stale after commit.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Views;
using IXVERO.Core.Computo;
using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Assigns a selected EP item to the element(s) currently selected in Revit, storing it via
/// Extensible Storage.
/// </summary>
public static class VoceAssignmentService
{
    /// <summary>
    /// Assigns the item to the selected elements. Writes via Extensible Storage inside a Revit
    /// transaction and updates the rollup parameters. <paramref name="variante"/> sets the
    /// item's variant; only the existing items of the same variant are offered for keeping or
    /// replacing, the others are kept as they are.
    /// </summary>
    /// <param name="explicitElements">When non-<c>null</c>, the element group the assignment is
    /// bound to: it is used instead of the Revit selection, bypassing the "same type" scope
    /// dialog. <c>null</c> keeps the selection/type scope behaviour.</param>
    /// <param name="quantitaUmPersonalizzata">When <c>true</c>, the Quantità/UM dialog
    /// (<see cref="QuantitaUmWindow"/>) is always shown and its rule is stored on the assigned
    /// item copy.</param>
    public static string Assign(
        Document doc,
        UIDocument uidoc,
        VoceEP voce,
        System.Windows.Window ownerWindow,
        int variante = 0,
        IReadOnlyList<Element>? explicitElements = null,
        bool quantitaUmPersonalizzata = false)
    {
        // Kept mutable on purpose: same-type extras are appended below and excluded elements are
        // removed later, so it must be a private list.
        List<Element> selected;
        if (explicitElements is not null)
        {
            // ToList copies the group, so the later Add and RemoveAll calls never touch the
            // caller's list.
            selected = explicitElements.ToList();
            if (selected.Count == 0)
                return "Il gruppo di selezione non contiene elementi presenti nel modello.";
        }
        else
        {
            var ids = uidoc.Selection.GetElementIds();
            if (ids.Count == 0)
                return "Nessun elemento selezionato in Revit. Seleziona uno o piu' elementi e premi di nuovo 'Assegna'.";
            selected = ids.Select(doc.GetElement).ToList();
        }

        // Categories are needed later by EpRollupParameters.EnsureAll; elements with a null
        // category are skipped, and if none has one the assignment stops here.
        var categories = selected.Select(el => el.Category).Where(c => c != null).Distinct().ToList();
        if (categories.Count == 0)
            return "Gli elementi selezionati non hanno una categoria valida.";

        // Holds the integer ids of elements added only by the same-type expansion; they are
        // skipped when they already carry the item code, and they are counted in the final
        // message.
        var alsoAssigned = new HashSet<int>();
        // An explicit element group stays exactly as given — the "same type in the model"
        // expansion does not apply to it.
        var typeScopeExtra = explicitElements is null ? AskTypeScope(doc, selected, ownerWindow) : new List<Element>();
        if (typeScopeExtra is null)
            return "Assegnazione annullata.";
        foreach (var extra in typeScopeExtra)
        {
            selected.Add(extra);
            alsoAssigned.Add((int)extra.Id.Value);
        }
        // Recompute the categories after the "same type" expansion.
        categories = selected.Select(el => el.Category).Where(c => c != null).Distinct().ToList();

        // The schema is ensured before any ReadVociAsVoceEP call below, and the rule storage is
        // migrated before anything is written.
        VoceEpSchemaStorage.GetOrCreateSchema();
        RegoleQuantitaStorage.EnsureMigrated(doc);

        var existingMap = selected.ToDictionary(el => (int)el.Id.Value, el => VoceEpSchemaStorage.ReadVociAsVoceEP(el));
        // Only the items of the assigned variant are replaced/extended; the items of the other
        // variants are kept untouched.
        var sameVariantMap = existingMap.ToDictionary(kv => kv.Key, kv => kv.Value.Where(v => v.Variante == variante).ToList());
        // Example: an element holding A (variant 0) and B (variant 1), assigned with variante 0,
        // gets sameVariantMap [A] and keepMap [B]; B is written back untouched.
        var keepMap = existingMap.ToDictionary(kv => kv.Key, kv => kv.Value.Where(v => v.Variante != variante).ToList());
        var withExisting = selected.Where(el => sameVariantMap[(int)el.Id.Value].Count > 0).ToList();

        // carried is set only in the single-element path; mode stays "aggiungi" unless the
        // multi-element dialog picks replacement.
        List<VoceEP>? carried = null;
        string mode = "aggiungi";
        if (withExisting.Count > 0)
        {
            if (selected.Count == 1)
            {
                // Every existing item of this variant starts checked; unchecking one drops it,
                // because carried then replaces that element's same-variant list.
                var only = selected[0];
                // Only the items of the assigned variant are offered.
                var checklistItems = sameVariantMap[(int)only.Id.Value].Select(v => new ChecklistItem(v.Name, v, true));
                var cl = new ChecklistDialog("Voci gia' assegnate a questo elemento — deseleziona quelle da rimuovere", "Continua", checklistItems) { Owner = ownerWindow };
                var proceed = cl.ShowDialog();
                if (proceed != true || cl.Picked is null)
                    return "Assegnazione annullata.";
                carried = cl.Picked.Cast<VoceEP>().ToList();
            }
            else
            {
                var choice = new ChoiceDialog(
                    $"{withExisting.Count} dei {selected.Count} elementi selezionati hanno gia' una o piu' voci assegnate.\n\n" +
                    "Aggiungere comunque la nuova voce (mantenendo quelle esistenti) oppure sostituire tutte le voci esistenti con la nuova su tutti gli elementi selezionati?",
                    "Voci gia' assegnate",
                    "Aggiungi (mantieni esistenti)", "Sostituisci tutte", "Annulla") { Owner = ownerWindow };
                var proceed = choice.ShowDialog();
                // Closing the dialog, a null choice or "Annulla" all cancel before anything is
                // written.
                if (proceed != true || choice.SelectedOption is null or "Annulla")
                    return "Assegnazione annullata.";
                mode = choice.SelectedOption == "Aggiungi (mantieni esistenti)" ? "aggiungi" : "sostituisci";
            }
        }

        // Clears any rule or fixed quantity left on the item object, so only what is decided below
        // is stored.
        voce.RegolaQuantita = null;
        voce.QuantitaFissa = null;
        QuantityRule? rule = null;
        // A null set means the chosen rule, if any, applies to every element; a non-null set
        // limits it to those ids.
        HashSet<ElementId>? fallbackOnlyIds = null;
        if (quantitaUmPersonalizzata)
        {
            // The dialog is anchored on the first element and told how many elements share the
            // result; if it confirms without a rule, rule stays null and every element gets the
            // plain item.
            var quWin = new QuantitaUmWindow(doc, selected[0], voce, null, selected.Count) { Owner = ownerWindow };
            var proceedQu = quWin.ShowDialog();
            if (proceedQu != true)
                return "Assegnazione annullata.";
            rule = quWin.Rule;
        }
        else if (UmClassifier.IsAutomatic(voce.Um))
        {
            // Default: the quantity comes from the element's own measures. Elements without
            // them are listed and can be measured anyway, excluded or given a custom rule.
            var senzaMisure = selected
                .Where(el => LacksOwnMeasures(doc, el, voce.Um))
                .ToList();
            if (senzaMisure.Count > 0)
            {
                var scelta = AskMissingMeasures(doc, selected.Count, senzaMisure, voce, ownerWindow);
                // MisureRevit has no case here: rule stays null, and the elements keep the plain
                // item measured like the others.
                switch (scelta)
                {
                    case MissingMeasuresChoice.Annulla:
                        return "Assegnazione annullata.";

                    case MissingMeasuresChoice.Escludi:
                        var esclusi = new HashSet<ElementId>(senzaMisure.Select(e => e.Id));
                        selected.RemoveAll(e => esclusi.Contains(e.Id));
                        // alsoAssigned holds integer ids, so each one is converted back to an
                        // ElementId to test it against the excluded set.
                        alsoAssigned.RemoveWhere(id => esclusi.Contains(new ElementId((long)id)));
                        if (selected.Count == 0)
                            return "Assegnazione annullata: tutti gli elementi sono stati esclusi.";
                        break;

                    case MissingMeasuresChoice.Regola:
                        var qw = new QuantitaUmWindow(doc, senzaMisure[0], voce, null, senzaMisure.Count) { Owner = ownerWindow };
                        var proceed = qw.ShowDialog();
                        if (proceed != true || qw.Rule is null)
                            return "Assegnazione annullata.";
                        rule = qw.Rule;
                        // Only the elements without measures get the rule; the others keep the
                        // plain item.
                        fallbackOnlyIds = new HashSet<ElementId>(senzaMisure.Select(e => e.Id));
                        break;
                }
            }
        }
        else
        {
            // Non-automatic UM: the full Quantità/UM dialog at assign time.
            var qw = new QuantitaUmWindow(doc, selected[0], voce, null, selected.Count) { Owner = ownerWindow };
            var proceed = qw.ShowDialog();
            if (proceed != true || qw.Rule is null)
                return "Assegnazione annullata.";
            rule = qw.Rule;
        }

        // SAL lists are reset and the variant set on the same voce instance that is appended to
        // every element below.
        voce.SalPercentuali = new List<double>();
        voce.Variante = variante;
        voce.SalDate = new List<DateTime?>();

        // Disposed in the outer finally; the inner catch rolls back so that a failed write leaves
        // no partial assignment.
        var t = new Transaction(doc, "Assegna voce di elenco prezzi");
        try
        {
            t.Start();

            List<VoceEP> carriedAssigned = new();
            int added = 0;
            int keptOnAssigned = 0;
            double totalImporto = 0;
            try
            {
                // Creates the rollup parameters for all categories before any element is written,
                // so RollupParamsWriter finds them.
                EpRollupParameters.EnsureAll(doc, categories);

                // One copy of the item carries the chosen rule; when the rule applies only to
                // the elements without own measures, the others get the plain item.
                var ruleSnapshot = rule is null ? null : voce.Copia();
                if (ruleSnapshot is not null)
                    ruleSnapshot.RegolaQuantita = rule;
                foreach (var el in selected)
                {
                    List<VoceEP> assignedBefore;
                    // carried only exists when exactly one element is targeted, so it is used only
                    // in that case.
                    if (selected.Count == 1 && carried is not null)
                        assignedBefore = new List<VoceEP>(carried);
                    else if (mode == "sostituisci")
                        assignedBefore = new List<VoceEP>();
                    else
                        assignedBefore = new List<VoceEP>(sameVariantMap[(int)el.Id.Value]);

                    // In add mode, a same-type extra that already holds an item with the same code
                    // is left unchanged and counted in keptOnAssigned instead of added.
                    if (alsoAssigned.Contains((int)el.Id.Value) && mode == "aggiungi" && assignedBefore.Any(v => v.Codice == voce.Codice))
                    {
                        keptOnAssigned++;
                        continue;
                    }

                    // Example: rule set and fallbackOnlyIds = {7}: element 7 gets ruleSnapshot,
                    // element 9 gets voce; with fallbackOnlyIds null both get ruleSnapshot.
                    var toAdd = ruleSnapshot is not null && (fallbackOnlyIds is null || fallbackOnlyIds.Contains(el.Id))
                        ? ruleSnapshot : voce;

                    // Items of the other variants first, then the kept items of this variant,
                    // then the new one.
                    carriedAssigned = keepMap[(int)el.Id.Value].Concat(assignedBefore).Append(toAdd).ToList();
                    // The full list is written each time, so the stored items become exactly
                    // carriedAssigned.
                    VoceEpSchemaStorage.Write(el, carriedAssigned);
                    RollupParamsWriter.Update(doc, el, carriedAssigned, null);

                    // Read after RollupParamsWriter.Update, so the sum uses the freshly computed
                    // amount; elements without a Double parameter add nothing.
                    var importoP = el.LookupParameter("EP_ImportoTotale");
                    if (importoP is not null && importoP.StorageType == StorageType.Double)
                        totalImporto += importoP.AsDouble();
                    added++;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the loop undoes every element already written in this
                // transaction.
                t.RollBack();
                System.Windows.MessageBox.Show("Assegnazione fallita:\n\n" + ex.Message, "Assegna voce di elenco prezzi");
                return "Errore durante l'assegnazione: " + ex.Message;
            }

            t.Commit();
            ElencoLavorazioniWindow.Current?.MarkStale();

            // Example: 3 selected plus 5 same-type extras, 2 of them skipped: added is 6 and the
            // message reads "di cui 3 dello stesso tipo".
            string also = alsoAssigned.Count > 0 ? $", di cui {alsoAssigned.Count - keptOnAssigned} dello stesso tipo" : string.Empty;
            string notChanged = keptOnAssigned > 0 ? $" {keptOnAssigned} elementi dello stesso tipo avevano gia' la voce e non sono stati modificati." : string.Empty;
            return $"OK — voce {voce.Codice} assegnata a {added} elemento/i{also} " +
                   $"(importo totale degli elementi: € {totalImporto.ToString("N2", CultureInfo.InvariantCulture)}).{notChanged}";
        }
        finally
        {
            t.Dispose();
        }
    }

    /// <summary>
    /// Assigns the item project-wide (Extensible Storage on Document.ProjectInformation),
    /// appending it after the existing project-wide items.
    /// </summary>
    public static string AssignToProject(Document doc, VoceEP voce, double quantita, int variante = 0)
    {
        // The schema must exist before the project information's items are read.
        VoceEpSchemaStorage.GetOrCreateSchema();

        var pi = doc.ProjectInformation;
        // Items of every variant are kept; the new item is only appended after them.
        var existing = VoceEpSchemaStorage.ReadVociAsVoceEP(pi);

        voce.SalPercentuali = new List<double>();
        voce.SalDate = new List<DateTime?>();
        voce.Variante = variante;
        // Project-wide items have no element measures, so the given quantity is stored as fixed.
        voce.QuantitaFissa = quantita;
        var items = existing.Append(voce).ToList();

        // using disposes the transaction on every return path, including after RollBack.
        using var t = new Transaction(doc, "Assegna voce generica di progetto");
        t.Start();
        try
        {
            VoceEpSchemaStorage.Write(pi, items);
            RollupParamsWriter.Update(doc, pi, items, null);
        }
        catch (Exception ex)
        {
            t.RollBack();
            System.Windows.MessageBox.Show("Assegnazione fallita:\n\n" + ex.Message, "Assegna voce generica di progetto");
            return "Errore durante l'assegnazione: " + ex.Message;
        }
        t.Commit();
        ElencoLavorazioniWindow.Current?.MarkStale();

        // items.Count is the position of the new item; amount example: quantita 2.5 × Prezzo 40
        // gives 100.00.
        return $"OK — voce {voce.Codice} assegnata al progetto (Informazioni di progetto, parametri *_{items.Count}; " +
               $"importo € {(quantita * voce.Prezzo).ToString("N2", CultureInfo.InvariantCulture)}).";
    }

    /// <summary>
    /// True when the UM quantity cannot be computed from length, width and height alone; native
    /// area and volume are passed as null, so an element only counts as measured through its own
    /// dimensions.
    /// </summary>
    private static bool LacksOwnMeasures(Document doc, Element el, string? um)
    {
        var type = ElementDimensionReader.GetElementType(doc, el);
        return ElementQuantityCalculator.Compute(
            um,
            ElementDimensionReader.GetLengthFt(el, type),
            ElementDimensionReader.GetWidthFt(el, type),
            ElementDimensionReader.GetHeightFt(el, type),
            null,
            null,
            null,
            null,
            null) is null;
    }

    /// <summary>
    /// Choice made for the selected elements that lack their own measures.
    /// </summary>
    private enum MissingMeasuresChoice
    {
        /// <summary>
        /// Not handled by a case in Assign: it leaves the elements with the plain item.
        /// </summary>
        MisureRevit,
        Regola,
        Escludi,
        Annulla,
    }

    /// <summary>
    /// Explains which elements lack their own measures and offers: use the measure Revit
    /// computes anyway (when available), pick another rule, exclude them, or cancel.
    /// </summary>
    private static MissingMeasuresChoice AskMissingMeasures(
        Document doc,
        int totale,
        IReadOnlyList<Element> senzaMisure,
        VoceEP voce,
        System.Windows.Window ownerWindow)
    {
        // Opening infills are counted apart only to explain them differently in the dialog text.
        var tappiAperture = senzaMisure.Count(ElementDimensionReader.IsOpeningInfill);
        var altri = senzaMisure.Count - tappiAperture;
        var missingDims = new List<string>();
        if (tappiAperture > 0)
            missingDims.Add($"  • {tappiAperture} riempimenti di aperture demolite (muri creati da Revit al posto di porte/finestre: " +
                            "non hanno Lunghezza e Altezza propri)");
        if (altri > 0)
            missingDims.Add($"  • {altri} elementi senza le misure necessarie (Lunghezza/Altezza/Larghezza)");

        // Starts at 0 and sums with the lifted operator: one null result turns the total null, the
        // loop stops, and the Revit-measure option is hidden. Example: 3.0 then null gives null.
        double? totalWithout = 0;
        foreach (var el in senzaMisure)
        {
            var type = ElementDimensionReader.GetElementType(doc, el);
            // Unlike LacksOwnMeasures, native area and volume are supplied here, so Revit's own
            // measures can fill in.
            totalWithout += ElementQuantityCalculator.Compute(
                voce.Um,
                ElementDimensionReader.GetLengthFt(el, type),
                ElementDimensionReader.GetWidthFt(el, type),
                ElementDimensionReader.GetHeightFt(el, type),
                null,
                null,
                ElementDimensionReader.GetNativeAreaFt2(el),
                null,
                ElementDimensionReader.GetNativeVolumeFt3(el));
            if (totalWithout is null) break;
        }

        var trimmedUm = string.IsNullOrWhiteSpace(voce.Um) ? string.Empty : voce.Um.Trim();
        // The dialog formats with it-IT, while the result messages use invariant culture.
        var measureOption = $"Usa la misura calcolata da Revit ({totalWithout?.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("it-IT"))} {trimmedUm} in tutto)";
        var excludeOption = $"Escludi questi {senzaMisure.Count} elementi dall'assegnazione";
        var options = new List<string>();
        if (totalWithout is not null) options.Add(measureOption);
        options.Add("Scegli un altro parametro (Gestione quantita'/UM)");
        options.Add(excludeOption);
        options.Add("Annulla");

        var dlg = new ChoiceDialog(
            $"{senzaMisure.Count} dei {totale} elementi a cui assegnare la voce {voce.Codice} ({trimmedUm}) non hanno le misure " +
            $"proprie che IXVERO usa per calcolarne la quantita':\n{string.Join("\n", missingDims)}\n\n" +
            "Come vuoi computarli?\n\nNota: il calcolo scelto in Gestione quantita'/UM vale solo per questi elementi e non viene riproposto nelle assegnazioni successive.",
            "Elementi senza misure proprie",
            options.ToArray())
            { Owner = ownerWindow };

        if (dlg.ShowDialog() != true || dlg.SelectedOption is null or "Annulla")
            return MissingMeasuresChoice.Annulla;
        // Choices are matched by their exact option text, so these strings must stay identical to
        // the ones built above.
        if (dlg.SelectedOption == measureOption)
            return MissingMeasuresChoice.MisureRevit;
        if (dlg.SelectedOption == "Scegli un altro parametro (Gestione quantita'/UM)")
            return MissingMeasuresChoice.Regola;
        // The only option left is the exclude option.
        return MissingMeasuresChoice.Escludi;
    }

    /// <summary>
    /// When other project elements share the type of the selected elements, asks whether the
    /// voce should stay on the selection or extend to every element of those types. Returns the
    /// extra elements (possibly empty), or <c>null</c> if cancelled.
    /// </summary>
    private static List<Element>? AskTypeScope(Document doc, IReadOnlyList<Element> selected, System.Windows.Window ownerWindow)
    {
        var selectedTypes = new HashSet<ElementId>();
        foreach (var el in selected)
        {
            var tid = el.GetTypeId();
            // Elements without a valid type id add no type, so they cannot trigger any expansion.
            if (tid is not null && tid != ElementId.InvalidElementId) selectedTypes.Add(tid);
        }
        // No types means no dialog and no extra elements.
        if (selectedTypes.Count == 0) return new List<Element>();

        var selectedIds = new HashSet<ElementId>(selected.Select(e => e.Id));
        var extra = new List<Element>();
        // Scans every non-type element in the document, skipping those without a category and
        // those already selected.
        foreach (var el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
        {
            if (el.Category is null || selectedIds.Contains(el.Id)) continue;
            if (selectedTypes.Contains(el.GetTypeId())) extra.Add(el);
        }
        if (extra.Count == 0) return extra;

        // Distinct type ids are turned into sorted "Family: Type" labels, or just the type name
        // when the family name is empty.
        var names = new HashSet<ElementId>(extra.Select(e => e.GetTypeId())).Select(id => doc.GetElement(id) as ElementType).Where(t => t is not null)
            .Select(t => string.IsNullOrEmpty(t!.FamilyName) ? t.Name : $"{t.FamilyName}: {t.Name}")
            .OrderBy(n => n, System.StringComparer.CurrentCultureIgnoreCase).ToList();
        // Shows at most 5 names; example: 8 types shows 5 plus "… e altri 3 tipi".
        var nameList = string.Join("\n", names.Take(5).Select(n => $"  • {n}")) + (names.Count > 5 ? $"\n  … e altri {names.Count - 5} tipi" : string.Empty);

        var optOnly = $"Solo gli elementi selezionati ({selected.Count})";
        var optAll = $"Tutti gli elementi dello stesso tipo ({selected.Count + extra.Count})";
        var dlg = new ChoiceDialog(
            $"Oltre agli elementi selezionati, nel modello ci sono altri {extra.Count} elementi con lo stesso tipo:\n{nameList}\n\n" +
            "Vuoi assegnare la voce solo agli elementi selezionati oppure a tutti gli elementi di questo tipo?",
            "Assegna voce di elenco prezzi",
            optOnly, optAll, "Annulla") { Owner = ownerWindow };

        // Closing the dialog or choosing "Annulla" returns null, which Assign treats as
        // cancellation.
        if (dlg.ShowDialog() != true || dlg.SelectedOption is null || dlg.SelectedOption == "Annulla") return null;
        return dlg.SelectedOption == optAll ? extra : new List<Element>();
    }
}
