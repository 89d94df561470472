namespace IXVERO.Addin.Revit;

/// <summary>
/// Opzioni di migrazione progetto Excel &gt;&gt; Revit: spuntabili in Backstage (F12).
/// </summary>
public sealed class MigrazioneOptions
{
    /// <summary>Riscrive solo gli elementi che entrano nel motore quantità/ElencoEP
    /// (altri codici o qV impostati a mano) — alternativa: salta, nessuna modifica.</summary>
    public bool SostituisciVociEsistenti { get; set; } = true;

    /// <summary>Copia i dati del progetto IxveRoData (SAL fase per data, poi modifica
    /// applicazioni, utente/società preferiti) nello schema Revit — o salta.</summary>
    public bool CopiaDatiProgetto { get; set; } = true;
}
