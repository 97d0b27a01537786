// Stand-in for Autodesk.AutoCAD.DatabaseServices.Transaction, OpenCloseTransaction and
// TransactionManager (AutoCAD .NET API). A transaction keeps the state of every object it lets change;
// disposed without Commit it puts that state back and removes the objects added meanwhile. Nested
// transactions commit into the enclosing one. Not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Transaction : IDisposable
    {
        readonly TransactionManager manager;
        // Objects opened here, with the open state they had before.
        readonly Dictionary<DBObject, KeyValuePair<Transaction, bool>> opened = new Dictionary<DBObject, KeyValuePair<Transaction, bool>>(ByReference.Instance);
        // State of each changed object when this transaction first let it change.
        readonly Dictionary<DBObject, DBObject> snapshots = new Dictionary<DBObject, DBObject>(ByReference.Instance);
        // Objects added to the database while this transaction was the innermost one.
        readonly List<DBObject> created = new List<DBObject>();
        readonly HashSet<DBObject> createdSet = new HashSet<DBObject>(ByReference.Instance);
        bool ended;

        internal Transaction(TransactionManager manager) { this.manager = manager; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);

        /// <summary>Layers are never locked here, so forceOpenOnLockedLayer changes nothing.</summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (ended) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The transaction has ended");
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            var obj = id.Database.Find(id.Value);
            if (obj == null || obj.erased && !openErased)
                throw new Runtime.Exception(ErrorStatus.WasErased, "Object " + id.Handle + " was erased");
            Open(obj, mode);
            return obj;
        }

        /// <summary>obj was added to the database in this transaction (by AppendEntity, Add, SetAt).</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.database == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The object is not in a database");
            // With add false this stub does nothing beyond the database check. In AutoCAD, false
            // takes the object back out of the transaction.
            if (add) Created(obj);
        }

        public void Commit() { End(true); }

        public void Abort() { End(false); }

        public void Dispose() { if (!ended) End(false); }

        internal void Open(DBObject obj, OpenMode mode)
        {
            if (obj.openTx != this)
            {
                if (!opened.ContainsKey(obj)) opened[obj] = new KeyValuePair<Transaction, bool>(obj.openTx, obj.forWrite);
                obj.openTx = this;
            }
            if (mode == OpenMode.ForWrite)
            {
                obj.forWrite = true;
                Snapshot(obj);
            }
        }

        // Records obj's state before its first change in this transaction.
        internal void Snapshot(DBObject obj)
        {
            if (obj.database == null || snapshots.ContainsKey(obj) || createdSet.Contains(obj)) return;
            snapshots[obj] = DBObject.DeepCopy(obj, obj.database);
        }

        internal void Created(DBObject obj)
        {
            if (createdSet.Add(obj)) created.Add(obj);
            Open(obj, OpenMode.ForWrite);
        }

        void End(bool commit)
        {
            if (ended) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The transaction has already ended");
            manager.Pop(this);
            ended = true;
            var parent = manager.Top;
            if (commit && parent != null)
            {
                foreach (var s in snapshots)
                    if (!parent.snapshots.ContainsKey(s.Key) && !parent.createdSet.Contains(s.Key)) parent.snapshots[s.Key] = s.Value;
                foreach (var o in created)
                    if (parent.createdSet.Add(o)) parent.created.Add(o);
                foreach (var o in opened)
                {
                    if (o.Key.openTx == this) o.Key.openTx = parent;
                    if (!parent.opened.ContainsKey(o.Key) && o.Value.Key != parent) parent.opened[o.Key] = o.Value;
                }
                return;
            }
            if (!commit)
            {
                foreach (var s in snapshots) s.Key.RestoreFrom(s.Value);
                for (int i = created.Count - 1; i >= 0; i--) created[i].database?.Remove(created[i]);
            }
            foreach (var o in opened)
            {
                if (o.Key.openTx != this) continue;
                bool keep = !commit && o.Key.database != null;
                o.Key.openTx = keep ? o.Value.Key : null;
                o.Key.forWrite = keep && o.Value.Key != null && o.Value.Value;
            }
        }

        sealed class ByReference : IEqualityComparer<DBObject>
        {
            internal static readonly ByReference Instance = new ByReference();
            public bool Equals(DBObject a, DBObject b) => ReferenceEquals(a, b);
            public int GetHashCode(DBObject o) => RuntimeHelpers.GetHashCode(o);
        }
    }

    /// <summary>
    /// Here it is an ordinary Transaction pushed on the manager's stack, so it nests and rolls back
    /// like one. AutoCAD's OpenCloseTransaction stays outside the transaction stack and only wraps
    /// Open and Close.
    /// </summary>
    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }

    public class TransactionManager
    {
        readonly List<Transaction> stack = new List<Transaction>();

        internal TransactionManager() { }

        public Transaction StartTransaction() => Push(new Transaction(this));

        public OpenCloseTransaction StartOpenCloseTransaction() => Push(new OpenCloseTransaction(this));

        T Push<T>(T t) where T : Transaction { stack.Add(t); return t; }

        internal Transaction Top => stack.Count == 0 ? null : stack[stack.Count - 1];

        internal void Pop(Transaction t)
        {
            if (Top != t) throw new Runtime.Exception(ErrorStatus.InvalidInput, "An inner transaction is still active");
            stack.RemoveAt(stack.Count - 1);
        }
    }
}
