// Stand-in for Autodesk.AutoCAD.DatabaseServices.Polyline3d, PolylineVertex3d and Poly3dType (AutoCAD
// .NET API): a 3D polyline of straight segments whose vertices are separate objects that it owns and
// enumerates by ObjectId. Not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Poly3dType { SimplePoly = 0 }

    [Serializable]
    public class PolylineVertex3d : Entity
    {
        Point3d position;

        public PolylineVertex3d(Point3d point) { position = point; }

        public Point3d Position { get => position; set { AssertWriteEnabled(); position = value; } }

        public override Extents3d GeometricExtents => new Extents3d(position, position);
        public override void TransformBy(Matrix3d transform) { AssertWriteEnabled(); position = position.TransformBy(transform); }
        internal override string DxfName => "VERTEX";
        internal override string Describe() => "at " + EntityMath.F(position);
    }

    [Serializable]
    public class Polyline3d : Curve, IEnumerable
    {
        OwnedObjects<PolylineVertex3d> vertices = new OwnedObjects<PolylineVertex3d>();

        /// <summary>
        /// PolyType always gives SimplePoly and cannot be set, and Poly3dType has no other value,
        /// but AutoCAD's also has the quadratic and cubic spline-fit kinds.
        /// </summary>
        public Poly3dType PolyType => Poly3dType.SimplePoly;
        public double Length => Vertices.Count < 2 ? 0 : TotalLength;

        internal List<PolylineVertex3d> Vertices => vertices.Items(this);

        // The ids of the vertices (ObjectId.Null for each while the polyline is not in a database).
        public IEnumerator GetEnumerator() => vertices.Ids(this).GetEnumerator();

        public ObjectId AppendVertex(PolylineVertex3d vertexToAppend)
        {
            AssertWriteEnabled();
            return vertices.Append(this, vertexToAppend);
        }

        internal override bool CachesSegments => false;

        internal override List<CurveSegment> BuildSegments()
        {
            var v = Vertices;
            var s = new List<CurveSegment>();
            if (v.Count == 1) s.Add(CurveSegment.Line(v[0].Position, v[0].Position));
            for (int k = 0; k + 1 < v.Count; k++) s.Add(CurveSegment.Line(v[k].Position, v[k + 1].Position));
            return s;
        }

        internal override void AddedToDatabase() => vertices.AddedToDatabase(this);

        public override object Clone()
        {
            var c = (Polyline3d)base.Clone();
            c.vertices = vertices.Copy(this);
            return c;
        }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            foreach (var v in Vertices) OwnedObjects<PolylineVertex3d>.Writable(v).TransformBy(transform);
        }

        public override Curve GetOrthoProjectedCurve(Plane planeToProjectOn)
        {
            var c = (Polyline3d)Clone();
            foreach (var v in c.Vertices) v.Position = EntityMath.Project(v.Position, planeToProjectOn);
            return c;
        }

        public override void ReverseCurve()
        {
            AssertWriteEnabled();
            vertices.Reverse();
        }

        public override void Explode(DBObjectCollection entitySet) => ExplodeToPieces(entitySet);

        internal override string DxfName => "POLYLINE";
        internal override string Describe()
        {
            var sb = new StringBuilder();
            var v = Vertices;
            sb.Append("3D, ").Append(v.Count).Append(" vertices:");
            foreach (var x in v) sb.Append(' ').Append(EntityMath.F(x.Position));
            sb.Append(" length ").Append(EntityMath.F(Length));
            return sb.ToString();
        }
    }
}
