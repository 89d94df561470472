namespace IXVERO.Core.Visualizzazione;

/// <summary>
/// One BOQ line linked to an element: its amount and its percentage for each SAL.
/// </summary>
public sealed class VoceProgress
{
    public VoceProgress(double importo, IReadOnlyList<double> salPercentuali)
    {
        Importo = importo;
        SalPercentuali = salPercentuali;
    }

    public double Importo { get; }

    public IReadOnlyList<double> SalPercentuali { get; }
}

/// <summary>
/// Progress state of one element. Zero BOQ lines leaves Percentuale and SalPrevalente empty.
/// </summary>
public sealed class ElementState
{
    /// <summary>Number of linked BOQ lines.</summary>
    public int NumeroVoci { get; set; }

    /// <summary>Amount-weighted completion percentage, capped at 100; null without BOQ lines.</summary>
    public double? Percentuale { get; set; }

    /// <summary>SAL with the highest weighted percentage; ties go to the lowest index; null without BOQ lines or without progress.</summary>
    public int? SalPrevalente { get; set; }

    /// <summary>Variant ids of the linked BOQ lines.</summary>
    public List<int> Varianti { get; set; } = new List<int>();
}

public static class ElementProgress
{
    /// <summary>
    /// Tolerance, in percentage points, for "completed": accumulated
    /// measurements are floating point, so 99.9999995 counts as 100.
    /// </summary>
    public const double CompletedTolerance = 1e-6;

    /// <summary>
    /// Amount-weighted aggregation over the BOQ lines of one element and the
    /// SAL indices [0, salCount). Negative amounts count as zero; if all
    /// weights are zero every line counts with weight 1.
    /// </summary>
    public static ElementState Compute(IReadOnlyList<VoceProgress> voci, int salCount)
    {
        var state = new ElementState { NumeroVoci = voci.Count };
        if (voci.Count == 0) return state;

        // Negative amounts weigh 0. If every weight is 0, each line weighs 1, so the result is a
        // plain mean and totalWeight is never 0.
        var weights = voci.Select(v => Math.Max(0d, v.Importo)).ToList();
        if (weights.Sum() <= 0d) weights = voci.Select(_ => 1d).ToList();

        double totalWeight = weights.Sum();
        double Weighted(Func<VoceProgress, double> value)
            => voci.Select((v, i) => value(v) * weights[i]).Sum() / totalWeight;

        // Each line is capped at 100 before weighting, so one over-measured line cannot lift the
        // others. Lines of 120% (amount 100) and 0% (amount 100) give 50, not 60. This sum covers
        // every SAL entry, even indices at or beyond salCount.
        state.Percentuale = Math.Min(100d, Weighted(v => Math.Min(100d, v.SalPercentuali.Sum())));

        double valore = 0d;
        // The strict > keeps the lowest index on ties. It leaves SalPrevalente null when no SAL
        // weighs more than 0. Lines with fewer entries count 0 for the missing SALs.
        for (int index = 0; index < salCount; index++)
        {
            var v = Weighted(row => index < row.SalPercentuali.Count ? row.SalPercentuali[index] : 0d);
            if (v > valore)
            {
                valore = v;
                state.SalPrevalente = index;
            }
        }

        return state;
    }

    public static bool IsCompleted(ElementState state)
        => state.Percentuale is { } p && p >= 100d - CompletedTolerance;
}

/// <summary>Color assigned to an element, with the key of the class it comes from.</summary>
public sealed class ElementColor
{
    public ElementColor(string classKey, byte r, byte g, byte b, int transparency)
    {
        ClassKey = classKey;
        R = r;
        G = g;
        B = b;
        Transparency = transparency;
    }

    /// <summary>
    /// The VisualizzazioneSettings.Keys name of the color class the color was
    /// taken from; for the gradient, the decade band.
    /// </summary>
    public string ClassKey { get; }

    public byte R { get; }

    public byte G { get; }

    public byte B { get; }

    /// <summary>Transparency percentage, 0 (opaque) to 100.</summary>
    public int Transparency { get; }
}

