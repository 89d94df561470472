using System.Runtime.Serialization;

namespace IXVERO.Core.Licenza;

/// <summary>
/// Stato della licenza, cifrato nel file (<see cref="LicenseFileCodec"/>): chiave del
/// cliente, ultima risposta del server, ultimo controllo e orario piu' alto mai visto.
/// </summary>
[DataContract]
public sealed class LicenseRecord
{
    /// <summary>Chiave inserita dall'utente. Il file la ricorda per poter controllare la validita'.</summary>
    [DataMember(Order = 1)] public string Chiave { get; set; } = "";

    [DataMember(Order = 2)] public string Piano { get; set; } = "";

    [DataMember(Order = 3)] public string Stato { get; set; } = "";

    /// <summary>Il server ha confermato la licenza al controllo piu' recente.</summary>
    [DataMember(Order = 4)] public bool Valida { get; set; }

    /// <summary>Data di scadenza come restituita dal server.</summary>
    [DataMember(Order = 5)] public string? Scadenza { get; set; }

    /// <summary>A scadenza: non viene rinnovata.</summary>
    [DataMember(Order = 6)] public bool Disdetta { get; set; }

    /// <summary>Perche' il server ha rifiutato l'ultimo controllo.</summary>
    [DataMember(Order = 7)] public string? Motivo { get; set; }

    /// <summary>
    /// Times are stored as UTC ticks in private fields so the JSON holds a plain number. A record
    /// that was never checked reads back as DateTime.MinValue.
    /// </summary>
    [DataMember(Order = 8)] private long ultimoControlloTicks;

    [DataMember(Order = 9)] private long ultimoOrarioVistoTicks;

    public DateTime UltimoControllo
    {
        get => new DateTime(ultimoControlloTicks, DateTimeKind.Utc);
        // An Unspecified or Local value is treated as local time and converted to UTC before it is
        // stored.
        set => ultimoControlloTicks = value.ToUniversalTime().Ticks;
    }

    public DateTime UltimoOrarioVisto
    {
        get => new DateTime(ultimoOrarioVistoTicks, DateTimeKind.Utc);
        set => ultimoOrarioVistoTicks = value.ToUniversalTime().Ticks;
    }

    /// <summary>
    /// All fields are strings or value types, so this shallow copy shares no mutable state with the
    /// original.
    /// </summary>
    public LicenseRecord Copia() => (LicenseRecord)MemberwiseClone();
}
