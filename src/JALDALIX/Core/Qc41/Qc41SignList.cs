/*
 * Converts between the drawing's sign objects and a spreadsheet-style sign list. Rows come from a
 * string grid through Parse, or from objects through FromObject, and they keep only what differs
 * from the defaults: a zero Side or Dir means automatic, and a zero Offset, Size or Height means
 * the catalog or option default. ToObject resolves those zeros through the catalog and Qc41Plan
 * into a placed object. ToTable writes rows under Header in a form Parse reads back. Key
 * normalizes Vietnamese text, so headers and cell values match regardless of case and diacritics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MIVELIA.Road;

namespace JALDALIX.Core.Qc41
{
    /// <summary>
    /// BẢNG BIỂN THẬT của bản vẽ: một dòng = một lý trình + bên (Trái/Phải)
    /// + chiều xe (Tăng/Giảm lý trình) + mã biển.
    ///
    /// Với mỗi dòng:
    ///   • mã biển  → lấy định nghĩa biển trong catalog; kích thước/chiều cao ghi trong
    ///                bảng (nếu có) thay cho mặc định của mã;
    ///   • bên       → trái (+1) / phải (−1);
    ///   • chiều xe  → +1 tăng lý trình / −1 giảm lý trình.
    ///
    /// Giá trị mặc định ở cột "Bên"/"Chiều xe" = TỰ ĐỘNG (phải khi chiều tăng, trái khi
    /// chiều giảm). Cách tim (m) ghi trực tiếp thì dùng đúng khoảng cách đó; để trống thì
    /// lấy cách tim mặc định theo kích thước biển.
    /// </summary>
    public static class Qc41SignList
    {
        /// <summary>
        /// These are the display texts written by SideText and DirText; parsing runs them through
        /// Key, so "Trái" reads back as "trai".
        /// </summary>
        public const string Left = "Trái";
        public const string Right = "Phải";
        public const string Up = "Tăng LT";
        public const string Down = "Giảm LT";
        public const string Auto = "Tự động";

        /// <summary>Bên thực tế của một dòng: hướng thuật toán (+1/−1).</summary>
        public static int ResolveSide(SignRow r)
        {
            // With Side automatic, decreasing-chainage traffic puts the sign on the left (+1);
            // anything else, including an automatic Dir, puts it on the right (−1).
            if (r.Side == 0) return r.Dir < 0 ? 1 : -1;
            return Math.Sign(r.Side);
        }

        /// <summary>Chiều xe chạy của một dòng: +1 tăng lý trình / −1 giảm.</summary>
        public static int ResolveDir(SignRow r)
        {
            // Automatic direction mirrors ResolveSide: a left sign gets −1 and a right sign +1. If
            // both fields are zero, ResolveSide gives −1, so the row resolves to the right side
            // with increasing chainage.
            if (r.Dir == 0) return ResolveSide(r) > 0 ? -1 : 1;
            return Math.Sign(r.Dir);
        }

        /// <summary>
        /// The catalog name wins over the row's own name; a null catalog or an unknown code falls
        /// back to the row name, then to "".
        /// </summary>
        public static string NameOf(SignRow r, Qc41Catalog c)
        {
            return c?.Sign(r.Code)?.Name ?? (r.Name ?? "");
        }

        public static Qc41Object ToObject(SignRow r, Qc41Catalog c, Qc41Options o)
        {
            int side = ResolveSide(r);
            int dir = ResolveDir(r);
            SignDef def = c.Sign(r.Code);
            // The catalog's spelling of the code is preferred; an unknown code keeps the row text,
            // trimmed.
            string code = def?.Code ?? (r.Code ?? "").Trim();
            // A non-blank row note is kept; otherwise the catalog name, then the row name, becomes
            // the note.
            string note = !string.IsNullOrWhiteSpace(r.Note)
                ? r.Note.Trim()
                : (def?.Name ?? r.Name);
            Qc41Object x = Qc41Plan.Sign(c, o, code, r.Station, dir, note);
            // Only positive values override the size and height chosen by Qc41Plan.Sign.
            if (r.Size > 0) x.Size = r.Size;
            if (r.Height > 0) x.Height = r.Height;
            // An explicit offset is an unsigned distance, given its sign here by the side (left
            // positive); for example Offset 6 on the right gives −6. A zero offset asks
            // Qc41Plan.SignOffset for the default at the size just set, including any override.
            x.Offset = r.Offset > 0 ? side * r.Offset
                : Qc41Plan.SignOffset(c, o, x.Size, side);
            return x;
        }

        /// <summary>
        /// Works as the inverse of ToObject: the side is always recorded explicitly, and other
        /// fields stay blank or zero wherever they match what ToObject would derive. This keeps the
        /// table short while rebuilding gives the same object.
        /// </summary>
        public static SignRow FromObject(Qc41Object x, Qc41Catalog c, Qc41Options o)
        {
            SignDef def = c.Sign(x.Code);
            // Side comes from the sign of the offset, and a zero offset counts as left.
            int side = x.Offset >= 0 ? 1 : -1;
            int dir = x.Dir < 0 ? -1 : 1;
            // Name is kept only for codes missing from the catalog, where it is the only name. For
            // catalog codes, a note is kept only when it differs from the catalog name.
            SignRow r = new SignRow
            {
                Station = x.Station,
                Code = x.Code ?? "",
                Name = def == null ? (x.Note ?? "") : "",
                Side = side,
                // Chỉ ghi "chiều xe" khi nó KHÁC chiều mặc định của bên đó. Nhờ vậy
                // bảng phổ biến gọn: Bên phải + Tăng, Bên trái + Giảm.
                Dir = dir == (side > 0 ? -1 : 1) ? 0 : dir,
                Note = def != null && x.Note != def.Name ? (x.Note ?? "") : ""
            };
            // Kích thước/cao/cách tim CHỈ ghi khi lệch mặc định của mã.
            Qc41Object d = ToObject(new SignRow { Station = x.Station, Code = r.Code, Side = side, Dir = dir }, c, o);
            // Size and height are compared, with 1e-6 tolerance, against a default object built at
            // the same station, code, side and direction; only differences are written.
            if (Math.Abs(d.Size - x.Size) > 1e-6) r.Size = x.Size;
            if (Math.Abs(d.Height - x.Height) > 1e-6) r.Height = x.Height;
            // The default offset is taken at the object's actual size, so a resized sign that sits
            // at its size's default offset writes no Offset. The stored offset is unsigned because
            // Side already carries the sign.
            if (Math.Abs(Qc41Plan.SignOffset(c, o, x.Size, side) - x.Offset) > 1e-6) r.Offset = Math.Abs(x.Offset);
            if (r.Note == r.Name) r.Note = "";
            return r;
        }

        /// <summary>
        /// Zero gives empty text, though ToTable passes a resolved side, which is never zero.
        /// </summary>
        public static string SideText(int side) { return side > 0 ? Left : (side < 0 ? Right : ""); }
        /// <summary>
        /// Zero is written as the automatic text, which TryParseDir reads back as 0.
        /// </summary>
        public static string DirText(int dir) { return dir > 0 ? Up : (dir < 0 ? Down : Auto); }

        /// <summary>
        /// Accepts Vietnamese, English and numeric forms after Key normalization; "1" and "+1" mean
        /// left, matching the +1 side value. Blank or automatic text succeeds with 0, and
        /// unrecognized text fails with 0.
        /// </summary>
        public static bool TryParseSide(string s, out int side)
        {
            side = 0;
            string k = Key(s);
            if (k.Length == 0 || k == "tu dong" || k == "auto") return true;
            if (k == "trai" || k == "t" || k == "l" || k == "left" || k == "+1" || k == "1"
                || k.StartsWith("ben trai", StringComparison.Ordinal)) { side = 1; return true; }
            if (k == "phai" || k == "p" || k == "r" || k == "right" || k == "-1"
                || k.StartsWith("ben phai", StringComparison.Ordinal)) { side = -1; return true; }
            return false;
        }

        /// <summary>
        /// Prefix matching lets "Tăng LT", "tăng lý trình" or "thuận" all read as +1, and the
        /// "giảm" or "ngược" forms as −1.
        /// </summary>
        public static bool TryParseDir(string s, out int dir)
        {
            dir = 0;
            string k = Key(s);
            if (k.Length == 0 || k == "tu dong" || k == "auto") return true;
            if (k.StartsWith("tang", StringComparison.Ordinal) || k.StartsWith("thuan", StringComparison.Ordinal)
                || k == "+" || k == "+1" || k == "1" || k == "up") { dir = 1; return true; }
            if (k.StartsWith("giam", StringComparison.Ordinal) || k.StartsWith("nguoc", StringComparison.Ordinal)
                || k == "-" || k == "-1" || k == "down") { dir = -1; return true; }
            return false;
        }

        /// <summary>Số không âm tùy ý; rỗng/"tự động" = mặc định (0).</summary>
        public static bool TryParseOpt(string s, out double v)
        {
            v = 0;
            string k = Key(s);
            if (k.Length == 0 || k == "tu dong" || k == "auto") return true;
            // The raw string, not the normalized key, goes to RoadNum.TryParse, and negative
            // numbers fail.
            return RoadNum.TryParse(s, out v) && v >= 0;
        }

        /// <summary>
        /// Zero and negative values print as empty, which TryParseOpt reads back as 0; for example
        /// 1.23456 prints as "1.235".
        /// </summary>
        public static string Num(double v) { return v > 0 ? v.ToString("0.###", CultureInfo.InvariantCulture) : ""; }

        /// <summary>Chuẩn hóa chữ để so khớp: thường, bỏ dấu, đ → d, gộp khoảng trắng.</summary>
        public static string Key(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // đ is replaced after lowercasing, so Đ and đ both become d; NFD does not split đ into
            // d plus a mark. NFD then separates other letters from their accents, and the loop
            // drops the accents. Example: "  Bên   Phải " becomes "ben phai".
            string f = s.Trim().ToLowerInvariant().Replace('đ', 'd').Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(f.Length);
            bool space = false;
            foreach (char ch in f)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsWhiteSpace(ch))
                {
                    // A whitespace run collapses to one space, and none is added at the start.
                    if (!space && sb.Length > 0) sb.Append(' ');
                    space = true;
                }
                else
                {
                    space = false;
                    sb.Append(ch);
                }
            }
            return sb.ToString().TrimEnd();
        }

        // --- bảng tính -----------------------------------------------------------

        public static readonly string[] Header = new[]
        {
            "STT", "Lý trình", "Bên", "Chiều xe", "Mã biển", "Tên biển",
            "Cách tim (m)", "Kích thước (m)", "Cao (m)", "Ghi chú"
        };

        private enum Col { Station, Side, Dir, Code, Name, Offset, Size, Height, Note, Index }

        /// <summary>
        /// Each header cell takes the first key that matches, so order matters. "chieu cao" comes
        /// before "chieu" so that "Chiều cao (m)" maps to height, while "Chiều xe" still reaches
        /// direction.
        /// </summary>
        private static readonly KeyValuePair<string, Col>[] HeadKeys =
        {
            new KeyValuePair<string, Col>("stt", Col.Index),
            new KeyValuePair<string, Col>("tt", Col.Index),
            new KeyValuePair<string, Col>("no", Col.Index),
            new KeyValuePair<string, Col>("ly trinh", Col.Station),
            new KeyValuePair<string, Col>("km", Col.Station),
            new KeyValuePair<string, Col>("station", Col.Station),
            new KeyValuePair<string, Col>("chieu cao", Col.Height),
            new KeyValuePair<string, Col>("cao", Col.Height),
            new KeyValuePair<string, Col>("height", Col.Height),
            new KeyValuePair<string, Col>("chieu", Col.Dir),
            new KeyValuePair<string, Col>("huong", Col.Dir),
            new KeyValuePair<string, Col>("direction", Col.Dir),
            new KeyValuePair<string, Col>("ben", Col.Side),
            new KeyValuePair<string, Col>("phia", Col.Side),
            new KeyValuePair<string, Col>("vi tri", Col.Side),
            new KeyValuePair<string, Col>("side", Col.Side),
            new KeyValuePair<string, Col>("ma", Col.Code),
            new KeyValuePair<string, Col>("so hieu", Col.Code),
            new KeyValuePair<string, Col>("ky hieu", Col.Code),
            new KeyValuePair<string, Col>("code", Col.Code),
            new KeyValuePair<string, Col>("loai bien", Col.Code),
            new KeyValuePair<string, Col>("ten", Col.Name),
            new KeyValuePair<string, Col>("name", Col.Name),
            new KeyValuePair<string, Col>("cach tim", Col.Offset),
            new KeyValuePair<string, Col>("khoang cach", Col.Offset),
            new KeyValuePair<string, Col>("offset", Col.Offset),
            new KeyValuePair<string, Col>("kich thuoc", Col.Size),
            new KeyValuePair<string, Col>("kt", Col.Size),
            new KeyValuePair<string, Col>("size", Col.Size),
            new KeyValuePair<string, Col>("ghi chu", Col.Note),
            new KeyValuePair<string, Col>("note", Col.Note),
        };

        /// <summary>
        /// A column maps to at most one Col, by an exact key or a key followed by a space or "(".
        /// For example, "Mã biển" becomes "ma bien" and matches "ma ", while "mat" would not match.
        /// When the Col is already taken, the later column is ignored, so the leftmost column wins.
        /// </summary>
        private static Dictionary<Col, int> MapHeader(IList<string> cells)
        {
            var map = new Dictionary<Col, int>();
            for (int c = 0; c < cells.Count; c++)
            {
                string h = Key(cells[c]);
                if (h.Length == 0) continue;
                foreach (KeyValuePair<string, Col> kv in HeadKeys)
                {
                    if (h != kv.Key && !h.StartsWith(kv.Key + " ", StringComparison.Ordinal)
                        && !h.StartsWith(kv.Key + "(", StringComparison.Ordinal)) continue;
                    if (map.ContainsKey(kv.Value)) break;
                    map[kv.Value] = c;
                    break;
                }
            }
            return map;
        }

        public static List<SignRow> Parse(IList<IList<string>> table, List<string> errors)
        {
            var rows = new List<SignRow>();
            if (table == null || table.Count == 0) return rows;

            int start = -1;
            Dictionary<Col, int> map = null;
            // Only the first 15 rows are searched for a header, and it must name both the station
            // and code columns; any rows above it are skipped.
            for (int r = 0; r < Math.Min(15, table.Count); r++)
            {
                Dictionary<Col, int> m = MapHeader(table[r]);
                if (!m.ContainsKey(Col.Station) || !m.ContainsKey(Col.Code)) continue;
                start = r;
                map = m;
                break;
            }
            // Without a header, columns follow Header's order and start stays −1, so data begins
            // at the first row.
            if (map == null)
            {
                map = new Dictionary<Col, int>();
                Col[] order = { Col.Index, Col.Station, Col.Side, Col.Dir, Col.Code, Col.Name,
                    Col.Offset, Col.Size, Col.Height, Col.Note };
                for (int i = 0; i < order.Length; i++) map[order[i]] = i;
            }

            // Missing columns and short rows read as empty text.
            string Cell(IList<string> cells, Col c)
            {
                int idx;
                if (!map.TryGetValue(c, out idx) || idx >= cells.Count) return "";
                return (cells[idx] ?? "").Trim();
            }

            for (int r = start + 1; r < table.Count; r++)
            {
                IList<string> cells = table[r];
                if (cells == null || cells.All(string.IsNullOrWhiteSpace)) continue;
                string station = Cell(cells, Col.Station);
                string code = Cell(cells, Col.Code);
                // Messages use the 1-based row number of the source table.
                int line = r + 1;
                // Rows with neither station nor code are dropped silently; a row with only one of
                // them is reported.
                if (station.Length == 0 && code.Length == 0) continue;
                double s;
                if (!Alignment.TryParseKm(station, out s))
                {
                    errors?.Add("Hàng " + line + ": lý trình \"" + station + "\" không đọc được.");
                    continue;
                }
                if (code.Length == 0)
                {
                    errors?.Add("Hàng " + line + ": thiếu mã biển.");
                    continue;
                }

                var row = new SignRow
                {
                    Station = s,
                    Code = code,
                    Name = Cell(cells, Col.Name),
                    Note = Cell(cells, Col.Note)
                };
                // Checks stop at the first bad field, so a rejected row yields one message and is
                // not added. When errors is null, bad rows are just skipped.
                string bad = null;
                if (!TryParseSide(Cell(cells, Col.Side), out row.Side)) bad = "bên \"" + Cell(cells, Col.Side) + "\" (Trái / Phải)";
                else if (!TryParseDir(Cell(cells, Col.Dir), out row.Dir)) bad = "chiều xe \"" + Cell(cells, Col.Dir) + "\" (Tăng LT / Giảm LT)";
                else if (!TryParseOpt(Cell(cells, Col.Offset), out row.Offset)) bad = "cách tim \"" + Cell(cells, Col.Offset) + "\"";
                else if (!TryParseOpt(Cell(cells, Col.Size), out row.Size)) bad = "kích thước \"" + Cell(cells, Col.Size) + "\"";
                else if (!TryParseOpt(Cell(cells, Col.Height), out row.Height)) bad = "chiều cao \"" + Cell(cells, Col.Height) + "\"";
                if (bad != null)
                {
                    errors?.Add("Hàng " + line + ": " + bad + " không hợp lệ.");
                    continue;
                }
                rows.Add(row);
            }
            return rows;
        }

        public static List<string[]> ToTable(IList<SignRow> rows, Qc41Catalog c, Func<double, string> label)
        {
            // Header is cloned, so callers editing the returned table cannot change the shared
            // array.
            var t = new List<string[]> { (string[])Header.Clone() };
            for (int i = 0; i < rows.Count; i++)
            {
                SignRow r = rows[i];
                // Side is always written resolved, so an automatic side appears as explicit text,
                // while an automatic Dir stays blank. On reparse, the blank Dir resolves from that
                // side back to the same direction.
                t.Add(new[]
                {
                    (i + 1).ToString(CultureInfo.InvariantCulture),
                    label(r.Station),
                    SideText(ResolveSide(r)),
                    r.Dir == 0 ? "" : DirText(r.Dir),
                    r.Code,
                    NameOf(r, c),
                    Num(r.Offset),
                    Num(r.Size),
                    Num(r.Height),
                    r.Note ?? ""
                });
            }
            return t;
        }

        /// <summary>
        /// Returns demonstration rows at distances from s0; the last row shows an explicit side
        /// against its direction, with offset, size and height overrides.
        /// </summary>
        public static List<SignRow> Sample(double s0)
        {
            return new List<SignRow>
            {
                new SignRow { Station = s0, Side = -1, Code = "W.201a", Note = "Trước đường cong trái" },
                new SignRow { Station = s0 + 250, Side = 1, Code = "W.201b", Note = "Chiều ngược lại" },
                new SignRow { Station = s0 + 300, Side = -1, Code = "P.127", Note = "Hạn chế 50 km/h" },
                new SignRow { Station = s0 + 600, Side = -1, Code = "DP.134" },
                new SignRow { Station = s0 + 700, Side = 1, Dir = 1, Code = "I.408", Offset = 6, Size = 0.9, Height = 2, Note = "Đặt bên trái cho chiều tăng (đường một chiều)" }
            };
        }

        /// <summary>
        /// Returns null when the row passes, otherwise the problems joined by "; ". A blank code
        /// stops the checks early, and the station must lie within [s0, s1] with 1e-6 tolerance.
        /// </summary>
        public static string Check(SignRow r, Qc41Catalog c, double s0, double s1)
        {
            if (string.IsNullOrWhiteSpace(r.Code)) return "Thiếu mã biển";
            var bad = new List<string>();
            if (c.Sign(r.Code) == null) bad.Add("Mã " + r.Code + " chưa có trong catalog (ký hiệu hình tròn)");
            if (r.Station < s0 - 1e-6 || r.Station > s1 + 1e-6) bad.Add("Lý trình ngoài phạm vi tim");
            return bad.Count == 0 ? null : string.Join("; ", bad);
        }
    }
}
