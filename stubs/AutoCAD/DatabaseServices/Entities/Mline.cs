// Stand-in for Autodesk.AutoCAD.DatabaseServices.Mline (AutoCAD .NET API): a multiline read by its
// vertices (the offset lines of its style are not modelled). Not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public class Mline : Entity
    {
        List<Point3d> verts = new List<Point3d>();

        public int NumberOfVertices => verts.Count;

        public Point3d VertexAt(int index)
        {
            if (index < 0 || index >= verts.Count) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidIndex, "Vertex index out of range");
            return verts[index];
        }

        /// <summary>
        /// The extents cover the vertices only. AutoCAD's also include the offset lines of the
        /// multiline style, so its box is wider when the style's offsets are not zero.
        /// </summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                if (verts.Count == 0) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidExtents, "Empty multiline");
                var e = Extents3d.Empty;
                foreach (var p in verts) e.AddPoint(p);
                return e;
            }
        }

        internal override double DistanceTo(Point3d point)
        {
            double d = double.MaxValue;
            for (int i = 0; i < verts.Count; i++)
            {
                var s = CurveSegment.Line(verts[i], verts[Math.Min(i + 1, verts.Count - 1)]);
                d = Math.Min(d, s.At(s.Closest(point, false, false)).DistanceTo(point));
            }
            return d;
        }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            for (int i = 0; i < verts.Count; i++) verts[i] = verts[i].TransformBy(transform);
        }

        internal override string DxfName => "MLINE";
        internal override string Describe()
        {
            var sb = new StringBuilder();
            sb.Append(verts.Count).Append(" vertices:");
            foreach (var p in verts) sb.Append(' ').Append(EntityMath.F(p));
            return sb.ToString();
        }
    }
}
