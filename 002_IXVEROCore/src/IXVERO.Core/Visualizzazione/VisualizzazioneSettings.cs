/*
 * Holds the active coloring criterion and the editable color classes by key, and round-trips them
 * through a line-based text format. Get fills each missing key from Default and stores it, so
 * reading a key also adds it to what Serialize writes. Default gives fixed keys constant colors
 * and cycles numbered Sal and Variante keys through a ten-entry palette. Parse skips every line it
 * cannot read, so malformed text yields defaults rather than an error.
 */
using System.Globalization;
using System.Text;

namespace IXVERO.Core.Visualizzazione;

/// <summary>
/// One editable color class. Transparency is clamped to 0-100. Enabled false means: do not color
/// the element at all.
/// </summary>
public sealed class ColorClass
{
    public ColorClass(byte r, byte g, byte b, int transparency = 0, bool enabled = true)
    {
        R = r;
        G = g;
        B = b;
        // Out-of-range input is clamped here, e.g. 150 becomes 100 and -5 becomes 0; the property
        // setter does not clamp, but Clone passes through this constructor again.
        Transparency = Math.Max(0, Math.Min(100, transparency));
        Enabled = enabled;
    }

    public byte R { get; set; }

    public byte G { get; set; }

    public byte B { get; set; }

    public int Transparency { get; set; }

    public bool Enabled { get; set; }

    public ColorClass Clone() => new ColorClass(R, G, B, Transparency, Enabled);
}

/// <summary>
/// The active coloring criterion and the color classes by key, with their defaults and a text
/// serialization.
/// </summary>
public sealed class VisualizzazioneSettings
{
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive, so "sal0" and "Sal0" are distinct classes.
    /// </summary>
    private readonly Dictionary<string, ColorClass> _classes = new Dictionary<string, ColorClass>(StringComparer.Ordinal);

    public VisualizzazioneCriterio Criterio { get; set; }

    public static class Keys
    {
        public const string ConVoce = "ConVoce";
        public const string Voci1 = "Voci1";
        public const string Voci2 = "Voci2";
        public const string Voci3Piu = "Voci3+";
        public const string SenzaVoce = "SenzaVoce";
        public const string Completati = "Completati";
        public const string NonCompletati = "NonCompletati";
        public const string Gradiente0 = "Gradiente0";
        public const string Gradiente100 = "Gradiente100";
        public const string VarianteProgetto = "VarianteProgetto";
        public const string VarianteMista = "VarianteMista";

        /// <summary>
        /// Invariant culture keeps the digits parseable by Default's suffix check, e.g. index 3
        /// gives "Sal3".
        /// </summary>
        public static string Sal(int index) => $"Sal{index.ToString(CultureInfo.InvariantCulture)}";

        public static string Variante(int id) => $"Variante{id.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>Always returns a class: a key not set yet gets its default, which is then stored.</summary>
    public ColorClass Get(string key)
    {
        // The default is stored, so later calls return the same instance and changes made to it by
        // a caller persist.
        if (!_classes.TryGetValue(key, out var cls))
        {
            cls = Default(key);
            _classes[key] = cls;
        }

        return cls;
    }

    public void Set(string key, ColorClass value) => _classes[key] = value;

