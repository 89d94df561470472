using System.Collections.Generic;
using System.Linq;

namespace IXVERO.Core.Computo
{
    /// <summary>
    /// A window/door deduction row. It holds a label, an area in square metres,
    /// and the row quantity. The quantity is the negated area rounded to cents.
    /// </summary>
    public sealed class DeductionLine
    {
        public DeductionLine(string label, double areaM2, double quantity)
        {
            Label = label;
            AreaM2 = areaM2;
            Quantity = quantity;
        }

        public string Label { get; }
        public double AreaM2 { get; }
        public double Quantity { get; }
    }

    /// <summary>
    /// Measurement lines for one element, in metres: Par.UG, Lung., Larg., Hp./Peso,
    /// the gross value, the deduction rows, the closing adjustment and the net value.
    /// </summary>
    public sealed class MeasurementLines
    {
        public MeasurementLines(
            double? parUg,
            double? lung,
            double? larg,
            double? hPeso,
            double? gross,
            IReadOnlyList<DeductionLine> deductions,
            double adjustment,
            double? net)
        {
            ParUg = parUg;
            Lung = lung;
            Larg = larg;
            HPeso = hPeso;
            Gross = gross;
            Deductions = deductions;
            Adjustment = adjustment;
            Net = net;
        }

        public double? ParUg { get; }
        public double? Lung { get; }
        public double? Larg { get; }
        public double? HPeso { get; }
        public double? Gross { get; }
        public IReadOnlyList<DeductionLine> Deductions { get; }
        public double Adjustment { get; }
        public double? Net { get; }
    }

    /// <summary>
    /// Builds the measurement rows of an element, in metres. With a complete
    /// breakdown, the gross value is the product of the factors that are present,
    /// rounded to cents. Each deduction then becomes a row with the negated area,
    /// in input order. The net value is the gross plus the deduction rows, rounded
    /// to cents. A negative net is set to zero, and its magnitude is kept as the
    /// adjustment. An incomplete breakdown yields no factors, no gross value and
    /// no net value.
    /// </summary>
    public static class MeasurementRows
    {
        public static MeasurementLines Compute(
            QuantityBreakdown breakdown, bool complete,
            IReadOnlyList<WindowDeduction> deductions)
        {
            double? parUg = breakdown.ParUg;
            double? lung = breakdown.Lung;
            double? larg = breakdown.Larg;
            double? hPeso = breakdown.HPeso;

            double? gross = null;
            if (complete)
            {
                // Missing factors are skipped, not taken as zero. With no factor at all the
                // product is the seed 1.0. Example: 1 x 4.00 x 2.70 = 10.80.
                gross = Rounding.ToCents(
                    new[] { parUg, lung, larg, hPeso }
                        .Where(v => v.HasValue)
                        .Select(v => v!.Value)
                        .Aggregate(1.0, (acc, f) => acc * f));
            }
            else
            {
                // An incomplete breakdown clears every factor, so no partial measure reaches the
                // rows.
                hPeso = lung = larg = parUg = null;
            }

            var deductionLines = new List<DeductionLine>();
            double adjustment = 0.0;
            // Without deductions the net equals the gross, or is null when incomplete.
            double? net = gross;

            // Deductions are ignored on an incomplete breakdown, and Deductions is then empty.
            if (complete && deductions.Count > 0)
            {
                foreach (WindowDeduction d in deductions)
                {
                    deductionLines.Add(new DeductionLine(
                        d.Label,
                        d.AreaM2,
                        Rounding.ToCents(-1.0 * d.AreaM2)));
                }

                // Here complete is true, so gross was set above.
                if (gross.HasValue)
                {
                    // The rounded row quantities are summed, not the raw areas. Example: gross
                    // 10.80 with deductions 2.004 and 1.5 gives 10.80 - 2.00 - 1.50 = 7.30.
                    double closed = Rounding.ToCents(
                        gross.Value + deductionLines.Sum(l => l.Quantity));
                    // A net below zero is clamped to 0, and the excess is kept as a positive
                    // adjustment. Example: gross 2.00 with a 3.50 deduction gives net 0 and
                    // adjustment 1.50.
                    if (closed < 0.0)
                    {
                        adjustment = -closed;
                        net = 0.0;
                    }
                    else
                    {
                        net = closed;
                    }
                }
            }

            return new MeasurementLines(
                parUg, lung, larg, hPeso, gross, deductionLines,
                adjustment, net);
        }
    }
}
