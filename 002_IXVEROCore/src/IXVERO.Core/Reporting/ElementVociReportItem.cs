using System.Collections.Generic;
using System.Linq;
using IXVERO.Core.Computo;

namespace IXVERO.Core.Reporting
{
    /// <summary>Un elemento del modello nel rapporto delle voci: dati e voci assegnate.</summary>
    public class ElementVociReportItem
    {
        public int ElementId { get; set; }
        public string Categoria { get; set; } = string.Empty;
        public string Nome { get; set; } = string.Empty;
        public List<VoceReportEntry> Voci { get; set; } = new List<VoceReportEntry>();

        /// <summary>Somma degli importi delle voci dell'elemento, al centesimo.</summary>
        public double Subtotale => Rounding.ToCents(Voci.Sum(v => v.Importo));
    }

    /// <summary>Una voce assegnata a un elemento, con quantità e importo calcolati.</summary>
    public class VoceReportEntry
    {
        public string Codice { get; set; } = string.Empty;
        public string Descrizione { get; set; } = string.Empty;
        public string Um { get; set; } = string.Empty;
        public double Prezzo { get; set; }
        public string Supercategoria { get; set; } = string.Empty;
        public string Categoria { get; set; } = string.Empty;
        public string Sottocategoria { get; set; } = string.Empty;
        public string CategoriaFissa { get; set; } = string.Empty;
        public string MisurazioneNota { get; set; } = string.Empty;
        public int Variante { get; set; }
        public double? Quantita { get; set; }
        public double Importo { get; set; }

        /// <summary>Percentuale SAL mostrata nel rapporto SAL; null negli altri rapporti.</summary>
        public double? SalPercent { get; set; }

        public string WbsPath => string.Join(" > ",
            new[] { Supercategoria, Categoria, Sottocategoria }.Where(p => !string.IsNullOrEmpty(p)));
    }
}
