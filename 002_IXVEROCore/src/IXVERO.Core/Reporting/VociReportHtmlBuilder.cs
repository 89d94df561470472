/*
 * Renders a standalone HTML report of the price-list items assigned to model elements, with one
 * card per element. Build orders the elements by subtotal and works out the shared figures:
 * whether a SAL column is needed, the counts and the grand total. It renders each card through
 * BuildElementCard and the three summary tiles through BuildStatCard, then wraps everything with
 * the embedded stylesheet. Options lets a caller change the header texts, the period label and the
 * total tooltip. Text from the model or from Options is passed through TextEscaping.Escape before
 * it enters the markup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using IXVERO.Core.Computo;

namespace IXVERO.Core.Reporting
{
    /// <summary>
    /// Rapporto per-elemento delle voci di elenco prezzi assegnate.
    ///
    /// Le voci vivono già nel modello nella stessa forma dell'export computo;
    /// questo builder le impagina in HTML standalone — una card per elemento
    /// con categoria, nome, id e sub-totale, seguita dalla tabella delle sue
    /// voci. HTML+CSS hand-rolled, nessuna dipendenza.
    /// </summary>
    public static class VociReportHtmlBuilder
    {
        /// <summary>
        /// Personalizzazione del rapporto: le viste che riusano il pipeline di
        /// snapshot+HTML (es. Analisi Costi) ne cambiano intestazione, etichetta
        /// di periodo e tooltip del totale senza forkare il builder.
        /// </summary>
        public sealed class Options
        {
            /// <summary>
            /// A null period leaves the subtitle with only the generation time. Any other value,
            /// even an empty one, adds a separator dot before it.
            /// </summary>
            public string Period { get; set; }
            public string Eyebrow { get; set; } = "Computo — Elenco Prezzi";
            public string Heading { get; set; } = "Voci di elenco prezzi";
            public string TotalLabel { get; set; } = "Totale complessivo";
            /// <summary>
            /// Shown as the hover text of the total tile. The default explains why the grand total
            /// may not equal the sum of the card subtotals.
            /// </summary>
            public string TotalTooltip { get; set; } =
                "Calcolato per voce (quantità totale × prezzo), come nel computo esportato. " +
                "I sub-totali dei singoli elementi sono arrotondati elemento per elemento: " +
                "la loro somma può differire di pochi centesimi.";
            public string EmptyMessage { get; set; } =
                "Nessuna voce di elenco prezzi assegnata nel modello. " +
                "Usa il comando 'Assegna Voce EP' su uno o piu' elementi selezionati.";
        }

        /// <summary>
        /// options may be null, in which case all defaults apply. An empty items list gives zero
        /// counts and the empty-state message in place of cards.
        /// </summary>
        public static string Build(IReadOnlyList<ElementVociReportItem> items, string fileName, DateTime generatedAt, Options options = null)
        {
            options = options ?? new Options();
            // Largest subtotal first. OrderByDescending is stable, so elements with equal
            // subtotals keep their input order.
            var ordered = items.OrderByDescending(i => i.Subtotale).ToList();
            // The SAL column is decided once for the whole report. If any item of any element has
            // a SAL percentage, every table gets the column, and items without one show a dash.
            bool showSal = ordered.Any(i => i.Voci.Any(v => v.SalPercent != null));
            int elementCount = ordered.Count;
            int vociCount = ordered.Sum(i => i.Voci.Count);
            // The grand total is computed from each item's code, quantity and price, not from the
            // rounded element subtotals. That is why it can differ by a few cents from adding up
            // the cards.
            double grandTotal = IXVERO.Core.Computo.ComputoTotals.Total(ordered.SelectMany(i => i.Voci
                .Select(v => (v.Codice, v.Quantita, v.Prezzo))));

            // Invariant culture keeps the slash separators and the 24-hour time regardless of the
            // machine's regional settings.
            string generatedAtText = generatedAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            string cards = ordered.Count > 0
                ? string.Concat(ordered.Select(i => BuildElementCard(i, showSal)))
                : "<div class=\"empty-state\">" + TextEscaping.Escape(options.EmptyMessage) + "</div>";

            // Three tiles, matching the three-column stat grid in the CSS. Only the total tile
            // carries a tooltip.
            string stats =
                BuildStatCard("Elementi con voci", elementCount.ToString(CultureInfo.InvariantCulture)) +
                BuildStatCard("Voci totali", vociCount.ToString(CultureInfo.InvariantCulture)) +
                BuildStatCard(options.TotalLabel, "€ " + Money(grandTotal), options.TotalTooltip);

            // Escaped once and reused in the heading, the footer and the page title.
            string fileEsc = TextEscaping.Escape(fileName);
            string headingEsc = TextEscaping.Escape(options.Heading);
            string periodPart = options.Period == null ? string.Empty :
                "<span class=\"sep\">&middot;</span>" + TextEscaping.Escape(options.Period);

            // The body template goes through string.Format, so its only braces are the
            // placeholders. The stylesheet is appended separately because its braces would be read
            // as format items. Doubled quotes are verbatim-string escapes for attribute quotes.
            string body = string.Format(CultureInfo.InvariantCulture, @"
<div class=""wrap"">
  <header class=""top"">
    <div>
      <p class=""eyebrow"">{0}</p>
      <h1>{1} &mdash; {2}</h1>
      <p class=""subtitle"">Generato il {3}{4}</p>
    </div>
    <span class=""status-pill""><span></span>{5} elementi &middot; € {6}</span>
  </header>

  <div class=""stat-grid"">{7}</div>

  <section class=""list"">
    {8}
  </section>

  <footer>
    <span>Estratto via Extensible Storage &middot; add-in nativo</span>
    <span>{9}</span>
  </footer>
</div>
",
                TextEscaping.Escape(options.Eyebrow), headingEsc, fileEsc, generatedAtText, periodPart,
                elementCount, Money(grandTotal), stats, cards, fileEsc);

            // Css is inserted as is because it is a fixed constant rather than model text.
            return "<!DOCTYPE html><html lang=\"it\"><head><meta charset=\"utf-8\"><title>" +
                   headingEsc + " &mdash; " + fileEsc + "</title><style>\n" + Css + "</style></head><body>" +
                   body + "</body></html>";
        }

        /// <summary>
        /// Colours are CSS custom properties with a dark-mode override, so the rules below refer
        /// only to var(...) names. The stat grid collapses to one column at 640px width or less.
        /// </summary>
        private const string Css = @"
:root {
  --bg: #F5F6F8; --surface: #FFFFFF; --surface-2: #EEF1F5; --border: #DCE1E7;
  --text: #1A2027; --text-muted: #667085; --accent: #2C5F8A; --accent-soft: #E5EEF6;
  --ok: #1F7A5C; --ok-soft: #E4F3ED;
  --shadow: 0 1px 2px rgba(20,26,34,.06), 0 1px 1px rgba(20,26,34,.04);
}
@media (prefers-color-scheme: dark) {
  :root {
    --bg: #10141A; --surface: #171D25; --surface-2: #1D242E; --border: #2A323E;
    --text: #E7EBF0; --text-muted: #8E99A8; --accent: #74ACDC; --accent-soft: rgba(116,172,220,.14);
    --ok: #55C39B; --ok-soft: rgba(85,195,155,.14); --shadow: 0 1px 2px rgba(0,0,0,.3);
  }
}
* { box-sizing: border-box; }
body { margin: 0; background: var(--bg); color: var(--text); font-family: ""Segoe UI"",""Helvetica Neue"",Arial,sans-serif; font-size: 15px; line-height: 1.5; }
.wrap { max-width: 1100px; margin: 0 auto; padding: 40px 24px 64px; }
.eyebrow { font-family: ""Bahnschrift"",""Arial Narrow"",sans-serif; font-weight: 600; font-size: 12px; letter-spacing: .14em; text-transform: uppercase; color: var(--accent); margin: 0 0 6px; }
h1 { font-family: ""Bahnschrift"",""Arial Narrow"",sans-serif; font-weight: 600; font-size: 30px; margin: 0 0 4px; }
.subtitle { color: var(--text-muted); font-size: 14px; margin: 0; }
.subtitle .sep { margin: 0 8px; opacity: .5; }
.mono { font-family: ui-monospace,""Cascadia Code"",""SFMono-Regular"",Consolas,monospace; }
header.top { display: flex; justify-content: space-between; align-items: flex-end; gap: 16px; flex-wrap: wrap; padding-bottom: 28px; margin-bottom: 28px; border-bottom: 1px solid var(--border); }
.status-pill { display: inline-flex; align-items: center; gap: 8px; padding: 7px 14px; border-radius: 100px; background: var(--ok-soft); color: var(--ok); font-size: 13px; font-weight: 600; white-space: nowrap; }
.stat-grid { display: grid; grid-template-columns: repeat(3,1fr); gap: 12px; margin-bottom: 32px; }
.stat-card { background: var(--surface); border: 1px solid var(--border); border-radius: 10px; padding: 16px 18px; box-shadow: var(--shadow); }
.stat-card .label { font-size: 11.5px; letter-spacing: .08em; text-transform: uppercase; color: var(--text-muted); margin-bottom: 8px; font-weight: 600; }
.stat-card .value { font-family: ""Bahnschrift"",""Arial Narrow"",sans-serif; font-size: 28px; font-weight: 600; font-variant-numeric: tabular-nums; line-height: 1; }
.el-card { background: var(--surface); border: 1px solid var(--border); border-radius: 10px; padding: 16px 20px; box-shadow: var(--shadow); margin-bottom: 12px; }
.el-head { display: flex; justify-content: space-between; align-items: baseline; gap: 12px; margin-bottom: 10px; flex-wrap: wrap; }
.el-head .el-title { font-weight: 600; }
.el-head .el-cat { color: var(--accent); font-weight: 600; font-size: 12.5px; }
.el-head .el-sub { font-family: ""Bahnschrift"",""Arial Narrow"",sans-serif; font-weight: 600; font-size: 17px; }
table.voci { width: 100%; border-collapse: collapse; }
table.voci th, table.voci td { text-align: left; padding: 6px 10px; font-size: 13px; border-bottom: 1px solid var(--border); }
table.voci th { color: var(--text-muted); font-weight: 600; font-size: 11.5px; text-transform: uppercase; letter-spacing: .04em; }
table.voci tr:last-child td { border-bottom: none; }
table.voci td.num { text-align: right; font-variant-numeric: tabular-nums; }
.empty-state { background: var(--surface); border: 1px solid var(--border); border-radius: 10px; padding: 40px 24px; text-align: center; box-shadow: var(--shadow); color: var(--text-muted); }
footer { margin-top: 40px; padding-top: 20px; border-top: 1px solid var(--border); font-size: 12px; color: var(--text-muted); display: flex; justify-content: space-between; flex-wrap: wrap; gap: 8px; }
@media (max-width: 640px) { .stat-grid { grid-template-columns: 1fr; } }
";

        /// <summary>
        /// Label, value and tooltip are all escaped. The title attribute is left out entirely when
        /// no tooltip is given.
        /// </summary>
        private static string BuildStatCard(string label, string value, string tooltip = null)
        {
            return "<div class=\"stat-card\"" +
                   (tooltip == null ? "" : " title=\"" + TextEscaping.Escape(tooltip) + "\"") + "><div class=\"label\">" +
                   TextEscaping.Escape(label) + "</div><div class=\"value\">" + TextEscaping.Escape(value) + "</div></div>";
        }

        /// <summary>
        /// The N format under invariant culture groups thousands with commas and uses a dot for
        /// decimals, so 1234.5 with 2 decimals gives "1,234.50". The null case returns an HTML
        /// entity, so the result goes into the markup unescaped, as the callers place it.
        /// </summary>
        private static string NumOrDash(double? value, int decimals = 2)
            => value.HasValue ? value.Value.ToString("N" + decimals, CultureInfo.InvariantCulture) : "&mdash;";

        // Importi con due decimali.
        private static string Money(double value) => value.ToString("N2", CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds one element card: a header with category, name, id and rounded subtotal, then one
        /// table row per item in the element's own order. showSal must be the report-wide flag so
        /// that every table has the same columns.
        /// </summary>
        private static string BuildElementCard(ElementVociReportItem item, bool showSal)
        {
            var rows = new StringBuilder();
            foreach (var v in item.Voci)
            {
                // Sotto-nota in grigio sotto il testo della cella.
                string misurazioneNota = string.IsNullOrEmpty(v.MisurazioneNota) ? string.Empty :
                    "<div style=\"color:var(--text-muted);font-size:11.5px;margin-top:2px;\">" +
                    TextEscaping.Escape(v.MisurazioneNota) + "</div>";
                // The fixed-category note sits under the WBS path and the measurement note under
                // the description. Each is left out when empty.
                string categoriaFissaNota = string.IsNullOrEmpty(v.CategoriaFissa) ? string.Empty :
                    "<div style=\"color:var(--text-muted);font-size:11.5px;margin-top:2px;\">Categorie: " +
                    TextEscaping.Escape(v.CategoriaFissa) + "</div>";
                // Cell order must match the header row in the template below, including the
                // optional SAL cell, which pairs with placeholder {4}. A SAL of 40 shows as "40%",
                // and a missing one as a dash followed by %. Importo is printed as supplied, not
                // recomputed from quantity and price.
                rows.Append(
                    "<tr><td class=\"mono\">" + TextEscaping.Escape(v.Codice) + "</td>" +
                    "<td>" + TextEscaping.Escape(v.Descrizione) + misurazioneNota + "</td>" +
                    "<td>" + TextEscaping.Escape(v.Um) + "</td>" +
                    (showSal ? "<td class=\"num\">" + NumOrDash(v.SalPercent, 0) + "%</td>" : string.Empty) +
                    "<td class=\"num\">" + NumOrDash(v.Quantita, 4) + "</td>" +
                    "<td class=\"num\">€ " + Money(v.Prezzo) + "</td>" +
                    "<td>" + TextEscaping.Escape(v.WbsPath) + categoriaFissaNota + "</td>" +
                    "<td class=\"num\">€ " + Money(v.Importo) + "</td></tr>");
            }

            // Placeholder {2} formats the numeric element id with invariant culture. Placeholder
            // {5} receives the StringBuilder, which string.Format turns into its text.
            return string.Format(CultureInfo.InvariantCulture, @"
<div class=""el-card"">
  <div class=""el-head"">
    <div>
      <span class=""el-cat"">{0}</span> &middot;
      <span class=""el-title"">{1}</span>
      <span class=""mono"" style=""color:var(--text-muted);"">#{2}</span>
    </div>
    <div class=""el-sub"">€ {3}</div>
  </div>
  <table class=""voci"">
    <tr><th>Codice</th><th>Descrizione</th><th>U.M.</th>{4}<th style=""text-align:right;"">Quantit&agrave;</th><th style=""text-align:right;"">Prezzo unit.</th><th>Categoria WBS</th><th style=""text-align:right;"">Importo</th></tr>
    {5}
  </table>
</div>
",
                TextEscaping.Escape(item.Categoria), TextEscaping.Escape(item.Nome),
                item.ElementId,
                Money(item.Subtotale),
                showSal ? "<th style=\"text-align:right;\">% SAL</th>" : string.Empty,
                rows);
        }
    }
}
