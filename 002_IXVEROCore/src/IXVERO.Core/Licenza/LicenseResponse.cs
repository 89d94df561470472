/*
 * Parses the JSON reply of the online license check, builds the request body for that check, and
 * copies a parsed reply onto a LicenseRecord. Leggi turns text into a LicenseResponse, giving null
 * on blank or malformed input. ApplicaA then overwrites the record and stamps the check time.
 * Richiesta assembles the request JSON by hand, and Escape quotes each value.
 */
using System.Runtime.Serialization;
using System.Text;
using System.Runtime.Serialization.Json;

namespace IXVERO.Core.Licenza;

/// <summary>
/// Risposta del controllo online. Nessun campo e' obbligatorio, perche' un campo in piu'
/// o mancante non deve impedire l'aggiornamento.
/// </summary>
[DataContract]
public sealed class LicenseResponse
{
    /// <summary>
    /// Every member is nullable, so a key missing from the reply stays null instead of becoming
    /// false or zero; ApplicaA relies on this to tell an absent field from a real value.
    /// </summary>
    [DataMember(Name = "ok")] public bool? Ok { get; set; }
    [DataMember(Name = "valida")] public bool? Valida { get; set; }
    [DataMember(Name = "piano")] public string? Piano { get; set; }
    [DataMember(Name = "stato")] public string? Stato { get; set; }
    [DataMember(Name = "scadenza")] public string? Scadenza { get; set; }
    [DataMember(Name = "disdetta")] public bool? Disdetta { get; set; }
    [DataMember(Name = "postazioni")] public int? Postazioni { get; set; }
    [DataMember(Name = "motivo")] public string? Motivo { get; set; }
    [DataMember(Name = "error")] public string? Errore { get; set; }

    /// <summary>Il server ha risposto parlando della licenza (e non, per esempio, di un errore di rete locale).</summary>
    public bool ParlaDellaLicenza => Valida != null;

    /// <summary>
    /// Blank or whitespace-only text returns null before reaching the serializer, and a
    /// SerializationException from malformed JSON also yields null.
    /// </summary>
    public static LicenseResponse? Leggi(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var m = new MemoryStream(Encoding.UTF8.GetBytes(json));
            return (LicenseResponse?)new DataContractJsonSerializer(typeof(LicenseResponse)).ReadObject(m);
        }
        catch (SerializationException) { return null; }
    }

    /// <summary>
    /// Values go in the fixed order chiave, impronta, postazione, each passed through Escape so an
    /// embedded quote cannot close the string early: a chiave of a"b is written as "a\"b".
    /// </summary>
    public static string Richiesta(string chiave, string impronta, string postazione)
        => "{\"chiave\":\"" + Escape(chiave) + "\",\"impronta\":\"" + Escape(impronta) + "\",\"postazione\":\"" + Escape(postazione) + "\"}";

    /// <summary>Riporta le informazioni del server nella licenza, segnando adesso l'ultimo controllo.</summary>
    public void ApplicaA(LicenseRecord lic, DateTime adessoUtc)
    {
        // Null handling differs by field: Valida and Disdetta fall back to false, Piano and Stato
        // keep the record's previous value, and Scadenza and Motivo are overwritten even with
        // null, which clears an old value.
        lic.Valida = Valida ?? false;
        lic.Piano = Piano ?? lic.Piano;
        lic.Stato = Stato ?? lic.Stato;
        lic.Scadenza = Scadenza;
        lic.Disdetta = Disdetta ?? false;
        lic.Motivo = Motivo;
        // The check time is set before RegistraOrario, which receives the same instant.
        lic.UltimoControllo = adessoUtc;
        LicenseEvaluator.RegistraOrario(lic, adessoUtc);
    }

    /// <summary>
    /// Only the quote, the backslash and control characters below 0x20 are rewritten; every other
    /// character, including non-ASCII, is copied unchanged.
    /// </summary>
    private static string Escape(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        return sb.ToString();
    }
}
