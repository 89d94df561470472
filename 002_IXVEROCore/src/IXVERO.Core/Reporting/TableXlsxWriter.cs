/*
 * Builds one workbook per call with a worksheet for each table, in the order the tables are
 * enumerated, and saves it to the stream once every sheet is filled. Each sheet puts the title in
 * A1 (bold, 14 pt), leaves row 2 empty, writes grey bold headers on row 3 and data from row 4. It
 * formats a cell as a two-decimal number only when its column is listed and its value is a double.
 */
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;

namespace IXVERO.Core.Reporting
{
    /// <summary>Una tabella da scrivere in un foglio Excel: titolo, intestazioni e righe.</summary>
    public class XlsxTable
    {
        public XlsxTable(string sheetName, string title, IReadOnlyList<string> headers)
        {
            SheetName = sheetName;
            Title = title;
            Headers = headers;
        }

        public string SheetName { get; }
        public string Title { get; }
        public IReadOnlyList<string> Headers { get; }

        /// <summary>Larghezze delle colonne, in caratteri, dalla prima.</summary>
        public List<double> ColumnWidths { get; } = new List<double>();

        /// <summary>Indici (da 0) delle colonne numeriche con due decimali.</summary>
        public HashSet<int> DecimalColumns { get; } = new HashSet<int>();

        /// <summary>
        /// Each array is written from column A, cell by cell, so a row can hold more or fewer
        /// values than there are headers.
        /// </summary>
        public List<object?[]> Rows { get; } = new List<object?[]>();

        public void Add(object?[] row) => Rows.Add(row);
    }

    /// <summary>
    /// Scrive le tabelle in un file .xlsx, un foglio per tabella: titolo in riga 1,
    /// intestazioni in riga 3, poi le righe.
    /// </summary>
    public static class TableXlsxWriter
    {
        public const int HeaderRow = 3;

        public static void Write(Stream output, IEnumerable<XlsxTable> tables)
        {
            using var workbook = new XLWorkbook();
            foreach (var table in tables)
            {
                var ws = workbook.Worksheets.Add(table.SheetName);
                ws.Cell(1, 1).Value = table.Title;
                ws.Cell(1, 1).Style.Font.Bold = true;
                ws.Cell(1, 1).Style.Font.FontSize = 14;

                for (int c = 0; c < table.Headers.Count; c++)
                {
                    var cell = ws.Cell(HeaderRow, c + 1);
                    cell.Value = table.Headers[c];
                    cell.Style.Font.Bold = true;
                    cell.Style.Fill.BackgroundColor = XLColor.LightGray;
                }

                // Data begins right under the headers: with HeaderRow = 3, the first row lands on
                // row 4.
                int row = HeaderRow + 1;
                foreach (var values in table.Rows)
                {
                    for (int c = 0; c < values.Length; c++)
                    {
                        var cell = ws.Cell(row, c + 1);
                        cell.Value = XLCellValue.FromObject(values[c]);
                        // An int in a listed column keeps the default format; only a double such
                        // as 1234.5 shows as 1,234.50.
                        if (table.DecimalColumns.Contains(c) && values[c] is double)
                            cell.Style.NumberFormat.Format = "#,##0.00";
                    }
                    row++;
                }

                // ColumnWidths[0] sets column A; columns past the end of the list keep their
                // default width.
                for (int c = 0; c < table.ColumnWidths.Count; c++)
                    ws.Column(c + 1).Width = table.ColumnWidths[c];
                // Freezing rows 1–3 keeps the title and headers in view while the data scrolls.
                ws.SheetView.FreezeRows(HeaderRow);
            }
            workbook.SaveAs(output);
        }
    }
}
