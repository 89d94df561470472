namespace IXVERO.Core.Migrazione
{
    /// <summary>Come un elemento sorgente è stato ritrovato nel modello aggiornato.</summary>
    public enum MatchMethod
    {
        UniqueId,
        ElementId,
        NonTrovato
    }

    /// <summary>Esito della migrazione delle voci di un elemento.</summary>
    public enum MigrationOutcome
    {
        Migrato,
        VociEsistentiMantenute,
        NonRiassociato
    }
}
