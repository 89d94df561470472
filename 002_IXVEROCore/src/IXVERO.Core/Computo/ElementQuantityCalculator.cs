using System.Collections.Generic;

namespace IXVERO.Core.Computo
{
    /// <summary>
    /// Single-element quantity proposal. A fixed quantity is returned as is.
    /// Otherwise the breakdown is built from the measures in feet, and the
    /// deductions are chosen from the UM: area UMs (mq/m2/m²) use areaDeductions,
    /// volume UMs (mc/m3/m³) use volumeDeductions, and any other UM uses none.
    /// The result is the net value of the measurement rows.
    /// </summary>
    public static class ElementQuantityCalculator
    {
        /// <summary>
        /// Area UMs (mq/m2/m²).
        /// </summary>
        private static readonly HashSet<string> AreaUm = new HashSet<string> { "mq", "m2", "m²" };

        /// <summary>
        /// Volume UMs (mc/m3/m³).
        /// </summary>
        private static readonly HashSet<string> VolumeUm = new HashSet<string> { "mc", "m3", "m³" };

        public static double? Compute(
            string um,
            double? lengthFt,
            double? widthFt,
            double? heightFt,
            IReadOnlyList<WindowDeduction>? areaDeductions = null,
            IReadOnlyList<WindowDeduction>? volumeDeductions = null,
            double? nativeAreaFt2 = null,
            double? quantitaFissa = null,
            double? nativeVolumeFt3 = null)
        {
            // A fixed quantity, zero included, overrides every measure; no breakdown or deduction
            // is computed.
            if (quantitaFissa != null)
            {
                return quantitaFissa;
            }

            // Same normalization as QuantityBreakdownCalculator, so the deduction choice follows
            // the same UM branch as the breakdown.
            string normalized = (um ?? string.Empty).Trim().ToLowerInvariant();

            (QuantityBreakdown breakdown, bool complete) = QuantityBreakdownCalculator.Compute(
                um, lengthFt, widthFt, heightFt,
                nativeAreaFt2: nativeAreaFt2, nativeVolumeFt3: nativeVolumeFt3);

            // Null lists become empty because MeasurementRows reads Count. Length, count and
            // lump-sum UMs never get deductions.
            IReadOnlyList<WindowDeduction> deductions = AreaUm.Contains(normalized)
                ? (areaDeductions ?? new List<WindowDeduction>())
                : VolumeUm.Contains(normalized)
                    ? (volumeDeductions ?? new List<WindowDeduction>())
                    : new List<WindowDeduction>();

            // Net is null when the breakdown is incomplete.
            return MeasurementRows.Compute(breakdown, complete, deductions).Net;
        }
    }
}
