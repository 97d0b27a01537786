// Stand-in for the maker's MIVELIA.ExcelTable library: writes TableModels to an .xlsx file
// through DocumentFormat.OpenXml (values, shared strings, bold, wrap, fill, alignment, number
// formats, row heights and column widths).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace MIVELIA.ExcelTable
{
    public static class XlsxWriter
    {
        // Calibri 11, Excel's default font: its widest digit is 7 px, and a column has 5 px of padding.
        const double DigitPx = 7, PadPx = 5, PtPerPx = 0.75;

        /// <summary>The width in points of a column that holds chars digits.</summary>
        public static double ColumnPt(int chars) => (chars * DigitPx + PadPx) * PtPerPx;

        /// <summary>Excel's column width unit (characters, padding included) for a width in points.</summary>
        internal static double ExcelWidth(double pt) => Math.Truncate(pt / PtPerPx / DigitPx * 256) / 256;

        /// <summary>Writes the sheets, in order, to a new workbook at path (an existing file is replaced).</summary>
        public static void Write(string path, IEnumerable<XlsxSheet> sheets)
        {
            using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var wb = doc.AddWorkbookPart();
                wb.Workbook = new S.Workbook();
                var list = wb.Workbook.AppendChild(new S.Sheets());
                var strings = new Strings();
                var styles = new Styles();
                uint id = 1;
                foreach (XlsxSheet sheet in sheets)
                {
                    TableModel m = sheet.Model;
                    var ws = wb.AddNewPart<WorksheetPart>();
                    ws.Worksheet = Sheet(m, strings, styles);
                    list.Append(new S.Sheet { Id = wb.GetIdOfPart(ws), SheetId = id, Name = m.SheetName ?? "Sheet" + id });
                    id++;
                }
                wb.AddNewPart<SharedStringTablePart>().SharedStringTable = strings.Table;
                wb.AddNewPart<WorkbookStylesPart>().Stylesheet = styles.Build();
            }
        }

        static S.Worksheet Sheet(TableModel m, Strings strings, Styles styles)
        {
            var ws = new S.Worksheet();
            if (m.ColWidthsPt.Any(w => w > 0))
            {
                var cols = new S.Columns();
                for (int c = 0; c < m.Cols; c++)
                    if (m.ColWidthsPt[c] > 0)
                        cols.Append(new S.Column { Min = (uint)c + 1, Max = (uint)c + 1, Width = ExcelWidth(m.ColWidthsPt[c]), CustomWidth = true });
                ws.Append(cols);
            }
            var data = new S.SheetData();
            for (int r = 0; r < m.Rows; r++)
            {
                var row = new S.Row { RowIndex = (uint)r + 1 };
                if (m.RowHeightsPt[r] > 0) { row.Height = m.RowHeightsPt[r]; row.CustomHeight = true; }
                for (int c = 0; c < m.Cols; c++)
                {
                    object v = m.Value(r, c);
                    CellStyle st = m.Style(r, c);
                    if (v == null && st == null) continue;
                    var cell = new S.Cell { CellReference = Ref(r, c) };
                    if (st != null) cell.StyleIndex = styles.Index(st);
                    if (v is double d)
                        cell.CellValue = new S.CellValue(d.ToString("R", CultureInfo.InvariantCulture));
                    else if (v != null)
                    {
                        cell.DataType = S.CellValues.SharedString;
                        cell.CellValue = new S.CellValue(strings.Index(v.ToString()).ToString(CultureInfo.InvariantCulture));
                    }
                    row.Append(cell);
                }
                data.Append(row);
            }
            ws.Append(data);
            return ws;
        }

        /// <summary>"A1" reference of a 0-based cell.</summary>
        internal static string Ref(int row, int col)
        {
            string letters = "";
            for (int n = col + 1; n > 0; n = (n - 1) / 26) letters = (char)('A' + (n - 1) % 26) + letters;
            return letters + (row + 1).ToString(CultureInfo.InvariantCulture);
        }

        sealed class Strings
        {
            readonly Dictionary<string, int> index = new Dictionary<string, int>();
            public readonly S.SharedStringTable Table = new S.SharedStringTable();

            public int Index(string s)
            {
                if (!index.TryGetValue(s, out int i))
                {
                    i = index.Count;
                    index.Add(s, i);
                    Table.Append(new S.SharedStringItem(new S.Text(s) { Space = SpaceProcessingModeValues.Preserve }));
                }
                return i;
            }
        }

        /// <summary>The cell formats: format 0 is Excel's default, one more per distinct CellStyle.</summary>
        sealed class Styles
        {
            readonly Dictionary<string, uint> formats = new Dictionary<string, uint>();
            readonly List<S.CellFormat> cellFormats = new List<S.CellFormat> { new S.CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0 } };
            readonly List<string> numFmts = new List<string>();
            readonly List<int> fills = new List<int>();

            public uint Index(CellStyle st)
            {
                if (formats.TryGetValue(st.Key, out uint i)) return i;
                var f = new S.CellFormat { FontId = st.Bold ? 1U : 0U, BorderId = 0, FormatId = 0, NumberFormatId = 0, FillId = 0, ApplyAlignment = true };
                if (st.Bold) f.ApplyFont = true;
                if (!string.IsNullOrEmpty(st.NumberFormat))
                {
                    int n = numFmts.IndexOf(st.NumberFormat);
                    if (n < 0) { n = numFmts.Count; numFmts.Add(st.NumberFormat); }
                    f.NumberFormatId = 164U + (uint)n;
                    f.ApplyNumberFormat = true;
                }
                if (st.FillRgb != 0)
                {
                    int n = fills.IndexOf(st.FillRgb);
                    if (n < 0) { n = fills.Count; fills.Add(st.FillRgb); }
                    f.FillId = 2U + (uint)n;   // 0 and 1 are the two fills Excel reserves
                    f.ApplyFill = true;
                }
                f.Alignment = new S.Alignment
                {
                    Horizontal = st.HAlign == CellHAlign.Left ? S.HorizontalAlignmentValues.Left
                        : st.HAlign == CellHAlign.Right ? S.HorizontalAlignmentValues.Right : S.HorizontalAlignmentValues.Center,
                    Vertical = S.VerticalAlignmentValues.Center,
                };
                if (st.Wrap) f.Alignment.WrapText = true;
                i = (uint)cellFormats.Count;
                cellFormats.Add(f);
                formats.Add(st.Key, i);
                return i;
            }

            static S.Font Font(bool bold)
            {
                var f = new S.Font();
                if (bold) f.Append(new S.Bold());
                f.Append(new S.FontSize { Val = 11 }, new S.FontName { Val = "Calibri" }, new S.FontFamilyNumbering { Val = 2 });
                return f;
            }

            public S.Stylesheet Build()
            {
                var ss = new S.Stylesheet();
                if (numFmts.Count > 0)
                    ss.Append(new S.NumberingFormats(numFmts.Select((code, n) => new S.NumberingFormat { NumberFormatId = 164U + (uint)n, FormatCode = code }))
                    { Count = (uint)numFmts.Count });
                ss.Append(new S.Fonts(Font(false), Font(true)) { Count = 2 });
                var fl = new S.Fills(new S.Fill(new S.PatternFill { PatternType = S.PatternValues.None }),
                                     new S.Fill(new S.PatternFill { PatternType = S.PatternValues.Gray125 }));
                foreach (int rgb in fills)
                    fl.Append(new S.Fill(new S.PatternFill(
                        new S.ForegroundColor { Rgb = "FF" + (rgb & 0xFFFFFF).ToString("X6") },
                        new S.BackgroundColor { Indexed = 64 }) { PatternType = S.PatternValues.Solid }));
                fl.Count = (uint)(2 + fills.Count);
                ss.Append(fl);
                ss.Append(new S.Borders(new S.Border(new S.LeftBorder(), new S.RightBorder(), new S.TopBorder(), new S.BottomBorder(), new S.DiagonalBorder())) { Count = 1 });
                ss.Append(new S.CellStyleFormats(new S.CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0 }) { Count = 1 });
                ss.Append(new S.CellFormats(cellFormats) { Count = (uint)cellFormats.Count });
                ss.Append(new S.CellStyles(new S.CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 }) { Count = 1 });
                return ss;
            }
        }
    }
}
