using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVERO.Core.Computo
{
    /// <summary>
    /// Una variante di progetto: id (0 è il progetto, le varianti partono da 1) e nome.
    /// </summary>
    public class VarianteInfo
    {
        public const string NomeProgetto = "Progetto";

        public VarianteInfo(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }
        public string Name { get; }

        /// <summary>La variante successiva all'ultima: id massimo + 1 e nome "Variante N".</summary>
        public static VarianteInfo CreateNext(IReadOnlyList<VarianteInfo> varianti)
        {
            int id = varianti.Count == 0 ? 1 : varianti.Max(v => v.Id) + 1;
            return new VarianteInfo(id, "Variante " + id);
        }

        /// <summary>Etichetta di un id: "Progetto" per 0, il nome per una variante nota, altrimenti "Variante N".</summary>
        public static string LabelOf(int id, IReadOnlyList<VarianteInfo> varianti)
        {
            if (id == 0) return NomeProgetto;
            return varianti.FirstOrDefault(v => v.Id == id)?.Name ?? "Variante " + id;
        }

        /// <summary>
        /// Messaggio d'errore per un nome non valido (vuoto, riservato o già usato da un'altra
        /// variante); null se il nome va bene. <paramref name="ignoreId"/> è la variante che si rinomina.
        /// </summary>
        public static string? ValidateName(string name, IReadOnlyList<VarianteInfo> varianti, int ignoreId)
        {
            string n = (name ?? string.Empty).Trim();
            if (n.Length == 0)
                return "Il nome della variante non può essere vuoto.";
            if (string.Equals(n, NomeProgetto, StringComparison.OrdinalIgnoreCase))
                return $"\"{NomeProgetto}\" è riservato al computo di progetto: scegli un altro nome.";
            if (varianti.Any(v => v.Id != ignoreId && string.Equals(v.Name.Trim(), n, StringComparison.OrdinalIgnoreCase)))
                return $"Esiste già una variante chiamata \"{n}\".";
            return null;
        }
    }
}
