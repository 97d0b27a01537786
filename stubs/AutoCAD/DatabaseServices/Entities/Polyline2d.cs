// Stand-in for Autodesk.AutoCAD.DatabaseServices.Polyline2d, Vertex2d and Poly2dType (AutoCAD .NET
// API): the old-style 2D polyline, whose vertices are separate objects that it owns and enumerates
// by ObjectId. Vertex positions are in the plane of the polyline's normal (its OCS) at its
// elevation; each vertex carries the bulge of the segment that starts there. Not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Only SimplePoly exists here, but AutoCAD's Poly2dType also names the fit-curve, quadratic
    /// spline-fit and cubic spline-fit kinds.
    /// </summary>
    public enum Poly2dType { SimplePoly = 0 }

    [Serializable]
    public class Vertex2d : Entity
    {
        Point3d position;
        double bulge;
        internal double StartWidth, EndWidth;

        /// <summary>
        /// The tangent argument is ignored and no tangent is kept, unlike AutoCAD's Vertex2d, which
        /// stores it in its Tangent property.
        /// </summary>
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent)
        {
            this.position = position; this.bulge = bulge; StartWidth = startWidth; EndWidth = endWidth;
        }

        public Point3d Position { get => position; set { AssertWriteEnabled(); position = value; } }
        /// <summary>
        /// Bulge can be set only from inside this library, and the widths are internal fields,
        /// whereas AutoCAD's Bulge, StartWidth and EndWidth are public read-write properties.
        /// </summary>
        public double Bulge { get => bulge; internal set { AssertWriteEnabled(); bulge = value; } }

        internal void SetWidths(double startWidth, double endWidth) { AssertWriteEnabled(); StartWidth = startWidth; EndWidth = endWidth; }

        public override Extents3d GeometricExtents => new Extents3d(position, position);
        public override void TransformBy(Matrix3d transform) { AssertWriteEnabled(); position = position.TransformBy(transform); }
        internal override string DxfName => "VERTEX";
        internal override string Describe() => "at " + EntityMath.F(position) + (bulge != 0 ? " bulge " + EntityMath.F(bulge) : "");
    }

    [Serializable]
    public class Polyline2d : Curve, IEnumerable
    {
        OwnedObjects<Vertex2d> vertices = new OwnedObjects<Vertex2d>();
        Vector3d normal = Vector3d.ZAxis;
        double elevation;

        /// <summary>
        /// Normal is read-only here, unlike AutoCAD's Polyline2d, whose Normal can be set.
        /// </summary>
        public Vector3d Normal => normal;
        /// <summary>
        /// PolyType always gives SimplePoly and cannot be set, unlike AutoCAD's, which reports and
        /// changes the fit or spline-fit type.
        /// </summary>
        public Poly2dType PolyType => Poly2dType.SimplePoly;
        public double Length => Vertices.Count < 2 ? 0 : TotalLength;

        internal List<Vertex2d> Vertices => vertices.Items(this);

        // The ids of the vertices (ObjectId.Null for each while the polyline is not in a database).
        public IEnumerator GetEnumerator() => vertices.Ids(this).GetEnumerator();

        public ObjectId AppendVertex(Vertex2d vertexToAppend)
        {
            AssertWriteEnabled();
            return vertices.Append(this, vertexToAppend);
        }

        CoordinateSystem3d Ocs => new Plane(Point3d.Origin, normal).GetCoordinateSystem();

        // The vertex's position in world coordinates.
        public Point3d VertexPosition(Vertex2d vertex)
        {
            var cs = Ocs;
            return Point3d.Origin + cs.Xaxis * vertex.Position.X + cs.Yaxis * vertex.Position.Y + normal * elevation;
        }

        internal override bool CachesSegments => false;
        internal override Vector3d PlaneNormal => normal;

        internal override List<CurveSegment> BuildSegments()
        {
            var v = Vertices;
            var s = new List<CurveSegment>();
            if (v.Count == 1) s.Add(CurveSegment.Line(VertexPosition(v[0]), VertexPosition(v[0])));
            for (int k = 0; k + 1 < v.Count; k++) s.Add(CurveSegment.Bulged(VertexPosition(v[k]), VertexPosition(v[k + 1]), v[k].Bulge, normal));
            return s;
        }

        internal override void AddedToDatabase() => vertices.AddedToDatabase(this);

        public override object Clone()
        {
            var c = (Polyline2d)base.Clone();
            c.vertices = vertices.Copy(this);
            return c;
        }

        // A mirror keeps the normal's image and turns the bulges round; the vertices move with it.
        public override void TransformBy(Matrix3d transform)
        {
            var v = Vertices;
            if (v.Exists(x => x.Bulge != 0)) EntityMath.CheckUniform(transform, normal, "A polyline with arcs");
            AssertWriteEnabled();
            var pts = new List<Point3d>();
            foreach (var x in v) pts.Add(VertexPosition(x).TransformBy(transform));
            double h = EntityMath.Handedness(transform), k = EntityMath.PlaneScale(transform, normal);
            normal = normal.TransformBy(transform).GetNormal();
            var cs = Ocs;
            elevation = pts.Count > 0 ? pts[0].GetAsVector().DotProduct(normal) : elevation;
            for (int i = 0; i < v.Count; i++)
            {
                var w = OwnedObjects<Vertex2d>.Writable(v[i]);
                var q = pts[i].GetAsVector();
                w.Position = new Point3d(q.DotProduct(cs.Xaxis), q.DotProduct(cs.Yaxis), elevation);
                w.Bulge = w.Bulge * h;
                w.SetWidths(w.StartWidth * k, w.EndWidth * k);
            }
        }

        public override Curve GetOrthoProjectedCurve(Plane planeToProjectOn)
        {
            if (Math.Abs(Math.Abs(normal.DotProduct(planeToProjectOn.Normal)) - 1) > 1e-9)
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "The stand-in projects 2D polylines only onto parallel planes");
            var c = (Polyline2d)Clone();
            c.elevation = (planeToProjectOn.PointOnPlane - Point3d.Origin).DotProduct(normal);
            foreach (var v in c.Vertices) v.Position = new Point3d(v.Position.X, v.Position.Y, c.elevation);
            return c;
        }

        // The vertices run the other way; each segment keeps its arc with the bulge negated.
        public override void ReverseCurve()
        {
            AssertWriteEnabled();
            var v = Vertices;
            int n = v.Count;
            var b = new double[n];
            var w = new double[n, 2];
            for (int i = 0; i < n; i++)
            {
                var from = v[Math.Max(0, n - 2 - i)];
                bool has = i < n - 1;
                b[i] = has ? -from.Bulge : 0;
                w[i, 0] = has ? from.EndWidth : 0; w[i, 1] = has ? from.StartWidth : 0;
            }
            vertices.Reverse();
            v = Vertices;
            for (int i = 0; i < n; i++) { var x = OwnedObjects<Vertex2d>.Writable(v[i]); x.Bulge = b[i]; x.SetWidths(w[i, 0], w[i, 1]); }
        }

        public override void Explode(DBObjectCollection entitySet) => ExplodeToPieces(entitySet);

        internal override string DxfName => "POLYLINE";
        internal override string Describe()
        {
            var sb = new StringBuilder();
            var v = Vertices;
            sb.Append("2D, ").Append(v.Count).Append(" vertices:");
            foreach (var x in v) { sb.Append(' ').Append(EntityMath.F(VertexPosition(x))); if (x.Bulge != 0) sb.Append(" b=").Append(EntityMath.F(x.Bulge)); }
            sb.Append(" length ").Append(EntityMath.F(Length));
            return sb.ToString();
        }
    }
}
