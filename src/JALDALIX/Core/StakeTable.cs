using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MIVELIA.Road;

namespace JALDALIX.Core
{
    /// <summary>Bảng cọc — phần nghiệp vụ thuần: sắp xếp, khoảng cách lẻ / cộng dồn, xuất CSV.</summary>
    public static class StakeTable
    {
        static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>Tiêu đề cột dùng cho CSV, DataGrid và cập nhật.</summary>
        public static readonly string[] Header = new[] { "STT", "Tên cọc", "Loại", "Lý trình", "Lý trình (m)",
                "K/c lẻ (m)", "Cộng dồn (m)", "X", "Y", "R (m)", "Góc ngoặt (°)" };

        public static StationLayoutOptions LayoutOptions(JaldalixOptions o)
        {
            return new StationLayoutOptions
            {
                Km = o.MarkKm, H = o.MarkH, CurvePoints = o.MarkCurve, Vertices = o.MarkVertex,
                Detail = Math.Max(0, o.DetailStep)
            };
        }

        /// <summary>Xây bảng cọc theo thứ tự lý trình, độ dài lẻ + cộng dồn liên tục theo lý trình.</summary>
        public static List<StakeRow> Build(Alignment al, IEnumerable<StationMark> marks, JaldalixOptions o)
        {
            var rows = new List<StakeRow>();
            // Both start as NaN so the first row gets Gap 0 and Cumulative 0. Cumulative is
            // measured from the smallest mark, not from the alignment start.
            double prev = double.NaN, origin = double.NaN;
            // Sorting first keeps Gap from ever going negative. Duplicate stations are kept and
            // give Gap 0, and OrderBy is stable, so duplicates keep their input order.
            foreach (var m in marks.OrderBy(x => x.Station))
            {
                var pt = al.PointAt(m.Station, 0);
                if (double.IsNaN(origin)) origin = m.Station;
                rows.Add(new StakeRow
                {
                    No = rows.Count + 1,
                    Name = m.Name ?? "",
                    Kind = m.Kind,
                    Station = m.Station,
                    Label = o.Label(m.Station),
                    Gap = double.IsNaN(prev) ? 0 : m.Station - prev,
                    Cumulative = m.Station - origin,
                    X = pt.X, Y = pt.Y,
                    Direction = al.DirectionAt(m.Station),
                    Radius = m.Radius,
                    Deflection = m.Deflection,
                });
                prev = m.Station;
            }
            return rows;
        }

        /// <summary>Tên hiển thị của loại cọc.</summary>
        public static string KindName(StationKind k)
        {
            switch (k)
            {
                case StationKind.Start: return "Đầu tuyến";
                case StationKind.End: return "Cuối tuyến";
                case StationKind.Km: return "Km";
                case StationKind.H: return "H";
                case StationKind.CurveStart: return "Tiếp đầu";
                case StationKind.CurveMid: return "Giữa cong";
                case StationKind.CurveEnd: return "Tiếp cuối";
                case StationKind.Vertex: return "Đỉnh";
                default: return "Chi tiết";
            }
        }

