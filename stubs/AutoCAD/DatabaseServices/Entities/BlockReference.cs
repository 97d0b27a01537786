// Stand-in for Autodesk.AutoCAD.DatabaseServices.BlockReference, AttributeCollection and Table
// (AutoCAD .NET API): an insert of a block definition at Position, turned by Rotation about the
// normal and scaled by ScaleFactors, owning its attribute references. Not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // The attribute references of a block reference, enumerated as ObjectIds.
    public class AttributeCollection : IEnumerable
    {
        /// <summary>
        /// This stub's collection gives only AppendAttribute and enumeration, whereas AutoCAD's
        /// AttributeCollection also has Count and an indexer by position.
        /// </summary>
        readonly BlockReference owner;
        internal AttributeCollection(BlockReference owner) { this.owner = owner; }

        public ObjectId AppendAttribute(AttributeReference attributeToAdd)
        {
            owner.AssertWriteEnabled();
            return owner.Attributes.Append(owner, attributeToAdd);
        }

        public IEnumerator GetEnumerator() => owner.Attributes.Ids(owner).GetEnumerator();
    }

    [Serializable]
    public class BlockReference : Entity
    {
        Point3d position;
        ObjectId blockTableRecord;
        double rotation;
        Scale3d scale = new Scale3d(1);
        Vector3d normal = Vector3d.ZAxis;
        internal OwnedObjects<AttributeReference> Attributes = new OwnedObjects<AttributeReference>();

        public BlockReference(Point3d position, ObjectId blockTableRecord) { this.position = position; this.blockTableRecord = blockTableRecord; }

        /// <summary>
        /// Position is read-only in this stub, unlike AutoCAD, whose BlockReference lets Position
        /// be set; BlockTableRecord below is likewise read-only here but settable in AutoCAD.
        /// </summary>
        public Point3d Position => position;
        public ObjectId BlockTableRecord => blockTableRecord;
        public double Rotation { get => rotation; set { AssertWriteEnabled(); rotation = EntityMath.Norm(value); } }
        public Scale3d ScaleFactors { get => scale; set { AssertWriteEnabled(); scale = value; } }
        public Vector3d Normal { get => normal; set { AssertWriteEnabled(); normal = value.GetNormal(); } }
        public AttributeCollection AttributeCollection => new AttributeCollection(this);

        BlockTableRecord Definition => blockTableRecord.IsNull ? null : blockTableRecord.Database.Find(blockTableRecord.Value) as BlockTableRecord;

        public string Name => Definition?.Name ?? "";

        // Block coordinates to world: scale, turn about Z, lay into the normal's plane, move to Position.
        Matrix3d BlockTransform
        {
            get
            {
                var cs = new Plane(Point3d.Origin, normal).GetCoordinateSystem();
                var s = new Matrix3d(new double[] { scale.X, 0, 0, 0, 0, scale.Y, 0, 0, 0, 0, scale.Z, 0, 0, 0, 0, 1 });
                var toPlane = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                                                             position, cs.Xaxis, cs.Yaxis, cs.Zaxis);
                return toPlane * Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin) * s;
            }
        }

        List<Entity> DefinitionEntities()
        {
            var r = new List<Entity>();
            var def = Definition;
            if (def == null) return r;
            foreach (ObjectId id in def) if (def.Database.Find(id.Value) is Entity e) r.Add(e);
            return r;
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                var e = Extents3d.Empty;
                bool any = false;
                var m = BlockTransform;
                foreach (var x in DefinitionEntities())
                {
                    var b = x.Bounds;
                    if (b == null) continue;
                    var bx = b.Value;
                    bx.TransformBy(m);
                    e.AddExtents(bx);
                    any = true;
                }
                foreach (var a in Attributes.Items(this))
                {
                    var b = a.Bounds;
                    if (b != null) { e.AddExtents(b.Value); any = true; }
                }
                if (!any) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidExtents, "The block reference has no extents");
                return e;
            }
        }

        // Copies of the definition's entities, placed as this reference shows them.
        public override void Explode(DBObjectCollection entitySet)
        {
            var m = BlockTransform;
            foreach (var x in DefinitionEntities())
            {
                var c = (Entity)x.Clone();
                c.TransformBy(m);
                entitySet.Add(c);
            }
        }

        // Moves the insert and its attributes; a mirror shows as a negative X scale.
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            var cs = new Plane(Point3d.Origin, normal).GetCoordinateSystem();
            Vector3d x = (cs.Xaxis * Math.Cos(rotation) + cs.Yaxis * Math.Sin(rotation)).TransformBy(transform);
            Vector3d y = (cs.Yaxis * Math.Cos(rotation) - cs.Xaxis * Math.Sin(rotation)).TransformBy(transform);
            double sz = normal.TransformBy(transform).Length;
            bool flip = EntityMath.Handedness(transform) < 0;
            position = position.TransformBy(transform);
            normal = normal.TransformBy(transform).GetNormal();
            scale = new Scale3d(scale.X * x.Length * (flip ? -1 : 1), scale.Y * y.Length, scale.Z * sz);
            var ncs = new Plane(Point3d.Origin, normal).GetCoordinateSystem();
            var xr = flip ? -x : x;
            rotation = EntityMath.Norm(Math.Atan2(xr.DotProduct(ncs.Yaxis), xr.DotProduct(ncs.Xaxis)));
            foreach (var a in Attributes.Items(this)) OwnedObjects<AttributeReference>.Writable(a).TransformBy(transform);
        }

        internal override void AddedToDatabase() => Attributes.AddedToDatabase(this);

        public override object Clone()
        {
            var c = (BlockReference)base.Clone();
            c.Attributes = Attributes.Copy(this);
            return c;
        }

        internal override string DxfName => "INSERT";
        internal override string Describe() =>
            "block " + Name + " at " + EntityMath.F(position) + " rotation " + EntityMath.Deg(rotation) +
            " scale " + EntityMath.F(scale.X) + "," + EntityMath.F(scale.Y) + "," + EntityMath.F(scale.Z) + " attributes " + Attributes.Items(this).Count;
    }

    [Serializable]
    public class Table : BlockReference
    {
        /// <summary>
        /// This stub's table is an empty block reference at the origin with no block definition,
        /// rows, columns or cells, which AutoCAD's Table provides.
        /// </summary>
        public Table() : base(Point3d.Origin, ObjectId.Null) { }
        internal override string DxfName => "ACAD_TABLE";
    }
}
