using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVERO.Core.Migrazione
{
    /// <summary>
    /// Abbinamento puro degli elementi tra sorgente e modello destinazione:
    /// prima per UniqueId, poi per ElementId+categoria come fallback.
    /// Mai scritture sul modello.
    /// </summary>
    public sealed class ElementKey
    {
        public ElementKey(string uniqueId, long id, long categoryId)
        {
            UniqueId = uniqueId ?? string.Empty;
            Id = id;
            CategoryId = categoryId;
        }
        public string UniqueId { get; }
        public long Id { get; }
        public long CategoryId { get; }
    }

    public sealed class ElementMatch
    {
        public ElementMatch(ElementKey source, ElementKey target, MatchMethod method)
        {
            Source = source;
            Target = target;
            Method = method;
        }
        public ElementKey Source { get; }
        public ElementKey Target { get; }
        public MatchMethod Method { get; }
    }

    public static class MigrationMatcher
    {
        // Il risultato ha un match per ogni elemento sorgente, nello stesso ordine.
        // Ogni target e' assegnato al piu' una volta, con priorita' UniqueId > ElementId.
        public static List<ElementMatch> MatchAll(
            IReadOnlyList<ElementKey> sources,
            IReadOnlyList<ElementKey> targets)
        {
            // On duplicate UniqueId or Id among targets the first one wins; targets with an empty
            // UniqueId are reachable only by Id.
            var byUid = new Dictionary<string, ElementKey>(StringComparer.Ordinal);
            var byId = new Dictionary<long, ElementKey>();
            foreach (var t in targets)
            {
                if (t.UniqueId.Length > 0 && !byUid.ContainsKey(t.UniqueId))
                    byUid[t.UniqueId] = t;
                if (!byId.ContainsKey(t.Id))
                    byId[t.Id] = t;
            }

            // UniqueId presenti tra le sorgenti: un target con uno di questi UniqueId
            // non viene abbinato per ElementId.
            var sourceUids = new HashSet<string>(
                sources.Select(s => s.UniqueId).Where(u => u.Length > 0),
                StringComparer.Ordinal);

            // ElementKey does not override Equals, so this tracks target instances: each one can
            // be claimed only once.
            var used = new HashSet<ElementKey>();
            var result = new ElementMatch[sources.Count];
            // All UniqueId matches are made before any Id fallback, so an earlier source's
            // fallback can never take a target that a later source matches by UniqueId.
            for (int i = 0; i < sources.Count; i++)
            {
                if (sources[i].UniqueId.Length > 0 && byUid.TryGetValue(sources[i].UniqueId, out ElementKey t)
                    && used.Add(t))
                {
                    result[i] = new ElementMatch(sources[i], t, MatchMethod.UniqueId);
                }
            }
            for (int i = 0; i < sources.Count; i++)
            {
                if (result[i] != null)
                    continue;
                var s = sources[i];
                // The Id match also needs the same category, and it skips a target whose UniqueId
                // belongs to any source, even a source that found no match.
                if (byId.TryGetValue(s.Id, out ElementKey t)
                    && t.CategoryId == s.CategoryId
                    && !sourceUids.Contains(t.UniqueId)
                    && used.Add(t))
                {
                    result[i] = new ElementMatch(s, t, MatchMethod.ElementId);
                }
                else
                {
                    // A source whose target is already taken, for example a duplicate UniqueId,
                    // also ends up here with a null Target.
                    result[i] = new ElementMatch(s, null, MatchMethod.NonTrovato);
                }
            }
            return result.ToList();
        }
    }
}