        /// <summary>
        /// Xuất CSV phân cách bằng ";" (giúp Excel tiếng Việt tách cột đúng
        /// khi dấu phẩy là dấu thập phân).
        /// </summary>
        public static string ToCsv(IList<StakeRow> rows, int decimals = 3)
        {
            // Decimals are clamped to 0..6, so 3 gives the format "0.000".
            string f = "0." + new string('0', Math.Max(0, Math.Min(6, decimals)));
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(";", Header));
            foreach (var r in rows)
            {
                // Numbers use invariant culture, so the decimal separator is always "." and never
                // clashes with ";". Radius is left blank unless it is above 0. Deflection is
                // converted from radians to degrees (π/6 → 30) and left blank when it is 0.
                sb.AppendLine(string.Join(";", new[]
                {
                    r.No.ToString(IC),
                    Esc(r.Name),
                    KindName(r.Kind),
                    r.Label,
                    r.Station.ToString(f, IC),
                    r.Gap.ToString(f, IC),
                    r.Cumulative.ToString(f, IC),
                    r.X.ToString(f, IC),
                    r.Y.ToString(f, IC),
                    r.Radius > 0 ? r.Radius.ToString("0.###", IC) : "",
                    Math.Abs(r.Deflection) > 0 ? (r.Deflection * 180.0 / Math.PI).ToString("0.####", IC) : ""
                }));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only a name holding ";" or a quote gets wrapped, with inner quotes doubled: a"b →
        /// "a""b". A null name becomes empty.
        /// </summary>
        static string Esc(string s) => (s != null && (s.Contains(";") || s.Contains("\"")))
            ? "\"" + s.Replace("\"", "\"\"") + "\"" : (s ?? "");

        /// <summary>
        /// Đọc bảng cọc từ dữ liệu copy/CSV: cột lý trình và tên được nhận diện theo dòng tiêu đề
        /// (và theo kiểu dữ liệu nếu không có tiêu đề).
        /// </summary>
        public static List<StationMark> Parse(IEnumerable<string> lines)
        {
            var got = new List<StationMark>();
            // Header columns carry over to all later lines until another header row replaces them.
            // A value of -1 means no header has been seen.
            int nameCol = -1, chCol = -1;
            foreach (string raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var cells = Split(raw);
                int nc = cells.FindIndex(c => c.Trim().StartsWith("Tên", StringComparison.OrdinalIgnoreCase));
                // Only a cell equal to "Lý trình" marks a header, and "Lý trình (m)" does not
                // match. With this file's own Header, the label column (index 3) is therefore
                // chosen. A header without a "Tên…" cell leaves nameCol at -1.
                int cc = cells.FindIndex(c => c.Trim().Equals("Lý trình", StringComparison.OrdinalIgnoreCase));
                if (cc >= 0) { chCol = cc; nameCol = nc; continue; } // dòng tiêu đề

                // Ưu tiên cột "Lý trình" đã nhận diện ở dòng tiêu đề (đáng tin nhất): chấp nhận "1+234",
                // "K1+234".
                double s;
                // If the header column does not parse as a station, the row falls through to
                // content-based detection.
                if (chCol >= 0 && chCol < cells.Count && Alignment.TryParseKm(cells[chCol], out s))
                {
                    string nm = nameCol >= 0 && nameCol < cells.Count ? cells[nameCol].Trim() : "";
                    if (nm.Length > 0 && Alignment.TryParseKm(nm, out _)) nm = ""; // ô tên thực ra là lý trình
                    got.Add(new StationMark { Station = s, Kind = StationKind.Detail, Name = nm });
                    continue;
                }

                // Không có tiêu đề → nhận diện theo nội dung: ô lý trình đầu tiên, tên là ô chữ đầu tiên.
                double best = 0; int bi = -1;
                for (int i = 0; i < cells.Count; i++)
                {
                    // A leading integer is skipped as a row number only when the row has more than
                    // two cells. With two or fewer, that integer may itself be the station.
                    if (i == 0 && cells.Count > 2 && int.TryParse(cells[0].Trim(), NumberStyles.Integer, IC, out _)) continue;
                    if (Alignment.TryParseKm(cells[i], out best)) { bi = i; break; }
                }
                // Rows with no station cell are dropped without notice.
                if (bi < 0) continue;
                string name = "";
                for (int i = 0; i < cells.Count; i++)
                {
                    if (i == bi) continue;
                    string c = cells[i].Trim();
                    if (c.Length == 0) continue;
                    // The name is the first non-empty cell that is neither a number nor a station.
                    if (RoadNum.TryParse(c, out _) || Alignment.TryParseKm(c, out _)) continue;
                    name = c; break;
                }
                got.Add(new StationMark { Station = best, Kind = StationKind.Detail, Name = name });
            }
            return got;
        }

        /// <summary>
        /// Tách một dòng bảng cọc: tab hoặc ";" là phân cách chắc chắn; với dấu phẩy, dòng kiểu
        /// "1,234" hoặc "13,0" được giữ nguyên là MỘT số.
        /// </summary>
        static List<string> Split(string line)
        {
            // Tab takes priority over ";", and ";" over ",". Tab splitting ignores quotes, so each
            // cell is unquoted on its own.
            if (line.IndexOf('\t') >= 0) return line.Split('\t').Select(Unq).ToList();
            if (line.IndexOf(';') >= 0) return SplitQuoted(line, ';');
            var csv = SplitQuoted(line, ',');
            // Dòng kiểu 1,234 hoặc 13,0 phải ưu tiên là MỘT số.
            if (csv.Count == 2 && RoadNum.TryParse(line, out _) && !line.Contains(".")) return new List<string> { line };
            return csv;
        }
        static string Unq(string s)
        {
            s = s.Trim();
            // Strips one outer pair of quotes and turns "" back into ".
            return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"'
                ? s.Substring(1, s.Length - 2).Replace("\"\"", "\"") : s;
        }
        static List<string> SplitQuoted(string line, char sep)
        {
            var res = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    // Inside quotes, "" stands for a literal quote and separators are kept as
                    // text. The quote marks themselves are not copied.
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else quoted = !quoted;
                }
                else if (c == sep && !quoted) { res.Add(sb.ToString().Trim()); sb.Clear(); }
                else sb.Append(c);
            }
            // The last field is always added, so n separators give n+1 cells and a trailing
            // separator gives an empty last cell.
            res.Add(sb.ToString().Trim());
            return res;
        }
    }
}
