/*
 * Turns an element's measures in feet into the Par.UG, Lung., Larg. and Hp./Peso columns in
 * metres, and reports whether the breakdown is complete enough to multiply. The unit of measure
 * chooses the columns. Area units use a side and the height, or else a native area. Volume units
 * use all three dimensions, or else a native volume. Length units use the length, and any other
 * unit yields only Par.UG 1. MeasurementRows multiplies the columns that are present, so a native
 * area or volume is placed alone in Lung.
 */
using System;
using System.Collections.Generic;

namespace IXVERO.Core.Computo
{
    /// <summary>
    /// Quantity-breakdown carrier, in metres: Par.UG, Lung., Larg. and Hp./Peso
    /// of a proposal. Null value = column not filled for this proposal.
    /// </summary>
    public class QuantityBreakdown
    {
        public double? ParUg { get; set; }
        public double? Lung { get; set; }
        public double? Larg { get; set; }
        public double? HPeso { get; set; }
    }

    public static class QuantityBreakdownCalculator
    {
        private static readonly HashSet<string> AreaUm = new HashSet<string> { "mq", "m2", "m²" };
        private static readonly HashSet<string> LengthUm = new HashSet<string> { "m", "ml" };
        private static readonly HashSet<string> VolumeUm = new HashSet<string> { "mc", "m3", "m³" };

        public static (QuantityBreakdown Breakdown, bool Complete) Compute(
            string um, double? lengthFt, double? widthFt, double? heightFt,
            double? nativeAreaFt2 = null, double? nativeVolumeFt3 = null)
        {
            // Case and surrounding spaces are ignored, so " M2 " matches. Dots are not removed
            // here, unlike in UmClassifier.
            string normalized = (um ?? string.Empty).Trim().ToLowerInvariant();

            if (AreaUm.Contains(normalized))
            {
                // Length is preferred; width serves as the side only when length is null.
                double? lato = lengthFt ?? widthFt;
                if (lato.HasValue && heightFt.HasValue)
                {
                    var completo = new QuantityBreakdown
                    {
                        ParUg = 1.0,
                        Lung = ToMeters(lato),
                        Larg = null,          // hPeso is the height of the element
                        HPeso = ToMeters(heightFt),
                    };
                    return (completo, true);
                }

                // The native area counts only when the side or the height is missing. Converted to
                // m2 and placed in Lung., it equals the product of the columns.
                if (nativeAreaFt2.HasValue)
                {
                    var breakdown = new QuantityBreakdown
                    {
                        ParUg = 1.0,
                        Lung = Units.SquareFeetToSquareMeters(nativeAreaFt2.Value),
                        Larg = null,
                        HPeso = null,
                    };
                    return (breakdown, true);
                }

                // With neither full dimensions nor a native area, the known columns are kept for
                // display but marked incomplete. MeasurementRows then computes no gross value.
                var parziale = new QuantityBreakdown
                {
                    ParUg = 1.0,
                    Lung = ToMeters(lato),
                    Larg = null,
                    HPeso = ToMeters(heightFt),
                };
                return (parziale, false);
            }

            if (VolumeUm.Contains(normalized))
            {
                // A complete breakdown needs all three dimensions; the native volume is used only
                // when one of them is missing.
                bool complete = lengthFt.HasValue && widthFt.HasValue && heightFt.HasValue;

                if (!complete && nativeVolumeFt3.HasValue)
                {
                    var breakdown = new QuantityBreakdown
                    {
                        ParUg = 1.0,
                        Lung = Units.CubicFeetToCubicMeters(nativeVolumeFt3.Value),
                        Larg = null,
                        HPeso = null,
                    };
                    return (breakdown, true);
                }

                // This is reached when all three dimensions are present, or when no native volume
                // exists. In the second case the partial columns go back with complete false.
                var full = new QuantityBreakdown
                {
                    ParUg = 1.0,
                    Lung = ToMeters(lengthFt),
                    Larg = ToMeters(widthFt),
                    HPeso = ToMeters(heightFt),
                };
                return (full, complete);
            }

            if (LengthUm.Contains(normalized))
            {
                bool complete = lengthFt.HasValue; // Lung magnitude expressed in metres
                var lengthBreakdown = new QuantityBreakdown
                {
                    ParUg = 1.0,
                    Lung = ToMeters(lengthFt),
                    Larg = null,
                    HPeso = null,
                };
                return (lengthBreakdown, complete);
            }

            // A unit outside the area, volume and length sets, an empty unit included, gives a
            // bare Par.UG of 1. The gross value is then 1 and counts as complete.
            var fixedBreakdown = new QuantityBreakdown
            {
                ParUg = 1.0, Lung = null, Larg = null, HPeso = null,
            };
            return (fixedBreakdown, true);
        }

        /// <summary>
        /// Null stays null, so a missing dimension stays an empty column instead of becoming 0.
        /// </summary>
        private static double? ToMeters(double? valueFt)
        {
            return valueFt.HasValue ? Units.FeetToMeters(valueFt.Value) : null;
        }
    }
}
