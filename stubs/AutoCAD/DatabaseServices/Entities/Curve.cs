// Stand-in for Autodesk.AutoCAD.DatabaseServices.Curve (AutoCAD .NET API): the base of the curve
// entities. Every curve is measured on its pieces (CurveSegment): parameters, distances, closest
// points, derivatives, area, extents and plan intersections. Not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public abstract class Curve : Entity
    {
        [NonSerialized] List<CurveSegment> segs;
        [NonSerialized] double[] cum;

        // The pieces in order, from the curve's own definition.
        internal abstract List<CurveSegment> BuildSegments();

        // Curves whose vertices are separate objects (Polyline2d, Polyline3d) rebuild every time.
        internal virtual bool CachesSegments => true;

        // Called by every geometry setter.
        internal void Changed() { segs = null; cum = null; }

        internal List<CurveSegment> Segments
        {
            get
            {
                if (segs == null || !CachesSegments)
                {
                    var s = BuildSegments();
                    var c = new double[s.Count + 1];
                    for (int i = 0; i < s.Count; i++) c[i + 1] = c[i] + s[i].Length;
                    segs = s; cum = c;
                }
                return segs;
            }
        }

        List<CurveSegment> Need()
        {
            var s = Segments;
            if (s.Count == 0) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.DegenerateGeometry, DxfName + " has no geometry");
            return s;
        }

        internal double TotalLength { get { Need(); return cum[cum.Length - 1]; } }

        // Parameter of the fraction f of piece i, and back. By default piece i runs from i to i + 1
        // (polylines); Line, Arc, Circle, Spline and Ellipse override.
        internal virtual double ParamOf(int i, double f) => i + f;
        internal virtual void Locate(double param, out int i, out double f)
        {
            i = (int)Math.Floor(param);
            if (i >= Segments.Count) i = Segments.Count - 1;
            if (i < 0) i = 0;
            f = param - i;
        }

        // The normal of the curve's plane (for the area).
        internal virtual Vector3d PlaneNormal => Vector3d.ZAxis;
        internal virtual bool IsClosedCurve => false;

        public virtual Point3d StartPoint
        {
            get => Need()[0].A;
            set => throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "StartPoint cannot be set on " + DxfName);
        }

        public virtual Point3d EndPoint
        {
            get { var s = Need(); return s[s.Count - 1].B; }
            set => throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "EndPoint cannot be set on " + DxfName);
        }

        public double StartParam { get { Need(); return ParamOf(0, 0); } }
        public double EndParam { get { var s = Need(); return ParamOf(s.Count - 1, 1); } }

        public bool Closed => IsClosedCurve;

        // Enclosed area of a closed curve in its plane; 0 for an open curve.
        public double Area
        {
            get
            {
                if (!IsClosedCurve || Segments.Count == 0) return 0;
                var cs = new Plane(Point3d.Origin, PlaneNormal).GetCoordinateSystem();
                double a = 0;
                foreach (var s in Segments)
                {
                    double ax = s.A.GetAsVector().DotProduct(cs.Xaxis), ay = s.A.GetAsVector().DotProduct(cs.Yaxis);
                    double bx = s.B.GetAsVector().DotProduct(cs.Xaxis), by = s.B.GetAsVector().DotProduct(cs.Yaxis);
                    a += (ax * by - bx * ay) / 2;
                    if (s.IsArc)
                    {
                        double sw = s.N.DotProduct(cs.Zaxis) < 0 ? -s.Sw : s.Sw, r = s.Radius;
                        a += r * r / 2 * (sw - Math.Sin(sw));
                    }
                }
                return Math.Abs(a);
            }
        }

        // Whether piece i may run on before its start / past its end when the curve is extended.
        internal virtual void Runs(int i, out bool e0, out bool e1)
        {
            e0 = !IsClosedCurve && i == 0;
            e1 = !IsClosedCurve && i == Segments.Count - 1;
        }

        void Nearest(Point3d p, bool extend, out int best, out double bf, out Point3d bq)
        {
            var s = Need();
            best = 0; bf = 0; bq = s[0].A;
            double bd = double.MaxValue;
            for (int i = 0; i < s.Count; i++)
            {
                bool e0 = false, e1 = false;
                if (extend) Runs(i, out e0, out e1);
                double f = s[i].Closest(p, e0, e1);
                var q = s[i].At(f);
                double d = q.DistanceTo(p);
                if (d < bd) { bd = d; best = i; bf = f; bq = q; }
            }
        }

        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            Nearest(givenPoint, extend, out _, out _, out Point3d q);
            return q;
        }

        void OnCurve(Point3d p, out int i, out double f)
        {
            Nearest(p, false, out i, out f, out Point3d q);
            if (q.DistanceTo(p) > EntityMath.Tol * Math.Max(1, Math.Max(TotalLength, p.GetAsVector().Length)))
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "Point is not on the curve");
        }

        void CheckParam(double param)
        {
            double p0 = StartParam, p1 = EndParam, tol = 1e-9 * Math.Max(1, Math.Abs(p1 - p0));
            if (double.IsNaN(param) || param < p0 - tol || param > p1 + tol)
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "Parameter out of range");
        }

        void AtDistance(double dist, out int i, out double f)
        {
            var s = Need();
            double total = cum[cum.Length - 1];
            if (double.IsNaN(dist) || dist < -1e-9 * Math.Max(1, total) || dist > total + 1e-9 * Math.Max(1, total))
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "Distance out of range");
            i = 0;
            while (i < s.Count - 1 && dist > cum[i + 1]) i++;
            double len = s[i].Length;
            f = len > 0 ? Math.Max(0, Math.Min(1, (dist - cum[i]) / len)) : 0;
        }

        public Point3d GetPointAtParameter(double value)
        {
            CheckParam(value);
            Locate(value, out int i, out double f);
            return Segments[i].At(f);
        }

        public double GetParameterAtPoint(Point3d point)
        {
            OnCurve(point, out int i, out double f);
            return ParamOf(i, f);
        }

        public double GetDistanceAtParameter(double value)
        {
            CheckParam(value);
            Locate(value, out int i, out double f);
            return cum[i] + Math.Max(0, Math.Min(1, f)) * Segments[i].Length;
        }

        public double GetParameterAtDistance(double dist)
        {
            AtDistance(dist, out int i, out double f);
            return ParamOf(i, f);
        }

        public Point3d GetPointAtDist(double value)
        {
            AtDistance(value, out int i, out double f);
            return Segments[i].At(f);
        }

        // d(point)/d(parameter) at the point on the curve.
        public Vector3d GetFirstDerivative(Point3d point)
        {
            OnCurve(point, out int i, out double f);
            double dp = ParamOf(i, 1) - ParamOf(i, 0);
            var s = Segments[i];
            return dp == 0 ? new Vector3d(0, 0, 0) : s.Tangent(f) * (s.Length / dp);
        }

        /// <summary>
        /// In this stub these five throw eNotApplicable on any curve that does not override them,
        /// whereas AutoCAD offsets, splits, extends, projects and reverses its standard curve
        /// types.
        /// </summary>
        public virtual DBObjectCollection GetOffsetCurves(double offsetDist) =>
            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "The stand-in does not offset " + DxfName);

        public virtual DBObjectCollection GetSplitCurves(DoubleCollection value) =>
            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "The stand-in does not split " + DxfName);

        public virtual void Extend(bool extendStart, Point3d toPoint) =>
            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "The stand-in does not extend " + DxfName);

        public virtual Curve GetOrthoProjectedCurve(Plane planeToProjectOn) =>
            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "The stand-in does not project " + DxfName);

        public virtual void ReverseCurve() =>
            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "The stand-in does not reverse " + DxfName);

        // Sorted parameters inside the curve, with its ends (open) or wrapped (closed).
        internal List<double> SplitParams(DoubleCollection value)
        {
            double p0 = StartParam, p1 = EndParam, tol = 1e-9 * Math.Max(1, p1 - p0);
            var ps = new List<double>();
            for (int k = 0; k < value.Count; k++)
            {
                double p = value[k];
                if (p < p0 - tol || p > p1 + tol) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "Split parameter out of range");
                ps.Add(Math.Max(p0, Math.Min(p1, p)));
            }
            ps.Sort();
            var r = new List<double>();
            if (!IsClosedCurve) r.Add(p0);
            foreach (var p in ps) if (r.Count == 0 || p - r[r.Count - 1] > tol) r.Add(p);
            if (!IsClosedCurve) { if (p1 - r[r.Count - 1] > tol) r.Add(p1); else r[r.Count - 1] = p1; }
            else if (r.Count > 0) r.Add(r[0] + (p1 - p0));
            return r;
        }

        // The pieces between two parameters (p1 may pass the end of a closed curve and wrap).
        internal List<CurveSegment> PiecesBetween(double p0, double p1)
        {
            var s = Need();
            double span = EndParam - StartParam;
            var list = new List<CurveSegment>();
            bool wrap = p1 > EndParam + 1e-9 * Math.Max(1, span);
            Locate(p0, out int i0, out double f0);
            double q1 = wrap ? p1 - span : p1;
            Locate(q1, out int i1, out double f1);
            if (!wrap)
            {
                for (int i = i0; i <= i1; i++)
                {
                    double a = i == i0 ? f0 : 0, b = i == i1 ? f1 : 1;
                    if (i == i1 && i1 > i0 && b <= 1e-12) continue;
                    list.Add(s[i].Part(a, b));
                }
                return list;
            }
            for (int i = i0; i < s.Count; i++) list.Add(s[i].Part(i == i0 ? f0 : 0, 1));
            for (int i = 0; i <= i1; i++) if (!(i == i1 && f1 <= 1e-12 && i > 0)) list.Add(s[i].Part(0, i == i1 ? f1 : 1));
            return list;
        }

        // Explode for the pieced curves: a Line or an Arc per piece, with this curve's properties.
        internal void ExplodeToPieces(DBObjectCollection entitySet)
        {
            foreach (var s in Need())
            {
                Curve c;
                if (!s.IsArc) c = new Line(s.A, s.B);
                else
                {
                    var cs = new Plane(s.C, s.N).GetCoordinateSystem();
                    double a0 = EntityMath.AngleIn(cs, s.A), a1 = EntityMath.AngleIn(cs, s.B);
                    c = s.Sw > 0 ? new Arc(s.C, s.N, s.Radius, a0, a1) : new Arc(s.C, s.N, s.Radius, a1, a0);
                }
                c.SetPropertiesFrom(this);
                entitySet.Add(c);
            }
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                if (Segments.Count == 0) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidExtents, DxfName + " has no geometry");
                var e = Extents3d.Empty;
                foreach (var s in Segments) s.AddTo(ref e);
                return e;
            }
        }

        internal override double DistanceTo(Point3d point)
        {
            if (Segments.Count == 0) return double.PositiveInfinity;
            var q = GetClosestPointTo(point, false);
            return Math.Sqrt((q.X - point.X) * (q.X - point.X) + (q.Y - point.Y) * (q.Y - point.Y));
        }

        /// <summary>
        /// This stub ignores both graphic-system markers, which AutoCAD uses to pick subentities,
        /// and it finds hits only between curve pieces.
        /// </summary>
        public override void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            // Any non-curve argument throws here, unlike AutoCAD, which intersects curves with
            // entities of other kinds too.
            if (!(entityPointer is Curve other))
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "The stand-in intersects curves only");
            bool extThis = intersectType == Intersect.ExtendThis || intersectType == Intersect.ExtendBoth;
            bool extOther = intersectType == Intersect.ExtendArgument || intersectType == Intersect.ExtendBoth;
            var hits = new List<Point3d>();
            var a = Need();
            var b = other.Need();
            for (int i = 0; i < a.Count; i++)
            {
                bool a0 = false, a1 = false;
                if (extThis) Runs(i, out a0, out a1);
                for (int j = 0; j < b.Count; j++)
                {
                    bool b0 = false, b1 = false;
                    if (extOther) other.Runs(j, out b0, out b1);
                    a[i].Intersect(a0, a1, b[j], b0, b1, hits);
                }
            }
            foreach (var p in hits) points.Add(p);
        }
    }
}
