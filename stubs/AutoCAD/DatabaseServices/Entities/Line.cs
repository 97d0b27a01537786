// Stand-in for Autodesk.AutoCAD.DatabaseServices.Line (AutoCAD .NET API): a straight segment whose
// parameter is the distance from its start. Not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public class Line : Curve
    {
        Point3d start, end;

        public Line(Point3d pointer1, Point3d pointer2) { start = pointer1; end = pointer2; }

        public override Point3d StartPoint { get => start; set { AssertWriteEnabled(); start = value; Changed(); } }
        public override Point3d EndPoint { get => end; set { AssertWriteEnabled(); end = value; Changed(); } }
        public double Length => start.DistanceTo(end);

        internal override List<CurveSegment> BuildSegments() => new List<CurveSegment> { CurveSegment.Line(start, end) };
        internal override double ParamOf(int i, double f) => f * Length;
        internal override void Locate(double param, out int i, out double f) { i = 0; f = Length > 0 ? param / Length : 0; }
        internal override void Runs(int i, out bool e0, out bool e1) { e0 = e1 = true; }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            start = start.TransformBy(transform);
            end = end.TransformBy(transform);
            Changed();
        }

        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            // The offset is taken about the world Z axis. AutoCAD offsets a line about its Normal,
            // which is also Z by default, so the two agree only for lines drawn with that normal.
            var s = CurveSegment.Line(start, end).Offset(offsetDist, Vector3d.ZAxis);
            var r = new DBObjectCollection();
            var l = (Line)Clone();
            l.start = s.A; l.end = s.B; l.Changed();
            r.Add(l);
            return r;
        }

        public override DBObjectCollection GetSplitCurves(DoubleCollection value)
        {
            var ps = SplitParams(value);
            var r = new DBObjectCollection();
            for (int k = 0; k + 1 < ps.Count; k++)
            {
                var l = (Line)Clone();
                l.start = GetPointAtParameter(ps[k]); l.end = GetPointAtParameter(ps[k + 1]); l.Changed();
                r.Add(l);
            }
            return r;
        }

        // The end moves to toPoint, which must lie on the line beyond that end.
        public override void Extend(bool extendStart, Point3d toPoint)
        {
            var seg = CurveSegment.Line(start, end);
            double f = seg.Closest(toPoint, true, true);
            if (seg.At(f).DistanceTo(toPoint) > EntityMath.Tol * Math.Max(1, Length) || (extendStart ? f > 0 : f < 1))
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "The point is not on the line's extension");
            AssertWriteEnabled();
            if (extendStart) start = toPoint; else end = toPoint;
            Changed();
        }

        public override Curve GetOrthoProjectedCurve(Plane planeToProjectOn)
        {
            var l = (Line)Clone();
            l.start = EntityMath.Project(start, planeToProjectOn); l.end = EntityMath.Project(end, planeToProjectOn); l.Changed();
            return l;
        }

        public override void ReverseCurve()
        {
            AssertWriteEnabled();
            var t = start; start = end; end = t;
            Changed();
        }

        internal override string DxfName => "LINE";
        internal override string Describe() => "from " + EntityMath.F(start) + " to " + EntityMath.F(end) + " length " + EntityMath.F(Length);
    }
}
