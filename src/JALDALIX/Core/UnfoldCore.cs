using System;
using System.Collections.Generic;
using System.Linq;
using MIVELIA.Road;

namespace JALDALIX.Core
{
    /// <summary>
    /// Lõi THUẦN (không API CAD) của công cụ Trải tuyến. Phần CAD dịch kết quả
    /// hình học của lõi này thành đối tượng bản vẽ.
    /// </summary>
    public sealed class UnfoldCore
    {
        public readonly Alignment Al;
        public readonly StraightMap Map;
        public readonly double S1, S2;
        public readonly double WLeft, WRight;
        public readonly double Step;
        // Bounding box (mở rộng dải cắt) của đoạn lý trình đang trải — loại nhanh các pline/vùng
        // NGOÀI dải trước khi nhân mẫu + clip tốn kém.
        private double[] bandBox;

        public UnfoldCore(Alignment al, JaldalixOptions o, V2 basePoint, double? s1 = null, double? s2 = null)
        {
            Al = al;
            // The range is clamped to the alignment's stations, then swapped if reversed, so S1 <=
            // S2 always holds.
            S1 = Math.Max(al.StartStation, Math.Min(al.EndStation, s1 ?? al.StartStation));
            S2 = Math.Min(al.EndStation, Math.Max(al.StartStation, s2 ?? al.EndStation));
            if (S2 < S1) { var t = S1; S1 = S2; S2 = t; }
            WLeft = o.UnfoldLeft; WRight = o.UnfoldRight; Step = o.UnfoldStep;
            Map = new StraightMap
            {
                Base = basePoint, S0 = S1,
                KS = o.UnfoldKS, KO = o.UnfoldKO,
                Vertical = o.UnfoldVertical
            };
        }

        /// <summary>Nằm trong dải trải.</summary>
        public bool Inside(SO p) => p.S >= S1 - 1e-9 && p.S <= S2 + 1e-9 && p.O <= WLeft + 1e-9 && p.O >= -WRight - 1e-9;

        /// <summary>
        /// Trải một polyline 2D thường: đo lý trình từng đỉnh trên tuyến,
        /// cắt theo dải — trả về các chuỗi điểm trong bản vẽ trải.
        /// </summary>
        public List<List<V2>> Curve(IList<V2> pts, bool closed)
        {
            var result = new List<List<V2>>();
            // Fewer than 2 points, or a bounding box that misses the band, returns an empty list
            // without unfolding anything.
            if (pts == null || pts.Count < 2 || !NearBand(pts)) return result;
            // Chains are clipped in station and offset, with right offsets negative and left
            // positive. Fragments under 2 points are dropped.
            foreach (var chain in Unfold.Polyline(Al, pts, closed, Step, 3))
                foreach (var cl in Unfold.ClipPolyline(chain, S1, S2, -WRight, WLeft))
                    if (cl.Count >= 2) result.Add(cl.Select(Map.ToXY).ToList());
            return result;
        }

        /// <summary>
        /// Trải vùng kín: vòng biên → đa giác trong bản vẽ trải (cắt theo dải).
        /// Trả null nếu suy biến. <paramref name="jumps"/> = số lần nhảy do Unfold.Ring báo về.
        /// </summary>
        public List<V2> Region(IList<V2> ring, out int jumps)
        {
            // Set before the early return so the out value is defined on every null result.
            jumps = 0;
            if (ring == null || ring.Count < 3 || !NearBand(ring)) return null;
            var raw = Unfold.Ring(Al, ring, Step, out jumps, 3);
            var poly = Unfold.ClipPolygon(raw, S1, S2, -WRight, WLeft);
            // Degenerate results return null: fewer than 3 points, or a near-zero area by absolute
            // value, so either winding is accepted.
            if (poly == null || poly.Count < 3 || Math.Abs(Unfold.Area(poly)) < 1e-9) return null;
            return poly.Select(Map.ToXY).ToList();
        }

        /// <summary>Đặt một khối lên bản vẽ trải: từ điểm và góc trên bình đồ.</summary>
        public bool Place(V2 p, double planAngle, out V2 at, out double rotation, out SO so)
        {
            bool far;
            so = Unfold.Point(Al, p, out far);
            at = new V2(); rotation = 0;
            // On failure, at and rotation stay at their defaults, while so still holds the
            // measured point.
            if (far || !Inside(so)) return false;
            at = Map.ToXY(so);
            rotation = Unfold.Rotation(Al, so.S, planAngle, Map);
            return true;
        }

