// Stand-in for Autodesk.AutoCAD.DatabaseServices.Leader (AutoCAD .NET API): a leader line through
// its vertices, with an arrowhead at the first vertex when HasArrowHead. Parameter k is vertex k.
// Not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public class Leader : Curve
    {
        List<Point3d> verts = new List<Point3d>();
        /// <summary>
        /// Starts at a fixed 0.18 here. AutoCAD takes a leader's arrow size from its dimension
        /// style unless it is overridden.
        /// </summary>
        double dimasz = 0.18;
        ObjectId dimldrblk;
        bool hasArrowHead = true;

        public Leader() { }

        public double Dimasz { get => dimasz; set { AssertWriteEnabled(); dimasz = value; } }
        public ObjectId Dimldrblk { get => dimldrblk; set { AssertWriteEnabled(); dimldrblk = value; } }
        public bool HasArrowHead { get => hasArrowHead; set { AssertWriteEnabled(); hasArrowHead = value; } }

        // Adds a vertex at the end; returns its index.
        public int AppendVertex(Point3d vertex)
        {
            AssertWriteEnabled();
            verts.Add(vertex);
            Changed();
            return verts.Count - 1;
        }

        internal override List<CurveSegment> BuildSegments()
        {
            var s = new List<CurveSegment>();
            if (verts.Count == 1) s.Add(CurveSegment.Line(verts[0], verts[0]));
            for (int i = 0; i + 1 < verts.Count; i++) s.Add(CurveSegment.Line(verts[i], verts[i + 1]));
            return s;
        }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            for (int i = 0; i < verts.Count; i++) verts[i] = verts[i].TransformBy(transform);
            Changed();
        }

        public override Curve GetOrthoProjectedCurve(Plane planeToProjectOn)
        {
            var c = (Leader)Clone();
            for (int i = 0; i < verts.Count; i++) c.verts[i] = EntityMath.Project(verts[i], planeToProjectOn);
            c.Changed();
            return c;
        }

        public override void ReverseCurve()
        {
            AssertWriteEnabled();
            verts.Reverse();
            Changed();
        }

        public override void Explode(DBObjectCollection entitySet) => ExplodeToPieces(entitySet);

        internal override string DxfName => "LEADER";
        internal override string Describe()
        {
            var sb = new StringBuilder();
            sb.Append(verts.Count).Append(" vertices:");
            foreach (var p in verts) sb.Append(' ').Append(EntityMath.F(p));
            sb.Append(hasArrowHead ? " arrow " + EntityMath.F(dimasz) : " no arrow");
            return sb.ToString();
        }
    }
}
