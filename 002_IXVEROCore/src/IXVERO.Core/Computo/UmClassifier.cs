using System.Collections.Generic;

namespace IXVERO.Core.Computo
{
    /// <summary>
    /// Automatic-quantity matcher. An element (or a category) is quantified
    /// automatically when its UM is empty or is one of the known area, volume,
    /// length, count or lump-sum units. Case and dots are ignored.
    /// </summary>
    public static class UmClassifier
    {
        private static readonly HashSet<string> Automatic = new HashSet<string>
        {
            "mq", "m2", "m²",
            "mc", "m3", "m³",
            "m", "ml",
            "cad", "cd", "cadauno",
            "n", "nr", "num", "n°",
            "pz", "pezzi",
            "un", "u",
            "corpo", "a corpo", "acorpo",
        };

        public static bool IsAutomatic(string um)
        {
            // Dots are removed, so forms like "cad." or "m.q." match. The inner space of "a corpo"
            // is kept.
            string normalized = (um ?? string.Empty).Trim().ToLowerInvariant().Replace(".", string.Empty);
            // An empty or whitespace-only UM also counts as automatic.
            return normalized.Length == 0 || Automatic.Contains(normalized);
        }
    }
}
