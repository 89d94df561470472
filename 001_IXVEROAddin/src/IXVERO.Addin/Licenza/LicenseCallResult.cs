/*
 * Holds the outcome of one license call: the parsed response, the HTTP code and a detail text; a
 * null response marks a network error.
 */
using IXVERO.Core.Licenza;

namespace IXVERO.Addin.Licenza;

public sealed class LicenseCallResult
{
    /// <summary>null se il server non era raggiungibile.</summary>
    public LicenseResponse? Risposta { get; }
    public int CodiceHttp { get; }
    public bool ErroreDiRete => Risposta is null;
    public string? Dettaglio { get; }

    public LicenseCallResult(LicenseResponse? risposta, int codiceHttp, string? dettaglio)
    {
        Risposta = risposta;
        CodiceHttp = codiceHttp;
        Dettaglio = dettaglio;
    }
}
