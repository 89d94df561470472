namespace IXVERO.Core.Prezzario
{
    // Limite superiore del cursore SAL i-esimo: 100 meno la somma degli altri cursori
    // (mai sotto 0). Se il valore attuale del cursore e' maggiore, vale il proprio
    // valore (cursore invariato).
    public static class SalSliderLimits
    {
        public static double MaxFor(System.Collections.Generic.IReadOnlyList<double> values, int index)
        {
            double sum = 0;
            for (int k = 0; k < values.Count; k++)
                if (k != index) sum += values[k];
            double max = System.Math.Max(0, 100 - sum);
            // Example: values [40, 50, 30] at index 2 gives sum 90 and max 10, and the result is
            // 30 because the current value is kept.
            return System.Math.Max(values[index], max);
        }
    }
}
