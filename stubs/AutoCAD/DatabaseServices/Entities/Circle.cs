// Stand-in for Autodesk.AutoCAD.DatabaseServices.Circle (AutoCAD .NET API): a closed circle whose
// parameter is the angle (0 to 2π) from its plane's X axis. Not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public class Circle : Curve
    {
        /// <summary>
        /// AutoCAD's Circle also exposes Normal, Diameter and Circumference as properties; this
        /// stub keeps the normal private and has neither of the others.
        /// </summary>
        Point3d center;
        Vector3d normal = Vector3d.ZAxis;
        double radius;

        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { this.center = center; this.normal = normal.GetNormal(); this.radius = radius; }

        public Point3d Center { get => center; set { AssertWriteEnabled(); center = value; Changed(); } }
        public double Radius { get => radius; set { AssertWriteEnabled(); radius = value; Changed(); } }

        internal override List<CurveSegment> BuildSegments() => new List<CurveSegment> { CurveSegment.Arc(center, normal, radius, 0, 0) };
        internal override double ParamOf(int i, double f) => f * 2 * Math.PI;
        internal override void Locate(double param, out int i, out double f) { i = 0; f = param / (2 * Math.PI); }
        internal override bool IsClosedCurve => true;
        internal override Vector3d PlaneNormal => normal;

        public override void TransformBy(Matrix3d transform)
        {
            EntityMath.CheckUniform(transform, normal, "A circle");
            AssertWriteEnabled();
            radius *= EntityMath.PlaneScale(transform, normal);
            center = center.TransformBy(transform);
            normal = normal.TransformBy(transform).GetNormal();
            Changed();
        }

        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var r = new DBObjectCollection();
            if (radius + offsetDist <= 1e-12) return r;
            var c = (Circle)Clone();
            c.radius = radius + offsetDist; c.Changed();
            r.Add(c);
            return r;
        }

        // Arcs between consecutive parameters, the last one wrapping round to the first.
        public override DBObjectCollection GetSplitCurves(DoubleCollection value)
        {
            var ps = SplitParams(value);
            var r = new DBObjectCollection();
            for (int k = 0; k + 1 < ps.Count; k++)
            {
                var a = new Arc(center, normal, radius, ps[k], ps[k + 1]);
                a.SetPropertiesFrom(this);
                r.Add(a);
            }
            return r;
        }

        /// <summary>
        /// This stub throws unless the target plane is parallel to the circle, whereas AutoCAD
        /// projects onto any plane, giving an ellipse.
        /// </summary>
        public override Curve GetOrthoProjectedCurve(Plane planeToProjectOn)
        {
            if (Math.Abs(Math.Abs(normal.DotProduct(planeToProjectOn.Normal)) - 1) > 1e-9)
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "The stand-in projects circles only onto parallel planes");
            var c = (Circle)Clone();
            c.center = EntityMath.Project(center, planeToProjectOn); c.Changed();
            return c;
        }

        public override void ReverseCurve()
        {
            AssertWriteEnabled();
            normal = -normal;
            Changed();
        }

        internal override string DxfName => "CIRCLE";
        internal override string Describe() => "center " + EntityMath.F(center) + " radius " + EntityMath.F(radius) + " area " + EntityMath.F(Area);
    }
}
