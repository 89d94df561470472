using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IXVERO.Core.Computo
{
    /// <summary>
    /// Element quantity rule. It takes a value from the element (a geometric measure
    /// or an arbitrary parameter), multiplies it by one or two coefficients, and adds
    /// an optional waste percentage. Pure helper (no Revit dependency), with a stable
    /// serialization to persist it in the computo row.
    /// </summary>
    public class QuantityRule
    {
        /// <summary>
        /// Parse rejects any other tag, so a change here makes existing strings unreadable.
        /// </summary>
        private const string Version = "q1";
        private const char Sep = ';';

        public QuantityBase Base { get; set; } = QuantityBase.Volume;

        /// <summary>Parameter name, filled when <see cref="Base"/> is
        /// <see cref="QuantityBase.Parametro"/>.</summary>
        public string ParamName { get; set; } = string.Empty;

        public double Coef1 { get; set; } = 1.0;
        public string Coef1Label { get; set; } = string.Empty;
        public double Coef2 { get; set; } = 1.0;
        public string Coef2Label { get; set; } = string.Empty;

        /// <summary>Waste percentage on the product of the factors:
        /// value x (1 + Sfrido/100).</summary>
        public double SfridoPercent { get; set; }

        /// <summary>
        /// User-facing Italian labels. Manuale and any base not listed get the manual label.
        /// </summary>
        public static string BaseLabel(QuantityBase b)
        {
            switch (b)
            {
                case QuantityBase.Lunghezza: return "Lunghezza (m)";
                case QuantityBase.Altezza: return "Altezza (m)";
                case QuantityBase.Larghezza: return "Larghezza (m)";
                case QuantityBase.Area: return "Area (mq)";
                case QuantityBase.Volume: return "Volume (mc)";
                case QuantityBase.Sviluppo: return "Sviluppo / perimetro (m)";
                case QuantityBase.Parametro: return "Parametro Revit";
                default: return "Valore manuale (nessuna misura)";
            }
        }

        /// <summary>Quantity computed from the element measures. It is null when the
        /// measure of the base is not available.</summary>
        public double? Compute(ElementMeasures m)
        {
            double? baseValue;
            switch (Base)
            {
                case QuantityBase.Lunghezza: baseValue = m.LengthM; break;
                case QuantityBase.Altezza: baseValue = m.HeightM; break;
                case QuantityBase.Larghezza: baseValue = m.WidthM; break;
                case QuantityBase.Area: baseValue = m.AreaM2; break;
                case QuantityBase.Volume: baseValue = m.VolumeM3; break;
                case QuantityBase.Sviluppo: baseValue = m.SviluppoM; break;
                case QuantityBase.Parametro: baseValue = m.ParamValue; break;
                // Manuale and any unmatched base count as 1, so the quantity is Coef1 x Coef2 plus
                // waste.
                default: baseValue = 1.0; break;
            }
            if (baseValue == null) return null;
            // Not rounded here. Example: volume 2.5, Coef1 2, Coef2 1, waste 10%: 2.5 x 2 x 1 x
            // 1.1 = 5.5.
            return baseValue.Value * Coef1 * Coef2 * (1.0 + (SfridoPercent / 100.0));
        }

        /// <summary>Readable explanation of the computed quantity. It lists the factors
        /// with their labels, the waste increment and the final value. The final value
        /// reads "n.d." when it cannot be computed.</summary>
        public string Describe(ElementMeasures m, string um)
        {
            CultureInfo it = CultureInfo.GetCultureInfo("it-IT");

            double? q = Compute(m);
            // The label is the enum name, not BaseLabel. Manuale gets no base term.
            string baseName = Base == QuantityBase.Parametro
                ? ParamName
                : (Base == QuantityBase.Manuale ? string.Empty : Base.ToString());

            var termini = new List<string>();
            if (baseName.Length > 0)
            {
                // Same mapping as Compute; Parametro and any unmatched base read ParamValue.
                double? baseValue = Base == QuantityBase.Lunghezza ? m.LengthM
                    : Base == QuantityBase.Altezza ? m.HeightM
                    : Base == QuantityBase.Larghezza ? m.WidthM
                    : Base == QuantityBase.Area ? m.AreaM2
                    : Base == QuantityBase.Volume ? m.VolumeM3
                    : Base == QuantityBase.Sviluppo ? m.SviluppoM : m.ParamValue;
                termini.Add(baseName + " " + (baseValue.HasValue
                    ? baseValue.Value.ToString("0.####", it) : "n.d."));
            }
            // Factors equal to 1 are omitted, except Coef1 for Manuale, where it is the only
            // factor.
            if (Math.Abs(Coef1 - 1.0) > 1e-12 || Base == QuantityBase.Manuale)
            {
                termini.Add(Coef1.ToString("0.####", it)
                    + (Coef1Label.Length > 0 ? " (" + Coef1Label + ")" : string.Empty));
            }
            if (Math.Abs(Coef2 - 1.0) > 1e-12)
            {
                termini.Add(Coef2.ToString("0.####", it)
                    + (Coef2Label.Length > 0 ? " (" + Coef2Label + ")" : string.Empty));
            }
            string formula = string.Join(" x ", termini);
            if (Math.Abs(SfridoPercent) > 1e-12)
            {
                // Example with it-IT comma decimals: "Volume 2,5 x 2 +10% = 5,5 mc".
                formula += " +" + SfridoPercent.ToString("0.##", it) + "%";
            }
            // TrimEnd drops the trailing space when um is empty.
            return q == null
                ? formula + " = n.d."
                : (formula + " = " + q.Value.ToString("0.##", it) + " " + um).TrimEnd();
        }

        public string Serialize()
        {
            // The name and labels are percent-escaped, so a ';' in them cannot shift the fields.
            // Numbers use "R" to round-trip exactly.
            return string.Join(Sep.ToString(), new[]
            {
                Version,
                Base.ToString(),
                Esc(ParamName),
                Coef1.ToString("R", CultureInfo.InvariantCulture),
                Esc(Coef1Label),
                Coef2.ToString("R", CultureInfo.InvariantCulture),
                Esc(Coef2Label),
                SfridoPercent.ToString("R", CultureInfo.InvariantCulture),
            });
        }

        /// <summary>Parse of the serialization: null on malformed string or unknown version.</summary>
        public static QuantityRule? Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            string[] p = raw.Split(Sep);
            // Fields beyond the eighth are ignored.
            if (p.Length < 8 || p[0] != Version) return null;
            // Enum.TryParse also accepts numeric text, including numbers with no named member.
            if (!Enum.TryParse<QuantityBase>(p[1], out QuantityBase b)) return null;
            if (!double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double c1)) return null;
            if (!double.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double c2)) return null;
            if (!double.TryParse(p[7], NumberStyles.Float, CultureInfo.InvariantCulture, out double sfrido)) return null;
            return new QuantityRule
            {
                Base = b,
                ParamName = Uri.UnescapeDataString(p[2]),
                Coef1 = c1,
                Coef1Label = Uri.UnescapeDataString(p[4]),
                Coef2 = c2,
                Coef2Label = Uri.UnescapeDataString(p[6]),
                SfridoPercent = sfrido,
            };
        }

        public QuantityRule Clone()
        {
            // A shallow copy is enough, since every property is a value type or a string.
            return (QuantityRule)MemberwiseClone();
        }

        private static string Esc(string s) => Uri.EscapeDataString(s ?? string.Empty);
    }
}
