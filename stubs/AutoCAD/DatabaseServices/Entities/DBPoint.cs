// Stand-in for Autodesk.AutoCAD.DatabaseServices.DBPoint (AutoCAD .NET API): a point entity.
// Not Autodesk's code.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public class DBPoint : Entity
    {
        Point3d position;

        public DBPoint(Point3d position) { this.position = position; }

        /// <summary>
        /// AutoCAD's DBPoint also has Normal, Thickness and EcsRotation, which this stub lacks.
        /// </summary>
        public Point3d Position { get => position; set { AssertWriteEnabled(); position = value; } }

        public override Extents3d GeometricExtents => new Extents3d(position, position);
        internal override double DistanceTo(Point3d point) => position.DistanceTo(point);
        public override void TransformBy(Matrix3d transform) { AssertWriteEnabled(); position = position.TransformBy(transform); }
        internal override string DxfName => "POINT";
        internal override string Describe() => "at " + EntityMath.F(position);
    }
}