    /// <summary>
    /// Default color of a class; unknown keys get grey.
    /// </summary>
    public static ColorClass Default(string key)
    {
        switch (key)
        {
            case Keys.ConVoce:
                return new ColorClass(46, 160, 67);
            case Keys.Voci1:
                return new ColorClass(255, 200, 0);
            case Keys.Voci2:
                return new ColorClass(255, 127, 14);
            case Keys.Voci3Piu:
            case Keys.SenzaVoce:
                return new ColorClass(214, 39, 40);
            case Keys.Completati:
                return new ColorClass(46, 160, 67);
            case Keys.NonCompletati:
                // The only default created disabled, so non-completed elements stay uncolored
                // until the class is enabled.
                return new ColorClass(190, 190, 190, 60, enabled: false);
            case Keys.Gradiente0:
                return new ColorClass(214, 39, 40);
            case Keys.Gradiente100:
                return new ColorClass(46, 160, 67);
            case Keys.VarianteProgetto:
                return new ColorClass(31, 119, 180);
            case Keys.VarianteMista:
                return new ColorClass(148, 103, 189);
        }

        // Variant ids above zero cycle through the palette.
        if (key.StartsWith("Variante", StringComparison.Ordinal)
            && int.TryParse(key.Substring("Variante".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var variantIndex)
            && variantIndex > 0)
        {
            // Id 1 takes palette entry 1 and id 10 wraps to entry 0; "Variante0" and negative ids
            // fall through to grey.
            var c = SalPalette[variantIndex % SalPalette.Length];
            return new ColorClass(c.Item1, c.Item2, c.Item3);
        }

        // SAL indices cycle through the palette.
        if (key.StartsWith("Sal", StringComparison.Ordinal)
            && int.TryParse(key.Substring("Sal".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var salIndex)
            && salIndex >= 0)
        {
            // Index 0 takes entry 0, index 12 wraps to entry 2.
            var c = SalPalette[salIndex % SalPalette.Length];
            return new ColorClass(c.Item1, c.Item2, c.Item3);
        }

        return new ColorClass(127, 127, 127);
    }

    private static readonly (byte, byte, byte)[] SalPalette =
    {
        (31, 119, 180), (255, 127, 14), (44, 160, 44), (148, 103, 189), (214, 39, 40),
        (23, 190, 207), (140, 86, 75), (227, 119, 194), (188, 189, 34), (127, 127, 127)
    };

    /// <summary>A "Criterio=…" line, then one "Key=R,G,B,Transparency,Enabled" line per class, keys in ordinal order.</summary>
    public string Serialize()
    {
        var sb = new StringBuilder();
        // The enum is written by name, which Parse reads back with Enum.TryParse.
        sb.Append("Criterio=").Append(Criterio).Append('\n');
        // Sorting by key makes the output independent of dictionary order, so equal settings
        // serialize identically.
        foreach (var entry in _classes.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var c = entry.Value;
            // Example: the default NonCompletati class writes "NonCompletati=190,190,190,60,0".
            sb.Append(entry.Key).Append('=')
              .Append(string.Join(",", new[] { c.R, c.G, c.B }.Select(v => v.ToString(CultureInfo.InvariantCulture))))
              .Append(',').Append(c.Transparency.ToString(CultureInfo.InvariantCulture))
              .Append(',').Append(c.Enabled ? '1' : '0').Append('\n');
        }

        return sb.ToString();
    }

    public static VisualizzazioneSettings Parse(string? text)
    {
        var s = new VisualizzazioneSettings();
        foreach (var line in (text ?? string.Empty).Split('\n'))
        {
            // Trimming also drops a trailing '\r', so CRLF text parses as well.
            var trimmed = line.Trim();
            var eq = trimmed.IndexOf('=');
            // Skips lines without '=' and lines starting with '=', since a key must be non-empty.
            if (eq <= 0) continue;
            var key = trimmed.Substring(0, eq);
            var value = trimmed.Substring(eq + 1);

            if (key == "Criterio")
            {
                // IsDefined rejects numeric strings such as "99" that TryParse accepts but that
                // name no member; the criterion then keeps its default.
                if (Enum.TryParse(value, out VisualizzazioneCriterio criterio) && Enum.IsDefined(typeof(VisualizzazioneCriterio), criterio))
                    s.Criterio = criterio;
                continue;
            }

            var parts = value.Split(',');
            if (parts.Length != 5) continue;
            // A color component outside 0-255 fails byte parsing and drops the line, while
            // transparency accepts any int and is clamped by the constructor.
            if (!byte.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var r)
                || !byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var g)
                || !byte.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var b)
                || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var t))
                continue;
            // Only "1" enables; any other fifth field, including "true", disables. A later line
            // with the same key replaces an earlier one.
            s.Set(key, new ColorClass(r, g, b, t, parts[4] == "1"));
        }

        return s;
    }
}
