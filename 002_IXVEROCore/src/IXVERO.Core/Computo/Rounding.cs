using System;

namespace IXVERO.Core.Computo
{
    /// <summary>
    /// Rounding to cents: half away from zero to two decimals
    /// (0.005 -> 0.01, -0.005 -> -0.01).
    /// </summary>
    public static class Rounding
    {
        /// <summary>
        /// Rounds to two decimals, half away from zero. NaN and infinities are
        /// returned unchanged.
        /// </summary>
        public static double ToCents(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return value;
            // Very large values have no cent detail, so they are rounded as
            // doubles instead of going through decimal.
            if (Math.Abs(value) >= 7.9e27) return Math.Round(value, 2, MidpointRounding.AwayFromZero);
            // Going through decimal keeps midpoints exact: the double 2.675 rounds to 2.67, but as
            // a decimal it rounds to 2.68.
            return (double)Math.Round((decimal)value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
