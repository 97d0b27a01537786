// Stand-in for Autodesk.AutoCAD.DatabaseServices.Entity (AutoCAD .NET API): the base of the
// drawable objects (layer, colour, linetype, lineweight, extents, transform). Not Autodesk's code.
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Base of the entities. Subclasses (see <see cref="DBObject"/> for [Serializable],
    /// AssertWriteEnabled and Clone) override: <see cref="GeometricExtents"/> (throw
    /// InvalidExtents when there are none), <see cref="TransformBy"/> (call AssertWriteEnabled
    /// first), <see cref="DxfName"/>, <see cref="Describe"/>, <see cref="DistanceTo"/> for curves and
    /// text, <see cref="Explode"/> and <see cref="IntersectWith"/> where the entity supports them, and
    /// <see cref="SubSetDatabaseDefaults"/> for their own defaults (text style, dimension style).
    /// </summary>
    [Serializable]
    public abstract class Entity : DBObject
    {
        string layer = "0";
        Color color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        internal string linetype = "ByLayer";
        internal double linetypeScale = 1.0;
        internal int lineWeight = -1;   // ByLayer

        /// <summary>The layer name. Setting a name that is not in the layer table throws KeyNotFound.</summary>
        public string Layer
        {
            get => layer;
            set
            {
                var db = database ?? HostApplicationServices.WorkingDatabase;
                string name = value;
                if (db != null)
                {
                    var rec = db.LayerTableObject.Record(value)
                        ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Layer \"" + value + "\" not found");
                    name = rec.Name;
                }
                AssertWriteEnabled();
                layer = name;
            }
        }

        public ObjectId LayerId
        {
            get
            {
                var db = database ?? HostApplicationServices.WorkingDatabase;
                var rec = db?.LayerTableObject.Record(layer);
                return rec == null ? ObjectId.Null : rec.ObjectId;
            }
            set
            {
                var rec = value.IsNull ? null : value.Database.Find(value.Value) as LayerTableRecord;
                if (rec == null || rec.erased) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Not a layer: " + value);
                AssertWriteEnabled();
                layer = rec.Name;
            }
        }

        public Color Color
        {
            get => color;
            set { if (value == null) throw new Runtime.Exception(ErrorStatus.InvalidInput); AssertWriteEnabled(); color = value; }
        }

        /// <summary>0 ByBlock, 256 ByLayer, 1..255 ACI.</summary>
        public int ColorIndex
        {
            get => color.ColorIndex;
            set => Color = Color.FromColorIndex(ColorMethod.ByAci, checked((short)value));
        }

        /// <summary>The 3D box of the entity; throws InvalidExtents when it has none.</summary>
        public virtual Extents3d GeometricExtents =>
            throw new Runtime.Exception(ErrorStatus.InvalidExtents, GetType().Name + " has no extents");

        /// <summary>GeometricExtents, or null when there are none.</summary>
        public Extents3d? Bounds
        {
            get
            {
                try { return GeometricExtents; }
                catch (Runtime.Exception) { return null; }
            }
        }

        public virtual void TransformBy(Matrix3d transform) =>
            throw new Runtime.Exception(ErrorStatus.NotApplicable, GetType().Name + " cannot be transformed");

        /// <summary>Adds the non-resident pieces of the entity to entitySet.</summary>
        public virtual void Explode(DBObjectCollection entitySet) =>
            throw new Runtime.Exception(ErrorStatus.NotApplicable, GetType().Name + " cannot be exploded");

        /// <summary>Adds the intersection points with entityPointer to points.</summary>
        public virtual void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker) =>
            throw new Runtime.Exception(ErrorStatus.NotApplicable, GetType().Name + " has no intersections");

        public void SetDatabaseDefaults() => SetDatabaseDefaults(database ?? HostApplicationServices.WorkingDatabase);

        /// <summary>Current layer, colour ByLayer, linetype ByLayer, scale 1, lineweight ByLayer.</summary>
        public void SetDatabaseDefaults(Database sourceDatabase)
        {
            if (sourceDatabase == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "No database");
            AssertWriteEnabled();
            layer = sourceDatabase.ClayerName;
            color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            linetype = "ByLayer";
            linetypeScale = 1.0;
            lineWeight = -1;
            SubSetDatabaseDefaults(sourceDatabase);
        }

        /// <summary>Subclass defaults taken from the database (text style, dimension style, ...).</summary>
        internal virtual void SubSetDatabaseDefaults(Database db) { }

        /// <summary>Copies layer, colour, linetype, linetype scale and lineweight.</summary>
        public void SetPropertiesFrom(Entity entityPointer)
        {
            AssertWriteEnabled();
            layer = entityPointer.layer;
            color = entityPointer.color;
            linetype = entityPointer.linetype;
            linetypeScale = entityPointer.linetypeScale;
            lineWeight = entityPointer.lineWeight;
        }

        // ---- host support ----

        /// <summary>The DXF type name (LINE, LWPOLYLINE, TEXT, INSERT, ...) used by SelectionFilter.</summary>
        internal virtual string DxfName => GetType().Name.ToUpperInvariant();

        /// <summary>The geometry as text for the host's LIST.</summary>
        internal virtual string Describe()
        {
            var e = Bounds;
            return e == null ? "" : "extents " + e.Value.MinPoint + " to " + e.Value.MaxPoint;
        }

        /// <summary>Plan (XY) distance from point to the entity, for picking; default: to the extents box.</summary>
        internal virtual double DistanceTo(Point3d point)
        {
            var e = Bounds;
            if (e == null) return double.PositiveInfinity;
            Point3d a = e.Value.MinPoint, b = e.Value.MaxPoint;
            double dx = Math.Max(0, Math.Max(a.X - point.X, point.X - b.X));
            double dy = Math.Max(0, Math.Max(a.Y - point.Y, point.Y - b.Y));
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
