// Stand-in helper for the objects that an entity owns in the AutoCAD .NET API (the vertices of
// Polyline2d/Polyline3d, the attributes of a BlockReference): held by value until the owner is
// added to a database, then resident under their own ObjectIds. Internal. Not Autodesk's code.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    internal sealed class OwnedObjects<T> where T : DBObject
    {
        List<T> pending = new List<T>();
        List<ObjectId> ids = new List<ObjectId>();

        // The owner has just become resident: its objects follow it.
        public void AddedToDatabase(DBObject owner)
        {
            foreach (var o in pending) ids.Add(owner.database.AddObject(o, owner.handle));
            pending.Clear();
        }

        public ObjectId Append(DBObject owner, T obj)
        {
            if (owner.database == null) { pending.Add(obj); return ObjectId.Null; }
            var id = owner.database.AddObject(obj, owner.handle);
            ids.Add(id);
            return id;
        }

        // The objects that are not erased, in order.
        public List<T> Items(DBObject owner)
        {
            if (owner.database == null) return new List<T>(pending);
            var r = new List<T>();
            foreach (var id in ids) if (owner.database.Find(id.Value) is T o && !o.erased) r.Add(o);
            return r;
        }

        // Their ids (ObjectId.Null for each while the owner is not resident).
        public List<ObjectId> Ids(DBObject owner)
        {
            var r = new List<ObjectId>();
            foreach (var o in Items(owner)) r.Add(o.ObjectId);
            return r;
        }

        // Copies of the objects, held by value, for a clone of the owner.
        public OwnedObjects<T> Copy(DBObject owner)
        {
            var c = new OwnedObjects<T>();
            foreach (var o in Items(owner)) c.pending.Add((T)o.Clone());
            return c;
        }

        public void Reverse() { pending.Reverse(); ids.Reverse(); }

        // obj, opened for write in the innermost transaction when it is resident.
        public static T Writable(T obj)
        {
            if (obj.database != null) obj.database.TransactionManager.Top?.Open(obj, OpenMode.ForWrite);
            return obj;
        }
    }
}
