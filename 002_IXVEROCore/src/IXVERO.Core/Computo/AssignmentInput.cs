/*
 * Plain data for one priced item (Codice, Prezzo) assigned to an element, with its quantity
 * breakdown, deductions and percentage list; AssignmentGrouping groups these records by Codice or
 * by a chosen classification text.
 */
using System.Collections.Generic;

namespace IXVERO.Core.Computo
{
    public class AssignmentInput
    {
        /// <summary>
        /// This is the key for GroupByCodice: the first assignment seen with a given Codice becomes
        /// that group's Voce.
        /// </summary>
        public string Codice { get; set; } = string.Empty;
        public string Descrizione { get; set; } = string.Empty;
        public string Um { get; set; } = string.Empty;
        public double Prezzo { get; set; }
        public string Categoria { get; set; } = string.Empty;
        public string CategoriaFissa { get; set; } = string.Empty;
        public string ElementRef { get; set; } = string.Empty;
        public QuantityBreakdown Breakdown { get; set; } = new QuantityBreakdown();
        public List<WindowDeduction> Deductions { get; set; } = new List<WindowDeduction>();
        public List<double> SalPercentuali { get; set; } = new List<double>();
        public bool Complete { get; set; }
        public int Variante { get; set; }
        public string Note { get; set; } = string.Empty;
    }
}
