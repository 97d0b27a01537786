// Road core of MIVELIA.Road: plan paths of straight and arc segments (AutoCAD bulge convention).
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVELIA.Road
{
    /// <summary>Straight or arc segment from A to B; bulge = tan(sweep/4), positive = counter-clockwise.
    /// A bulge under 1e-9 or a zero chord gives a straight segment.</summary>
    public sealed class Seg
    {
        readonly double a0;   // angle of A seen from the centre

        public Seg(V2 a, V2 b, double bulge)
        {
            A = a; B = b;
            double d = a.DistTo(b);
            Length = d;
            if (Math.Abs(bulge) <= 1e-9 || d <= 1e-12) return;
            IsArc = true; Bulge = bulge;
            Sweep = 4 * Math.Atan(bulge);
            double r = d / (2 * Math.Sin(Sweep / 2));                     // signed
            Center = (a + b) * 0.5 + (b - a).Perp * (r * Math.Cos(Sweep / 2) / d);
            Radius = Math.Abs(r);
            Length = Radius * Math.Abs(Sweep);
            a0 = (a - Center).Angle;
        }

        public V2 A { get; }
        public V2 B { get; }
        public double Bulge { get; }
        public bool IsArc { get; }
        /// <summary>Signed sweep, positive = left turn.</summary>
        public double Sweep { get; }
        public V2 Center { get; }
        public double Radius { get; }
        public double Length { get; }

        /// <summary>Unit direction of travel at fraction t of the segment.</summary>
        public V2 Tangent(double t) => TangentAtLen(t * Length);

        internal V2 TangentAtLen(double u)
        {
            if (!IsArc) return (B - A).Unit;
            double sg = Math.Sign(Sweep);
            return V2.Polar(a0 + sg * u / Radius + sg * Math.PI / 2);
        }

        internal V2 PointAtLen(double u)
        {
            if (u <= 0) return A;
            if (u >= Length) return B;
            if (!IsArc) return A + (B - A) * (u / Length);
            return Center + V2.Polar(a0 + Math.Sign(Sweep) * u / Radius, Radius);
        }

        /// <summary>Fraction along the arc of the direction from the centre to p: 0..1 inside the sweep,
        /// below 0 or above 1 outside it (the missing part is split at its middle).</summary>
        internal double Frac(V2 p)
        {
            double t = Math.Abs(Sweep), f = Math.Sign(Sweep) * ((p - Center).Angle - a0);
            f %= 2 * Math.PI; if (f < 0) f += 2 * Math.PI;
            if (f > t + (2 * Math.PI - t) / 2) f -= 2 * Math.PI;
            return f / t;
        }

        /// <summary>Distance along the segment of the point nearest to p.</summary>
        internal double Nearest(V2 p)
        {
            if (Length <= 0) return 0;
            double f = IsArc ? Frac(p) : (p - A).Dot(B - A) / (Length * Length);
            return Math.Min(1, Math.Max(0, f)) * Length;
        }
    }

    /// <summary>Foot of a projection: point, distance along the path and signed offset (left positive).</summary>
    public struct PathHit
    {
        public V2 Point;
        public double S;
        public double Offset;
    }

    /// <summary>Chain of segments; distances s run from its start, 0..Length.</summary>
    public sealed class Path2
    {
        readonly List<Seg> segs;
        readonly double[] cum;   // cum[i] = distance at the start of segs[i]; cum[Count] = Length

        public Path2(IEnumerable<Seg> segments)
        {
            segs = segments.ToList();
            cum = new double[segs.Count + 1];
            for (int i = 0; i < segs.Count; i++) cum[i + 1] = cum[i] + segs[i].Length;
        }

        public static Path2 Line(V2 a, V2 b) => new Path2(new[] { new Seg(a, b, 0) });

        /// <summary>Segment i runs from pts[i] to pts[i+1] with bulges[i] (missing = 0); closed adds pts[n−1] → pts[0].</summary>
        public static Path2 FromVertices(IList<V2> pts, IList<double> bulges, bool closed)
        {
            var s = new List<Seg>();
            int n = pts.Count, m = n < 2 ? 0 : closed ? n : n - 1;
            for (int i = 0; i < m; i++)
                s.Add(new Seg(pts[i], pts[(i + 1) % n], bulges != null && i < bulges.Count ? bulges[i] : 0));
            return new Path2(s);
        }

        public IReadOnlyList<Seg> Segs => segs;
        public bool IsEmpty => segs.Count == 0;
        public V2 Start => segs[0].A;
        public V2 End => segs[segs.Count - 1].B;
        public double Length => cum[segs.Count];
        public double SegStart(int i) => cum[i];
        public double SegEnd(int i) => cum[i + 1];

        public Path2 Reversed() => new Path2(Enumerable.Reverse(segs).Select(s => new Seg(s.B, s.A, -s.Bulge)));

        /// <summary>Segment holding distance s (clamped to the path; zero-length segments are skipped,
        /// a vertex belongs to the outgoing segment) and the distance u inside it; −1 if none has length.</summary>
        int Locate(double s, out double u)
        {
            int k = -1;
            for (int i = 0; i < segs.Count; i++)
            {
                if (segs[i].Length <= 0) continue;
                k = i;
                if (s < cum[i + 1]) break;
            }
            u = k < 0 ? 0 : Math.Min(segs[k].Length, Math.Max(0, s - cum[k]));
            return k;
        }

        /// <summary>Unit tangent at s; beyond the ends the end tangent.</summary>
        public V2 TangentAt(double s)
        {
            int k = Locate(s, out double u);
            return k < 0 ? new V2() : segs[k].TangentAtLen(u);
        }

        /// <summary>Left unit normal at s.</summary>
        public V2 NormalAt(double s) => TangentAt(s).Perp;

        /// <summary>Point at s; beyond the ends it continues along the end tangents.</summary>
        internal V2 PointAt(double s)
        {
            if (s < 0) return Start + TangentAt(0) * s;
            if (s > Length) return End + TangentAt(Length) * (s - Length);
            int k = Locate(s, out double u);
            return k < 0 ? Start : segs[k].PointAtLen(u);
        }

        /// <summary>Nearest point (lowest S on ties). extend: the ends continue along their tangents,
        /// so S may fall below 0 or above Length; otherwise a point beyond an end gets that end.</summary>
        public PathHit Project(V2 p, bool extend)
        {
            var h = new PathHit();
            double best = double.MaxValue;
            V2 tan = new V2();
            for (int i = 0; i < segs.Count; i++)
            {
                double u = segs[i].Nearest(p);
                V2 q = segs[i].PointAtLen(u);
                double d = q.DistTo(p);
                if (d < best) { best = d; h.Point = q; h.S = cum[i] + u; tan = segs[i].TangentAtLen(u); }
            }
            if (extend && segs.Count > 0)
            {
                V2 t0 = TangentAt(0), t1 = TangentAt(Length);
                double a = (p - Start).Dot(t0), b = (p - End).Dot(t1);
                if (a < 0 && (Start + t0 * a).DistTo(p) < best) { h.Point = Start + t0 * a; h.S = a; tan = t0; best = h.Point.DistTo(p); }
                if (b > 0 && (End + t1 * b).DistTo(p) < best) { h.Point = End + t1 * b; h.S = Length + b; tan = t1; }
            }
            h.Offset = (tan.Cross(p - h.Point) < 0 ? -1 : 1) * h.Point.DistTo(p);
            return h;
        }

        /// <summary>Part between distances s0 and s1 (clamped to the path); trimmed arcs keep centre and radius.</summary>
        public Path2 Sub(double s0, double s1)
        {
            s0 = Math.Max(0, s0); s1 = Math.Min(Length, s1);
            var res = new List<Seg>();
            for (int i = 0; i < segs.Count; i++)
            {
                double lo = Math.Max(s0, cum[i]), hi = Math.Min(s1, cum[i + 1]);
                if (hi - lo <= 1e-12) continue;
                var s = segs[i];
                if (lo == cum[i] && hi == cum[i + 1]) { res.Add(s); continue; }
                double u0 = lo - cum[i], u1 = hi - cum[i];
                res.Add(new Seg(s.PointAtLen(u0), s.PointAtLen(u1), s.IsArc ? Math.Tan(s.Sweep * (u1 - u0) / s.Length / 4) : 0));
            }
            return new Path2(res);
        }

        /// <summary>Parallel path at signed distance d (left positive). Straight–straight corners are
        /// mitred; other breaks get a straight connector; an arc whose radius would vanish shrinks to its centre.</summary>
        public Path2 Offset(double d)
        {
            var res = new List<Seg>();
            foreach (var s in segs)
            {
                Seg o;
                if (!s.IsArc) { V2 n = (s.B - s.A).Unit.Perp * d; o = new Seg(s.A + n, s.B + n, 0); }
                else
                {
                    double r = s.Radius - Math.Sign(s.Bulge) * d, k = r / s.Radius;
                    o = r > 1e-9 ? new Seg(s.Center + (s.A - s.Center) * k, s.Center + (s.B - s.Center) * k, s.Bulge)
                                 : new Seg(s.Center, s.Center, 0);
                }
                if (res.Count > 0)
                {
                    Seg p = res[res.Count - 1];
                    if (!p.IsArc && !o.IsArc && p.Length > 0 && o.Length > 0 && p.B.DistTo(o.A) > 1e-9
                        && Geo.LineLine(p.A, p.B - p.A, o.A, o.B - o.A, out double a, out _))
                    {
                        V2 x = p.A + (p.B - p.A) * a;
                        res[res.Count - 1] = new Seg(p.A, x, 0);
                        o = new Seg(x, o.B, 0);
                    }
                    else if (p.B.DistTo(o.A) > 1e-9) res.Add(new Seg(p.B, o.A, 0));
                }
                res.Add(o);
            }
            return new Path2(res);
        }

        /// <summary>Start point, then each segment's end; arcs are split so that no piece turns more than arcStepRad.</summary>
        public List<V2> Sample(double arcStepRad)
        {
            var res = new List<V2>();
            if (IsEmpty) return res;
            res.Add(Start);
            foreach (var s in segs)
            {
                int n = s.IsArc ? Math.Max(1, (int)Math.Ceiling(Math.Abs(s.Sweep) / arcStepRad)) : 1;
                for (int k = 1; k < n; k++) res.Add(s.PointAtLen(s.Length * k / n));
                res.Add(s.B);
            }
            return res;
        }

        /// <summary>Crossings of the infinite line origin + dir·t with the path: Key = S on the path, Value = t.
        /// tol widens the segment ends (at least 1e-9); a crossing at a shared vertex is reported once.</summary>
        public IEnumerable<KeyValuePair<double, double>> IntersectLine(V2 origin, V2 dir, double tol)
        {
            double e = Math.Max(tol, 1e-9);
            var hits = new List<KeyValuePair<double, double>>();
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                if (s.Length <= 0) continue;
                if (!s.IsArc)
                {
                    V2 ab = s.B - s.A, w = s.A - origin;
                    double den = dir.Cross(ab);
                    if (Math.Abs(den) <= 1e-12 * dir.Length * s.Length) continue;
                    double t = w.Cross(ab) / den, u = w.Cross(dir) / den;
                    if (u * s.Length >= -e && (u - 1) * s.Length <= e) hits.Add(new KeyValuePair<double, double>(cum[i] + Math.Min(1, Math.Max(0, u)) * s.Length, t));
                }
                else
                {
                    V2 f = origin - s.Center;
                    double a = dir.Dot(dir), b = 2 * f.Dot(dir), c = f.Dot(f) - s.Radius * s.Radius, disc = b * b - 4 * a * c;
                    if (a <= 0 || disc < 0) continue;
                    double sq = Math.Sqrt(disc);
                    foreach (double t in sq > 0 ? new[] { (-b - sq) / (2 * a), (-b + sq) / (2 * a) } : new[] { -b / (2 * a) })
                    {
                        double fr = s.Frac(origin + dir * t);
                        if (fr * s.Length >= -e && (fr - 1) * s.Length <= e) hits.Add(new KeyValuePair<double, double>(cum[i] + Math.Min(1, Math.Max(0, fr)) * s.Length, t));
                    }
                }
            }
            hits.Sort((x, y) => x.Key.CompareTo(y.Key));
            var res = new List<KeyValuePair<double, double>>();
            foreach (var h in hits)
                if (res.Count == 0 || h.Key - res[res.Count - 1].Key > e) res.Add(h);
            // A closed path meets itself at S = 0 and S = Length.
            if (res.Count > 1 && Start.DistTo(End) <= 1e-9 && res[0].Key <= e && Length - res[res.Count - 1].Key <= e) res.RemoveAt(res.Count - 1);
            return res;
        }

        /// <summary>Bounding box of a segment, arcs with their axis extremes.</summary>
        public static void SegBox(Seg s, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = Math.Min(s.A.X, s.B.X); minY = Math.Min(s.A.Y, s.B.Y);
            maxX = Math.Max(s.A.X, s.B.X); maxY = Math.Max(s.A.Y, s.B.Y);
            if (!s.IsArc) return;
            for (int k = 0; k < 4; k++)
            {
                V2 q = s.Center + V2.Polar(k * Math.PI / 2, s.Radius);
                double f = s.Frac(q);
                if (f < 0 || f > 1) continue;
                minX = Math.Min(minX, q.X); minY = Math.Min(minY, q.Y);
                maxX = Math.Max(maxX, q.X); maxY = Math.Max(maxY, q.Y);
            }
        }
    }
}
