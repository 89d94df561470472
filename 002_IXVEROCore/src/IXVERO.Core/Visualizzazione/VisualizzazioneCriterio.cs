namespace IXVERO.Core.Visualizzazione;

/// <summary>Criterio con cui la Visualizzazione Modello colora gli elementi.</summary>
public enum VisualizzazioneCriterio
{
    /// <summary>
    /// Each value is handled in VisualizzazioneClassifier.Classify; a value with no case there gets
    /// no colour.
    /// </summary>
    ConVoce,
    NumeroVoci,
    SenzaVoce,
    SalPrevalente,
    Completati,
    Variante,
    Percentuale
}
