// Stand-in for the symbol tables of Autodesk.AutoCAD.DatabaseServices (AutoCAD .NET API): SymbolTable,
// SymbolTableRecord, the block, layer, text style, dimension style, linetype and regapp tables and
// their records, ViewTableRecord and SymbolUtilityServices. Names compare case-insensitively.
// Not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        List<long> records = new List<long>();

        internal abstract Type RecordType { get; }

        public bool Has(string key) => Record(key) != null;

        /// <summary>The id of the record named key; KeyNotFound when there is none.</summary>
        public ObjectId this[string key] =>
            (Record(key) ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, "\"" + key + "\" not found in " + GetType().Name)).ObjectId;

        /// <summary>Adds a new record; the table must be open for write.</summary>
        public ObjectId Add(SymbolTableRecord value)
        {
            if (!RecordType.IsInstanceOfType(value))
                throw new Runtime.Exception(ErrorStatus.WrongObjectType, value.GetType().Name + " cannot be added to " + GetType().Name);
            if (string.IsNullOrEmpty(value.Name)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The record has no name");
            if (Has(value.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "\"" + value.Name + "\" already exists");
            AssertWriteEnabled();
            return Append(value);
        }

        /// <summary>The ids of the records that are not erased.</summary>
        public IEnumerator GetEnumerator()
        {
            foreach (var h in records.ToArray())
            {
                var r = database?.Find(h);
                if (r != null && !r.erased) yield return r.ObjectId;
            }
        }

        internal ObjectId Append(SymbolTableRecord value)
        {
            var id = database.AddObject(value, handle);
            records.Add(id.Value);
            return id;
        }

        internal SymbolTableRecord Record(string name)
        {
            if (database == null || name == null) return null;
            foreach (var h in records)
                if (database.Find(h) is SymbolTableRecord r && !r.erased && SameName(r.Name, name)) return r;
            return null;
        }
    }

    [Serializable]
    public abstract class SymbolTableRecord : DBObject
    {
        string name = "";

        public string Name
        {
            get => name;
            set
            {
                if (database != null && !SameName(value, name) && (database.Find(ownerHandle) as SymbolTable)?.Record(value) != null)
                    throw new Runtime.Exception(ErrorStatus.DuplicateKey, "\"" + value + "\" already exists");
                AssertWriteEnabled();
                name = value;
            }
        }
    }

    [Serializable]
    public sealed class BlockTable : SymbolTable { internal override Type RecordType => typeof(BlockTableRecord); }

    [Serializable]
    public sealed class LayerTable : SymbolTable { internal override Type RecordType => typeof(LayerTableRecord); }

    [Serializable]
    public sealed class TextStyleTable : SymbolTable { internal override Type RecordType => typeof(TextStyleTableRecord); }

    [Serializable]
    public sealed class DimStyleTable : SymbolTable { internal override Type RecordType => typeof(DimStyleTableRecord); }

    [Serializable]
    public sealed class LinetypeTable : SymbolTable { internal override Type RecordType => typeof(LinetypeTableRecord); }

    [Serializable]
    public sealed class RegAppTable : SymbolTable { internal override Type RecordType => typeof(RegAppTableRecord); }

    /// <summary>A block definition; enumerating it gives the ids of its entities that are not erased.</summary>
    [Serializable]
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        List<long> entities = new List<long>();

        /// <summary>Adds a new entity; the block must be open for write.</summary>
        public ObjectId AppendEntity(Entity entity)
        {
            if (database == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The block is not in a database");
            if (entity.database != null) throw new Runtime.Exception(ErrorStatus.AlreadyInDb, "The entity is already in a database");
            AssertWriteEnabled();
            var id = database.AddObject(entity, handle);
            entities.Add(id.Value);
            return id;
        }

        public IEnumerator GetEnumerator()
        {
            foreach (var h in entities.ToArray())
            {
                var e = database?.Find(h);
                if (e != null && !e.erased) yield return e.ObjectId;
            }
        }
    }

    /// <summary>
    /// Only colour, plot flag and linetype are kept here. AutoCAD's layer record also has on/off,
    /// frozen and locked states, which this stub lacks, so no layer is ever off, frozen or locked.
    /// </summary>
    [Serializable]
    public sealed class LayerTableRecord : SymbolTableRecord
    {
        Color color = Color.FromColorIndex(ColorMethod.ByAci, 7);
        bool isPlottable = true;
        ObjectId linetype;

        public Color Color { get => color; set { AssertWriteEnabled(); color = value; } }
        public bool IsPlottable { get => isPlottable; set { AssertWriteEnabled(); isPlottable = value; } }
        /// <summary>Continuous unless set.</summary>
        public ObjectId LinetypeObjectId { get => linetype; set { AssertWriteEnabled(); linetype = value; } }

        internal override void AddedToDatabase()
        {
            if (linetype.IsNull) linetype = ((LinetypeTable)database.Find(database.LinetypeTableId.Value))["Continuous"];
        }
    }

    [Serializable]
    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        string fileName = "";
        /// <summary>The font file (txt, arial.ttf, ...).</summary>
        public string FileName { get => fileName; set { AssertWriteEnabled(); fileName = value; } }
    }

    /// <summary>
    /// This is an empty record. The dimension variables of AutoCAD's DimStyleTableRecord (Dimscale,
    /// Dimtxt and the rest) do not exist in this stub.
    /// </summary>
    [Serializable]
    public sealed class DimStyleTableRecord : SymbolTableRecord { }

    /// <summary>
    /// AutoCAD's LinetypeTableRecord exposes Comments as a public property. Here it is an internal
    /// field, so plug-in code can neither read nor set it.
    /// </summary>
    [Serializable]
    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        // The description line of the .lin file.
        internal string Comments = "";
    }

    [Serializable]
    public sealed class RegAppTableRecord : SymbolTableRecord { }

    /// <summary>A view (Editor.GetCurrentView/SetCurrentView); not kept in a table here.</summary>
    [Serializable]
    public sealed class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
    }

    public sealed class SymbolUtilityServices
    {
        SymbolUtilityServices() { }

        /// <summary>Throws InvalidSymbolTableName for an empty or over-long name or one with &lt;&gt;/\":;?*,=` (and | unless allowed).</summary>
        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 255 || name.IndexOfAny("<>/\\\":;?*,=`".ToCharArray()) >= 0
                || !allowVerticalBar && name.Contains("|") || name.Trim().Length == 0)
                throw new Runtime.Exception(ErrorStatus.InvalidSymbolTableName, "eInvalidSymbolTableName: \"" + name + "\"");
        }
    }
}
