namespace IXVERO.Core.Computo
{
    /// <summary>Misura dell'elemento da cui parte una <see cref="QuantityRule"/>.</summary>
    public enum QuantityBase
    {
        Lunghezza,
        Altezza,
        Larghezza,
        Area,
        Volume,
        Sviluppo,
        Parametro,
        Manuale
    }
}
