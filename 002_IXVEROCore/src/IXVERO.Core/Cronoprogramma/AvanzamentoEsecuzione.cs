/*
 * Turns per-item execution progress (percentages and closing dates) into date-range sets keyed by
 * WBS node id. VocePeriod converts one item's dated steps into ranges. Compute resolves each
 * item's category to nodes through WbsNodeMatcher and unions the ranges per node. It then copies
 * every matched node's ranges onto all its ancestors, so each parent covers its children's
 * periods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVERO.Core.Trees;

namespace IXVERO.Core.Cronoprogramma
{
    /// <summary>
    /// Avanzamento esecutivo di una voce: % per sotto-voce ed eventuali date.
    /// </summary>
    public sealed class AvanzamentoVoce
    {
        public string Categoria { get; }
        public IReadOnlyList<double> Percentuali { get; }
        public IReadOnlyList<DateTime?> Date { get; }

        public AvanzamentoVoce(string categoria, IReadOnlyList<double> percentuali, IReadOnlyList<DateTime?> date)
        {
            Categoria = categoria;
            Percentuali = percentuali;
            Date = date;
        }
    }

    public static class AvanzamentoEsecuzione
    {
        /// <summary>Periodo effettivo (date di chiusura) di una voce: intervallo da fine precedente a fine corrente.</summary>
        public static DateRangeSet VocePeriod(AvanzamentoVoce voce)
        {
            var result = DateRangeSet.Empty;
            DateTime? prec = null;
            for (int i = 0; i < voce.Date.Count; i++)
            {
                var d = voce.Date[i];
                if (d == null) continue;
                var fine = d.Value;
                // A step counts only with a positive percentage, and a missing percentage is read
                // as 0. Example: dates [1 Mar, null, 10 Mar] with 20, 0, 30 give 1–1 Mar and 2–10
                // Mar.
                if ((i < voce.Percentuali.Count ? voce.Percentuali[i] : 0) > 0)
                {
                    var inizio = prec != null && prec.Value.Date < fine.Date ? prec.Value.Date.AddDays(1) : fine.Date;
                    result = result.Add(inizio, fine.Date);
                }
                // Any non-null date becomes the previous end, even one with zero percent, so the
                // next period starts the day after it.
                prec = d;
            }
            return result;
        }

        /// <summary>Per ogni nodo WBS il periodo effettivo di esecuzione (autodistribuzione sui genitori).</summary>
        public static Dictionary<string, DateRangeSet> Compute(IReadOnlyList<TreeNode> nodes, IEnumerable<AvanzamentoVoce> voci)
        {
            var result = new Dictionary<string, DateRangeSet>();
            foreach (var v in voci)
            {
                var p = VocePeriod(v);
                if (p.IsEmpty) continue;
                foreach (var nid in WbsNodeMatcher.Resolve(nodes, new[] { v.Categoria }))
                    result[nid] = result.TryGetValue(nid, out var e) ? e.Union(p) : p;
            }

            // ToDictionary throws if two nodes with a parent share the same Id.
            var parentOf = nodes.Where(n => !string.IsNullOrEmpty(n.ParentId)).ToDictionary(n => n.Id, n => n.ParentId);
            var agg = new Dictionary<string, DateRangeSet>(result);
            // Only the directly matched sets in result are walked upward. agg receives the
            // ancestor additions, so no set is propagated twice.
            foreach (var kv in result)
            {
                var cur = kv.Key;
                // The depth cap ends the walk even if the parent links form a cycle.
                for (int depth = 0; depth < nodes.Count; depth++)
                {
                    if (!parentOf.TryGetValue(cur, out var pid)) break;
                    agg[pid] = agg.TryGetValue(pid, out var e) ? e.Union(kv.Value) : kv.Value;
                    cur = pid;
                }
            }
            return agg;
        }
    }
}
