namespace IXVERO.Core.Computo
{
    /// <summary>Modo del ribasso d'asta; salvato come intero (Off = 0).</summary>
    public enum RibassoMode
    {
        Off = 0,
        Generale = 1,
        PerLavorazione = 2
    }
}