        /// <summary>Bbox của các điểm có chạm dải trải không. Bbox của đoạn tuyến được tính
        /// một lần và nới thêm max(WLeft, WRight) để không bỏ sót mảnh nào cắt dải.</summary>
        private bool NearBand(IList<V2> pts)
        {
            // Computed once on first use. S1, S2 and the widths are readonly, so the box never
            // goes stale.
            if (bandBox == null)
            {
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                // Sub takes distances from the alignment start, e.g. StartStation 1000 and S1 1200
                // give 200.
                foreach (var seg in Al.Path.Sub(S1 - Al.StartStation, S2 - Al.StartStation).Segs)
                {
                    Path2.SegBox(seg, out double a, out double b, out double c, out double d);
                    if (a < x0) x0 = a; if (b < y0) y0 = b; if (c > x1) x1 = c; if (d > y1) y1 = d;
                }
                // This only tests box overlap, so it may pass pieces that still miss the band.
                // Clipping does the exact cut.
                double outer = Math.Max(WLeft, WRight) + 1e-6;
                bandBox = new[] { x0 - outer, y0 - outer, x1 + outer, y1 + outer };
            }
            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
            foreach (var p in pts)
            {
                if (p.X < minx) minx = p.X; if (p.Y < miny) miny = p.Y;
                if (p.X > maxx) maxx = p.X; if (p.Y > maxy) maxy = p.Y;
            }
            // Boxes that only touch at an edge still count as near.
            return !(minx > bandBox[2] || maxx < bandBox[0] || miny > bandBox[3] || maxy < bandBox[1]);
        }

        // ---- Khung + vạch lý trình của bản vẽ trải ----------------------------------

        /// <summary>Trục và 4 cạnh khung hình chữ nhật của dải trải (mỗi đường là 1 polyline 2 điểm).</summary>
        public List<List<V2>> FrameLines()
        {
            return new List<List<V2>>
            {
                new List<V2> { Map.ToXY(S1, 0), Map.ToXY(S2, 0) },           // trục
                new List<V2> { Map.ToXY(S1, WLeft), Map.ToXY(S2, WLeft) },   // mép trái
                new List<V2> { Map.ToXY(S1, -WRight), Map.ToXY(S2, -WRight) },// mép phải
                new List<V2> { Map.ToXY(S1, WLeft), Map.ToXY(S1, -WRight) }, // đầu
                new List<V2> { Map.ToXY(S2, WLeft), Map.ToXY(S2, -WRight) }  // cuối
            };
        }

        /// <summary>Vạch lý trình lấy từ các StationMark, nhãn đặt ngoài mép phải của dải.</summary>
        public void Ticks(IEnumerable<StationMark> marks, JaldalixOptions o, double tick, double textHeight,
                          List<List<V2>> lines, List<UnfoldLabel> labels)
        {
            // Nhãn dựng theo trục OX của bản vẽ trải: góc chữ = góc trục + 90°.
            double textAngle = Geo.NormPi(Map.AxisAngle + Math.PI / 2);
            foreach (var m in marks)
            {
                // Marks outside S1..S2, within a 1e-9 tolerance, get no tick or label.
                if (m.Station < S1 - 1e-9 || m.Station > S2 + 1e-9) continue;
                // Tick and label offsets are divided by KO, e.g. tick 2 with KO 0.5 marks offsets
                // ±4.
                lines.Add(new List<V2> { Map.ToXY(m.Station, tick / Map.KO), Map.ToXY(m.Station, -tick / Map.KO) });
                string text = string.IsNullOrEmpty(m.Name) ? o.Label(m.Station) : m.Name + " " + o.Label(m.Station);
                // The label sits half a text height beyond the right edge (-WRight).
                labels.Add(new UnfoldLabel
                {
                    At = Map.ToXY(m.Station, -WRight - 0.5 * textHeight / Map.KO),
                    Rotation = textAngle, Text = text, Align = -1
                });
            }
        }
    }
}
