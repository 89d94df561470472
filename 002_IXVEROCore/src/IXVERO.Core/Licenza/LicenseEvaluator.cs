using System;

namespace IXVERO.Core.Licenza
{
    /// <summary>
    /// Logica pura di valutazione della licenza, senza accesso a disco né a internet (testabile):
    /// decide le modalità in base alla copia locale, a quando è stata controllata l'ultima volta
    /// e allo stato del pagamento.
    /// </summary>
    public static class LicenseEvaluator
    {
        /// <summary>Intervallo dopo il quale conviene ricontrollare la licenza.</summary>
        public static readonly TimeSpan IntervalloControllo = TimeSpan.FromHours(24);

        /// <summary>
        /// Giorni ammessi senza riuscire a controllare la licenza: senza rete o con il server
        /// irraggiungibile la postazione resta operativa per questo periodo.
        /// </summary>
        public const int GiorniTolleranza = 5;

        /// <summary>
        /// Margine ammesso sotto l'orario più tardi mai visto sul computer: gli spostamenti fuso
        /// orario vanno coperti (UTC+14 rispetto a UTC-12), una data indietro di più giorni no.
        /// </summary>
        private static readonly TimeSpan MargineOrologio = TimeSpan.FromHours(36);

        /// <summary>Determina le modalità disponibili a partire dalla copia locale della licenza.</summary>
        public static LicenseStatus Valuta(LicenseRecord? lic, DateTime adessoUtc)
        {
            // No record or an empty key means no license at all: catalogued commands are refused
            // outright, not reduced to read-only.
            if (lic == null || string.IsNullOrEmpty(lic.Chiave))
                return new LicenseStatus(ModalitaLicenza.Nessuna, null, "Nessuna licenza attiva su questa postazione.");

            // The plan is parsed before the validity check so read-only statuses still carry it.
            // Unrecognised plan text gives null, which Accesso treats as below every plan.
            var piano = PlanCatalog.DaTesto(lic.Piano);

            // Server-side invalidity is tested before the clock checks, so its specific reason is
            // the one shown.
            if (!lic.Valida)
                return new LicenseStatus(ModalitaLicenza.SolaLettura, piano, MotivoNonValida(lic));

            // Orologio spostato indietro: si blocca finché l'ora di sistema non torna coerente.
            if (adessoUtc + MargineOrologio < lic.UltimoOrarioVisto)
            {
                // Example: with UltimoOrarioVisto at day 10 12:00, a current time of day 9 00:00
                // (exactly 36 hours earlier) still passes, and one minute earlier blocks.
                return new LicenseStatus(ModalitaLicenza.SolaLettura, piano,
                    "La data del computer è precedente a quella dell'ultimo utilizzo. Correggi data e ora e ricontrolla la licenza.");
            }

            // Oltre la tolleranza senza un controllo riuscito si passa in sola lettura.
            if (adessoUtc - lic.UltimoControllo > TimeSpan.FromDays(GiorniTolleranza))
            {
                // The limit is strict: a check at day 1 09:00 keeps full mode up to day 6 09:00
                // included. A current time earlier than UltimoControllo gives a negative span and
                // never triggers this branch.
                return new LicenseStatus(ModalitaLicenza.SolaLettura, piano,
                    $"Non è stato possibile controllare la licenza da più di {GiorniTolleranza} giorni. Collegati a internet e ricontrolla la licenza.");
            }

            return new LicenseStatus(ModalitaLicenza.Completa, piano, "Licenza attiva.");
        }

        /// <summary>True se conviene ricontrollare la licenza in background (intervallo scaduto o orologio anomalo).</summary>
        public static bool DaRicontrollare(LicenseRecord? lic, DateTime adessoUtc)
        {
            if (lic == null || string.IsNullOrEmpty(lic.Chiave)) return false;
            // Exactly 24 hours already triggers a recheck. A current time earlier than the last
            // check also triggers one, even inside the interval.
            return adessoUtc - lic.UltimoControllo >= IntervalloControllo || adessoUtc < lic.UltimoControllo;
        }

        /// <summary>Verifica se un comando è utilizzabile col piano/stato indicati.</summary>
        public static CommandAccess Accesso(LicenseStatus stato, string comando)
        {
            // Commands absent from the catalog are allowed in every mode, even without a license.
            var minimo = PlanCatalog.PianoRichiesto(comando);
            if (minimo == null)
                return new CommandAccess(true, null, "");

            // Tested before the plan so an unlicensed user gets the activation message rather than
            // an upgrade one.
            if (stato.Modalita == ModalitaLicenza.Nessuna)
            {
                return new CommandAccess(false, null,
                    "Per usare IXVERO attiva la tua chiave di licenza dal pannello Licenza (scheda IXVERO, gruppo Info).");
            }

            // Il piano è un requisito minimo, indipendente dallo stato della licenza:
            // anche in solo lettura non sblocca funzioni di piano superiore.
            if (stato.Piano == null || stato.Piano.Value < minimo.Value)
            {
                // Compares enum values, so Piano must be declared from lowest to highest plan.
                // Only this refusal reports the plan to upgrade to.
                return new CommandAccess(false, minimo.Value,
                    "Questo comando è incluso nel piano " + PlanCatalog.Nome(minimo.Value)
                    + (minimo.Value == Piano.Premium ? "." : " e superiori.")
                    + (stato.Piano != null ? " La tua licenza è " + PlanCatalog.Nome(stato.Piano.Value) + "." : "")
                    + " Puoi cambiare piano dalla pagina di gestione dell'abbonamento.");
            }

            // In modalità sola lettura compaiono solo i comandi che consultano o esportano il computo.
            if (stato.Modalita == ModalitaLicenza.SolaLettura && !PlanCatalog.IsSolaLettura(comando))
            {
                // No required plan here, since changing plan would not lift read-only mode.
                return new CommandAccess(false, null,
                    stato.Motivo + "\n\nFinché la licenza non torna valida restano disponibili solo i comandi "
                    + "che consultano ed esportano il computo (Naviga Voci EP, Report, Esporta, Visualizzazione Modello).");
            }

            return new CommandAccess(true, null, "");
        }

        /// <summary>Aggiorna l'ultimo orario osservato, mai decrescente.</summary>
        public static void RegistraOrario(LicenseRecord lic, DateTime adessoUtc)
        {
            // Never decreases, so a clock moved back cannot lower the reference used by the
            // 36-hour check. The caller must persist the record.
            if (adessoUtc > lic.UltimoOrarioVisto)
                lic.UltimoOrarioVisto = adessoUtc;
        }

        private static string MotivoNonValida(LicenseRecord lic)
        {
            // Motivo codes take precedence over Stato. Unknown values in both fall through to the
            // generic message.
            switch (lic.Motivo)
            {
                case "postazione_non_attiva":
                    return "Questa postazione non risulta più attiva per la licenza. Riattivala dal pannello Licenza.";
                case "chiave_sconosciuta":
                    return "La chiave di licenza non è riconosciuta.";
                case "postazioni_esaurite":
                    return "La licenza è già attiva sul numero massimo di postazioni.";
            }
            switch (lic.Stato)
            {
                case "canceled":
                    return "L'abbonamento è stato disdetto e il periodo pagato è terminato.";
                case "unpaid":
                    return "Il rinnovo dell'abbonamento non è stato pagato.";
                case "incomplete":
                case "incomplete_expired":
                    return "Il pagamento dell'abbonamento non è stato completato.";
                case "paused":
                    return "L'abbonamento è sospeso.";
            }
            return "La licenza non è più valida.";
        }
    }
}
