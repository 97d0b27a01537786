// Stand-in for Autodesk.AutoCAD.DatabaseServices.Polyline (AutoCAD .NET API, the LWPOLYLINE): 2D
// vertices in the plane of its normal at its elevation, each with the bulge (tan of a quarter of
// the arc's turn, counter-clockwise about the normal when positive) and widths of the segment that
// starts there. Parameter k is vertex k. Also PolylineSegmentType. Not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Named by the plug-in (an alias) but not used: the kinds of polyline segment.
    public enum PolylineSegmentType { }

    [Serializable]
    public class Polyline : Curve
    {
        [Serializable]
        struct Vtx
        {
            public Point2d P;
            public double Bulge, StartWidth, EndWidth;
            public Vtx(Point2d p, double bulge, double sw, double ew) { P = p; Bulge = bulge; StartWidth = sw; EndWidth = ew; }
        }

        List<Vtx> verts = new List<Vtx>();
        bool closed;
        /// <summary>
        /// There is no public Elevation property here, unlike AutoCAD's Polyline. The value is set
        /// only through SetFrom, which takes it from the first point.
        /// </summary>
        double elevation;
        Vector3d normal = Vector3d.ZAxis;

        public Polyline() { }

        public int NumberOfVertices => verts.Count;
        /// <summary>
        /// This property is read-only here. AutoCAD's Polyline.Normal also has a setter.
        /// </summary>
        public Vector3d Normal => normal;
        public new bool Closed { get => closed; set { AssertWriteEnabled(); closed = value; Changed(); } }
        public double Length => TotalLengthOrZero;

        double TotalLengthOrZero => verts.Count < 2 ? 0 : TotalLength;

        // The common width of all segments; throws when they differ.
        public double ConstantWidth
        {
            get
            {
                if (verts.Count == 0) return 0;
                double w = verts[0].StartWidth;
                foreach (var v in verts)
                    if (v.StartWidth != w || v.EndWidth != w)
                        throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "The polyline's width is not constant");
                return w;
            }
            set
            {
                AssertWriteEnabled();
                for (int i = 0; i < verts.Count; i++) { var v = verts[i]; v.StartWidth = v.EndWidth = value; verts[i] = v; }
            }
        }

        void Check(int index, int count)
        {
            if (index < 0 || index >= count) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidIndex, "Vertex index out of range");
        }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            Check(index, verts.Count + 1);
            AssertWriteEnabled();
            verts.Insert(index, new Vtx(pt, bulge, startWidth, endWidth));
            Changed();
        }

        public void RemoveVertexAt(int index)
        {
            Check(index, verts.Count);
            AssertWriteEnabled();
            verts.RemoveAt(index);
            Changed();
        }

        public void SetPointAt(int index, Point2d pt)
        {
            Check(index, verts.Count);
            AssertWriteEnabled();
            var v = verts[index]; v.P = pt; verts[index] = v;
            Changed();
        }

        public double GetBulgeAt(int index) { Check(index, verts.Count); return verts[index].Bulge; }

        public Point3d GetPoint3dAt(int index) { Check(index, verts.Count); return ToWcs(verts[index].P); }

        CoordinateSystem3d Ocs => new Plane(Point3d.Origin, normal).GetCoordinateSystem();

        Point3d ToWcs(Point2d p)
        {
            var cs = Ocs;
            return Point3d.Origin + cs.Xaxis * p.X + cs.Yaxis * p.Y + normal * elevation;
        }

        Point2d ToOcs(Point3d p, CoordinateSystem3d cs) => new Point2d(p.GetAsVector().DotProduct(cs.Xaxis), p.GetAsVector().DotProduct(cs.Yaxis));

        internal override List<CurveSegment> BuildSegments()
        {
            var s = new List<CurveSegment>();
            int n = verts.Count;
            if (n == 1) s.Add(CurveSegment.Line(ToWcs(verts[0].P), ToWcs(verts[0].P)));
            int m = closed ? n : n - 1;
            for (int k = 0; k < m && n > 1; k++)
                s.Add(CurveSegment.Bulged(ToWcs(verts[k].P), ToWcs(verts[(k + 1) % n].P), verts[k].Bulge, normal));
            return s;
        }

        internal override bool IsClosedCurve => closed;
        internal override Vector3d PlaneNormal => normal;

        // Replaces the vertices by the 3D points (in the plane of the new normal).
        void SetFrom(IList<Point3d> pts, IList<double> bulges, Vector3d n)
        {
            normal = n.GetNormal();
            var cs = Ocs;
            elevation = pts.Count > 0 ? pts[0].GetAsVector().DotProduct(normal) : 0;
            var nv = new List<Vtx>();
            for (int i = 0; i < pts.Count; i++)
            {
                var old = i < verts.Count ? verts[i] : new Vtx();
                nv.Add(new Vtx(ToOcs(pts[i], cs), bulges[i], old.StartWidth, old.EndWidth));
            }
            verts = nv;
            Changed();
        }

        // A mirror keeps the normal's image and turns the bulges round.
        public override void TransformBy(Matrix3d transform)
        {
            if (verts.Exists(v => v.Bulge != 0)) EntityMath.CheckUniform(transform, normal, "A polyline with arcs");
            AssertWriteEnabled();
            double h = EntityMath.Handedness(transform), k = EntityMath.PlaneScale(transform, normal);
            var pts = new List<Point3d>();
            var bs = new List<double>();
            for (int i = 0; i < verts.Count; i++) { pts.Add(GetPoint3dAt(i).TransformBy(transform)); bs.Add(verts[i].Bulge * h); }
            SetFrom(pts, bs, normal.TransformBy(transform));
            for (int i = 0; i < verts.Count; i++) { var v = verts[i]; v.StartWidth *= k; v.EndWidth *= k; verts[i] = v; }
        }

        Polyline FromSegments(List<CurveSegment> pieces, bool close)
        {
            var c = (Polyline)Clone();
            var pts = new List<Point3d>();
            var bs = new List<double>();
            foreach (var s in pieces) { pts.Add(s.A); bs.Add(s.Bulge); }
            if (!close && pieces.Count > 0) { pts.Add(pieces[pieces.Count - 1].B); bs.Add(0); }
            double w = 0;
            try { w = ConstantWidth; } catch (Autodesk.AutoCAD.Runtime.Exception) { }
            c.verts = new List<Vtx>();
            c.SetFrom(pts, bs, normal);
            for (int i = 0; i < c.verts.Count; i++) { var v = c.verts[i]; v.StartWidth = v.EndWidth = w; c.verts[i] = v; }
            c.closed = close;
            return c;
        }

        // Each segment moves sideways (right of its direction about the normal for d > 0); neighbours
        // are joined where their extensions meet. Empty when an arc would shrink to nothing.
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var r = new DBObjectCollection();
            var segs = Segments;
            if (verts.Count < 2) return r;
            var offs = new List<CurveSegment>();
            foreach (var s in segs) { var o = s.Offset(offsetDist, normal); if (o == null) return r; offs.Add(o); }
            int m = offs.Count;
            var pts = new List<Point3d>();
            if (!closed) pts.Add(offs[0].A);
            for (int k = closed ? 0 : 1; k < m; k++) pts.Add(Join(offs[(k - 1 + m) % m], offs[k]));
            if (!closed) pts.Add(offs[m - 1].B);
            var bs = new List<double>();
            for (int k = 0; k < pts.Count; k++)
            {
                if (k >= m || !offs[k].IsArc) { bs.Add(0); continue; }
                var o = offs[k];
                var e = pts[(k + 1) % pts.Count];
                var probe = CurveSegment.ArcFrom(pts[k], o.C, o.N, Math.Sign(o.Sw) * 2 * Math.PI * 0.999999);
                double t = probe.Closest(e, false, false) * Math.Abs(probe.Sw);
                bs.Add(Math.Sign(o.Sw) * Math.Tan(t / 4));
            }
            var c = (Polyline)Clone();
            c.SetFrom(pts, bs, normal);
            r.Add(c);
            return r;
        }

        static Point3d Join(CurveSegment a, CurveSegment b)
        {
            var hits = new List<Point3d>();
            a.Intersect(true, true, b, true, true, hits);
            Point3d best = a.B;
            double bd = double.MaxValue;
            foreach (var q in hits) { double d = q.DistanceTo(a.B) + q.DistanceTo(b.A); if (d < bd) { bd = d; best = q; } }
            return best;
        }

        public override DBObjectCollection GetSplitCurves(DoubleCollection value)
        {
            var ps = SplitParams(value);
            var r = new DBObjectCollection();
            for (int k = 0; k + 1 < ps.Count; k++) r.Add(FromSegments(PiecesBetween(ps[k], ps[k + 1]), false));
            return r;
        }

        // The first or last segment runs on to toPoint, which must lie on its extension.
        public override void Extend(bool extendStart, Point3d toPoint)
        {
            if (closed || verts.Count < 2) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "A closed polyline cannot be extended");
            var segs = Segments;
            var s = extendStart ? segs[0] : segs[segs.Count - 1];
            double f = s.Closest(toPoint, extendStart, !extendStart);
            if (s.At(f).DistanceTo(toPoint) > EntityMath.Tol * Math.Max(1, s.Length) || (extendStart ? f > 0 : f < 1))
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "The point is not on the polyline's extension");
            AssertWriteEnabled();
            int vi = extendStart ? 0 : verts.Count - 1, si = extendStart ? 0 : verts.Count - 2;
            var v = verts[vi]; v.P = ToOcs(toPoint, Ocs); verts[vi] = v;
            if (s.IsArc)
            {
                double sw = Math.Abs(s.Sw) * (extendStart ? 1 - f : f);
                var w = verts[si]; w.Bulge = Math.Sign(s.Sw) * Math.Tan(sw / 4); verts[si] = w;
            }
            Changed();
        }

        public override Curve GetOrthoProjectedCurve(Plane planeToProjectOn)
        {
            // AutoCAD projects a polyline onto any plane. This stub accepts only planes parallel
            // to the polyline: it keeps the vertices and bulges and moves only the elevation.
            if (Math.Abs(Math.Abs(normal.DotProduct(planeToProjectOn.Normal)) - 1) > 1e-9)
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "The stand-in projects polylines only onto parallel planes");
            var c = (Polyline)Clone();
            c.elevation = (planeToProjectOn.PointOnPlane - Point3d.Origin).DotProduct(normal);
            c.Changed();
            return c;
        }

        // The vertices run the other way; each segment keeps its arc with the bulge negated.
        public override void ReverseCurve()
        {
            AssertWriteEnabled();
            int n = verts.Count;
            var nv = new List<Vtx>();
            for (int i = 0; i < n; i++)
            {
                int seg = i < n - 1 ? n - 2 - i : n - 1;
                var from = verts[seg < 0 ? 0 : seg];
                bool has = i < n - 1 || closed;
                nv.Add(new Vtx(verts[n - 1 - i].P, has ? -from.Bulge : 0, has ? from.EndWidth : 0, has ? from.StartWidth : 0));
            }
            verts = nv;
            Changed();
        }

        // Takes over the vertices of a Polyline2d or of a flat Polyline3d.
        public void ConvertFrom(Entity entity, bool transferId)
        {
            // AutoCAD lets ConvertFrom take over the source entity's object id when transferId is
            // true, and this is often used to replace a 2D polyline in place. This stub refuses
            // that case, so callers must pass false and handle the source entity themselves.
            if (transferId) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "The stand-in converts without transferring the id");
            AssertWriteEnabled();
            var pts = new List<Point3d>();
            var bs = new List<double>();
            var widths = new List<Tuple<double, double>>();
            Vector3d n;
            if (entity is Polyline2d p2)
            {
                foreach (var v in p2.Vertices) { pts.Add(p2.VertexPosition(v)); bs.Add(v.Bulge); widths.Add(Tuple.Create(v.StartWidth, v.EndWidth)); }
                n = p2.Normal; closed = p2.Closed;
            }
            else if (entity is Polyline3d p3)
            {
                foreach (var v in p3.Vertices) { pts.Add(v.Position); bs.Add(0); widths.Add(Tuple.Create(0.0, 0.0)); }
                foreach (var p in pts)
                    if (Math.Abs(p.Z - pts[0].Z) > EntityMath.Tol * Math.Max(1, Math.Abs(pts[0].Z)))
                        throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "The 3D polyline is not flat");
                n = Vector3d.ZAxis; closed = p3.Closed;
            }
            else throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.WrongObjectType, "ConvertFrom takes a Polyline2d or Polyline3d");
            verts = new List<Vtx>();
            SetFrom(pts, bs, n);
            for (int i = 0; i < verts.Count; i++) { var v = verts[i]; v.StartWidth = widths[i].Item1; v.EndWidth = widths[i].Item2; verts[i] = v; }
            SetPropertiesFrom(entity);
        }

        public override void Explode(DBObjectCollection entitySet) => ExplodeToPieces(entitySet);

        internal override string DxfName => "LWPOLYLINE";
        internal override string Describe()
        {
            var sb = new StringBuilder();
            sb.Append(verts.Count).Append(" vertices").Append(closed ? " closed" : "").Append(':');
            for (int i = 0; i < verts.Count; i++)
            {
                sb.Append(' ').Append(EntityMath.F(GetPoint3dAt(i)));
                if (verts[i].Bulge != 0) sb.Append(" b=").Append(EntityMath.F(verts[i].Bulge));
            }
            if (normal.Z != 1) sb.Append(" normal ").Append(EntityMath.F(Point3d.Origin + normal));
            sb.Append(" length ").Append(EntityMath.F(Length));
            if (closed) sb.Append(" area ").Append(EntityMath.F(Area));
            return sb.ToString();
        }
    }
}
