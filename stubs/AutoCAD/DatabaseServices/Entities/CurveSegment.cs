// Stand-in helper for the curve entities of Autodesk.AutoCAD.DatabaseServices (AutoCAD .NET API):
// the straight and circular pieces that Line, Arc, Circle, the polylines, Spline, Ellipse, Leader
// and hatch loops are measured, picked, intersected and drawn with. Internal. Not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // A straight piece A→B, or (Sw != 0) a circular arc that starts at A, turns about the centre C
    // by the signed sweep Sw (counter-clockwise about N when positive) and ends at B.
    [Serializable]
    internal sealed class CurveSegment
    {
        public readonly Point3d A, B, C;
        public readonly Vector3d N;
        public readonly double Sw;

        CurveSegment(Point3d a, Point3d b, Point3d c, Vector3d n, double sw) { A = a; B = b; C = c; N = n; Sw = sw; }

        public static CurveSegment Line(Point3d a, Point3d b) => new CurveSegment(a, b, a, Vector3d.ZAxis, 0);

        // The polyline piece from a to b with bulge tan(sweep/4), positive counter-clockwise about n.
        public static CurveSegment Bulged(Point3d a, Point3d b, double bulge, Vector3d n)
        {
            double c = a.DistanceTo(b);
            if (Math.Abs(bulge) < 1e-12 || c < 1e-12) return Line(a, b);
            var u = (b - a) / c;
            var left = n.CrossProduct(u);
            var mid = a + (b - a) / 2;
            var center = mid + left * (c / 2 * (1 - bulge * bulge) / (2 * bulge));
            return new CurveSegment(a, b, center, n, 4 * Math.Atan(bulge));
        }

        // The arc of the circle (center, n, r) from angle a0 to a1, measured counter-clockwise about n
        // from the plane's X axis (AutoCAD's arbitrary-axis rule); equal angles give the full circle.
        public static CurveSegment Arc(Point3d center, Vector3d n, double r, double a0, double a1)
        {
            double sw = EntityMath.Norm(a1 - a0);
            if (sw < 1e-12) sw = 2 * Math.PI;
            var cs = new Plane(center, n).GetCoordinateSystem();
            return new CurveSegment(EntityMath.OnCircle(cs, r, a0), EntityMath.OnCircle(cs, r, a0 + sw), center, cs.Zaxis, sw);
        }

        public static CurveSegment ArcFrom(Point3d a, Point3d center, Vector3d n, double sw) =>
            new CurveSegment(a, center + Rot(a - center, n, sw), center, n, sw);

        public bool IsArc => Sw != 0;
        public double Radius => IsArc ? (A - C).Length : 0;
        public double Length => IsArc ? Radius * Math.Abs(Sw) : A.DistanceTo(B);
        public double Bulge => IsArc ? Math.Tan(Sw / 4) : 0;

        static Vector3d Rot(Vector3d v, Vector3d n, double phi) => v * Math.Cos(phi) + n.CrossProduct(v) * Math.Sin(phi);

        // Point at the fraction f of the length (f outside [0, 1] runs on along the extension).
        public Point3d At(double f) => IsArc ? C + Rot(A - C, N, Sw * f) : A + (B - A) * f;

        // Unit tangent in the direction of travel.
        public Vector3d Tangent(double f)
        {
            if (!IsArc) return (B - A).GetNormal();
            var t = Rot(N.CrossProduct(A - C), N, Sw * f);
            return (Sw > 0 ? t : -t).GetNormal();
        }

        // Angle from A to q about C in the direction of travel, in [0, 2π).
        double Turn(Point3d q)
        {
            var v = A - C;
            var w = q - C;
            w = w - N * w.DotProduct(N);
            double phi = Math.Atan2(N.DotProduct(v.CrossProduct(w)), v.DotProduct(w));
            return EntityMath.Norm(Sw > 0 ? phi : -phi);
        }

        // Fraction of the nearest point to p; e0/e1 let the piece run on before its start / past its end
        // (an arc then runs on round its circle).
        public double Closest(Point3d p, bool e0, bool e1)
        {
            if (!IsArc)
            {
                var d = B - A;
                double l2 = d.DotProduct(d);
                if (l2 < 1e-24) return 0;
                double f = (p - A).DotProduct(d) / l2;
                if (!e0 && f < 0) f = 0;
                if (!e1 && f > 1) f = 1;
                return f;
            }
            var w = p - C;
            if ((w - N * w.DotProduct(N)).Length < 1e-12) return 0;
            double t = Turn(p), sw = Math.Abs(Sw);
            if (t <= sw) return t / sw;
            if (e0 && e1) return t / sw - 1 < (2 * Math.PI - t) / sw ? t / sw : (t - 2 * Math.PI) / sw;
            if (e1) return t / sw;
            if (e0) return (t - 2 * Math.PI) / sw;
            return p.DistanceTo(A) <= p.DistanceTo(B) ? 0 : 1;
        }

        public bool OnArc(Point3d q, double tol)
        {
            double t = Turn(q), sw = Math.Abs(Sw), r = Math.Max(Radius, 1e-12);
            return t <= sw + tol / r || t >= 2 * Math.PI - tol / r;
        }

        public void AddTo(ref Extents3d e)
        {
            e.AddPoint(A);
            e.AddPoint(B);
            if (!IsArc) return;
            double r = Radius;
            foreach (var axis in new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis })
            {
                var p = axis - N * axis.DotProduct(N);
                if (p.Length < 1e-12) continue;
                p = p.GetNormal() * r;
                if (OnArc(C + p, 0)) e.AddPoint(C + p);
                if (OnArc(C - p, 0)) e.AddPoint(C - p);
            }
        }

        public CurveSegment Part(double f0, double f1) =>
            IsArc ? new CurveSegment(At(f0), At(f1), C, N, Sw * (f1 - f0)) : Line(At(f0), At(f1));

        // The piece moved by m: an arc keeps its turn about the image of its plane (a mirror turns it
        // round, which the image normal shows).
        public CurveSegment TransformBy(Matrix3d m)
        {
            if (!IsArc) return Line(A.TransformBy(m), B.TransformBy(m));
            var v = A - C;
            var n = v.TransformBy(m).CrossProduct(N.CrossProduct(v).TransformBy(m)).GetNormal();
            return new CurveSegment(A.TransformBy(m), B.TransformBy(m), C.TransformBy(m), n, Sw);
        }

        // The piece moved sideways by d to the right of its direction (about n for a straight piece):
        // null when an arc would shrink to nothing.
        public CurveSegment Offset(double d, Vector3d n)
        {
            if (!IsArc)
            {
                var right = (B - A).GetNormal().CrossProduct(n) * d;
                return Line(A + right, B + right);
            }
            double r = Radius, r2 = Sw > 0 ? r + d : r - d;
            if (r2 <= 1e-12) return null;
            var k = r2 / r;
            return new CurveSegment(C + (A - C) * k, C + (B - C) * k, C, N, Sw);
        }

        // Plan (XY) intersections of this piece with t, each allowed to run on at its ends as flagged.
        public void Intersect(bool s0, bool s1, CurveSegment t, bool t0, bool t1, List<Point3d> hits)
        {
            const double tol = 1e-9;
            var found = new List<Point3d>();
            if (!IsArc && !t.IsArc)
            {
                double dx1 = B.X - A.X, dy1 = B.Y - A.Y, dx2 = t.B.X - t.A.X, dy2 = t.B.Y - t.A.Y;
                double den = dx1 * dy2 - dy1 * dx2;
                if (Math.Abs(den) <= 1e-12 * Math.Sqrt((dx1 * dx1 + dy1 * dy1) * (dx2 * dx2 + dy2 * dy2))) return;
                double ex = t.A.X - A.X, ey = t.A.Y - A.Y;
                double u = (ex * dy2 - ey * dx2) / den, v = (ex * dy1 - ey * dx1) / den;
                if (In(u, s0, s1, Length) && In(v, t0, t1, t.Length)) found.Add(At(u));
            }
            else if (!IsArc || !t.IsArc)
            {
                var ln = IsArc ? t : this;
                var ar = IsArc ? this : t;
                bool l0 = IsArc ? t0 : s0, l1 = IsArc ? t1 : s1, aext = IsArc ? (s0 || s1) : (t0 || t1);
                double dx = ln.B.X - ln.A.X, dy = ln.B.Y - ln.A.Y, fx = ln.A.X - ar.C.X, fy = ln.A.Y - ar.C.Y, r = ar.Radius;
                double a = dx * dx + dy * dy, b = 2 * (fx * dx + fy * dy), c = fx * fx + fy * fy - r * r;
                if (a < 1e-24) return;
                double disc = b * b - 4 * a * c;
                var us = new List<double>();
                if (Math.Abs(disc) <= 1e-12 * Math.Max(b * b, 4 * a * r * r)) us.Add(-b / (2 * a));
                else if (disc > 0) { double sq = Math.Sqrt(disc); us.Add((-b - sq) / (2 * a)); us.Add((-b + sq) / (2 * a)); }
                foreach (double u in us)
                {
                    if (!In(u, l0, l1, ln.Length)) continue;
                    var q = ln.At(u);
                    if (!aext && !ar.OnArc(new Point3d(q.X, q.Y, ar.C.Z), tol * Math.Max(1, r))) continue;
                    found.Add(IsArc ? new Point3d(q.X, q.Y, C.Z) : q);
                }
            }
            else
            {
                double dx = t.C.X - C.X, dy = t.C.Y - C.Y, d = Math.Sqrt(dx * dx + dy * dy), r1 = Radius, r2 = t.Radius;
                double scale = Math.Max(1, Math.Max(r1, r2));
                if (d < 1e-12 * scale || d > r1 + r2 + tol * scale || d < Math.Abs(r1 - r2) - tol * scale) return;
                double a = (r1 * r1 - r2 * r2 + d * d) / (2 * d), h = Math.Sqrt(Math.Max(0, r1 * r1 - a * a));
                double mx = C.X + a * dx / d, my = C.Y + a * dy / d;
                var cands = new List<Point3d> { new Point3d(mx - h * dy / d, my + h * dx / d, C.Z) };
                if (h > tol * scale) cands.Add(new Point3d(mx + h * dy / d, my - h * dx / d, C.Z));
                foreach (var q in cands)
                    if ((s0 || s1 || OnArc(q, tol * scale)) && (t0 || t1 || t.OnArc(new Point3d(q.X, q.Y, t.C.Z), tol * scale)))
                        found.Add(q);
            }
            foreach (var q in found) EntityMath.AddDistinct(hits, q);
        }

        static bool In(double u, bool e0, bool e1, double len)
        {
            double tol = 1e-9 * Math.Max(1, len) / Math.Max(len, 1e-12);
            return (e0 || u >= -tol) && (e1 || u <= 1 + tol);
        }
    }

    // Shared arithmetic of the entity stand-ins. Internal.
    internal static class EntityMath
    {
        public const double Tol = 1e-7;

        // Angle wrapped into [0, 2π).
        public static double Norm(double a)
        {
            a %= 2 * Math.PI;
            if (a < 0) a += 2 * Math.PI;
            return a >= 2 * Math.PI ? 0 : a;
        }

        public static Point3d OnCircle(CoordinateSystem3d cs, double r, double a) =>
            cs.Origin + cs.Xaxis * (r * Math.Cos(a)) + cs.Yaxis * (r * Math.Sin(a));

        // Angle of p about the plane's origin, from its X axis, in [0, 2π).
        public static double AngleIn(CoordinateSystem3d cs, Point3d p)
        {
            var v = p - cs.Origin;
            return Norm(Math.Atan2(v.DotProduct(cs.Yaxis), v.DotProduct(cs.Xaxis)));
        }

        public static void AddDistinct(List<Point3d> pts, Point3d q)
        {
            foreach (var p in pts) if (p.DistanceTo(q) <= 1e-9 * Math.Max(1, q.GetAsVector().Length)) return;
            pts.Add(q);
        }

        // Sign of the determinant of the matrix's 3x3 part: negative for a mirror.
        public static double Handedness(Matrix3d m)
        {
            var cs = m.CoordinateSystem3d;
            return cs.Xaxis.CrossProduct(cs.Yaxis).DotProduct(cs.Zaxis) < 0 ? -1 : 1;
        }

        // Circular pieces stay circular only under a transform that scales the plane evenly.
        public static void CheckUniform(Matrix3d m, Vector3d n, string what)
        {
            var cs = new Plane(Point3d.Origin, n).GetCoordinateSystem();
            Vector3d x = cs.Xaxis.TransformBy(m), y = cs.Yaxis.TransformBy(m);
            double lx = x.Length, ly = y.Length;
            if (Math.Abs(lx - ly) > 1e-9 * Math.Max(lx, ly) || Math.Abs(x.DotProduct(y)) > 1e-9 * lx * ly)
                throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotApplicable, what + " cannot be scaled non-uniformly");
        }

        // Length scale of the matrix in the plane with normal n (uniform scaling assumed).
        public static double PlaneScale(Matrix3d m, Vector3d n)
        {
            var x = new Plane(Point3d.Origin, n).GetCoordinateSystem().Xaxis;
            return x.TransformBy(m).Length;
        }

        // Orthogonal projection onto the plane.
        public static Point3d Project(Point3d p, Plane plane)
        {
            var n = plane.Normal;
            return p - n * (p - plane.PointOnPlane).DotProduct(n);
        }

        public static string F(double v) => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        public static string F(Point3d p) => "(" + F(p.X) + "," + F(p.Y) + (p.Z != 0 ? "," + F(p.Z) : "") + ")";
        public static string Deg(double rad) => F(rad * 180 / Math.PI) + "°";
    }
}
