/*
 * Declares the nine "EP_" shared parameters that hold a price-list match on an element, and binds
 * them to a set of categories. EnsureAll passes the whole Defs array and the given categories to
 * SharedParameterBinder.EnsureAllBound in a single call, so Defs is the one list that decides
 * which parameters get bound. The "EP_" prefix matters elsewhere:
 * ElementMeasuresReader.NumericParameterNames drops every parameter whose name starts with it.
 * That keeps these result fields out of the "Disponibili" picker even when they are numeric, such
 * as EP_ImportoTotale.
 */
using Autodesk.Revit.DB;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Parametri condivisi che raccolgono, sull'elemento, il risultato dell'abbinamento
/// voci di elenco prezzi: codice, descrizione, unita' di misura, prezzo unitario,
/// importo totale, prezzario, categoria WBS, area detratta e variante.
/// </summary>
public static class EpRollupParameters
{
    /// <summary>Garantisce che tutti i parametri siano legati alle categorie indicate.</summary>
    public static void EnsureAll(Document doc, IReadOnlyCollection<Category> categories)
        => SharedParameterBinder.EnsureAllBound(doc, categories, Defs);

    /// <summary>
    /// Each entry gives a parameter name, a fixed GUID string, a spec type and a description. Two
    /// entries use Currency, one uses Area, and the other six use text. The array is internal, so
    /// other code in the add-in can read the same definitions.
    /// </summary>
    internal static readonly SharedParamDef[] Defs =
    {
        new("EP_Codice", "29914eb0-09f6-4782-a603-6178c2139376", SpecTypeId.String.Text,
            "Codice/i della voce di elenco prezzi assegnata/e"),
        new("EP_Descrizione", "784ccaec-f807-4d68-9a03-d2e017a9949a", SpecTypeId.String.Text,
            "Descrizione della voce di elenco prezzi (o riepilogo se piu' voci)"),
        new("EP_UM", "7b1cec97-0629-428d-9914-18b0af1a39f5", SpecTypeId.String.Text,
            "Unita' di misura della voce di elenco prezzi ('varie' se piu' voci con UM diverse)"),
        new("EP_PrezzoUnitario", "0967243e-2c03-433d-a880-11d0004b3cb5", SpecTypeId.Currency,
            "Prezzo unitario di listino della voce (per la sua U.M.; 'varie' se piu' voci con prezzi diversi)"),
        new("EP_ImportoTotale", "1df1bf47-957e-48ed-9e89-e030da4fbf35", SpecTypeId.Currency,
            "Importo totale = quantita' (calcolata dai parametri Revit dell'elemento) x prezzo unitario, sommato su tutte le voci"),
        new("EP_Prezzario", "29653072-6c5b-45e2-9c8c-34f1f8f867b2", SpecTypeId.String.Text,
            "Nome del file prezzario (XPWE) da cui provengono le voci ('vari' se piu' file diversi)"),
        new("EP_CategoriaWBS", "e9549ba9-70b3-4496-8291-94a49264751a", SpecTypeId.String.Text,
            "Categoria della struttura WBS assegnata alla voce ('varie' se piu' voci con categorie diverse)"),
        new("EP_AreaDetratta", "2620aa1c-430e-4696-8397-2edcdd3e92fc", SpecTypeId.Area,
            "Area totale delle finestre ospitate su questo muro, gia' detratta dalla superficie lorda per il calcolo delle quantita' in mq (0 se l'elemento non e' un muro o non ospita finestre)"),
        new("EP_Variante", "9f2ca60b-f2be-42cc-8913-b5b530a7d39a", SpecTypeId.String.Text,
            "Variante di progetto a cui appartengono le voci assegnate all'elemento (es. 'Variante_1'); vuoto se solo progetto base"),
    };
}
