// Stand-in for Autodesk.AutoCAD.DatabaseServices.Arc (AutoCAD .NET API): a circular arc in the plane
// of its normal, counter-clockwise from StartAngle to EndAngle (radians, measured from the plane's
// X axis by AutoCAD's arbitrary-axis rule); its parameter is the angle. Not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public class Arc : Curve
    {
        Point3d center;
        Vector3d normal = Vector3d.ZAxis;
        double radius, startAngle, endAngle;

        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        {
            this.center = center; this.radius = radius;
            this.startAngle = EntityMath.Norm(startAngle); this.endAngle = EntityMath.Norm(endAngle);
        }

        /// <summary>
        /// This overload is internal here, while AutoCAD's Arc constructor taking a normal is
        /// public. Plug-in code can therefore build only arcs in the world XY plane.
        /// </summary>
        internal Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
            : this(center, radius, startAngle, endAngle) { this.normal = normal.GetNormal(); }

        /// <summary>
        /// Center and Normal are read-only here and there is no Radius property at all. In AutoCAD
        /// all three can be read and set.
        /// </summary>
        public Point3d Center => center;
        public Vector3d Normal => normal;
        public double StartAngle { get => startAngle; set { AssertWriteEnabled(); startAngle = EntityMath.Norm(value); Changed(); } }
        public double EndAngle { get => endAngle; set { AssertWriteEnabled(); endAngle = EntityMath.Norm(value); Changed(); } }
        public double Length => radius * Sweep;

        // Counter-clockwise span in (0, 2π]; equal angles give the full turn.
        double Sweep { get { double s = EntityMath.Norm(endAngle - startAngle); return s < 1e-12 ? 2 * Math.PI : s; } }

        internal override List<CurveSegment> BuildSegments() => new List<CurveSegment> { CurveSegment.Arc(center, normal, radius, startAngle, endAngle) };
        internal override double ParamOf(int i, double f) => startAngle + f * Sweep;
        internal override void Locate(double param, out int i, out double f) { i = 0; f = (param - startAngle) / Sweep; }
        internal override void Runs(int i, out bool e0, out bool e1) { e0 = e1 = true; }
        internal override Vector3d PlaneNormal => normal;

        CoordinateSystem3d Ocs => new Plane(center, normal).GetCoordinateSystem();

        // Sets centre, normal and radius, and the angles from the start and end points.
        void Set(Point3d c, Vector3d n, double r, Point3d ps, Point3d pe)
        {
            center = c; normal = n.GetNormal(); radius = r;
            var cs = Ocs;
            startAngle = EntityMath.AngleIn(cs, ps); endAngle = EntityMath.AngleIn(cs, pe);
            Changed();
        }

        // A mirror keeps the arc counter-clockwise about the image normal by swapping its ends.
        public override void TransformBy(Matrix3d transform)
        {
            EntityMath.CheckUniform(transform, normal, "An arc");
            AssertWriteEnabled();
            Point3d ps = StartPoint.TransformBy(transform), pe = EndPoint.TransformBy(transform);
            var n = normal.TransformBy(transform).GetNormal();
            double r = radius * EntityMath.PlaneScale(transform, normal);
            if (EntityMath.Handedness(transform) < 0) { var t = ps; ps = pe; pe = t; }
            Set(center.TransformBy(transform), n, r, ps, pe);
        }

        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var r = new DBObjectCollection();
            if (radius + offsetDist <= 1e-12) return r;
            var a = (Arc)Clone();
            a.radius = radius + offsetDist; a.Changed();
            r.Add(a);
            return r;
        }

        public override DBObjectCollection GetSplitCurves(DoubleCollection value)
        {
            var ps = SplitParams(value);
            var r = new DBObjectCollection();
            for (int k = 0; k + 1 < ps.Count; k++)
            {
                var a = (Arc)Clone();
                a.startAngle = EntityMath.Norm(ps[k]); a.endAngle = EntityMath.Norm(ps[k + 1]); a.Changed();
                r.Add(a);
            }
            return r;
        }

        // The end moves round the circle to toPoint, which must lie on it.
        public override void Extend(bool extendStart, Point3d toPoint)
        {
            var cs = Ocs;
            var v = toPoint - center;
            if (Math.Abs(v.DotProduct(normal)) > EntityMath.Tol * Math.Max(1, radius) || Math.Abs((v - normal * v.DotProduct(normal)).Length - radius) > EntityMath.Tol * Math.Max(1, radius))
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "The point is not on the arc's circle");
            AssertWriteEnabled();
            if (extendStart) startAngle = EntityMath.AngleIn(cs, toPoint); else endAngle = EntityMath.AngleIn(cs, toPoint);
            Changed();
        }

        public override Curve GetOrthoProjectedCurve(Plane planeToProjectOn)
        {
            // AutoCAD projects an arc onto a non-parallel plane as an elliptical arc, but this
            // stub throws NotApplicable instead.
            if (Math.Abs(Math.Abs(normal.DotProduct(planeToProjectOn.Normal)) - 1) > 1e-9)
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "The stand-in projects arcs only onto parallel planes");
            var a = (Arc)Clone();
            a.center = EntityMath.Project(center, planeToProjectOn); a.Changed();
            return a;
        }

        // The same points run the other way: the normal flips and the angles follow.
        public override void ReverseCurve()
        {
            AssertWriteEnabled();
            Point3d ps = StartPoint, pe = EndPoint;
            Set(center, -normal, radius, pe, ps);
        }

        internal override string DxfName => "ARC";
        internal override string Describe() =>
            "center " + EntityMath.F(center) + " radius " + EntityMath.F(radius) + " start " + EntityMath.Deg(startAngle) + " end " + EntityMath.Deg(endAngle) +
            (normal.Z < 0 ? " normal " + EntityMath.F(Point3d.Origin + normal) : "") + " length " + EntityMath.F(Length);
    }
}
