namespace IXVERO.Core.Licenza
{
    /// <summary>Modalità d'uso concessa dalla licenza.</summary>
    public enum ModalitaLicenza
    {
        Nessuna,
        SolaLettura,
        Completa
    }

    /// <summary>Piano della licenza, dal più basso al più alto (confrontati con &lt;).</summary>
    public enum Piano
    {
        Standard,
        Plus,
        Premium
    }
}
