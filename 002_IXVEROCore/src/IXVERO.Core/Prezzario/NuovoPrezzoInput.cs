/*
 * Turns the raw text of the new-price form into a custom price-list item, or into the first error
 * message to show. TryBuild checks the fields in a fixed order: code, uniqueness, unit, price,
 * descriptions, then incidences. It stops at the first failure, so the user sees one problem at a
 * time. TryNumber is the shared parser for the price and the four percentages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IXVERO.Core.Prezzario
{
    /// <summary>
    /// Input grezzo del form "Nuovo Prezzo" (dal Picker Tariffe): stringhe come
    /// escono dai campi, così la validazione è puramente logica e testabile senza
    /// Revit. Percentuali in 0-100, come nei documenti.
    /// </summary>
    public sealed class NuovoPrezzoInput
    {
        /// <summary>Prezzario dedicato alle voci personalizzate: filtro in combo + badge nel picker.</summary>
        public const string NomePrezzario = "Prezzi personalizzati";

        /// <summary>
        /// Cap on the short description when it is derived from the extended one. A longer derived
        /// line keeps its first 97 characters plus "...", which makes exactly 100.
        /// </summary>
        private const int MaxDesRidotta = 100;

        /// <summary>
        /// Every field holds the text as typed and nothing is parsed until TryBuild runs. A null
        /// assignment is treated like an empty field.
        /// </summary>
        public string Codice { get; set; } = string.Empty;
        public string Um { get; set; } = string.Empty;
        public string Prezzo { get; set; } = string.Empty;
        public string DesRidotta { get; set; } = string.Empty;
        public string DesEstesa { get; set; } = string.Empty;
        public string IncManodopera { get; set; } = string.Empty;
        public string IncMateriali { get; set; } = string.Empty;
        public string IncAttrezzature { get; set; } = string.Empty;
        public string IncSicurezza { get; set; } = string.Empty;

        /// <summary>
        /// Valida l'input; in caso di esito positivo produce la voce personalizzata
        /// (prezzario <see cref="NomePrezzario"/>), altrimenti il messaggio da mostrare.
        /// </summary>
        public bool TryBuild(IEnumerable<string> existingCodici, out VoceEP voce, out string error)
        {
            // Set first so that every failure path returns a null item together with its message.
            voce = null;

            string codice = (Codice ?? string.Empty).Trim();
            if (codice.Length == 0)
            {
                error = "Inserisci il codice della tariffa.";
                return false;
            }
            // Codes are compared trimmed and case-insensitively, so " a01 " collides with an
            // existing "A01". Null entries in the list never match.
            if (existingCodici.Any(c =>
                    string.Equals(c?.Trim(), codice, StringComparison.OrdinalIgnoreCase)))
            {
                error = "Esiste gia' una voce con codice \"" + codice + "\": scegli un altro codice.";
                return false;
            }

            string um = (Um ?? string.Empty).Trim();
            if (um.Length == 0)
            {
                error = "Inserisci l'unita' di misura.";
                return false;
            }

            // Zero is a valid price. "12,50" is accepted as 12.5 through TryNumber.
            if (!TryNumber(Prezzo, out double prezzo) || prezzo < 0)
            {
                error = "Il prezzo unitario non e' valido: inserisci un numero maggiore o uguale a zero.";
                return false;
            }

            // Des. ridotta mancante → dalla prima riga dell'estesa, troncata a 100.
            string desRidotta = (DesRidotta ?? string.Empty).Trim();
            string desEstesa = (DesEstesa ?? string.Empty).Trim();
            if (desRidotta.Length == 0 && desEstesa.Length == 0)
            {
                error = "Inserisci almeno una descrizione (breve o estesa).";
                return false;
            }
            // Only the first line of the extended text is used. With Windows line ends, Trim
            // removes the \r that is left by splitting on \n. A 150-character first line becomes
            // its first 97 characters plus "...".
            if (desRidotta.Length == 0)
            {
                string primaRiga = desEstesa.Split('\n')[0].Trim();
                desRidotta = primaRiga.Length > MaxDesRidotta
                    ? primaRiga.Substring(0, MaxDesRidotta - 3) + "..."
                    : primaRiga;
            }

            // The four incidences are collected in a fixed order, and the pcts[0]..pcts[3] indexes
            // below depend on it. Reordering this array would swap the fields in the built item.
            var pcts = new List<double>();
            foreach (var (name, text) in new[]
            {
                ("manodopera", IncManodopera), ("materiali", IncMateriali),
                ("attrezzature", IncAttrezzature), ("sicurezza", IncSicurezza),
            })
            {
                // A blank incidence counts as 0 rather than as an error.
                if (string.IsNullOrWhiteSpace(text))
                {
                    pcts.Add(0);
                    continue;
                }
                if (!TryNumber(text, out double p) || p < 0 || p > 100)
                {
                    error = "L'incidenza " + name + " non e' valida: inserisci una percentuale tra 0 e 100.";
                    return false;
                }
                pcts.Add(p);
            }
            // The tiny margin absorbs floating-point error in totals such as 33.3 + 33.3 + 33.4. A
            // total of 40 + 30 + 20 + 15 = 105 is still rejected.
            if (pcts.Sum() > 100.0 + 1e-9)
            {
                error = "La somma delle incidenze non puo' superare il 100%.";
                return false;
            }

            // Always tagged with the custom price list and flagged as custom, which is what the
            // picker's filter and badge key on.
            voce = new VoceEP(codice, desRidotta, desEstesa, um, prezzo)
            {
                IncidenzaManodopera = pcts[0],
                IncidenzaMateriali = pcts[1],
                IncidenzaAttrezzature = pcts[2],
                IncidenzaSicurezza = pcts[3],
                Prezzario = NomePrezzario,
                IsPersonalizzato = true,
            };
            // On success the message is empty rather than null.
            error = string.Empty;
            return true;
        }

        // "," accettata come decimale: i campi sono compilati da utenti italiani.
        private static bool TryNumber(string text, out double value)
            => double.TryParse(
                   (text ?? string.Empty).Trim().Replace(",", "."),
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out value)
               && !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
