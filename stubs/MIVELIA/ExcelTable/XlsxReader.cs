// Stand-in for the maker's MIVELIA.ExcelTable library: reads cell values of an .xlsx file
// through DocumentFormat.OpenXml (shared strings, inline strings, numbers).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace MIVELIA.ExcelTable
{
    public sealed class XlsxReader : IDisposable
    {
        readonly SpreadsheetDocument doc;
        readonly List<S.Sheet> sheets;

        public XlsxReader(string path)
        {
            doc = SpreadsheetDocument.Open(path, false);
            sheets = doc.WorkbookPart.Workbook.Sheets?.Elements<S.Sheet>().ToList() ?? new List<S.Sheet>();
            Sheets = sheets.Select(s => s.Name?.Value ?? "").ToList();
        }

        /// <summary>The sheet names in workbook order.</summary>
        public IList<string> Sheets { get; }

        /// <summary>The used part of the range that starts at firstRow, firstCol (1-based) and spans at most
        /// maxRows × maxCols: the model ends at the last row and column that hold a value. Numbers come
        /// back as double, text as string, empty cells as null.</summary>
        public TableModel Read(string sheet, int firstRow, int firstCol, int maxRows, int maxCols)
        {
            S.Sheet sh = sheets.FirstOrDefault(s => s.Name?.Value == sheet);
            if (sh == null) throw new ArgumentException("No sheet named '" + sheet + "'.", nameof(sheet));
            var part = (WorksheetPart)doc.WorkbookPart.GetPartById(sh.Id);
            var sst = doc.WorkbookPart.SharedStringTablePart?.SharedStringTable?.Elements<S.SharedStringItem>().ToList();
            var cells = new List<(int r, int c, object v)>();
            int lastRow = 0, lastCol = 0, rowNo = 0;
            foreach (S.Row row in part.Worksheet.Descendants<S.Row>())
            {
                rowNo = row.RowIndex != null ? (int)row.RowIndex.Value : rowNo + 1;
                int colNo = 0;
                foreach (S.Cell cell in row.Elements<S.Cell>())
                {
                    colNo = cell.CellReference != null ? Column(cell.CellReference.Value) : colNo + 1;
                    int r = rowNo - firstRow, c = colNo - firstCol;
                    if (r < 0 || c < 0 || r >= maxRows || c >= maxCols) continue;
                    object v = Value(cell, sst);
                    if (v == null) continue;
                    cells.Add((r, c, v));
                    lastRow = Math.Max(lastRow, r + 1);
                    lastCol = Math.Max(lastCol, c + 1);
                }
            }
            var m = new TableModel(lastRow, lastCol) { SheetName = sheet };
            foreach (var x in cells) m.SetCell(x.r, x.c, x.v, null);
            return m;
        }

        /// <summary>1-based column number of an "AB12" reference.</summary>
        static int Column(string reference)
        {
            int n = 0;
            foreach (char ch in reference)
            {
                char u = char.ToUpperInvariant(ch);
                if (u < 'A' || u > 'Z') break;
                n = n * 26 + (u - 'A' + 1);
            }
            return n;
        }

        static object Value(S.Cell cell, List<S.SharedStringItem> sst)
        {
            string text;
            var type = cell.DataType?.Value;
            if (type == S.CellValues.InlineString)
                text = cell.InlineString == null ? null : ItemText(cell.InlineString);
            else if (type == S.CellValues.SharedString)
                text = sst == null || cell.CellValue == null ? null : ItemText(sst[int.Parse(cell.CellValue.Text, CultureInfo.InvariantCulture)]);
            else
            {
                text = cell.CellValue?.Text;
                if ((type == null || type == S.CellValues.Number) && !string.IsNullOrEmpty(text)
                    && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    return d;
            }
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>The text of a shared or inline string: its plain text, or its runs joined.</summary>
        static string ItemText(DocumentFormat.OpenXml.OpenXmlElement item)
        {
            var t = item.GetFirstChild<S.Text>();
            if (t != null) return t.Text;
            return string.Concat(item.Elements<S.Run>().Select(r => r.Text?.Text));
        }

        public void Dispose() => doc.Dispose();
    }
}
