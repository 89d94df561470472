using System;
using System.Collections.Generic;
using IXVERO.Core.Trees;

namespace IXVERO.Core.Cronoprogramma
{
    // Shared breadcrumb logic for matching Excel WBS categories to WBS pick
    // nodes — used by the Cronoprogramma link and the Computo WBS filter. Both
    // build their index from the same WbsPickItemBuilder, so the breadcrumb
    // the user saw when picking is the one the match uses.
    public static class WbsNodeMatcher
    {
        public const string Separator = " > ";

        // Maps every node to its breadcrumb, i.e. the ancestor chain joined
        // with the separator (e.g. "Edificio A > Corpo B"). Also
        // returns a names-only index (Codice removed) for fuzzy Excel matches.
        public static IReadOnlyDictionary<string, string> BuildIndex(
            IReadOnlyList<TreeNode> nodes,
            out IReadOnlyDictionary<string, string> byPath)
        {
            List<WbsPickItem> items = WbsPickItemBuilder.Build(nodes);
            // Exact match is ordinal and case-sensitive; if two items share a breadcrumb, the last
            // one wins.
            Dictionary<string, string> byBreadcrumb = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, string> namesMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (WbsPickItem item in items)
            {
                byBreadcrumb[item.Breadcrumb] = item.Node.Id;
                string p = NamesPath(item.Breadcrumb);
                // Unlike the exact index, the first item wins for a duplicate names path, and
                // empty paths are never indexed.
                if (p.Length > 0 && !namesMap.ContainsKey(p))
                {
                    namesMap[p] = item.Node.Id;
                }
            }
            byPath = namesMap;
            return byBreadcrumb;
        }

        // For each category text returns the node id that best matches it:
        // exact breadcrumb first, otherwise a names-only path match.
        // Empty and unmatched texts are skipped.
        public static HashSet<string> Resolve(
            IReadOnlyList<TreeNode> nodes,
            IEnumerable<string> categoryTexts)
        {
            IReadOnlyDictionary<string, string> byPath;
            IReadOnlyDictionary<string, string> byBreadcrumb = BuildIndex(nodes, out byPath);
            // A set, so several texts resolving to the same node yield one id.
            HashSet<string> result = new HashSet<string>();
            foreach (string text in categoryTexts)
            {
                // This guard also keeps null away from NamesPath, which would throw on it.
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }
                if (byBreadcrumb.TryGetValue(text, out string id) ||
                    byPath.TryGetValue(NamesPath(text), out id))
                {
                    result.Add(id);
                }
            }
            return result;
        }

        // Breadcrumb with the leading part up to the first double space
        // removed, trimmed — the names-only path used for the fallback match.
        public static string NamesPath(string breadcrumb)
        {
            // Example: "A1  Edificio A" gives "Edificio A"; without a double space the whole text
            // is kept, only trimmed.
            int i = breadcrumb.IndexOf("  ", StringComparison.Ordinal);
            return (i >= 0 ? breadcrumb.Substring(i + 2) : breadcrumb).Trim();
        }
    }
}
