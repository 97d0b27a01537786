// Stand-in for Autodesk.AutoCAD.DatabaseServices.Ellipse (AutoCAD .NET API): centre, major axis,
// radius ratio and the parameter range (start to end, counter-clockwise about the normal); measured
// on 64 chords per full turn. Parameter t is the point centre + major·cos t + minor·sin t.
// Not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public class Ellipse : Curve
    {
        Point3d center;
        Vector3d normal, major;
        double ratio, start, end;

        /// <summary>
        /// Each chord covers a sixty-fourth of a full turn: a full ellipse gives 64 chords, a
        /// quarter turn 16, and never fewer than 4. Points, lengths and distances follow the
        /// chords, unlike AutoCAD, which works on the true ellipse.
        /// </summary>
        int Chords => Math.Max(4, (int)Math.Ceiling(64 * (end - start) / (2 * Math.PI)));
        Point3d At(double t) => center + major * Math.Cos(t) + normal.CrossProduct(major) * (ratio * Math.Sin(t));

        internal override List<CurveSegment> BuildSegments()
        {
            var s = new List<CurveSegment>();
            int n = Chords;
            for (int i = 0; i < n; i++) s.Add(CurveSegment.Line(At(ParamOf(i, 0)), At(ParamOf(i, 1))));
            return s;
        }

        internal override double ParamOf(int i, double f) => start + (i + f) * (end - start) / Chords;
        internal override void Locate(double param, out int i, out double f)
        {
            double q = (param - start) / (end - start) * Chords;
            i = Math.Max(0, Math.Min(Chords - 1, (int)Math.Floor(q)));
            f = q - i;
        }

        internal override bool IsClosedCurve => end - start >= 2 * Math.PI - 1e-12;
        internal override Vector3d PlaneNormal => normal;

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            center = center.TransformBy(transform);
            major = major.TransformBy(transform);
            normal = normal.TransformBy(transform).GetNormal();
            if (EntityMath.Handedness(transform) < 0) normal = -normal;
            Changed();
        }

        public override void ReverseCurve()
        {
            AssertWriteEnabled();
            normal = -normal;
            double s = -end; end = -start; start = s;
            Changed();
        }

        internal override string DxfName => "ELLIPSE";
        internal override string Describe() =>
            "center " + EntityMath.F(center) + " major " + EntityMath.F(Point3d.Origin + major) + " ratio " + EntityMath.F(ratio) + " from " + EntityMath.Deg(start) + " to " + EntityMath.Deg(end);
    }
}
