using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;

namespace IXVERO.Core.Cronoprogramma
{
    /// <summary>
    /// Il cronoprogramma come foglio .xlsx: titolo (e nota) in alto, poi una riga per nodo
    /// con codice e nome rientrato per livello e una colonna per periodo della scala.
    /// I periodi coperti per intero sono a colore pieno, quelli coperti in parte a colore chiaro.
    /// </summary>
    public static class CronoprogrammaXlsxWriter
    {
        public const int HeaderRow = 4;
        public const int FirstPeriodColumn = 3;
        public static readonly XLColor FullColor = XLColor.FromArgb(46, 117, 182);
        public static readonly XLColor PartialColor = XLColor.FromArgb(157, 195, 230);

        public static void Build(Stream stream, IReadOnlyList<CronoRow> rows, TimeScale scale, string title, string? note)
        {
            using var workbook = new XLWorkbook();
            // Excel sheet names may not contain : \ / ? * [ ] and are limited to 31 characters.
            var ws = workbook.Worksheets.Add(new string(title.Where(c => ":\\/?*[]".IndexOf(c) < 0).Take(31).ToArray()));
            ws.Cell(1, 1).Value = title;
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 14;
            if (!string.IsNullOrEmpty(note))
            {
                ws.Cell(2, 1).Value = note;
                ws.Cell(2, 1).Style.Font.Italic = true;
            }

            ws.Cell(HeaderRow, 1).Value = "Codice";
            ws.Cell(HeaderRow, 2).Value = "Lavorazione";
            // These are Excel number formats, so "mm" after "dd" means month.
            string format = scale.Unit == ScaleUnit.Mesi ? "mmm yyyy" : "dd/mm/yy";
            for (int c = 0; c < scale.Count; c++)
            {
                var cell = ws.Cell(HeaderRow, FirstPeriodColumn + c);
                // The value is written as a date rather than text, so the number format and
                // rotation apply to it.
                cell.Value = scale.ColumnStart(c);
                cell.Style.NumberFormat.Format = format;
                cell.Style.Alignment.TextRotation = 90;
                ws.Column(FirstPeriodColumn + c).Width = scale.Unit == ScaleUnit.Giorni ? 3.5 : 5;
            }
            var header = ws.Range(HeaderRow, 1, HeaderRow, FirstPeriodColumn + scale.Count - 1);
            header.Style.Font.Bold = true;
            header.Style.Fill.BackgroundColor = XLColor.LightGray;

            int r = HeaderRow + 1;
            foreach (var row in rows)
            {
                ws.Cell(r, 1).Value = row.Code;
                var nameCell = ws.Cell(r, 2);
                nameCell.Value = row.Name;
                nameCell.Style.Alignment.Indent = row.Depth;
                if (row.HasChildren) ws.Range(r, 1, r, 2).Style.Font.Bold = true;

                for (int c = 0; c < scale.Count; c++)
                {
                    var from = scale.ColumnStart(c);
                    var to = scale.ColumnEnd(c);
                    // Full colour needs every day of the column covered, counting both ends. For
                    // example, a 7-day column with 7 days covered is full, and with 3 days covered
                    // it is partial.
                    int covered = row.Ranges.CoveredDays(from, to);
                    if (covered == 0) continue;
                    ws.Cell(r, FirstPeriodColumn + c).Style.Fill.BackgroundColor =
                        covered >= (to - from).Days + 1 ? FullColor : PartialColor;
                }
                r++;
            }

            // Max keeps the range valid when rows is empty and only the header row exists.
            var grid = ws.Range(HeaderRow, 1, System.Math.Max(HeaderRow, r - 1), FirstPeriodColumn + scale.Count - 1);
            grid.Style.Border.InsideBorder = XLBorderStyleValues.Hair;
            grid.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Column(1).Width = 14;
            ws.Column(2).Width = 45;
            // Keeps the title, header rows and the code/name columns in view while scrolling.
            ws.SheetView.Freeze(HeaderRow, 2);
            workbook.SaveAs(stream);
        }
    }
}
