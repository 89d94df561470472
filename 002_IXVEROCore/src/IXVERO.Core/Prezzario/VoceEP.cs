/*
 * Holds one price-list entry with its price, cost shares, WBS levels, quantity settings, phase,
 * and SAL percentages and dates, plus read-only strings derived from them for grid display. Copia
 * gives a copy whose three lists can be edited without affecting the original.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IXVERO.Core.Computo;

namespace IXVERO.Core.Prezzario
{
    public class VoceEP
    {
        public string Codice { get; set; }
        public string DesRidotta { get; set; }
        public string DesEstesa { get; set; }
        public string Um { get; set; }
        public double Prezzo { get; set; }
        public double IncidenzaManodopera { get; set; }
        public double IncidenzaMateriali { get; set; }
        public double IncidenzaAttrezzature { get; set; }
        public double IncidenzaSicurezza { get; set; }
        public string Prezzario { get; set; } = string.Empty;
        public string Supercategoria { get; set; } = string.Empty;
        public string Categoria { get; set; } = string.Empty;
        public string Sottocategoria { get; set; } = string.Empty;
        public double? QuantitaFissa { get; set; }
        public int SpalletteMode { get; set; }
        public int Lato { get; set; }
        public string CategoriaFissa { get; set; } = string.Empty;
        public QuantityRule RegolaQuantita { get; set; }
        public List<string> MisurazioneParams { get; set; } = new List<string>();
        public int Variante { get; set; } = 0;
        public List<double> SalPercentuali { get; set; } = new List<double>();

        // Fase assegnata a questa voce del computo. Vuota = nessuna fase.
        public string FaseId { get; set; } = string.Empty;
        /// <summary>
        /// Sum of the SAL percentages capped at 100: [60, 50] gives 100, and an empty list gives 0.
        /// </summary>
        public double TotaleSalPercent
        {
            get { return Math.Min(100.0, SalPercentuali.Sum()); }
        }

        public double SpalletteTelaioM { get; set; } = 0.05;
        public bool SpalletteDavanzale { get; set; } = true;
        public bool DetraiAperture { get; set; } = true;
        public List<DateTime?> SalDate { get; set; } = new List<DateTime?>();
        public bool IsPersonalizzato { get; set; } = false;

        public VoceEP(string codice, string desRidotta, string desEstesa, string um, double prezzo)
        {
            Codice    = codice;
            DesRidotta = desRidotta;
            // A null or empty extended description falls back to the short one.
            DesEstesa  = string.IsNullOrEmpty(desEstesa) ? desRidotta : desEstesa;
            Um         = um;
            Prezzo     = prezzo;
        }

        // ── Proprietà calcolate per binding con il DataGrid ───────────────────
        public string MisurazioneParamsStr =>
            MisurazioneParams.Count > 0
                ? string.Join(", ", MisurazioneParams)
                : "(nessuno)";

        public string Name
        {
            get
            {
                string desc = DesRidotta;
                // Descriptions over 100 characters are cut to 97 plus "...", so the shown part is
                // at most 100 characters.
                if (desc.Length > 100)
                    desc = desc.Substring(0, 97) + "...";
                // N2 with the invariant culture gives a comma thousands separator and a dot
                // decimal: 1234.5 shows as "1,234.50".
                return $"{Codice}  ·  {Um}  ·  € {Prezzo.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}  ·  {desc}";
            }
        }

        public string PrezzoStr =>
            "€ " + Prezzo.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Each share is printed with two decimals and a percent sign, so 12.5 shows as "12.50%".
        /// </summary>
        public string IncidenzeStr =>
            $"Manodopera {IncidenzaManodopera.ToString("N2", CultureInfo.InvariantCulture)}%  ·  " +
            $"Materiali {IncidenzaMateriali.ToString("N2", CultureInfo.InvariantCulture)}%  ·  " +
            $"Attrezzature {IncidenzaAttrezzature.ToString("N2", CultureInfo.InvariantCulture)}%  ·  " +
            $"Sicurezza {IncidenzaSicurezza.ToString("N2", CultureInfo.InvariantCulture)}%";

        /// <summary>
        /// Empty levels are skipped: "Opere", "", "Muri" gives "Opere &gt; Muri", and all empty
        /// gives an empty string.
        /// </summary>
        public string WbsPath => string.Join(" > ",
            new[] { Supercategoria, Categoria, Sottocategoria }.Where(p => !string.IsNullOrEmpty(p)));

        public string Description
        {
            get
            {
                string wbs = WbsPath;
                // Without a WBS path the extended text is returned as is; otherwise the bracketed
                // path and a blank line come before it.
                return string.IsNullOrEmpty(wbs) ? DesEstesa : $"[{wbs}]\n\n{DesEstesa}";
            }
        }

        public VoceEP Copia()
        {
            // MemberwiseClone copies every field shallowly, so the lists would still be shared;
            // the next three lines replace them with new lists holding the same items.
            var copia = (VoceEP)MemberwiseClone();
            copia.MisurazioneParams = new List<string>(MisurazioneParams);
            copia.SalPercentuali = new List<double>(SalPercentuali);
            copia.SalDate = new List<DateTime?>(SalDate);
            return copia;
        }
    }
}
