using System;
using System.Collections.Generic;

namespace IXVERO.Core.Licenza
{
    /// <summary>
    /// Mappa comando → piano minimo richiesto.
    /// </summary>
    public static class PlanCatalog
    {
        /// <summary>Comandi utilizzabili col piano indicato; piano superiore sempre incluso.</summary>
        private static readonly Dictionary<string, Piano> PianoMinimo = new Dictionary<string, Piano>(StringComparer.Ordinal)
        {
            {"StrutturaCategorie", Piano.Standard},
            {"StrutturaWBS", Piano.Standard},
            {"AssegnaVocePrezzario", Piano.Standard},
            {"GestisciVoci", Piano.Standard},
            {"NavigaVociEP", Piano.Standard},
            {"GruppiSelezione", Piano.Standard},
            {"EsportaComputo", Piano.Standard},
            {"AggiornaQuantita", Piano.Standard},
            {"MigrazioneComputo", Piano.Standard},
            {"ReportVociPrezzario", Piano.Standard},
            {"NuoviPrezzi", Piano.Standard},
            {"VisualizzazioneModello", Piano.Standard},
            {"ElencoLavorazioni", Piano.Plus},
            {"AttivaRibasso", Piano.Plus},
            {"EsportaContabilita", Piano.Plus},
            {"ReportVociSal", Piano.Plus},
            {"Cronoprogramma", Piano.Premium},
            {"AvanzamentoEsecuzione", Piano.Premium},
            {"SimulazioneCostruzione", Piano.Premium},
        };

        /// <summary>Comandi che restano disponibili in modalità sola lettura.</summary>
        private static readonly HashSet<string> SolaLettura = new HashSet<string>(StringComparer.Ordinal)
        {
            "NavigaVociEP",
            "EsportaComputo",
            "ReportVociPrezzario",
            "VisualizzazioneModello",
            "EsportaContabilita",
            "ReportVociSal",
            "AvanzamentoEsecuzione",
        };

        /// <summary>Piano minimo richiesto per un comando, o null se lo attivano tutti (es. pannello Licenza).</summary>
        public static Piano? PianoRichiesto(string comando)
        {
            // Ordinal lookup is case-sensitive: a name differing only in case counts as
            // uncatalogued and is therefore always allowed. Read-only membership matters only
            // after the plan check, so listed commands still need their minimum plan.
            Piano piano;
            return PianoMinimo.TryGetValue(comando, out piano) ? (Piano?)piano : null;
        }

        /// <summary>True per i comandi che si attivano anche in modalità sola lettura.</summary>
        public static bool IsSolaLettura(string comando) { return SolaLettura.Contains(comando); }

        /// <summary>Tutti i comandi censiti nel catalogo.</summary>
        public static IEnumerable<string> Comandi { get { return PianoMinimo.Keys; } }

        /// <summary>Nome leggibile del piano.</summary>
        public static string Nome(Piano piano)
        {
            // Any value other than Plus or Premium, including values outside the enum, is named
            // Standard.
            switch (piano)
            {
                case Piano.Plus: return "Plus";
                case Piano.Premium: return "Premium";
                default: return "Standard";
            }
        }

        /// <summary>Converte il testo del piano (es. dal server) nel valore tipizzato.</summary>
        public static Piano? DaTesto(string testo)
        {
            // Null becomes empty, and surrounding spaces and case are ignored, so " PLUS " gives
            // Plus. Anything else returns null.
            switch ((testo ?? "").Trim().ToLowerInvariant())
            {
                case "standard": return Piano.Standard;
                case "plus": return Piano.Plus;
                case "premium": return Piano.Premium;
                default: return null;
            }
        }
    }
}
