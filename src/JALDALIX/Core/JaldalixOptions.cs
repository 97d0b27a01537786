using System;
using System.Collections.Generic;
using MIVELIA.Road;

namespace JALDALIX.Core
{
    /// <summary>Thiết lập ghi lý trình, rải cọc và duỗi thẳng.</summary>
    public sealed class JaldalixOptions
    {
        /// <summary>
        /// Defaults used for a fresh options object. Normalize applies the lower bounds.
        /// </summary>
        public double TextHeight = 1;
        public double ArrowScale = 10;
        public double Offset;
        public int Decimals = 2;
        public bool UseLayer = true;
        public bool ArrowLeader = true;
        public string FeatureName = "";
        public double DetailStep = 20;
        public bool MarkKm = true;
        public bool MarkH = true;
        public bool MarkCurve = true;
        public bool MarkVertex = true;
        public double TickHalf = 2;

        public double UnfoldLeft = 30;
        public double UnfoldRight = 30;
        public double UnfoldKS = 1;
        public double UnfoldKO = 1;
        public double UnfoldStep = 1;
        public bool UnfoldVertical;

        /// <summary>
        /// For example, scale 10 and height 2.5 give 25. A scale below 1 counts as 1, and the
        /// height is floored at 0.0001.
        /// </summary>
        public double ArrowLength { get { return Math.Max(1, ArrowScale) * Math.Max(0.0001, TextHeight); } }
        /// <summary>
        /// Clamped to 0..5, the same range as the decimals combo.
        /// </summary>
        public int ProperDecimals { get { return Math.Min(5, Math.Max(0, Decimals)); } }
        public string Precision { get { return MIVELIA.Road.Alignment.PrecisionOf(ProperDecimals); } }
        public string Label(double station) { return MIVELIA.Road.Alignment.FormatKm(station, Precision); }

        /// <summary>
        /// A shallow copy is enough because every field is a value type or a string.
        /// </summary>
        public JaldalixOptions Clone() { return (JaldalixOptions)MemberwiseClone(); }
        /// <summary>
        /// Changes this object in place and returns it for chaining. Offset and UnfoldVertical are
        /// kept as given, so a negative offset stays.
        /// </summary>
        public JaldalixOptions Normalize()
        {
            TextHeight = Math.Max(0.0001, TextHeight);
            ArrowScale = Math.Max(1, ArrowScale);
            Decimals = ProperDecimals;
            DetailStep = Math.Max(0, DetailStep);
            TickHalf = Math.Max(0, TickHalf);
            UnfoldLeft = Math.Max(0, UnfoldLeft);
            UnfoldRight = Math.Max(0, UnfoldRight);
            // Zero or negative scale factors are reset to 1, not clamped to a small positive
            // value.
            if (UnfoldKS <= 0) UnfoldKS = 1;
            if (UnfoldKO <= 0) UnfoldKO = 1;
            UnfoldStep = Math.Max(0.05, UnfoldStep);
            if (FeatureName == null) FeatureName = "";
            return this;
        }
    }

    /// <summary>Kết quả một lần ghi lý trình: chân đường vuông góc trên tim (<see cref="Foot"/>),
    ///     điểm mũi tên (<see cref="Target"/>, nằm trên cạnh khi có) và lý trình / offset của
    ///     chân. Hướng từ <see cref="Foot"/> tới <see cref="Target"/> luôn là pháp tuyến
    ///     của tim.</summary>
    public struct DimResult
    {
        public MIVELIA.Road.V2 Foot;
        public MIVELIA.Road.V2 Target;
        public double Station;
        public double Offset;
        public bool OnEdge;

        public double Length { get { return Foot.DistTo(Target); } }
    }

    /// <summary>Máy lõi <c>JALDALIX</c>: chiếu điểm lên tim, tính lý trình theo chân đường
    ///     vuông góc và, nếu có cạnh, dừng mũi tên tại giao của tia pháp tuyến với cạnh.
    ///     Khung bao của mỗi cạnh được tính sẵn để loại nhanh.</summary>
    public sealed class DimCore
    {
        private readonly Alignment al;
        private readonly List<Path2> edges;
        /// <summary>
        /// boxes[i] belongs to edges[i]. Both are appended together and empty edges skip both, so
        /// the indices always match.
        /// </summary>
        private readonly List<double[]> boxes = new List<double[]>();

