// Stand-in for Autodesk.AutoCAD.DatabaseServices.Extents3d (AutoCAD .NET API; the real type lives
// in DatabaseServices, as the callers' ACDB.Extents3d shows). A mutable box: as in AutoCAD, new
// Extents3d() is a zero box at the origin, which added points and extents widen; the stand-in's own
// sums start from Empty (min 1e20, max -1e20) instead. Not Autodesk's code.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public struct Extents3d
    {
        Point3d min, max;
        bool empty;

        public Extents3d(Point3d min, Point3d max) { this.min = min; this.max = max; empty = false; }

        // No box yet: the first point or extents added become it.
        internal static Extents3d Empty => new Extents3d { empty = true };

        public Point3d MinPoint => empty ? new Point3d(1e20, 1e20, 1e20) : min;
        public Point3d MaxPoint => empty ? new Point3d(-1e20, -1e20, -1e20) : max;

        public void AddPoint(Point3d p)
        {
            if (empty) { min = max = p; empty = false; return; }
            min = new Point3d(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new Point3d(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }

        public void AddExtents(Extents3d e)
        {
            if (e.empty) return;
            AddPoint(e.min);
            AddPoint(e.max);
        }

        // The box around the eight transformed corners.
        public void TransformBy(Matrix3d m)
        {
            if (empty) return;
            Point3d a = min, b = max;
            empty = true;
            for (int i = 0; i < 8; i++)
                AddPoint(new Point3d((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z).TransformBy(m));
        }
    }
}
