using System;
using System.Collections.Generic;

namespace IXVERO.Core.Cronoprogramma
{
    /// <summary>
    /// Dati del cronoprogramma: data di inizio, durata,
    /// unità della scala temporale e, per ogni nodo, gli intervalli di esecuzione.
    /// </summary>
    public sealed class CronoprogrammaData
    {
        /// <summary>
        /// Null when no start date has been set.
        /// </summary>
        public DateTime? Start { get; set; }
        /// <summary>
        /// Duration counted in Unit steps, so 4 with Settimane spans four weeks.
        /// </summary>
        public int Count { get; set; }
        public ScaleUnit Unit { get; set; } = ScaleUnit.Settimane;

        /// <summary>Nodo → intervalli di esecuzione.</summary>
        public Dictionary<string, DateRangeSet> Periods { get; } = new Dictionary<string, DateRangeSet>();
    }

    /// <summary>
    /// Voce dell'albero del cronoprogramma pronta alla visualizzazione: codice, nome,
    /// profondità, se ha figli e gli intervalli visibili.
    /// </summary>
    public sealed class CronoRow
    {
        public string Code { get; }
        public string Name { get; }
        public int Depth { get; }
        public bool HasChildren { get; }
        public DateRangeSet Ranges { get; }

        public CronoRow(string code, string name, int depth, bool hasChildren, DateRangeSet ranges)
        {
            // Ranges keeps the reference passed in: changes made through it after construction
            // show in this row.
            Code = code;
            Name = name;
            Depth = depth;
            HasChildren = hasChildren;
            Ranges = ranges;
        }
    }
}
