namespace IXVERO.Core.Computo
{
    /// <summary>
    /// Tipo di una riga di detrazione: apertura ospitata (porta/finestra) o spallette.
    /// Le righe di adeguamento alla misura reale non hanno tipo.
    /// </summary>
    public enum DeductionKind
    {
        Nessuna = 0,
        Apertura,
        Spallette
    }

    /// <summary>
    /// Una riga di detrazione (o di adeguamento) di un elemento: etichetta, area in m²
    /// (in m³ per le detrazioni di volume) e tipo.
    /// </summary>
    public class WindowDeduction
    {
        public string Label { get; set; } = string.Empty;
        public double AreaM2 { get; set; }
        public DeductionKind Kind { get; set; }
    }
}
