// Stand-in for Autodesk.AutoCAD.DatabaseServices.DBObject (AutoCAD .NET API): the base of every
// object of the in-memory drawing (handle, owner, erased flag, XDATA, open state). Not Autodesk's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Base of every database object. Rules for subclasses (Entities/*, tables, dictionaries):
    /// <list type="bullet">
    /// <item>Mark every subclass <c>[Serializable]</c>: SAVE/OPEN, <see cref="Clone"/> and the
    /// transaction snapshots copy objects with BinaryFormatter. Hold other database objects by
    /// <see cref="ObjectId"/> (it serializes as a handle), never by a direct reference to a resident
    /// object, and never hold a <see cref="Database"/> field (use <see cref="Database"/>).
    /// Caches may be <c>[NonSerialized]</c>: an abort resets them to their default (null/0).</item>
    /// <item>Call <see cref="AssertWriteEnabled"/> first in every mutator (property setter,
    /// TransformBy, AppendVertex, ...). It is a no-op for an object that is not in a database; for a
    /// resident one it throws NotOpenForWrite unless the object is open for write, and it records the
    /// state before the change so that a transaction disposed without Commit restores it.</item>
    /// <item><see cref="Clone"/> returns a non-resident deep copy of the same runtime type (XDATA
    /// kept, ObjectId Null); override only to fix up what a plain copy gets wrong.</item>
    /// </list>
    /// </summary>
    [Serializable]
    public abstract class DBObject : Drawable, IDisposable
    {
        internal long handle;
        internal long ownerHandle;
        internal bool erased;
        // XDATA: one group per registered app, each group starting with its (1001, app) entry.
        List<TypedValue[]> xdata = new List<TypedValue[]>();

        // Runtime state, not part of the drawing.
        [NonSerialized] internal Database database;
        [NonSerialized] internal Transaction openTx;   // innermost transaction that has it open
        [NonSerialized] internal bool forWrite;

        public ObjectId ObjectId => database == null ? ObjectId.Null : new ObjectId(database, handle);
        public ObjectId OwnerId => database == null || ownerHandle == 0 ? ObjectId.Null : new ObjectId(database, ownerHandle);
        public Database Database => database;

        public void Erase() => Erase(true);

        public void Erase(bool erasing)
        {
            if (erasing == erased) return;
            AssertWriteEnabled();
            erased = erasing;
        }

        public void UpgradeOpen()
        {
            if (database == null || forWrite && openTx != null) return;
            var top = database.TransactionManager.Top;
            if (openTx == null && top == null)
                throw new Runtime.Exception(ErrorStatus.NotOpenForWrite, "Object " + handle.ToString("X") + " is not open");
            top.Open(this, OpenMode.ForWrite);
        }

        /// <summary>A non-resident deep copy of the same type (XDATA included).</summary>
        public virtual object Clone()
        {
            var copy = DeepCopy(this, database);
            copy.handle = 0; copy.ownerHandle = 0; copy.erased = false;
            return copy;
        }

        /// <summary>Called once obj is resident (handle, owner and database set): sub-objects go in here.</summary>
        internal virtual void AddedToDatabase() { }

        /// <summary>The real API frees the native object; here a no-op.</summary>
        public void Dispose() { }

        public ResultBuffer XData
        {
            get
            {
                if (xdata.Count == 0) return null;
                var all = new List<TypedValue>();
                foreach (var g in xdata) all.AddRange(g);
                return new ResultBuffer(all.ToArray());
            }
            set
            {
                // Each (1001, app) group replaces that app's XDATA; an app name with no values
                // removes it; the other apps keep theirs.
                var groups = new List<List<TypedValue>>();
                if (value != null)
                    foreach (var tv in value.AsArray())
                    {
                        if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName) groups.Add(new List<TypedValue>());
                        else if (groups.Count == 0)
                            throw new Runtime.Exception(ErrorStatus.InvalidInput, "XDATA must start with a (1001, app) entry");
                        groups[groups.Count - 1].Add(Normalize(tv));
                    }
                foreach (var g in groups)
                {
                    var app = g[0].Value as string;
                    if (string.IsNullOrEmpty(app)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "XDATA app name is empty");
                    if (database != null && !database.IsRegApp(app))
                        throw new Runtime.Exception(ErrorStatus.RegappIdNotFound, "Application \"" + app + "\" is not registered");
                }
                AssertWriteEnabled();
                foreach (var g in groups)
                {
                    int i = xdata.FindIndex(x => SameName((string)x[0].Value, (string)g[0].Value));
                    if (g.Count == 1) { if (i >= 0) xdata.RemoveAt(i); }
                    else if (i >= 0) xdata[i] = g.ToArray();
                    else xdata.Add(g.ToArray());
                }
            }
        }

        /// <summary>The (1001, app) entry and that app's values, or null.</summary>
        public ResultBuffer GetXDataForApplication(string application)
        {
            var g = xdata.Find(x => SameName((string)x[0].Value, application));
            return g == null ? null : new ResultBuffer((TypedValue[])g.Clone());
        }

        // XDATA values are stored with the type that their group code has in AutoCAD.
        static TypedValue Normalize(TypedValue tv)
        {
            int c = tv.TypeCode;
            if (tv.Value == null || tv.Value is string && c != 1005 && (c < 1010 || c > 1071)) return tv;
            try
            {
                if (c >= 1040 && c <= 1042) return new TypedValue(c, Convert.ToDouble(tv.Value));
                if (c == 1070) return new TypedValue(c, Convert.ToInt16(tv.Value));
                if (c == 1071) return new TypedValue(c, Convert.ToInt32(tv.Value));
            }
            catch (System.Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Bad XDATA value for group " + c + ": " + tv.Value);
            }
            return tv;
        }

        internal static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Call before changing the object. Non-resident: no-op. Resident: throws NotOpenForWrite
        /// unless open for write, and records the state for the innermost transaction's undo.
        /// </summary>
        internal void AssertWriteEnabled()
        {
            if (database == null) return;
            if (openTx == null || !forWrite)
                throw new Runtime.Exception(ErrorStatus.NotOpenForWrite, GetType().Name + " " + handle.ToString("X") + " is not open for write");
            database.TransactionManager.Top?.Snapshot(this);
        }

        // ---- copying (clone, snapshots, SAVE/OPEN) ----

        internal static T DeepCopy<T>(T obj, Database db)
        {
            var bf = Formatter(StreamingContextStates.Clone, db);
            using (var ms = new MemoryStream())
            {
                bf.Serialize(ms, obj);
                ms.Position = 0;
                return (T)bf.Deserialize(ms);
            }
        }

        // A formatter whose ObjectIds of db serialize as handles and come back as ids of db.
        internal static BinaryFormatter Formatter(StreamingContextStates state, Database db) =>
            new BinaryFormatter(null, new StreamingContext(state, new IdContext(db, state == StreamingContextStates.Clone)));

        // Puts the drawing fields of the snapshot back into this object (the runtime fields stay).
        internal void RestoreFrom(DBObject snapshot)
        {
            for (var t = GetType(); t != typeof(Drawable); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!(t == typeof(DBObject) && f.IsNotSerialized))
                        f.SetValue(this, f.GetValue(snapshot));
        }
    }

    // The StreamingContext state that maps ObjectIds to and from (database number, handle). A copy
    // (Clone, snapshot) keeps the ids of every database; a file keeps only those of its own.
    internal sealed class IdContext
    {
        readonly List<Database> databases = new List<Database>();
        readonly bool copy;
        internal IdContext(Database db, bool copy) { databases.Add(db); this.copy = copy; }
        internal int IndexOf(Database db)
        {
            int i = databases.IndexOf(db);
            if (i < 0 && copy) { databases.Add(db); i = databases.Count - 1; }
            return i;
        }
        internal Database At(int i) => i >= 0 && i < databases.Count ? databases[i] : null;
    }
}
