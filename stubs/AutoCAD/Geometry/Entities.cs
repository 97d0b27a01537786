// Stand-in for the Autodesk.AutoCAD.Geometry surfaces and lines (AutoCAD .NET API): PlanarEntity
// and Plane, LinearEntity3d and Line3d (unbounded), and EllipticalArc3d with line intersection.
// Not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public abstract class PlanarEntity
    {
        // Origin and unit X, Y axes of the plane.
        public abstract CoordinateSystem3d GetCoordinateSystem();
    }

    [Serializable]
    public class Plane : PlanarEntity
    {
        readonly Point3d origin;
        readonly Vector3d normal, xAxis, yAxis;

        // The world XY plane.
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }

        // The axes follow AutoCAD's arbitrary-axis rule for the normal (the world X and Y for +Z).
        public Plane(Point3d origin, Vector3d normal)
        {
            if (normal.Length == 0) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.DegenerateGeometry, "Zero plane normal");
            this.origin = origin;
            this.normal = normal.GetNormal();
            var n = this.normal;
            xAxis = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis : Vector3d.ZAxis).CrossProduct(n).GetNormal();
            yAxis = n.CrossProduct(xAxis).GetNormal();
        }

        public Point3d PointOnPlane => origin;
        public Vector3d Normal => normal;
        public override CoordinateSystem3d GetCoordinateSystem() => new CoordinateSystem3d(origin, xAxis, yAxis, normal);
    }

    [Serializable]
    public abstract class LinearEntity3d
    {
        public abstract Point3d PointOnLine { get; }
        public abstract Vector3d Direction { get; }
    }

    // The unbounded line through two points.
    [Serializable]
    public class Line3d : LinearEntity3d
    {
        readonly Point3d point;
        readonly Vector3d direction;

        public Line3d(Point3d point1, Point3d point2)
        {
            if (point1 == point2) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.DegenerateGeometry, "Line3d through one point");
            point = point1;
            direction = point2 - point1;
        }

        public override Point3d PointOnLine => point;
        public override Vector3d Direction => direction;
    }

    // A full ellipse (parameters 0 to 2π) in the plane of its two axes.
    [Serializable]
    public class EllipticalArc3d
    {
        readonly Point3d center;
        readonly Vector3d major, minor;
        readonly double majorRadius, minorRadius;

        public EllipticalArc3d(Point3d center, Vector3d majorAxis, Vector3d minorAxis, double majorRadius, double minorRadius)
        {
            if (majorAxis.Length == 0 || minorAxis.Length == 0 || majorRadius <= 0 || minorRadius <= 0)
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.DegenerateGeometry, "Degenerate ellipse");
            this.center = center;
            major = majorAxis.GetNormal();
            minor = minorAxis.GetNormal();
            this.majorRadius = majorRadius;
            this.minorRadius = minorRadius;
        }

        // Points where the (unbounded) line meets the ellipse; null when it does not.
        public Point3d[] IntersectWith(LinearEntity3d line)
        {
            const double tol = 1e-10;
            var n = major.CrossProduct(minor).GetNormal();
            var q = line.PointOnLine - center;
            var d = line.Direction;
            double x0 = q.DotProduct(major) / majorRadius, y0 = q.DotProduct(minor) / minorRadius, z0 = q.DotProduct(n);
            double dx = d.DotProduct(major) / majorRadius, dy = d.DotProduct(minor) / minorRadius, dz = d.DotProduct(n);
            var ts = new List<double>();
            double scale = Math.Max(majorRadius, q.Length);
            if (Math.Abs(dz) > tol * d.Length)
            {
                // The line crosses the plane once: a hit if that point lies on the ellipse.
                double t = -z0 / dz;
                double x = x0 + t * dx, y = y0 + t * dy;
                if (Math.Abs(Math.Sqrt(x * x + y * y) - 1) < tol * Math.Max(1, scale / Math.Min(majorRadius, minorRadius))) ts.Add(t);
            }
            else if (Math.Abs(z0) <= tol * Math.Max(1, scale))
            {
                // In the plane: (x0 + t dx)² + (y0 + t dy)² = 1 in unit-circle coordinates.
                double a = dx * dx + dy * dy, b = 2 * (x0 * dx + y0 * dy), c = x0 * x0 + y0 * y0 - 1;
                double disc = b * b - 4 * a * c;
                if (Math.Abs(disc) <= tol * b * b + 1e-24) ts.Add(-b / (2 * a));
                else if (disc > 0)
                {
                    double sq = Math.Sqrt(disc);
                    ts.Add((-b - sq) / (2 * a));
                    ts.Add((-b + sq) / (2 * a));
                }
            }
            if (ts.Count == 0) return null;
            var pts = new Point3d[ts.Count];
            for (int i = 0; i < ts.Count; i++) pts[i] = line.PointOnLine + d * ts[i];
            return pts;
        }
    }
}
