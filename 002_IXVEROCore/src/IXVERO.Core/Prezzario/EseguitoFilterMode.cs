namespace IXVERO.Core.Prezzario
{
    /// <summary>Filtro "Eseguito": tutte le voci dell'elemento eseguite, o almeno una.</summary>
    public enum EseguitoFilterMode
    {
        AllExecuted,
        PartiallyExecuted
    }
}
