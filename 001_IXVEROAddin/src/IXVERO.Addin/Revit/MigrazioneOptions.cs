namespace IXVERO.Addin.Revit;

/// <summary>
/// Opzioni della migrazione del computo da un modello IXVERO precedente a quello aggiornato.
/// </summary>
public sealed class MigrazioneOptions
{
    /// <summary>Sostituisce le voci degli elementi aggiornati che ne hanno già — alternativa:
    /// le mantiene, nessuna modifica.</summary>
    public bool SostituisciVociEsistenti { get; set; } = true;

    /// <summary>Copia i dati del progetto (WBS, categorie, fasi SAL, varianti, regole di quantità,
    /// ribasso, nuovi prezzi, gruppi di selezione) nel modello aggiornato — o salta.</summary>
    public bool CopiaDatiProgetto { get; set; } = true;
}
