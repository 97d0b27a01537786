// Stand-in for Autodesk.AutoCAD.DatabaseServices.Extents3d (AutoCAD .NET API; the real type lives
// in DatabaseServices, as the callers' ACDB.Extents3d shows). A mutable box: new Extents3d() is
// empty (min 1e20, max -1e20) until points or extents are added. Not Autodesk's code.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public struct Extents3d
    {
        Point3d min, max;
        bool set;

        public Extents3d(Point3d min, Point3d max) { this.min = min; this.max = max; set = true; }

        public Point3d MinPoint => set ? min : new Point3d(1e20, 1e20, 1e20);
        public Point3d MaxPoint => set ? max : new Point3d(-1e20, -1e20, -1e20);

        public void AddPoint(Point3d p)
        {
            if (!set) { min = max = p; set = true; return; }
            min = new Point3d(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new Point3d(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }

        public void AddExtents(Extents3d e)
        {
            if (!e.set) return;
            AddPoint(e.min);
            AddPoint(e.max);
        }

        // The box around the eight transformed corners.
        public void TransformBy(Matrix3d m)
        {
            if (!set) return;
            Point3d a = min, b = max;
            set = false;
            for (int i = 0; i < 8; i++)
                AddPoint(new Point3d((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z).TransformBy(m));
        }
    }
}
