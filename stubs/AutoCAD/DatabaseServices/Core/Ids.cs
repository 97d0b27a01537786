// Stand-in for Autodesk.AutoCAD.DatabaseServices.ObjectId, Handle, ObjectIdCollection and OpenMode
// (AutoCAD .NET API). An ObjectId is (database, handle); it is saved as its handle. Not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    [Serializable]
    public struct Handle
    {
        internal readonly long Value;
        public Handle(long value) { Value = value; }
        // Hexadecimal, as AutoCAD shows handles.
        public override string ToString() => Value.ToString("X");
    }

    [Serializable]
    public struct ObjectId : ISerializable
    {
        readonly Database db;
        readonly long handle;

        internal ObjectId(Database db, long handle) { this.db = db; this.handle = handle; }

        ObjectId(SerializationInfo info, StreamingContext context)
        {
            db = (context.Context as IdContext)?.At(info.GetInt32("db"));
            handle = db == null ? 0 : info.GetInt64("h");
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            var ctx = context.Context as IdContext;
            info.AddValue("db", db == null || ctx == null ? -1 : ctx.IndexOf(db));
            info.AddValue("h", handle);
        }

        public static ObjectId Null => default(ObjectId);
        public bool IsNull => db == null;
        public Database Database => db;
        public Handle Handle => new Handle(handle);
        // An object removed by an aborted transaction counts as erased, as in AutoCAD.
        public bool IsErased => db != null && (db.Find(handle)?.erased ?? true);

        internal long Value => handle;

        public static bool operator ==(ObjectId a, ObjectId b) => a.db == b.db && a.handle == b.handle;
        public static bool operator !=(ObjectId a, ObjectId b) => !(a == b);
        public override bool Equals(object obj) => obj is ObjectId o && o == this;
        public override int GetHashCode() => handle.GetHashCode();
        /// <summary>
        /// This prints the handle in decimal inside parentheses. AutoCAD's ObjectId prints a number
        /// taken from its internal pointer instead.
        /// </summary>
        public override string ToString() => "(" + handle + ")";
    }

    /// <summary>
    /// Unlike AutoCAD's collection, this one can only add, count, index and enumerate. It has no
    /// Remove, Contains, IndexOf or indexer setter.
    /// </summary>
    [Serializable]
    public class ObjectIdCollection : IEnumerable
    {
        readonly List<ObjectId> items = new List<ObjectId>();
        public ObjectIdCollection() { }
        public int Add(ObjectId value) { items.Add(value); return items.Count - 1; }
        public int Count => items.Count;
        public ObjectId this[int index] => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
