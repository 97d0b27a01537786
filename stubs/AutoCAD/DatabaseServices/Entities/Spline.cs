// Stand-in for Autodesk.AutoCAD.DatabaseServices.Spline (AutoCAD .NET API), for splines defined by
// fit points: the curve runs through them as a Catmull-Rom cubic (end tangents from the neighbouring
// chord), measured on 16 chords per span. Parameter k is fit point k. Not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public class Spline : Curve
    {
        const int K = 16;
        List<Point3d> fit = new List<Point3d>();

        public int NumFitPoints => fit.Count;

        public Point3d GetFitPointAt(int index)
        {
            if (index < 0 || index >= fit.Count) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidIndex, "Fit point index out of range");
            return fit[index];
        }

        internal override bool IsClosedCurve => fit.Count > 2 && fit[0].DistanceTo(fit[fit.Count - 1]) < 1e-10;

        /// <summary>
        /// Between fit points this gives other positions than AutoCAD, which fits a NURBS curve
        /// through them.
        /// </summary>
        Point3d Eval(int i, double t)
        {
            int n = fit.Count;
            Point3d p1 = fit[i], p2 = fit[i + 1];
            Point3d p0 = i > 0 ? fit[i - 1] : IsClosedCurve ? fit[n - 2] : p1 + (p1 - p2);
            Point3d p3 = i + 2 < n ? fit[i + 2] : IsClosedCurve ? fit[1] : p2 + (p2 - p1);
            double t2 = t * t, t3 = t2 * t;
            var v = (p1 - Point3d.Origin) * 2 + (p2 - p0) * t + ((p0 - Point3d.Origin) * 2 - (p1 - Point3d.Origin) * 5 + (p2 - Point3d.Origin) * 4 - (p3 - Point3d.Origin)) * t2
                  + ((p1 - Point3d.Origin) * 3 - (p0 - Point3d.Origin) - (p2 - Point3d.Origin) * 3 + (p3 - Point3d.Origin)) * t3;
            return Point3d.Origin + v * 0.5;
        }

        internal override List<CurveSegment> BuildSegments()
        {
            var s = new List<CurveSegment>();
            if (fit.Count == 1) s.Add(CurveSegment.Line(fit[0], fit[0]));
            for (int i = 0; i + 1 < fit.Count; i++)
                for (int k = 0; k < K; k++)
                    s.Add(CurveSegment.Line(k == 0 ? fit[i] : Eval(i, (double)k / K), k == K - 1 ? fit[i + 1] : Eval(i, (double)(k + 1) / K)));
            return s;
        }

        /// <summary>
        /// Each fit point sits at a whole-number parameter here, but in AutoCAD a spline's
        /// parameters are its knot values, which need not be whole numbers at fit points.
        /// </summary>
        internal override double ParamOf(int i, double f) => (i + f) / K;
        internal override void Locate(double param, out int i, out double f)
        {
            double q = param * K;
            i = Math.Max(0, Math.Min(Segments.Count - 1, (int)Math.Floor(q)));
            f = q - i;
        }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            for (int i = 0; i < fit.Count; i++) fit[i] = fit[i].TransformBy(transform);
            Changed();
        }

        public override Curve GetOrthoProjectedCurve(Plane planeToProjectOn)
        {
            var c = (Spline)Clone();
            for (int i = 0; i < fit.Count; i++) c.fit[i] = EntityMath.Project(fit[i], planeToProjectOn);
            c.Changed();
            return c;
        }

        public override void ReverseCurve()
        {
            AssertWriteEnabled();
            fit.Reverse();
            Changed();
        }

        internal override string DxfName => "SPLINE";
        internal override string Describe()
        {
            var sb = new StringBuilder();
            sb.Append(fit.Count).Append(" fit points:");
            foreach (var p in fit) sb.Append(' ').Append(EntityMath.F(p));
            if (fit.Count > 1) sb.Append(" length ").Append(EntityMath.F(TotalLength));
            return sb.ToString();
        }
    }
}
