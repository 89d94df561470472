using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IXVERO.Core.Licenza;

namespace IXVERO.Addin.Licenza
{
    /// <summary>
    /// Tiene in memoria la licenza della postazione, la tiene aggiornata su disco e
    /// chiede al server di ricontrollarla quando è il momento.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// The lock guards _record and the license file. Network calls are made outside it, so no
        /// caller waits on the server while holding it.
        /// </summary>
        private static readonly object Lock = new object();

        private static LicenseRecord _record;
        /// <summary>
        /// This is a 0/1 flag changed with Interlocked, so at most one background check runs at a
        /// time.
        /// </summary>
        private static int _controlloInCorso;

        /// <summary>
        /// Dove sta la licenza di questa postazione, nella cartella dati
        /// dell'applicazione (`SpecialFolder.ApplicationData`).
        /// </summary>
        public static string PercorsoFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IXVERO", "license.dat");

        /// <summary>
        /// La chiave della licenza: `null` se questa postazione non è attivata.
        /// </summary>
        public static string Chiave
        {
            get { lock (Lock) { return _record?.Chiave; } }
        }

        /// <summary>
        /// Una copia della licenza registrata, o `null` se non ce n'è.
        /// </summary>
        public static LicenseRecord Record
        {
            // A copy is returned so callers cannot change the live record without the lock.
            get { lock (Lock) { return _record?.Copia(); } }
        }

        /// <summary>
        /// Da chiamare una volta sola, prima del primo utilizzo: legge la licenza di
        /// questa postazione e fa partire un controllo in background, così l'avvio
        /// di Revit non aspetta la rete.
        /// </summary>
        public static void Avvia()
        {
            lock (Lock)
            {
                _record = Leggi();
                if (_record != null)
                {
                    LicenseEvaluator.RegistraOrario(_record, DateTime.UtcNow);
                    Salva(_record);
                }
            }
            // The check is forced, so every startup with a key triggers one whatever the due date.
            ControllaInBackground(true);
        }

        /// <summary>
        /// Com'è messa questa postazione, adesso.
        /// </summary>
        public static LicenseStatus Stato
        {
            get { lock (Lock) { return LicenseEvaluator.Valuta(_record, DateTime.UtcNow); } }
        }

        /// <summary>
        /// Se il controllo è dovuto lo fa partire su un thread di contorno, senza
        /// aspettare la risposta: da qui in poi basta guardare `Stato`.
        ///
        /// `forza` fa partire il controllo anche se non è ancora dovuto. Senza chiave
        /// non si telefona anche se forzato.
        /// </summary>
        public static void ControllaInBackground(bool forza = false)
        {
            lock (Lock)
            {
                if (_record?.Chiave == null || (!forza && !LicenseEvaluator.DaRicontrollare(_record, DateTime.UtcNow)))
                    return;
            }
            // Exchange returns the old value, and 1 means a check is already running. The test
            // comes after the lock, so concurrent callers still start only one check.
            if (Interlocked.Exchange(ref _controlloInCorso, 1) == 1)
                return;

            Task.Run(async () =>
            {
                try
                {
                    // The returned message is discarded. A failed check only leaves Stato as it
                    // was.
                    await VerificaAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log("Controllo licenza in background non riuscito: " + ex);
                }
                finally
                {
                    // The flag is reset in finally, so an exception does not block every later
                    // check.
                    Interlocked.Exchange(ref _controlloInCorso, 0);
                }
            });
        }

        /// <summary>
        /// Attiva questa postazione con la chiave data.
        /// Restituisce un errore da mostrare, o `null` se la postazione è attiva.
        ///
        /// Se su questa postazione c'era già un'altra chiave e questa va a buon fine, la
        /// vecchia viene liberata.
        /// </summary>
        public static async Task<string> AttivaAsync(string chiave)
        {
            // The key is normalised, so a pasted key with spaces or lower case matches the stored
            // one. A null key becomes an empty string.
            chiave = (chiave ?? "").Trim().ToUpperInvariant();

            LicenseCallResult risposta = await LicenseClient.AttivaAsync(chiave).ConfigureAwait(false);
            if (risposta.ErroreDiRete)
            {
                // HTTP 400 is read as a malformed key. Other failures show the client's own
                // detail.
                return risposta.CodiceHttp == 400
                    ? "La chiave non è nel formato corretto: BQ-XXXXX-XXXXX-XXXXX-XXXXX."
                    : risposta.Dettaglio;
            }

            LicenseResponse r = risposta.Risposta;
            if (r.Motivo == "chiave_sconosciuta")
                return "Chiave di licenza non riconosciuta. Controlla di averla copiata per intero dall'email di benvenuto.";
            if (r.Motivo == "postazioni_esaurite")
                return $"Questa licenza è già attiva su {r.Postazioni ?? 2} postazioni. Disattivala su uno degli altri computer " +
                       "(pannello Licenza, \"Disattiva questa postazione\") e riprova, oppure scrivi a licensing@licenze.example.";

            string chiavePrecedente;
            lock (Lock)
            {
                // Si prende nota della chiave precedente prima di sostituirla, per poterla liberare.
                chiavePrecedente = _record != null && _record.Chiave != chiave ? _record.Chiave : null;

                // When the same key is reactivated, the existing record is updated in place and
                // keeps its other fields. When the key is different or there is none, a fresh
                // record is made.
                LicenseRecord record = chiavePrecedente == null && _record != null ? _record : new LicenseRecord { Chiave = chiave };
                r.ApplicaA(record, DateTime.UtcNow);
                _record = record;
                Salva(record);
            }

            // The old key is released only after the new one is saved. A failure here is just
            // logged, and the activation stands.
            if (chiavePrecedente != null)
            {
                LicenseCallResult liberata = await LicenseClient.DisattivaAsync(chiavePrecedente).ConfigureAwait(false);
                if (liberata.ErroreDiRete)
                    Log("Postazione della chiave sostituita " + chiavePrecedente + " non liberata: " + liberata.Dettaglio);
            }
            // Record is a copy taken under the lock. Unless the server confirmed the key as valid,
            // the evaluator's reason is returned.
            return r.Valida == true ? null : LicenseEvaluator.Valuta(Record, DateTime.UtcNow).Motivo;
        }

