/*
 * Holds the result of moving cost-estimate entries from a source model to an updated model, and
 * turns it into spreadsheet tables. Callers fill Elements, NewElements, OtherTargetLines,
 * ProjectData and Warnings. Totals, counts and PerVoce are recomputed from those lists each time
 * they are read, so they reflect the lists' current contents. BuildTables lays out six sheets in a
 * fixed order, and WriteXlsx hands them to TableXlsxWriter.
 */
using IXVERO.Core.Computo;
using IXVERO.Core.Reporting;

namespace IXVERO.Core.Migrazione;

/// <summary>Variazione del computo di una voce (codice) tra sorgente e aggiornato.</summary>
public sealed class VoceVariation
{
    public string Codice { get; set; } = string.Empty;
    public string Descrizione { get; set; } = string.Empty;
    public string Um { get; set; } = string.Empty;
    public double Prezzo { get; set; }
    public double QuantitaSorgente { get; set; }
    public double QuantitaAggiornata { get; set; }
    public double ImportoSorgente { get; set; }
    public double ImportoAggiornato { get; set; }
    /// <summary>
    /// Deltas are derived on each read as updated minus source, so a drop is negative: a quantity
    /// going from 10.5 to 8 gives -2.5.
    /// </summary>
    public double DeltaQuantita => Rounding.ToCents(QuantitaAggiornata - QuantitaSorgente);
    public double DeltaImporto => Rounding.ToCents(ImportoAggiornato - ImportoSorgente);
    /// <summary>
    /// Null when the source amount is zero, which avoids dividing by zero. Going from 200 to 150
    /// gives DeltaImporto -50, and -50 / 200 * 100 = -25.
    /// </summary>
    public double? DeltaPercent => ImportoSorgente != 0 ? Rounding.ToCents(DeltaImporto / ImportoSorgente * 100) : null;
}

