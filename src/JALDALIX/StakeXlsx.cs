/*
 * Builds the two worksheets of the stake export as TableModel objects: Stakes fills sheet "Coc"
 * from StakeRow data and Points fills sheet "Diem ly trinh" from TextPoint values. Each sheet has
 * a styled header in row 0, then one row per item at index r + 1. Size then sets row heights and
 * column widths from a per-column character count.
 */
using System;
using System.Collections.Generic;
using MIVELIA.ExcelTable;
using JALDALIX.Core;

namespace JALDALIX
{
    /// <summary>Bảng Excel cọc — sheet Coc + sheet Diem ly trinh.</summary>
    internal static class StakeXlsx
    {
        private static readonly CellStyle Head = new CellStyle { Bold = true, Wrap = true, FillRgb = 0xD9E1F2 };
        private static readonly CellStyle Txt = new CellStyle { HAlign = CellHAlign.Left };
        private static readonly CellStyle Mid = new CellStyle();
        /// <summary>
        /// Each call returns a new right-aligned style, so every column format gets its own
        /// instance.
        /// </summary>
        private static CellStyle Num(string f) { return new CellStyle { HAlign = CellHAlign.Right, NumberFormat = f }; }

        public struct TextPoint { public string Text; public double Station, Offset, X, Y; }

        public static TableModel Stakes(IList<StakeRow> rows, JaldalixOptions o)
        {
            // At least two decimals are used, so ProperDecimals 3 gives "0.000", while 0 or 1
            // gives "0.00".
            var dec = "0." + new string('0', Math.Max(2, o.ProperDecimals));
            var n3 = Num("0.000"); var nStation = Num(dec); var nDeg = Num("0.0000");
            // One row is added for the header, so item r lands on row r + 1.
            var m = new TableModel(rows.Count + 1, StakeTable.Header.Length) { SheetName = "Coc" };
            for (int c = 0; c < StakeTable.Header.Length; c++) m.SetCell(0, c, StakeTable.Header[c], Head);
            for (int r = 0; r < rows.Count; r++)
            {
                var k = rows[r];
                int row = r + 1;
                m.SetCell(row, 0, (double)k.No, Mid);
                m.SetCell(row, 1, k.Name, Txt);
                m.SetCell(row, 2, StakeTable.KindName(k.Kind), Txt);
                m.SetCell(row, 3, k.Label, Txt);
                m.SetCell(row, 4, k.Station, nStation);
                m.SetCell(row, 5, k.Gap, nStation);
                m.SetCell(row, 6, k.Cumulative, nStation);
                m.SetCell(row, 7, k.X, n3);
                m.SetCell(row, 8, k.Y, n3);
                // Straight stakes pass null instead of 0 for the radius and deflection cells.
                m.SetCell(row, 9, k.Radius > 0 ? k.Radius : (object)null, n3);                       // R (m)
                // Deflection is stored in radians and shown in degrees, so 0.5 rad becomes 0.5 ×
                // 180 / π ≈ 28.6479.
                m.SetCell(row, 10, Math.Abs(k.Deflection) > 0 ? k.Deflection * 180.0 / Math.PI : (object)null, nDeg); // Δ (°)
            }
            Size(m, new[] { 6, 10, 11, 14, 13, 11, 13, 14, 14, 10, 12 });  // STT, Tên, Loại, Nhãn, Lý trình,
            return m;                                                      // Cách trước, Cộng dồn, X, Y, R, Δ
        }

        public static TableModel Points(IList<TextPoint> pts)
        {
            var header = new[] { "STT", "Chữ ghi", "Lý trình (m)", "Cách tim (m)", "Bên", "X", "Y" };
            var m = new TableModel(pts.Count + 1, header.Length) { SheetName = "Diem ly trinh" };
            for (int c = 0; c < header.Length; c++) m.SetCell(0, c, header[c], Head);
            var n3 = Num("0.000");
            for (int r = 0; r < pts.Count; r++)
            {
                var p = pts[r];
                int row = r + 1;
                // STT is the running row number starting at 1, not a value carried by the point.
                m.SetCell(row, 0, (double)row, Mid);
                m.SetCell(row, 1, p.Text, Txt);
                m.SetCell(row, 2, p.Station, n3);
                // Column 3 holds the distance only; the side is given separately in column 4.
                m.SetCell(row, 3, Math.Abs(p.Offset), n3);
                // A positive offset is "Trái" and a negative one "Phải"; anything within 1e-9 of
                // zero counts as on the centreline ("Tim").
                m.SetCell(row, 4, p.Offset > 1e-9 ? "Trái" : (p.Offset < -1e-9 ? "Phải" : "Tim"), Mid);
                m.SetCell(row, 5, p.X, n3);
                m.SetCell(row, 6, p.Y, n3);
            }
            Size(m, new[] { 6, 22, 13, 12, 7, 14, 14 });
            return m;
        }

        private static void Size(TableModel m, int[] chars)
        {
            // The header row is 30 pt and every data row 16 pt; chars needs at least m.Cols
            // entries.
            for (int r = 0; r < m.Rows; r++) m.RowHeightsPt[r] = r == 0 ? 30 : 16;
            for (int c = 0; c < m.Cols; c++) m.ColWidthsPt[c] = XlsxWriter.ColumnPt(chars[c]);
        }
    }
}
