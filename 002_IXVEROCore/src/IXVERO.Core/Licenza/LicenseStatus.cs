/*
 * Immutable result types of the licence checks. LicenseStatus holds the mode, the plan (null when
 * the plan text is not recognised or there is no licence) and the message for the user.
 * CommandAccess says whether a command may run.
 */
namespace IXVERO.Core.Licenza
{
    /// <summary>Stato della licenza su questa postazione.</summary>
    public sealed class LicenseStatus
    {
        public ModalitaLicenza Modalita { get; }
        public Piano? Piano { get; }
        public string Motivo { get; }

        public LicenseStatus(ModalitaLicenza modalita, Piano? piano, string motivo)
        {
            Modalita = modalita;
            Piano = piano;
            Motivo = motivo;
        }
    }

    /// <summary>Esito della verifica di accesso a un comando.</summary>
    public sealed class CommandAccess
    {
        public bool Consentito { get; }
        /// <summary>
        /// LicenseEvaluator.Accesso sets this only when it refuses a command because the plan is
        /// too low; otherwise it is null.
        /// </summary>
        public Piano? PianoRichiesto { get; }
        public string Messaggio { get; }

        public CommandAccess(bool consentito, Piano? pianoRichiesto, string messaggio)
        {
            Consentito = consentito;
            PianoRichiesto = pianoRichiesto;
            Messaggio = messaggio;
        }
    }
}
