using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace IXVERO.Core.Computo
{
    public class CodiceGroup
    {
        public AssignmentInput Voce { get; set; }
        public List<AssignmentInput> Items { get; set; } = new List<AssignmentInput>();
    }

    public static class AssignmentGrouping
    {
        /// <summary>
        /// Groups keep the order in which each codice first appears. Each group's Voce is its first
        /// assignment, so the voce's description, unit and price come from that one. A null Codice
        /// makes the dictionary throw.
        /// </summary>
        public static List<CodiceGroup> GroupByCodice(IReadOnlyList<AssignmentInput> assignments)
        {
            List<CodiceGroup> result = new List<CodiceGroup>();
            Dictionary<string, CodiceGroup> byCodice = new Dictionary<string, CodiceGroup>();
            foreach (AssignmentInput a in assignments)
            {
                if (!byCodice.TryGetValue(a.Codice, out CodiceGroup g))
                {
                    g = new CodiceGroup { Voce = a };
                    byCodice[a.Codice] = g;
                    result.Add(g);
                }
                g.Items.Add(a);
            }
            return result;
        }

        // Classification ("Classificazione") texts may start with a dotted
        // numeric code followed by whitespace and the description
        // ("n.n.n.n Description").
        private static readonly Regex CodePrefixRegex =
            new Regex(@"^([\d]+(?:\.[\d]+)*)\s+(.*)$", RegexOptions.Compiled);

        // Sort key: empty texts get rank 1 and sort last; all others get
        // rank 0 and the numbers of their code prefix (none when the text
        // has no usable code), plus the full text as the final tie-breaker.
        public static (int rank, int[] code, string text) ClassificationSortKey(string breadcrumb)
        {
            if (string.IsNullOrEmpty(breadcrumb))
            {
                // Null and empty texts share this key with rank 1, so they sort after every
                // non-empty text.
                return (1, Array.Empty<int>(), string.Empty);
            }
            Match m = CodePrefixRegex.Match(breadcrumb);
            if (!m.Success)
            {
                return (0, Array.Empty<int>(), breadcrumb);
            }
            try
            {
                // \d also matches non-ASCII Unicode digits, which int.Parse rejects. That is why
                // FormatException is caught below as well as overflow.
                int[] code = m.Groups[1].Value.Split('.')
                    .Select(part => int.Parse(part, CultureInfo.InvariantCulture)).ToArray();
                return (0, code, breadcrumb);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                // A dotted run of huge digits overflows int; the text then
                // has no usable code, so it sorts with the code-less runs.
                return (0, Array.Empty<int>(), breadcrumb);
            }
        }

        private static int CompareSortKeys(
            (int rank, int[] code, string text) a, (int rank, int[] code, string text) b)
        {
            if (a.rank != b.rank)
            {
                return a.rank.CompareTo(b.rank);
            }
            // For example, "1.2 A" sorts before "1.10 B" because 2 < 10. "1 A" sorts before "1.1
            // B" because the shorter code goes first when all shared levels match. Texts without a
            // code have length 0, so they come before coded ones.
            int levels = Math.Min(a.code.Length, b.code.Length);
            for (int i = 0; i < levels; i++)
            {
                int byLevel = a.code[i].CompareTo(b.code[i]);
                if (byLevel != 0)
                {
                    return byLevel;
                }
            }
            if (a.code.Length != b.code.Length)
            {
                return a.code.Length.CompareTo(b.code.Length);
            }
            return string.CompareOrdinal(a.text, b.text);
        }

        public static List<(string text, List<AssignmentInput> items)> GroupByClassification(
            IReadOnlyList<AssignmentInput> assignments, Func<AssignmentInput, string> fieldSelector)
        {
            List<(string text, List<AssignmentInput> items)> result =
                new List<(string text, List<AssignmentInput> items)>();
            Dictionary<string, List<AssignmentInput>> byText =
                new Dictionary<string, List<AssignmentInput>>();
            foreach (AssignmentInput a in assignments)
            {
                // A null field is grouped with the empty text.
                string t = fieldSelector(a) ?? string.Empty;
                if (!byText.TryGetValue(t, out List<AssignmentInput> items))
                {
                    items = new List<AssignmentInput>();
                    byText[t] = items;
                    result.Add((t, items));
                }
                items.Add(a);
            }
            // Sort by the numeric code first, then by the full text.
            result.Sort((x, y) => CompareSortKeys(ClassificationSortKey(x.text), ClassificationSortKey(y.text)));
            return result;
        }
    }
}
