// Stand-in for Autodesk.AutoCAD.DatabaseServices.Region (AutoCAD .NET API): a planar area kept as
// its boundary curves; Explode gives copies of them. Not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public class Region : Entity
    {
        /// <summary>
        /// Nothing here fills the boundary, so Explode adds nothing and the extents stay empty,
        /// whereas AutoCAD builds regions with Region.CreateFromCurves.
        /// </summary>
        List<Curve> boundary = new List<Curve>();

        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var c in boundary) entitySet.Add((Curve)c.Clone());
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                var e = Extents3d.Empty;
                foreach (var c in boundary) e.AddExtents(c.GeometricExtents);
                return e;
            }
        }

        internal override double DistanceTo(Point3d point)
        {
            double d = double.MaxValue;
            foreach (var c in boundary) d = Math.Min(d, c.DistanceTo(point));
            return d;
        }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            foreach (var c in boundary) c.TransformBy(transform);
        }

        internal override string DxfName => "REGION";
        internal override string Describe() => boundary.Count + " boundary curves";
    }
}