        /// <param name="alignment">tim tuyến đã dựng.</param>
        /// <param name="edgePaths">các cạnh trên cùng hệ toạ độ bản vẽ; bỏ qua cạnh rỗng.</param>
        public DimCore(Alignment alignment, IEnumerable<MIVELIA.Road.Path2> edgePaths = null)
        {
            al = alignment;
            edges = new List<Path2>();
            if (edgePaths != null)
                foreach (Path2 ep in edgePaths)
                {
                    if (ep == null || ep.IsEmpty) continue;
                    edges.Add(ep);
                    // Starts inverted so the first segment sets the real bounds.
                    double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                    foreach (MIVELIA.Road.Seg s in ep.Segs)
                    {
                        double minX, minY, maxX, maxY;
                        Path2.SegBox(s, out minX, out minY, out maxX, out maxY);
                        if (minX < x0) x0 = minX;
                        if (minY < y0) y0 = minY;
                        if (maxX > x1) x1 = maxX;
                        if (maxY > y1) y1 = maxY;
                    }
                    boxes.Add(new double[] { x0, y0, x1, y1 });
                }
        }

        public int EdgeCount { get { return edges.Count; } }

        /// <summary>Ghi lý trình vào điểm <paramref name="p"/>. Trả false khi điểm nằm trên tim.
        ///     Với mỗi cạnh, nếu tia pháp tuyến từ chân tới điểm cắt cạnh đúng một lần trong
        ///     đoạn đó thì điểm mũi tên đặt tại giao; nếu không, điểm mũi tên là chính
        ///     <paramref name="p"/>.</summary>
        public bool Dim(MIVELIA.Road.V2 p, out DimResult r)
        {
            PathHit h = al.Path.Project(p, false);
            // Target defaults to p. Station is arc length plus the start station, so S = 150 with
            // start 1000 gives 1150.
            r = new DimResult { Foot = h.Point, Target = p, Station = h.S + al.StartStation, Offset = h.Offset };
            double len = h.Point.DistTo(p);
            // Closer than 1e-3 units has no usable normal direction. The result still holds the
            // station and offset.
            if (len < 1e-3) return false;                   // điểm nằm trên tim

            if (edges.Count != 0)
            {
                // A unit vector, so intersection values are distances from the foot. len is
                // non-zero here.
                MIVELIA.Road.V2 u = (p - h.Point) * (1d / len); // hướng tia pháp tuyến
                // Box of the foot-to-p segment. Edges whose box misses it by more than 1e-9 are
                // skipped without intersecting.
                double qx0 = Math.Min(p.X, h.Point.X), qx1 = Math.Max(p.X, h.Point.X);
                double qy0 = Math.Min(p.Y, h.Point.Y), qy1 = Math.Max(p.Y, h.Point.Y);
                for (int i = 0; i < edges.Count; i++)
                {
                    double[] b = boxes[i];
                    if (b[0] > qx1 + 1e-9 || b[2] < qx0 - 1e-9 || b[1] > qy1 + 1e-9 || b[3] < qy0 - 1e-9)
                        continue;
                    int n = 0;
                    double tFirst = 0;
                    foreach (KeyValuePair<double, double> ix in edges[i].IntersectLine(h.Point, u, 0))
                    {
                        // Only hits between the foot and p count.
                        if (ix.Value < -1e-9 || ix.Value > len + 1e-9) continue;   // trước chân / vượt quá điểm
                        ++n;
                        tFirst = ix.Value;
                    }
                    // Zero or several hits leave this edge unused. The first edge in list order
                    // with one hit wins, not the nearest.
                    if (n == 1)
                    {
                        r.Target = h.Point + u * tFirst;
                        r.OnEdge = true;
                        break;
                    }
                }
            }
            return true;
        }
    }
}
