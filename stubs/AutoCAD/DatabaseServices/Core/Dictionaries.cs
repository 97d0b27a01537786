// Stand-in for Autodesk.AutoCAD.DatabaseServices.DBDictionary and Xrecord (AutoCAD .NET API): keyed
// objects (the named-object dictionary) and records of typed values. Keys compare case-insensitively.
// Not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public sealed class DBDictionary : DBObject
    {
        List<string> keys = new List<string>();
        List<long> values = new List<long>();

        public bool Contains(string searchKey) => Entry(searchKey) != null;

        /// <summary>The id stored under key; KeyNotFound when there is none.</summary>
        public ObjectId GetAt(string entryName) =>
            (Entry(entryName) ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, "\"" + entryName + "\" not in the dictionary")).ObjectId;

        /// <summary>Stores a new object under key (the dictionary must be open for write); an object already there is erased.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (string.IsNullOrEmpty(searchKey)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Empty dictionary key");
            if (database == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The dictionary is not in a database");
            if (newValue.database != null) throw new Runtime.Exception(ErrorStatus.AlreadyInDb, "The object is already in a database");
            AssertWriteEnabled();
            return Put(searchKey, newValue);
        }

        internal ObjectId Put(string key, DBObject value)
        {
            var old = Entry(key);
            if (old != null)
            {
                database.TransactionManager.Top?.Snapshot(old);
                old.erased = true;
            }
            int i = keys.FindIndex(k => SameName(k, key));
            var id = database.AddObject(value, handle);
            if (i >= 0) values[i] = id.Value;
            else { keys.Add(key); values.Add(id.Value); }
            return id;
        }

        DBObject Entry(string key)
        {
            int i = keys.FindIndex(k => SameName(k, key));
            var o = i < 0 ? null : database?.Find(values[i]);
            return o == null || o.erased ? null : o;
        }
    }

    [Serializable]
    public sealed class Xrecord : DBObject
    {
        TypedValue[] data;

        /// <summary>The values in the order they were set; null when none were set.</summary>
        public ResultBuffer Data
        {
            get => data == null ? null : new ResultBuffer((TypedValue[])data.Clone());
            set { AssertWriteEnabled(); data = value?.AsArray(); }
        }
    }
}
