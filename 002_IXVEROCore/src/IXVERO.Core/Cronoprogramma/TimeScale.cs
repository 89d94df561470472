using System;

namespace IXVERO.Core.Cronoprogramma
{
    /// <summary>
    /// Colonne del cronoprogramma: <see cref="Count"/> periodi consecutivi (giorni, settimane
    /// da lunedì o mesi dal primo del mese) a partire da <see cref="Start"/> allineato all'unità.
    /// </summary>
    public sealed class TimeScale
    {
        public ScaleUnit Unit { get; }
        public DateTime Start { get; }
        public int Count { get; }

        public TimeScale(ScaleUnit unit, DateTime start, int count)
        {
            Unit = unit;
            Start = Align(unit, start);
            Count = Math.Max(1, count);
        }

        /// <summary>Primo giorno della colonna <paramref name="index"/>.</summary>
        public DateTime ColumnStart(int index) => Step(Unit, Start, index);

        /// <summary>Ultimo giorno (incluso) della colonna <paramref name="index"/>.</summary>
        public DateTime ColumnEnd(int index) => Step(Unit, Start, index + 1).AddDays(-1);

        /// <summary>Colonne proposte per l'unità: due mesi di giorni, sei mesi di settimane, un anno di mesi.</summary>
        public static int DefaultCount(ScaleUnit unit) => unit switch
        {
            ScaleUnit.Giorni => 60,
            ScaleUnit.Settimane => 26,
            _ => 12
        };

        /// <summary>Colonne necessarie, dall'inizio allineato, per arrivare a comprendere <paramref name="end"/>.</summary>
        public static int CountToCover(ScaleUnit unit, DateTime start, DateTime end)
        {
            var from = Align(unit, start);
            var last = Align(unit, end);
            if (last < from) return 1;
            int count = unit switch
            {
                ScaleUnit.Giorni => (int)(last - from).TotalDays,
                ScaleUnit.Settimane => (int)(last - from).TotalDays / 7,
                _ => (last.Year - from.Year) * 12 + last.Month - from.Month
            };
            return count + 1;
        }

        /// <summary>Inizio del periodo che contiene la data: il giorno, il lunedì o il primo del mese.</summary>
        public static DateTime Align(ScaleUnit unit, DateTime date)
        {
            var d = date.Date;
            return unit switch
            {
                ScaleUnit.Giorni => d,
                ScaleUnit.Settimane => d.AddDays(-(((int)d.DayOfWeek + 6) % 7)),
                _ => new DateTime(d.Year, d.Month, 1)
            };
        }

        private static DateTime Step(ScaleUnit unit, DateTime start, int n) => unit switch
        {
            ScaleUnit.Giorni => start.AddDays(n),
            ScaleUnit.Settimane => start.AddDays(7 * n),
            _ => start.AddMonths(n)
        };
    }
}
