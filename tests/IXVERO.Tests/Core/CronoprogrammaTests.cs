/*
 * Tests for the schedule types. DateRangeSet is a set of inclusive day ranges that merges, splits,
 * unions and round-trips through a storage string. TimeScale aligns dates to week or month columns
 * and counts the columns a span needs. AvanzamentoEsecuzione turns progress reports into work
 * periods per WBS node. Every date comes from the helper D, so only month and day vary.
 */
using IXVERO.Core.Cronoprogramma;

namespace IXVERO.Tests.Core;

public class CronoprogrammaTests
{
    private static DateTime D(int mese, int giorno) => new(2025, mese, giorno);

    [Fact]
    public void Periodi_SiFondonoSeSiToccanoOSiSovrappongono()
    {
        // Days 1–5 and 6–10 touch, so they merge into 1–10. The third range is given with its ends
        // swapped and is stored as 15–20.
        var set = DateRangeSet.Empty.Add(D(3, 1), D(3, 5)).Add(D(3, 6), D(3, 10)).Add(D(3, 20), D(3, 15));

        Assert.Equal("dal 01/03/2025 al 10/03/2025; dal 15/03/2025 al 20/03/2025", set.Format());
        // Adding days 9–16 bridges the gap between the two ranges, so the union is a single range.
        Assert.Equal("20250301-20250320", set.Union(DateRangeSet.Empty.Add(D(3, 9), D(3, 16))).ToStorage());
    }

    [Fact]
    public void Rimuovi_SpezzaIlPeriodo()
    {
        // The removed span is also given reversed. Days 4–6 go, both ends included, leaving 1–3
        // and 7–10.
        var set = DateRangeSet.Empty.Add(D(3, 1), D(3, 10)).Remove(D(3, 6), D(3, 4));

        Assert.Equal("20250301-20250303;20250307-20250310", set.ToStorage());
    }

    [Fact]
    public void Parse_RileggeToStorageEIgnoraLePartiNonValide()
    {
        // Invalid parts are dropped: a non-date, month 13, and a single date with no dash. The
        // valid ranges come back sorted by start.
        var set = DateRangeSet.Parse("20250307-20250310; x ;20251301-20251302;20250301;20250301-20250303");

        Assert.Equal("20250301-20250303;20250307-20250310", set.ToStorage());
    }

    /// <summary>
    /// Weeks start on Monday, so a Sunday moves back six days. Months align to day 1.
    /// </summary>
    [Theory]
    [InlineData(ScaleUnit.Settimane, "2025-03-09", "2025-03-03")] // domenica -> lunedi' precedente
    [InlineData(ScaleUnit.Mesi, "2025-03-15", "2025-03-01")]
    public void Allinea_AlLunediOAlPrimoDelMese(ScaleUnit unita, string data, string atteso)
    {
        Assert.Equal(DateTime.Parse(atteso), TimeScale.Align(unita, DateTime.Parse(data)));
    }

    /// <summary>
    /// Counts include both ends. Days 1 to 3 need 3 day columns. A Wednesday to the Monday twelve
    /// days later touches 3 weeks. The 31st of one month to the 1st of the month after next touches
    /// 3 months. An end before the start still gets one column.
    /// </summary>
    [Theory]
    [InlineData(ScaleUnit.Giorni, "2025-03-01", "2025-03-03", 3)]
    [InlineData(ScaleUnit.Settimane, "2025-03-05", "2025-03-17", 3)]
    [InlineData(ScaleUnit.Mesi, "2025-01-31", "2025-03-01", 3)]
    [InlineData(ScaleUnit.Mesi, "2025-03-01", "2025-01-01", 1)] // fine prima dell'inizio
    public void ColonnePerCoprire(ScaleUnit unita, string inizio, string fine, int colonne)
    {
        Assert.Equal(colonne, TimeScale.CountToCover(unita, DateTime.Parse(inizio), DateTime.Parse(fine)));
    }

    [Fact]
    public void Colonne_InizioEFineDelPeriodo()
    {
        var mesi = new TimeScale(ScaleUnit.Mesi, D(1, 15), 3);
        var settimane = new TimeScale(ScaleUnit.Settimane, D(3, 5), 2);

        // Column 0 starts at the aligned start. So column 1 of a month scale begun in mid-January
        // is all of February, and column 1 of a week scale begun on a Wednesday is the following
        // Monday to Sunday.
        Assert.Equal((D(2, 1), D(2, 28)), (mesi.ColumnStart(1), mesi.ColumnEnd(1)));
        Assert.Equal((D(3, 10), D(3, 16)), (settimane.ColumnStart(1), settimane.ColumnEnd(1)));
    }

    [Fact]
    public void Avanzamento_PeriodoDalleDateSalEAggregatoSuiGenitori()
    {
        // Each SAL with a positive percentage yields the days from the day after the previous SAL
        // up to its own date. The first SAL yields only its own day. A 0% SAL adds nothing but
        // still moves the boundary, so 70% on day 12 covers days 9–12.
        var voci = new[]
        {
            // SAL al 05/03 (30%), al 08/03 (0%: nessun lavoro), al 12/03 (70%): lavoro il 5 e dal 9 al 12
            new AvanzamentoVoce("1.1.1  Edificio > Piano terra > Stanza", new[] { 30.0, 0, 70 }, new DateTime?[] { D(3, 5), D(3, 8), D(3, 12) }),
            new AvanzamentoVoce("Edificio > Piano primo", new[] { 100.0 }, new DateTime?[] { D(3, 6) }),
            new AvanzamentoVoce("Altro", new[] { 100.0 }, new DateTime?[] { D(3, 1) }),
        };

        // "Altro" matches no node and is left out. Parents get the union of their children's
        // periods, so R1 merges day 5 with B's day 6 into 5–6. R2 has no work and gets no entry.
        var per = AvanzamentoEsecuzione.Compute(Alberi.Wbs(), voci).ToDictionary(kv => kv.Key, kv => kv.Value.ToStorage());

        Assert.Equal(new Dictionary<string, string>
        {
            ["A1"] = "20250305-20250305;20250309-20250312",
            ["A"] = "20250305-20250305;20250309-20250312",
            ["B"] = "20250306-20250306",
            ["R1"] = "20250305-20250306;20250309-20250312",
        }, per);
    }
}
