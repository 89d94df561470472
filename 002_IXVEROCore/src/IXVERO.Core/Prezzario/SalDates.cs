using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IXVERO.Core.Prezzario
{
    /// <summary>
    /// Codec puro delle date di SAL senza Revit per restare testabile.
    /// Le date locali sono date-only: l'ora non si salva e
    /// non partecipa ai confronti, così il cantiere non "slitta" di giorno.
    /// </summary>
    public static class SalDates
    {
        /// <summary>Formato di input dell'utente, allineato a <see cref="ComputoParameters"/>.</summary>
        public const string InputFormat = "dd/MM/yyyy";

        /// <summary>
        /// Dates are stored as day only in a fixed pattern, so the saved text does not depend on
        /// the user's culture.
        /// </summary>
        private const string StoreFormat = "yyyy-MM-dd";
        private const char Sep = '|';

        /// <summary>Serializza le date paralleli alle percentuali; <c>null</c> → segmento vuoto.</summary>
        public static string Format(IEnumerable<DateTime?> dates)
            => string.Join(
                Sep.ToString(),
                dates.Select(d => d == null ? string.Empty : d.Value.ToString(StoreFormat, CultureInfo.InvariantCulture)));

        /// <summary>Parse del parametro serializzato; segmento vuoto o malformato → <c>null</c>.</summary>
        public static List<DateTime?> Parse(string raw)
        {
            // An empty parameter means no dates at all. Formatting a single null also gives an
            // empty string, so it comes back as an empty list; PadTo restores the length.
            if (string.IsNullOrEmpty(raw))
            {
                return new List<DateTime?>();
            }
            // Split keeps empty segments, so "a||b" yields three entries with a null in the
            // middle. This keeps positions aligned with the percentages.
            return raw.Split(Sep).Select(s =>
                DateTime.TryParseExact(s, StoreFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                    ? (DateTime?)d
                    : null).ToList();
        }

        /// <summary>Cella di input → testo (<c>null</c> → vuoto).</summary>
        public static string ToInput(DateTime? date)
            => date == null ? string.Empty : date.Value.ToString(InputFormat, CultureInfo.InvariantCulture);

        /// <summary>Testo della cella → date (vuoto → <c>null</c>); <c>false</c> se formato non valido.</summary>
        public static bool TryParseInput(string text, out DateTime? date)
        {
            var t = (text ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                date = null;
                return true;
            }
            // The match is exact: day and month need two digits, and the separator must be '/'.
            if (DateTime.TryParseExact(t, InputFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                date = d;
                return true;
            }
            date = null;
            return false;
        }

        /// <summary>Completa con <c>null</c> il segmento di date alla lunghezza delle percentuali.</summary>
        public static void PadTo(IList<DateTime?> dates, int count)
        {
            // This only pads; a longer list is left as is.
            while (dates.Count < count)
            {
                dates.Add(null);
            }
        }
    }
}
