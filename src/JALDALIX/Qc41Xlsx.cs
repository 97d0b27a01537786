/*
 * Turns a list of Qc41Object items, a Qc41Catalog and a list of check messages into TableModel
 * sheets, and reads an edited sign table back from a workbook. Build chains three sheets in a
 * fixed order: quantities from Qc41Qty.Build, per-object details, then the check notes. SignList
 * writes an editable sign sheet plus a sorted catalog sheet. ReadSignTable finds that sheet again
 * by the shared SheetSignList name. All sheets share the static styles and the Size helper for row
 * heights and column widths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MIVELIA.Road;
using JALDALIX.Core;
using JALDALIX.Core.Qc41;

namespace JALDALIX
{
    internal static class Qc41Xlsx
    {
        /// <summary>
        /// The writer names the editable sheet SheetSignList and ReadSignTable looks it up by the
        /// same constant, so changing the value changes which sheet is read back.
        /// </summary>
        public const string SheetSignList = "Danh sach bien", SheetSignCatalog = "Danh muc bien";
        static readonly MIVELIA.ExcelTable.CellStyle Head = new MIVELIA.ExcelTable.CellStyle { Bold = true, Wrap = true, FillRgb = 0xD9E1F2 };
        static readonly MIVELIA.ExcelTable.CellStyle Txt = new MIVELIA.ExcelTable.CellStyle { HAlign = MIVELIA.ExcelTable.CellHAlign.Left }, Wrap = new MIVELIA.ExcelTable.CellStyle { HAlign = MIVELIA.ExcelTable.CellHAlign.Left, Wrap = true }, Mid = new MIVELIA.ExcelTable.CellStyle();
        /// <summary>
        /// Each call builds a new style object, so callers keep the result in a local such as nq
        /// instead of calling it again for every cell.
        /// </summary>
        static MIVELIA.ExcelTable.CellStyle Num(string f) => new MIVELIA.ExcelTable.CellStyle { HAlign = MIVELIA.ExcelTable.CellHAlign.Right, NumberFormat = f };
        public static List<MIVELIA.ExcelTable.XlsxSheet> Build(IList<Qc41Object> objs, Qc41Catalog cat, IList<string> check, JaldalixOptions o)
        {
            return new List<MIVELIA.ExcelTable.XlsxSheet>
            {
                new MIVELIA.ExcelTable.XlsxSheet { Model = Quantities(Qc41Qty.Build(objs, cat), cat) },
                new MIVELIA.ExcelTable.XlsxSheet { Model = Details(objs, o) },
                new MIVELIA.ExcelTable.XlsxSheet { Model = Checks(check) }
            };
        }
        public static MIVELIA.ExcelTable.TableModel Quantities(IList<Qc41QtyRow> rows, Qc41Catalog cat)
        {
            string[] h = { "STT", "Hạng mục", "Mã", "Tên", "Số lượng", "Chiều dài (m)", "Đơn vị", "Khối lượng" };
            // The table has rows.Count + 2 rows: the header row, one row per quantity row, and a
            // footer row for the basis note.
            var t = new MIVELIA.ExcelTable.TableModel(rows.Count + 2, h.Length) { SheetName = "Khoi luong" };
            for (int i = 0; i < h.Length; i++) t.SetCell(0, i, h[i], Head);
            var nq = Num("0.00");
            for (int r = 0; r < rows.Count; r++)
            {
                var w = rows[r]; int y = r + 1;
                t.SetCell(y, 0, (double)y, Mid); t.SetCell(y, 1, w.Group, Txt); t.SetCell(y, 2, w.Code, Mid); t.SetCell(y, 3, w.Name, Txt);
                t.SetCell(y, 4, (double)w.Count, Num("0")); t.SetCell(y, 5, w.Length > 0 ? (object)w.Length : null, nq); t.SetCell(y, 6, w.Unit, Mid); t.SetCell(y, 7, w.Quantity, nq);
            }
            // The footer adds a pointer to the check sheet only when cat.Unverified() returns at
            // least one entry.
            t.SetCell(rows.Count + 1, 1, "Căn cứ: " + cat.Standard + (cat.Unverified().Count > 0 ? " – catalog còn số liệu chưa đối chiếu, xem sheet Kiem tra" : "") , Txt);
            Size(t, new[] { 6, 12, 10, 36, 10, 13, 8, 12 });
            return t;
        }
        public static MIVELIA.ExcelTable.TableModel Details(IList<Qc41Object> objs, JaldalixOptions o)
        {
            string[] h = { "STT", "Loại", "Mã", "Lý trình", "Đến lý trình", "Cách tim (m)", "Bên", "Chiều xe", "Kích thước (m)", "Cao (m)", "Ghi chú" };
            // Rows are grouped by Kind and sorted by Station within each kind, so the numbering in
            // column 0 follows this order and not the input order.
            var list = objs.OrderBy(x => x.Kind).ThenBy(x => x.Station).ToList();
            var t = new MIVELIA.ExcelTable.TableModel(list.Count + 1, h.Length) { SheetName = "Chi tiet" };
            for (int i = 0; i < h.Length; i++) t.SetCell(0, i, h[i], Head);
            var nq = Num("0.00");
            for (int r = 0; r < list.Count; r++)
            {
                var q = list[r]; int y = r + 1;
                t.SetCell(y, 0, (double)y, Mid); t.SetCell(y, 1, Kind(q.Kind), Txt); t.SetCell(y, 2, q.Code, Mid); t.SetCell(y, 3, o.Label(q.Station), Txt);
                // Only markings get an end station; every other kind leaves the cell as an empty
                // string.
                t.SetCell(y, 4, q.Kind == Qc41Kind.Marking ? o.Label(q.Station2) : "", Txt);
                // Column 5 holds the magnitude of Offset, and its sign picks the side label. The
                // 1e-9 band counts near-zero values as centre: 0.5 gives "Trái", -0.5 gives
                // "Phải", 1e-12 gives "Tim".
                t.SetCell(y, 5, Math.Abs(q.Offset), nq); t.SetCell(y, 6, q.Offset > 1e-9 ? "Trái" : (q.Offset < -1e-9 ? "Phải" : "Tim"), Mid);
                // Direction applies only to signs and cones; any Dir that is not positive, zero
                // included, gives "Giảm LT".
                t.SetCell(y, 7, (q.Kind == Qc41Kind.Sign || q.Kind == Qc41Kind.Cone) ? (q.Dir > 0 ? "Tăng LT" : "Giảm LT") : "", Mid);
                // A null value leaves the cell empty, so a size or height of zero or less shows as
                // blank rather than 0.00.
                t.SetCell(y, 8, q.Size > 0 ? (object)q.Size : null, nq); t.SetCell(y, 9, q.Height > 0 ? (object)q.Height : null, nq); t.SetCell(y, 10, q.Note, Txt);
            }
            Size(t, new[] { 6, 11, 9, 14, 14, 11, 7, 9, 11, 8, 34 });
            return t;
        }
        public static MIVELIA.ExcelTable.TableModel Checks(IList<string> check)
        {
            // At least two rows are allocated even when check is empty, so row 1 has room for the
            // "no errors" message.
            var t = new MIVELIA.ExcelTable.TableModel(Math.Max(1, check.Count) + 1, 2) { SheetName = "Kiem tra" };
            t.SetCell(0, 0, "STT", Head); t.SetCell(0, 1, "Ghi chú kiểm tra", Head);
            if (check.Count == 0) t.SetCell(1, 1, "Không phát hiện lỗi.", Txt);
            for (int i = 0; i < check.Count; i++) { t.SetCell(i + 1, 0, i + 1.0, Mid); t.SetCell(i + 1, 1, check[i], Wrap); }
            Size(t, new[] { 6, 110 });
            // This runs after Size, which sets data rows to 16pt, so every note row ends up at
            // 30pt to fit wrapped text.
            for (int r = 1; r < t.Rows; r++) t.RowHeightsPt[r] = 30;
            return t;
        }
        public static List<MIVELIA.ExcelTable.XlsxSheet> SignList(IList<SignRow> rows, Qc41Catalog cat, JaldalixOptions o)
        {
            var data = Qc41SignList.ToTable(rows, cat, o.Label);
            var t = new MIVELIA.ExcelTable.TableModel(data.Count + 2, Qc41SignList.Header.Length) { SheetName = SheetSignList };
            // data[0] is the header row from ToTable, and data rows begin at index 1. Table row r
            // therefore maps directly to data[r], and the footer sits at data.Count + 1 with one
            // blank row before it.
            for (int i = 0; i < data[0].Length; i++) t.SetCell(0, i, data[0][i], Head);
            var nq = Num("0.00");
            for (int r = 1; r < data.Count; r++)
            {
                var x = data[r];
                // Column 0 is rewritten as the running row number r instead of taking the text
                // from x[0].
                t.SetCell(r, 0, (double)r, Mid); t.SetCell(r, 1, x[1], Txt); t.SetCell(r, 2, x[2], Mid); t.SetCell(r, 3, x[3], Mid); t.SetCell(r, 4, x[4], Mid);
                t.SetCell(r, 5, x[5], Txt);
                // Columns 6 to 8 are parsed with the invariant culture so they are stored as
                // numbers. Text that does not parse, such as an empty cell, is written as null and
                // stays blank.
                for (int c = 6; c <= 8; c++) { double v; t.SetCell(r, c, double.TryParse(x[c], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? (object)v : null, nq); }
                t.SetCell(r, 9, x[9], Txt);
            }
            t.SetCell(data.Count + 1, 5, "Bên: Trái / Phải tim. Chiều xe: Tăng LT / Giảm LT, trống = theo bên (phải tim → tăng). Cách tim, kích thước, cao: trống = tự tính theo " + cat.Standard + " và thông số đường trên palette. Mã biển: xem sheet Danh muc bien.", Txt);
            Size(t, new[] { 6, 14, 8, 10, 10, 40, 12, 14, 9, 36 });
            // The catalog is ordered by group rank and then by the number after the dot in the
            // code. For example, "P.9" comes before "P.10", which plain ordinal order would
            // reverse.
            var defs = cat.Signs.OrderBy(s => GroupOrder(s.Group)).ThenBy(s => s.Code, new CodeOrder()).ToList();
            var dt = new MIVELIA.ExcelTable.TableModel(defs.Count + 1, 5) { SheetName = SheetSignCatalog };
            string[] dh = { "Mã biển", "Tên biển", "Nhóm", "Hình dạng", "Kích thước (m) – đường thông thường" };
            for (int i = 0; i < dh.Length; i++) dt.SetCell(0, i, dh[i], Head);
            for (int r = 0; r < defs.Count; r++)
            {
                var s = defs[r];
                dt.SetCell(r + 1, 0, s.Code, Mid); dt.SetCell(r + 1, 1, s.Name, Txt); dt.SetCell(r + 1, 2, GroupName(s.Group), Txt); dt.SetCell(r + 1, 3, s.Shape, Mid);
                // The size column always shows the "ordinary" size for the sign's shape.
                dt.SetCell(r + 1, 4, cat.SignSizeFor(s.Shape, "ordinary"), nq);
            }
            Size(dt, new[] { 10, 60, 16, 14, 16 });
            return new List<MIVELIA.ExcelTable.XlsxSheet> { new MIVELIA.ExcelTable.XlsxSheet { Model = t }, new MIVELIA.ExcelTable.XlsxSheet { Model = dt } };
        }
        public static List<IList<string>> ReadSignTable(string path)
        {
            var list = new List<IList<string>>();
            using (var r = new MIVELIA.ExcelTable.XlsxReader(path))
            {
                // A workbook with no sheets gives an empty list.
                if (r.Sheets.Count == 0) return list;
                // The sheet name is matched case-insensitively; if no sheet matches, the first
                // sheet is read.
                var name = r.Sheets.FirstOrDefault(s => string.Equals(s, SheetSignList, StringComparison.OrdinalIgnoreCase)) ?? r.Sheets[0];
                var sh = r.Read(name, 1, 1, 5000, 20);
                for (int rr = 0; rr < sh.Rows; rr++)
                {
                    var row = new string[sh.Cols];
                    // Numbers are formatted with "R" in the invariant culture so the text parses
                    // back to the same double, and null cells become "".
                    for (int cc = 0; cc < sh.Cols; cc++) { var v = sh.Value(rr, cc); row[cc] = v is double ? ((double)v).ToString("R", CultureInfo.InvariantCulture) : (v?.ToString() ?? ""); }
                    list.Add(row);
                }
            }
            return list;
        }
        public static int GroupOrder(string g)
        {
            // A null group is treated as the empty string and falls to the default rank of 6,
            // after all known groups. "IE" and "I" share rank 4, the same grouping GroupName uses.
            switch ((g ?? "").ToUpperInvariant())
            {
                case "P": return 0; case "DP": return 1; case "W": return 2; case "R": return 3; case "IE": case "I": return 4; case "S": return 5; default: return 6;
            }
        }
        public static string GroupName(string g)
        {
            switch ((g ?? "").ToUpperInvariant())
            {
                case "P": return "Biển cấm";
                case "DP": return "Biển hết cấm";
                case "W": return "Biển nguy hiểm";
                case "R": return "Biển hiệu lệnh";
                case "IE": case "I": return "Biển chỉ dẫn";
                case "S": return "Biển phụ";
                default: return "Khác";
            }
        }
        static string Kind(Qc41Kind k)
        {
            switch (k) { case Qc41Kind.Sign: return "Biển"; case Qc41Kind.Marking: return "Vạch sơn"; case Qc41Kind.Delineator: return "Cọc tiêu"; default: return "Chóp nón"; }
        }
        static void Size(MIVELIA.ExcelTable.TableModel m, int[] chars)
        {
            // The header row gets 30pt and all other rows 16pt. The chars array must have an entry
            // for each column.
            for (int r = 0; r < m.Rows; r++) m.RowHeightsPt[r] = r == 0 ? 30 : 16;
            for (int c = 0; c < m.Cols; c++) m.ColWidthsPt[c] = MIVELIA.ExcelTable.XlsxWriter.ColumnPt(chars[c]);
        }
        public sealed class CodeOrder : IComparer<string>
        {
            public int Compare(string a, string b)
            {
                // Codes compare first by the number after the first dot and only then ordinally.
                // For example, "W.201" and "W.201a" both give 201, so the ordinal comparison
                // places "W.201" first.
                int n = NumOf(a), m = NumOf(b);
                if (n == m) return string.CompareOrdinal(a, b);
                return n.CompareTo(m);
            }
            static int NumOf(string s)
            {
                if (s == null) return 0;
                // When the string has no dot, IndexOf returns -1, so i starts at 0, the loop does
                // not run, and the number is 0. For "P.102a" the loop reads 1, 0, 2 and stops at
                // 'a', giving 102.
                int i = s.IndexOf('.') + 1, r = 0;
                while (i > 0 && i < s.Length && char.IsDigit(s[i])) r = r * 10 + (s[i++] - '0');
                return r;
            }
        }
    }
}