public sealed class MigrationReport
{
    public string SourceTitle { get; set; } = string.Empty;
    public string TargetTitle { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to local time at construction and is printed in the summary as dd/MM/yyyy HH:mm.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Now;

    /// <summary>Elementi del modello sorgente con voci (escluse quelle nei tipi di sistema).</summary>
    public List<MigrationElement> Elements { get; } = new();

    /// <summary>Elementi nuovi del modello aggiornato che soddisfano il filtro cat/tipo (senza voci).</summary>
    public List<MigrationNewElement> NewElements { get; } = new();

    /// <summary>Voci del modello aggiornato agganciate a elementi di categorie assenti nel sorgente.</summary>
    public List<MigrationLine> OtherTargetLines { get; } = new();

    public List<string> ProjectData { get; } = new();
    public List<string> Warnings { get; } = new();

    public int Count(MigrationOutcome o) => Elements.Count(e => e.Outcome == o);
    /// <summary>
    /// Counts only elements that are both Migrato and matched by ElementId; ElementId matches with
    /// any other outcome are left out.
    /// </summary>
    public int CountByElementId => Elements.Count(e => e.Outcome == MigrationOutcome.Migrato && e.Method == MatchMethod.ElementId);

    // Totali a centesimi, su dati gia' arrotondati a due decimali: senza, l'IEEE-754
    // restituirebbe per esempio 4063.8400000000001, e nel report Excel un valore che non
    // e' un numero con due decimali finisce scritto come testo, non come numero.
    public double SourceTotal => Rounding.ToCents(Elements.SelectMany(e => e.SourceLines).Sum(l => l.Importo));
    /// <summary>
    /// Also includes OtherTargetLines, so the updated total covers lines attached to categories
    /// absent from the source even though no element owns them.
    /// </summary>
    public double TargetTotal => Rounding.ToCents(Elements.SelectMany(e => e.TargetLines).Concat(OtherTargetLines).Sum(l => l.Importo));
    /// <summary>
    /// Sums only the source lines of elements that could not be reassociated, which is the amount
    /// dropped from the estimate.
    /// </summary>
    public double ImportoNonRiassociato => Rounding.ToCents(Elements.Where(e => e.Outcome == MigrationOutcome.NonRiassociato).SelectMany(e => e.SourceLines).Sum(l => l.Importo));

    /// <summary>Variazione per voce: le quantita' delle righe dello stesso codice si sommano.</summary>
    public List<VoceVariation> PerVoce()
    {
        // Ordinal comparison, so codes differing only by letter case become separate rows.
        var map = new Dictionary<string, VoceVariation>(StringComparer.Ordinal);
        // The first line seen for a code supplies Descrizione, Um and Prezzo, and later lines with
        // the same code never change them. Source lines are read first, so the source wins when
        // both sides carry the code.
        VoceVariation Get(MigrationLine line) => map.TryGetValue(line.Codice, out var v) ? v : (map[line.Codice] = new VoceVariation { Codice = line.Codice, Descrizione = line.Descrizione, Um = line.Um, Prezzo = line.Prezzo });
        // A null quantity counts as zero. Sums are rounded to cents only once, after every line
        // has been added.
        foreach (var l in Elements.SelectMany(e => e.SourceLines)) { var v = Get(l); v.QuantitaSorgente += l.Quantita ?? 0; v.ImportoSorgente += l.Importo; }
        // Includes OtherTargetLines, matching the set of lines used by TargetTotal.
        foreach (var l in Elements.SelectMany(e => e.TargetLines).Concat(OtherTargetLines)) { var v = Get(l); v.QuantitaAggiornata += l.Quantita ?? 0; v.ImportoAggiornato += l.Importo; }
        foreach (var v in map.Values) { v.QuantitaSorgente = Rounding.ToCents(v.QuantitaSorgente); v.QuantitaAggiornata = Rounding.ToCents(v.QuantitaAggiornata); v.ImportoSorgente = Rounding.ToCents(v.ImportoSorgente); v.ImportoAggiornato = Rounding.ToCents(v.ImportoAggiornato); }
        // Ordinal ordering puts uppercase before lowercase, so "B10" comes before "a01".
        return map.Values.OrderBy(v => v.Codice, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Affianca, per un elemento, le voci sorgente e aggiornato: prima quelle con lo stesso codice
    /// (in ordine), poi il residuo da un lato. Cosi' la sorgente e l'aggiornato stanno sulla stessa
    /// riga e il calo di quantita' e' leggibile senza confrontare l'importo a occhio.
    /// </summary>
    public static List<(MigrationLine? Sorgente, MigrationLine? Aggiornata)> PairLines(MigrationElement e)
    {
        // Greedy pairing in source order: each source line takes the first remaining target line
        // with the same code, which is then removed so it cannot pair twice. Source A, A, B
        // against target A, C gives (A,A), (A,null), (B,null), (null,C).
        var righe = new List<(MigrationLine?, MigrationLine?)>();
        var target = e.TargetLines.ToList();
        foreach (var s in e.SourceLines)
        {
            var idx = target.FindIndex(t => t.Codice == s.Codice);
            if (idx >= 0) { righe.Add((s, target[idx])); target.RemoveAt(idx); }
            else righe.Add((s, null));
        }
        // Unpaired target lines are appended in their original order with no source side.
        righe.AddRange(target.Select(t => ((MigrationLine?)null, (MigrationLine?)t)));
        return righe;
    }

    /// <summary>
    /// Every value other than UniqueId and ElementId falls through to "Non trovato".
    /// </summary>
    public static string MethodLabel(MatchMethod m) => m switch
    {
        MatchMethod.UniqueId => "UniqueId",
        MatchMethod.ElementId => "ElementId (da verificare)",
        _ => "Non trovato"
    };

    public static string OutcomeLabel(MigrationOutcome o) => o switch
    {
        MigrationOutcome.Migrato => "Migrato",
        MigrationOutcome.VociEsistentiMantenute => "Mantenute le voci del modello aggiornato",
        _ => "Non riassociato"
    };

    /// <summary>Scrive il report di migrazione in formato .xlsx.</summary>
    public void WriteXlsx(Stream output) => TableXlsxWriter.Write(output, BuildTables());

    public List<XlsxTable> BuildTables()
    {
        var tables = new List<XlsxTable>();

        // DecimalColumns takes zero-based indexes, so 1 refers to the Valore column.
        var riepilogo = new XlsxTable("Riepilogo", "Migrazione computo - riepilogo", new[] { "Voce", "Valore" });
        riepilogo.ColumnWidths.AddRange(new[] { 58d, 60d });
        riepilogo.DecimalColumns.Add(1);
        riepilogo.Add(new object?[] { "Modello sorgente", SourceTitle });
        riepilogo.Add(new object?[] { "Modello aggiornato", TargetTitle });
        riepilogo.Add(new object?[] { "Data", Date.ToString("dd/MM/yyyy HH:mm") });
        riepilogo.Add(new object?[] { "Elementi con voci nel modello sorgente", Elements.Count });
        riepilogo.Add(new object?[] { "Elementi migrati", Count(MigrationOutcome.Migrato) });
        // The leading spaces mark this row as a breakdown of the row above.
        riepilogo.Add(new object?[] { "  di cui associati per ElementId (da verificare)", CountByElementId });
        riepilogo.Add(new object?[] { "  di cui con tipo cambiato", Elements.Count(e => e.Outcome == MigrationOutcome.Migrato && e.TipoCambiato) });
        riepilogo.Add(new object?[] { "Elementi con voci gia' presenti, mantenute", Count(MigrationOutcome.VociEsistentiMantenute) });
        riepilogo.Add(new object?[] { "Elementi non riassociati (non piu' presenti)", Count(MigrationOutcome.NonRiassociato) });
        riepilogo.Add(new object?[] { "Nuovi elementi senza voci nelle categorie computate", NewElements.Count });
        riepilogo.Add(new object?[] { "Importo computo sorgente (EUR)", SourceTotal });
        riepilogo.Add(new object?[] { "Importo computo aggiornato (EUR)", TargetTotal });
        riepilogo.Add(new object?[] { "Variazione (EUR)", Rounding.ToCents(TargetTotal - SourceTotal) });
        // Null when the source total is zero. Going from 1000 to 1100 gives 10.
        riepilogo.Add(new object?[] { "Variazione (%)", SourceTotal == 0 ? null : Rounding.ToCents((TargetTotal - SourceTotal) / SourceTotal * 100) });
        // Negated so the lost amount reads as a reduction: 250 not reassociated shows as -250.
        riepilogo.Add(new object?[] { "  di cui importo non riassociato (EUR)", -ImportoNonRiassociato });
        foreach (var d in ProjectData) riepilogo.Add(new object?[] { "Dati di progetto copiati", d });
        foreach (var w in Warnings) riepilogo.Add(new object?[] { "Avviso", w });
        tables.Add(riepilogo);

        var perVoce = new XlsxTable("Variazione per voce", "Variazione del computo per voce",
            new[] { "Codice", "Descrizione", "U.M.", "Prezzo", "Q.ta' sorgente", "Q.ta' aggiornata", "Delta q.ta'", "Importo sorgente", "Importo aggiornato", "Delta importo", "Delta %" });
        perVoce.ColumnWidths.AddRange(new[] { 16d, 60d, 7d, 11d, 13d, 13d, 12d, 15d, 15d, 14d, 9d });
        // Indexes 3 to 10 cover Prezzo through Delta %.
        foreach (var c in new[] { 3, 4, 5, 6, 7, 8, 9, 10 }) perVoce.DecimalColumns.Add(c);
        foreach (var v in PerVoce())
            perVoce.Add(new object?[] { v.Codice, v.Descrizione, v.Um, v.Prezzo, v.QuantitaSorgente, v.QuantitaAggiornata, v.DeltaQuantita, v.ImportoSorgente, v.ImportoAggiornato, v.DeltaImporto, v.DeltaPercent });
        tables.Add(perVoce);

        // Variazioni e verifiche: stesse righe, viste diverse. La vista da verificare e' un
        // sottoinsieme della vista completa.
        var colonne = new[] { "Id sorgente", "Id aggiornato", "Associazione", "Esito", "Categoria", "Tipo sorgente", "Tipo aggiornato", "Tipo cambiato", "Codice", "U.M.", "Q.ta' sorgente", "Q.ta' aggiornata", "Delta q.ta'", "Importo sorgente", "Importo aggiornato", "Delta importo" };
        // This one widths array serves both sheets, one entry for each of the 16 columns.
        var larghezze = new[] { 12d, 12d, 22d, 18d, 18d, 30d, 30d, 10d, 16d, 7d, 13d, 13d, 12d, 15d, 15d, 14d };
        var dettaglio = new XlsxTable("Variazioni elementi", "Variazioni per elemento e voce (elementi riassociati)", colonne);
        var verificare = new XlsxTable("Da verificare", "Associati per ElementId o con tipo cambiato: controllare che sia lo stesso elemento", colonne);
        foreach (var t in new[] { dettaglio, verificare })
        {
            t.ColumnWidths.AddRange(larghezze);
            // Columns 10 to 15 are the quantity and amount columns.
            foreach (var c in new[] { 10, 11, 12, 13, 14, 15 }) t.DecimalColumns.Add(c);
        }

        // Only Migrato elements appear here; elements whose existing lines were kept, and those
        // not reassociated, are left out of both sheets.
        foreach (var e in Elements.Where(e => e.Outcome == MigrationOutcome.Migrato))
            foreach (var (s, a) in PairLines(e))
            {
                // TargetId must be set for Migrato elements, because .Value throws on null. Ids
                // are cast to double so they land as numbers. Codice and Um come from the source
                // line when present, otherwise from the target line; PairLines never returns a
                // pair with both sides null.
                var r = new object?[] { (double)e.SourceId, (double)e.TargetId!.Value, MethodLabel(e.Method), OutcomeLabel(e.Outcome), e.Categoria, e.TipoSorgente, e.TipoAggiornato, e.TipoCambiato ? "Si" : "No", (s ?? a)!.Codice, (s ?? a)!.Um, s?.Quantita, a?.Quantita, Delta(s?.Quantita, a?.Quantita), s?.Importo, a?.Importo, Delta(s?.Importo, a?.Importo) };
                dettaglio.Rows.Add(r);
                // The same row array goes into both sheets, so the verification sheet is a strict
                // subset of the detail sheet.
                if (e.Method == MatchMethod.ElementId || e.TipoCambiato) verificare.Rows.Add(r);
            }
        tables.Add(dettaglio);
        tables.Add(verificare);

        var nonRiassociati = new XlsxTable("Non riassociati", "Elementi del modello sorgente non presenti nel modello aggiornato",
            new[] { "Id sorgente", "Categoria", "Tipo", "Codice", "Descrizione", "U.M.", "Quantita'", "Prezzo", "Importo perso" });
        nonRiassociati.ColumnWidths.AddRange(new[] { 12d, 18d, 30d, 16d, 60d, 7d, 12d, 11d, 14d });
        foreach (var c in new[] { 6, 7, 8 }) nonRiassociati.DecimalColumns.Add(c);
        // One row for each source line of every element that was not reassociated, with the
        // element's columns repeated on each row.
        foreach (var e in Elements.Where(e => e.Outcome == MigrationOutcome.NonRiassociato))
            foreach (var l in e.SourceLines)
                nonRiassociati.Add(new object?[] { (double)e.SourceId, e.Categoria, e.TipoSorgente, l.Codice, l.Descrizione, l.Um, l.Quantita, l.Prezzo, l.Importo });
        tables.Add(nonRiassociati);

        var nuovi = new XlsxTable("Nuovi elementi", "Elementi nuovi del modello aggiornato senza voci (nelle categorie computate)",
            new[] { "Id aggiornato", "Categoria", "Tipo", "Voci assegnate allo stesso tipo nel sorgente" });
        nuovi.ColumnWidths.AddRange(new[] { 13d, 20d, 40d, 50d });
        // Sorting uses the current culture, so the row order can change with the thread's culture
        // settings.
        foreach (var n in NewElements.OrderBy(n => n.Categoria, StringComparer.CurrentCulture).ThenBy(n => n.Tipo, StringComparer.CurrentCulture))
            nuovi.Add(new object?[] { (double)n.Id, n.Categoria, n.Tipo, n.VociStessoTipo });
        tables.Add(nuovi);

        return tables;
    }

    /// <summary>
    /// Null only when both sides are missing; otherwise a missing side counts as zero. A source of
    /// 4 against a null update gives -4.
    /// </summary>
    private static double? Delta(double? a, double? b) => a != null || b != null ? Rounding.ToCents((b ?? 0) - (a ?? 0)) : null;
}
