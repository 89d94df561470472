using System;
using System.Net.Http;
using System.Threading.Tasks;
using IXVERO.Core.Licenza;

namespace IXVERO.Addin.Licenza
{
    /// <summary>
    /// Le tre chiamate al server delle licenze.
    ///
    /// Ogni metodo restituisce un `LicenseCallResult`: con la risposta del server se
    /// è andata bene, altrimenti con il codice HTTP (0 se il server non è stato
    /// raggiunto) e un messaggio da mostrare.
    /// </summary>
    public static class LicenseClient
    {
        /// <summary>
        /// Dove risponde il server: l'indirizzo del sito, o quello della variabile
        /// d'ambiente `IXVERO_LICENZA_URL` se impostata (per esempio lo stand-in in `stubs/LicenseServer`).
        /// </summary>
        public static string Indirizzo => Environment.GetEnvironmentVariable("IXVERO_LICENZA_URL") ?? IndirizzoSito;

        /// <summary>
        /// This value is used only when the environment variable is not set.
        /// </summary>
        private const string IndirizzoSito = "https://licenze.example";

        /// <summary>
        /// Il momento in cui l'utente l'attiva: la lega a questa postazione.
        /// </summary>
        public static Task<LicenseCallResult> AttivaAsync(string chiave) => ChiamaAsync("attiva", chiave);

        /// <summary>
        /// Il controllo di routine sulla licenza di questa postazione.
        /// </summary>
        public static Task<LicenseCallResult> VerificaAsync(string chiave) => ChiamaAsync("verifica", chiave);

        /// <summary>
        /// Libera la postazione.
        /// </summary>
        public static Task<LicenseCallResult> DisattivaAsync(string chiave) => ChiamaAsync("disattiva", chiave);

        // Una sola istanza, com'è buona norma per `HttpClient`.
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        private static async Task<LicenseCallResult> ChiamaAsync(string azione, string chiave)
        {
            // All three actions send the same JSON body (key, fingerprint, workstation name). Only
            // the path after /api/licenza/ changes.
            string risposta = LicenseResponse.Richiesta(chiave, MachineFingerprint.Get(), MachineFingerprint.NomePostazione);

            using (var contenuto = new StringContent(risposta, System.Text.Encoding.UTF8, "application/json"))
            {
                try
                {
                    using (var messaggio = await Http.PostAsync(
                        Indirizzo + "/api/licenza/" + azione, contenuto).ConfigureAwait(false))
                    {
                        string corpo = await messaggio.Content.ReadAsStringAsync().ConfigureAwait(false);
                        int codice = (int)messaggio.StatusCode;

                        LicenseResponse r = LicenseResponse.Leggi(corpo);

                        // For disattiva, success means the response refers to the licence
                        // (ParlaDellaLicenza). For attiva and verifica, Ok must be true. A missing
                        // or unreadable response always counts as a failure, and the HTTP code is
                        // kept.
                        bool ok = azione == "disattiva" ? (r?.ParlaDellaLicenza ?? false) : (r?.Ok ?? false);
                        return ok
                            ? new LicenseCallResult(r, codice, null)
                            : new LicenseCallResult(null, codice, r?.Errore ?? $"Risposta inattesa del server (HTTP {codice}).");
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    return new LicenseCallResult(null, 0,
                        "Server delle licenze non raggiungibile: controlla la connessione a internet.");
                }
            }
        }
    }
}
