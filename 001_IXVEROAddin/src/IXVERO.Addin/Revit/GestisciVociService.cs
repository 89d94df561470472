using Autodesk.Revit.DB;
using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Views;
using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Editor multi-elemento di voci e quantita: una riga per
/// (elemento selezionato × voce presente sul modello), salvataggio SOLO alla
/// conferma con le regole per-voce vigenti.
/// </summary>
public static class GestisciVociService
{
    public const string NessunaVoce =
        "Nessuna voce di elenco prezzi assegnata sugli elementi selezionati.";
    public const string Annullata = "Gestione voci annullata (nessuna modifica salvata).";

    public static string Run(Document doc, IReadOnlyList<Element> elements, int variante)
    {
        // The schema must exist before voci are read here or written in Salva.
        VoceEpSchemaStorage.GetOrCreateSchema();
        // Niente `Regole: Leggi` qui — migrazione lazy del record dal
        // dataStorage (righe invariate fino al salvataggio esplicito).
        RegoleQuantitaStorage.EnsureMigrated(doc);

        var phases = SalPhasesStorage.Read(doc);   // fasi correnti (fonte unica)
        var rows = new List<ManageRow>();
        // Only voci of the requested variante become rows. Voci of other varianti are never shown
        // and are kept by Salva.
        foreach (var el in elements)
            foreach (var v in VoceEpSchemaStorage.ReadVociAsVoceEP(el)
                         .Where(v => v.Variante == variante))
            {
                // L'editor mostra/scrive le colonne SAL metriche = conteggio
                // corrente: riallineamento.
                while (v.SalPercentuali.Count < phases.Count)
                    v.SalPercentuali.Add(0);
                SalDates.PadTo(v.SalDate, phases.Count);   // colonna fase-per-data
                rows.Add(new ManageRow(el, v));
            }

        // With no rows, the window is never opened.
        if (rows.Count == 0)
            return NessunaVoce;

        var window = new GestisciVociWindow(doc, rows, elements.Count, phases);
        window.ShowDialog();   // modale (come i campionamenti)
        if (!window.Saved)
            return Annullata;

        int aggiornati;
        try
        {
            // window.SalPhases may differ from phases if the editor added or renamed phases. Salva
            // writes them only when they differ.
            aggiornati = Salva(doc, window.Rows, variante, phases, window.SalPhases);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Salvataggio fallito:\n\n" + ex.Message,
                "Gestisci voci della selezione");
            return "Errore durante il salvataggio: " + ex.Message;
        }

        // Elenco Lavori aperto -> ricalcolo (vale anche per <Multipli>).
        ElencoLavorazioniWindow.Current?.MarkStale();

        var deleted = window.Rows.Count(r => r.Deleted);
        return $"OK — voci aggiornate su {aggiornati} elemento/i ({deleted} eliminata/e).";
    }

    /// <summary>
    /// Salva le righe confermate nell'editor (transazione propria): per ogni elemento le voci
    /// della variante sono sostituite da quelle delle righe non eliminate, le voci delle altre
    /// varianti restano; aggiorna i parametri EP_* e, se cambiate, le fasi SAL. Restituisce gli
    /// elementi aggiornati. Un errore annulla la transazione e risale al chiamante.
    /// </summary>
    public static int Salva(Document doc, IReadOnlyList<ManageRow> rows, int variante,
        IReadOnlyList<string> fasiPrima, IReadOnlyList<string> fasi)
    {
        // Raggruppa le righe per elemento: le voci della variante corrente
        // vengono sostituite, le voci delle ALTRE varianti conservate invariate.
        var perElement = new Dictionary<int, (Element El, List<VoceEP> Voci)>();
        // An element enters perElement even when all its rows are deleted. That is how its voci of
        // this variante get removed.
        foreach (var r in rows)
        {
            var eid = (int)r.Element.Id.Value;
            if (!perElement.TryGetValue(eid, out var slot))
            {
                // On the first row of an element, its voci of the other varianti are loaded. Rows
                // are appended after them, so those voci always come first in the written list and
                // the voci indices can shift.
                slot = (r.Element, VoceEpSchemaStorage.ReadVociAsVoceEP(r.Element)
                    .Where(v => v.Variante != variante).ToList());
                perElement[eid] = slot;
            }
            if (!r.Deleted)
                slot.Voci.Add(r.Voce);
        }

        // Categorie COINVOLTE: in fase di modifica, anche quelle ora SENZA
        // voci (le righe sul <Modello> restano nel pool dopo lo storage e
        // vengono esportate — tema verificato). Così possono ricevere regole.
        // <Modello> come "categoria" e' un artefatto lato client, non una
        // categoria Revit reale.
        var categories = perElement.Values
            .Where(e => e.El is not ProjectInfo)
            .Select(e => e.El.Category)
            .Where(c => c is not null)
            .Distinct()
            .ToList();

        using var tx = new Transaction(doc, "Modifica voci di elenco prezzi");
        // Binding, phases, voci and EP_* parameters share one transaction. A failure undoes all of
        // them.
        tx.Start();
        try
        {
            // Scritture Shared + backfill migrazione LEGGERA nella
            // stessa tx: idempotente, rifatto a OGNI salvataggio. Parametri di
            // totale/fasi restano lazy dal campionamento (vedi EpRollupParameters).
            EpRollupParameters.EnsureAll(doc, categories);
            // Persiste le fasi solo se modificate nell'editor.
            if (!fasi.SequenceEqual(fasiPrima))
                SalPhasesStorage.Write(doc, fasi);
            // Every element that had a row is rewritten, changed or not.
            foreach (var group in perElement.Values)
            {
                VoceEpSchemaStorage.Write(group.El, group.Voci);
                RollupParamsWriter.Update(doc, group.El, group.Voci);
            }
        }
        catch
        {
            tx.RollBack();
            throw;
        }
        tx.Commit();
        // This counts elements, not voci.
        return perElement.Count;
    }
}
