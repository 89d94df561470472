using System;
using System.Collections.Generic;

namespace IXVERO.Core.Migrazione
{
    /// <summary>
    /// Modello puro della migrazione del computo tra documento sorgente e
    /// documento destinazione: riga/elemento/nuovo elemento.
    /// </summary>
    public sealed class MigrationLine
    {
        public string Codice { get; set; } = string.Empty;
        public string Descrizione { get; set; } = string.Empty;
        public string Um { get; set; } = string.Empty;
        public double Prezzo { get; set; }
        public double? Quantita { get; set; }
        public double Importo { get; set; }
    }

    /// <summary>
    /// Shape of one element in the migration plan, holding its source and destination computo
    /// lines.
    /// </summary>
    public sealed class MigrationElement
    {
        // SourceId: ElementId nel documento sorgente. TargetId: ElementId nel
        // documento destinazione (null = Non trovato). Method: UniqueId o
        // ElementId nel fallback.
        public long SourceId { get; set; }
        /// <summary>
        /// Null means no match; TipoCambiato is then always false, whatever the two Tipo strings
        /// hold.
        /// </summary>
        public long? TargetId { get; set; }
        public string Categoria { get; set; } = string.Empty;

        public string TipoSorgente { get; set; } = string.Empty;
        public string TipoAggiornato { get; set; } = string.Empty;

        /// <summary>Il Tipo è cambiato (confronto ordinale, solo se abbinato).</summary>
        public bool TipoCambiato => TargetId.HasValue
            && !string.Equals(TipoSorgente, TipoAggiornato, StringComparison.Ordinal);

        /// <summary>
        /// Get-only and always created, so callers fill these lists in place; they are never null.
        /// </summary>
        public List<MigrationLine> SourceLines { get; } = new List<MigrationLine>();
        public List<MigrationLine> TargetLines { get; } = new List<MigrationLine>();
        public MatchMethod Method { get; set; }
        public MigrationOutcome Outcome { get; set; }
    }

    public sealed class MigrationNewElement
    {
        public long Id { get; set; }
        public string Categoria { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;

        /// <summary>
        /// A single string, not a list of voci.
        /// </summary>
        public string VociStessoTipo { get; set; } = string.Empty;
    }
}
