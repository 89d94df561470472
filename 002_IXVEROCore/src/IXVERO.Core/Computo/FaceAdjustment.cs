using System.Collections.Generic;
using System.Linq;

namespace IXVERO.Core.Computo
{
    /// <summary>
    /// Face-adjustment computation. The result is the gross value rounded to cents,
    /// plus the sum of the negated deductions (each rounded to cents), minus the
    /// real value rounded to cents. The total is rounded to cents again.
    /// </summary>
    public static class FaceAdjustment
    {
        public static double Compute(
            double grossUnrounded,
            IEnumerable<double> deductions,
            double real)
        {
            // Each term is rounded to cents before the sum, as in the measurement rows. Example:
            // gross 10.004, deduction 1.5 and real 8.5 give 10.00 - 1.50 - 8.50 = 0.00.
            return Rounding.ToCents(
                Rounding.ToCents(grossUnrounded)
                + deductions.Sum(d => Rounding.ToCents(-1.0 * d))
                - Rounding.ToCents(real));
        }
    }
}