public static class VisualizzazioneClassifier
{
    /// <summary>
    /// Decade band of the gradient class ("0-10%" … "90-100%"); a completed
    /// element gets "100%".
    /// </summary>
    public static string GradientBand(double percent)
    {
        // Example: 37.5 gives 30, so "30-40%". Values at or above 100 stay in the 90 band, and
        // negatives fall into the 0 band. Only values within tolerance of 100 become "100%", so
        // 99.5 stays "90-100%".
        var band = (int)Math.Min(90, Math.Floor(Math.Max(0d, percent) / 10d) * 10d);
        return band == 90 && percent >= 100d - ElementProgress.CompletedTolerance
            ? "100%" : $"{band}-{band + 10}%";
    }

    /// <summary>
    /// Classifies one element into a color class. Returns null when the
    /// criterion does not apply to the element or the matching class is
    /// disabled.
    /// </summary>
    public static ElementColor? Classify(
        VisualizzazioneCriterio criterio,
        ElementState state,
        VisualizzazioneSettings settings)
    {
        var conVoce = state.NumeroVoci > 0;

        switch (criterio)
        {
            case VisualizzazioneCriterio.ConVoce:
                return conVoce ? Use(VisualizzazioneSettings.Keys.ConVoce, settings) : null;

            case VisualizzazioneCriterio.SenzaVoce:
                return !conVoce ? Use(VisualizzazioneSettings.Keys.SenzaVoce, settings) : null;

            case VisualizzazioneCriterio.NumeroVoci:
                return state.NumeroVoci switch
                {
                    0 => null,
                    1 => Use(VisualizzazioneSettings.Keys.Voci1, settings),
                    2 => Use(VisualizzazioneSettings.Keys.Voci2, settings),
                    _ => Use(VisualizzazioneSettings.Keys.Voci3Piu, settings)
                };

            case VisualizzazioneCriterio.SalPrevalente:
                return state.SalPrevalente is { } sal ? Use(VisualizzazioneSettings.Keys.Sal(sal), settings) : null;

            case VisualizzazioneCriterio.Variante:
                if (state.Varianti.Count == 0) return null;
                // More than one entry always takes the mixed class, whatever the ids are.
                if (state.Varianti.Count > 1) return Use(VisualizzazioneSettings.Keys.VarianteMista, settings);
                // Id 0 takes the VarianteProgetto class instead of a numbered Variante key.
                return Use(state.Varianti[0] == 0
                    ? VisualizzazioneSettings.Keys.VarianteProgetto
                    : VisualizzazioneSettings.Keys.Variante(state.Varianti[0]), settings);

            case VisualizzazioneCriterio.Completati:
                // Elements without lines get no class rather than NonCompletati.
                if (!conVoce) return null;
                return Use(ElementProgress.IsCompleted(state)
                    ? VisualizzazioneSettings.Keys.Completati
                    : VisualizzazioneSettings.Keys.NonCompletati, settings);

            case VisualizzazioneCriterio.Percentuale:
                if (state.Percentuale is not { } percent) return null;
                // The gradient reads its two end classes without checking Enabled, so it always
                // colours an element that has a Percentuale.
                var from = settings.Get(VisualizzazioneSettings.Keys.Gradiente0);
                var to = settings.Get(VisualizzazioneSettings.Keys.Gradiente100);
                // t is clamped, so percentages outside 0–100 take the end colours. Example: from 0
                // to 255 at 50% gives 127.5, which rounds away from zero to 128.
                var t = Math.Max(0d, Math.Min(1d, percent / 100d));
                return new ElementColor(
                    GradientBand(percent),
                    Lerp(from.R, to.R, t),
                    Lerp(from.G, to.G, t),
                    Lerp(from.B, to.B, t),
                    (int)Math.Round(from.Transparency + (to.Transparency - from.Transparency) * t, MidpointRounding.AwayFromZero));

            default:
                return null;
        }
    }

    private static ElementColor? Use(string key, VisualizzazioneSettings settings)
    {
        var cls = settings.Get(key);
        // A disabled class gives null, exactly as when the criterion does not apply.
        return cls.Enabled ? new ElementColor(key, cls.R, cls.G, cls.B, cls.Transparency) : null;
    }

    private static byte Lerp(byte a, byte b, double t)
        => (byte)Math.Round(a + (b - a) * t, MidpointRounding.AwayFromZero);
}
