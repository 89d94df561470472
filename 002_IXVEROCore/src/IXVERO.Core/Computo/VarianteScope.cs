using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVERO.Core.Reporting;

namespace IXVERO.Core.Computo
{
    /// <summary>
    /// Quali voci includere in un'esportazione o in un rapporto: tutte, solo quelle di
    /// progetto (variante 0) o solo quelle di una variante.
    /// </summary>
    public sealed class VarianteScope
    {
        private readonly int? _variante;

        private VarianteScope(int? variante, string description)
        {
            _variante = variante;
            Description = description;
        }

        public static VarianteScope Intero { get; } = new VarianteScope(null, "Computo intero");

        public static VarianteScope SoloProgetto { get; } = new VarianteScope(0, "Solo progetto");

        public static VarianteScope Solo(int id, string name) => new VarianteScope(id, "Solo " + name);

        public bool IsAll => _variante == null;

        public string Description { get; }

        /// <summary>La descrizione usabile in un nome di file (spazi e caratteri non validi diventano "_").</summary>
        public string FileSafeDescription => new string(Description
            .Select(c => char.IsWhiteSpace(c) || Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

        public bool Includes(int variante) => _variante == null || _variante == variante;

        public List<AssignmentInput> Filter(IReadOnlyList<AssignmentInput> assignments) =>
            assignments.Where(a => Includes(a.Variante)).ToList();

        /// <summary>Tiene di ogni elemento solo le voci incluse; gli elementi senza voci incluse escono.</summary>
        public List<ElementVociReportItem> Filter(IReadOnlyList<ElementVociReportItem> items) =>
            items.Select(i => new ElementVociReportItem
                {
                    ElementId = i.ElementId,
                    Categoria = i.Categoria,
                    Nome = i.Nome,
                    Voci = i.Voci.Where(v => Includes(v.Variante)).ToList()
                })
                .Where(i => i.Voci.Count > 0)
                .ToList();
    }
}