        /// <summary>
        /// Il controllo di routine presso il server.
        /// Restituisce `null` se tutto a posto, un testo se non si è potuto fare.
        /// </summary>
        public static async Task<string> VerificaAsync()
        {
            string chiave = Chiave;
            if (chiave == null)
                return "Nessuna licenza da controllare.";

            LicenseCallResult risposta = await LicenseClient.VerificaAsync(chiave).ConfigureAwait(false);
            if (risposta.ErroreDiRete)
                return risposta.Dettaglio;

            lock (Lock)
            {
                // Se nel frattempo si è attivata un'altra chiave, la risposta non la riguarda.
                if (_record == null || _record.Chiave != chiave)
                    return null;

                // The response is applied to the live record and saved at once, inside the same
                // lock that checked the key.
                risposta.Risposta.ApplicaA(_record, DateTime.UtcNow);
                Salva(_record);
            }
            return null;
        }

        /// <summary>
        /// Libera questa postazione e dimentica la chiave. Se la chiamata non riesce
        /// la licenza resta com'è e si restituisce il motivo.
        /// </summary>
        public static async Task<string> DisattivaAsync()
        {
            string chiave = Chiave;
            if (chiave == null)
                return null;

            LicenseCallResult risposta = await LicenseClient.DisattivaAsync(chiave).ConfigureAwait(false);
            if (risposta.ErroreDiRete && risposta.CodiceHttp != 404)
                return risposta.Dettaglio + " La postazione non è stata disattivata.";
            // 404: il server non conosce già questa postazione, che è il risultato desiderato.

            lock (Lock)
            {
                // The key is forgotten in memory even if the file cannot be deleted.
                _record = null;
                try { File.Delete(PercorsoFile); }
                catch (Exception ex) { Log("Impossibile cancellare " + PercorsoFile + ": " + ex.Message); }
            }
            return null;
        }

        // -- disco -------------------------------------------------------------

        private static LicenseRecord Leggi()
        {
            try
            {
                // Decoding uses this machine's fingerprint. Any failure yields null, which means
                // not activated.
                return File.Exists(PercorsoFile) ? LicenseFileCodec.Decodifica(File.ReadAllBytes(PercorsoFile), MachineFingerprint.Get()) : null;
            }
            catch (Exception ex)
            {
                // Per esempio un file scritto su un'altra macchina, con un'altra impronta.
                Log("Lettura di " + PercorsoFile + " non riuscita: " + ex.Message);
                return null;
            }
        }

        private static void Salva(LicenseRecord lic)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PercorsoFile));
                // The file is written to a temporary file and then swapped in, so an interrupted
                // write leaves the previous license intact. File.Replace needs an existing target,
                // hence Move when there is none.
                string temporaneo = PercorsoFile + ".tmp";
                File.WriteAllBytes(temporaneo, LicenseFileCodec.Codifica(lic, MachineFingerprint.Get()));
                if (File.Exists(PercorsoFile))
                    File.Replace(temporaneo, PercorsoFile, null);
                else
                    File.Move(temporaneo, PercorsoFile);
            }
            catch (Exception ex)
            {
                Log("Scrittura di " + PercorsoFile + " non riuscita: " + ex.Message);
            }
        }

        private static void Log(string messaggio)
        {
            // Errors are swallowed, so logging never throws from the catch blocks that call it.
            try
            {
                string cartella = Path.GetDirectoryName(PercorsoFile);
                Directory.CreateDirectory(cartella);
                File.AppendAllText(Path.Combine(cartella, "licenza.log"), $"{DateTime.Now:O}  {messaggio}\n");
            }
            catch
            {
                // Senza cartella non si può scrivere un log: pazienza.
            }
        }
    }
}
