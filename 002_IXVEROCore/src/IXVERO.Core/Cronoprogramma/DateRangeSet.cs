/*
 * Keeps a schedule's periods as a sorted list of whole-day ranges, with both ends included. Add
 * and Union rebuild the list through Normalize, which sorts the ranges by start and merges any
 * that overlap or touch. Remove instead splits ranges around the removed days. Every operation
 * returns a new set and leaves the original unchanged. ToStorage and Parse turn the list into
 * compact text and back, and Parse re-adds each part so the loaded set is normalized again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IXVERO.Core.Cronoprogramma
{
    /// <summary>Unità della scala temporale del cronoprogramma (ordine della tendina).</summary>
    public enum ScaleUnit
    {
        Giorni,
        Settimane,
        Mesi
    }

    /// <summary>
    /// Insieme di periodi a giorni interi (estremi inclusi), immutabile: i periodi sono
    /// ordinati e fusi quando si toccano o si sovrappongono.
    /// </summary>
    public sealed class DateRangeSet
    {
        /// <summary>
        /// A fixed format with the invariant culture makes the stored text read back the same on
        /// any locale.
        /// </summary>
        private const string StorageFormat = "yyyyMMdd";

        public static readonly DateRangeSet Empty = new DateRangeSet(new List<(DateTime, DateTime)>());

        private readonly List<(DateTime From, DateTime To)> _ranges;

        private DateRangeSet(List<(DateTime From, DateTime To)> ranges)
        {
            _ranges = ranges;
        }

        public bool IsEmpty => _ranges.Count == 0;

        public DateTime? First => IsEmpty ? null : _ranges[0].From;

        public DateTime? Last => IsEmpty ? null : _ranges[_ranges.Count - 1].To;

        /// <summary>Nuovo insieme con il periodo aggiunto (gli estremi possono essere invertiti).</summary>
        public DateRangeSet Add(DateTime from, DateTime to)
        {
            var a = from.Date;
            var b = to.Date;
            // Swapping the ends means a reversed period covers the same days as the forward one.
            if (b < a) (a, b) = (b, a);
            return Normalize(_ranges.Append((a, b)));
        }

        /// <summary>Nuovo insieme senza i giorni del periodo indicato.</summary>
        public DateRangeSet Remove(DateTime from, DateTime to)
        {
            var a = from.Date;
            var b = to.Date;
            if (b < a) (a, b) = (b, a);
            var rest = new List<(DateTime, DateTime)>();
            foreach (var (f, t) in _ranges)
            {
                // A range lying wholly before or after the removed period is kept untouched.
                if (t < a || f > b)
                {
                    rest.Add((f, t));
                    continue;
                }
                // Keeps the days on either side of the removed period, so a range spanning it
                // splits in two: days 1–10 minus 4–6 leaves 1–3 and 7–10.
                if (f < a) rest.Add((f, a.AddDays(-1)));
                if (t > b) rest.Add((b.AddDays(1), t));
            }
            // No Normalize here: the pieces come in order from an already merged list, and
            // removing days only widens the gaps between them.
            return new DateRangeSet(rest);
        }

        public DateRangeSet Union(DateRangeSet other) => Normalize(_ranges.Concat(other._ranges));

        /// <summary>Giorni dell'intervallo [from, to] coperti dall'insieme.</summary>
        public int CoveredDays(DateTime from, DateTime to)
        {
            int days = 0;
            foreach (var (f, t) in _ranges)
            {
                // Clips each range to the window and counts its days inclusively: range days 5–12
                // against window 10–20 gives 10–12, that is 3 days. A reversed window counts 0.
                var a = f > from.Date ? f : from.Date;
                var b = t < to.Date ? t : to.Date;
                if (b >= a) days += (int)(b - a).TotalDays + 1;
            }
            return days;
        }

        /// <summary>Testo salvato nel modello: "yyyyMMdd-yyyyMMdd;…".</summary>
        public string ToStorage() => string.Join(";", _ranges.Select(r =>
            r.From.ToString(StorageFormat, CultureInfo.InvariantCulture) + "-" +
            r.To.ToString(StorageFormat, CultureInfo.InvariantCulture)));

        /// <summary>Legge il testo di <see cref="ToStorage"/>; le parti non valide si ignorano.</summary>
        public static DateRangeSet Parse(string? text)
        {
            var result = Empty;
            if (string.IsNullOrWhiteSpace(text)) return result;
            foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // A part without exactly one hyphen, or with either date unreadable, is dropped
                // without error.
                var ends = part.Trim().Split('-');
                if (ends.Length == 2 &&
                    DateTime.TryParseExact(ends[0], StorageFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var from) &&
                    DateTime.TryParseExact(ends[1], StorageFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var to))
                {
                    // Going through Add re-sorts and merges, so overlapping stored parts still
                    // load as a valid set.
                    result = result.Add(from, to);
                }
            }
            return result;
        }

        /// <summary>Testo per l'utente: "dal 01/03/2025 al 15/03/2025; dal …"; vuoto se non ci sono periodi.</summary>
        public string Format() => string.Join("; ", _ranges.Select(r =>
            "dal " + r.From.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) +
            " al " + r.To.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));

        private static DateRangeSet Normalize(IEnumerable<(DateTime From, DateTime To)> ranges)
        {
            var merged = new List<(DateTime From, DateTime To)>();
            foreach (var r in ranges.OrderBy(r => r.From))
            {
                // Ranges that touch are merged too: a range starting the day after the previous
                // end joins it, so days 1–3 and 4–6 become 1–6.
                if (merged.Count > 0 && r.From <= merged[merged.Count - 1].To.AddDays(1))
                {
                    var last = merged[merged.Count - 1];
                    // Keeps the later end, because a range contained in the previous one can end
                    // earlier.
                    merged[merged.Count - 1] = (last.From, r.To > last.To ? r.To : last.To);
                }
                else
                {
                    merged.Add(r);
                }
            }
            return new DateRangeSet(merged);
        }
    }
}
