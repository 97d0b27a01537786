/*
 * Persists an alignment link, made of its handle, a reverse flag and a start value, in an Xrecord
 * of the drawing's named-object dictionary, and reads it back. Save writes in its own committed
 * transaction and locks the document only from application context. TryLoad resolves the stored
 * handle to a live ObjectId. Both swallow exceptions, so a failure shows only as nothing saved or
 * a false return.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace JALDALIX
{
    /// <summary>Child-drawing storage for the unrotated Tim alignment. Stored in the child's named-object dictionary.</summary>
    internal static class TimStore
    {
        /// <summary>
        /// Save and TryLoad both find the record by this key, so changing it orphans records
        /// already stored in drawings.
        /// </summary>
        public const String Key = "MIVELIA_JALDALIX_TIM";

        /// <summary>Stores the unrotated Tim connection in its own transaction, locking the document when needed.</summary>
        public static void Save(Database db, Handle h, bool reverse, double start)
        {
            if (db == null) return;
            try
            {
                using (LockFor(db))
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var dict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    Xrecord xr;
                    // An existing record is reused and its data overwritten. Otherwise the
                    // dictionary is upgraded to write and a new Xrecord is added under the key.
                    if (dict.Contains(Key))
                        xr = (Xrecord)tr.GetObject(dict.GetAt(Key), OpenMode.ForWrite);
                    else
                    {
                        dict.UpgradeOpen();
                        xr = new Xrecord();
                        dict.SetAt(Key, xr);
                        tr.AddNewlyCreatedDBObject(xr, true);
                    }
                    // TryLoad reads these values by position (handle string, flag, then double),
                    // so their order must not change.
                    xr.Data = new ResultBuffer(
                        new TypedValue(1, h.ToString()),   // alignment handle
                        new TypedValue(70, (short)(reverse ? 1 : 0)),
                        new TypedValue(40, start));
                    tr.Commit();
                }
            }
            catch (System.Exception) { }
        }

        public static bool TryLoad(Database db, out ObjectId id, out bool reverse, out double start)
        {
            id = ObjectId.Null; reverse = false; start = 0;
            if (db == null) return false;
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var dict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    if (!dict.Contains(Key)) return false;
                    var xr = tr.GetObject(dict.GetAt(Key), OpenMode.ForRead) as Xrecord;
                    var data = xr == null ? null : xr.Data == null ? null : xr.Data.AsArray();
                    if (data == null || data.Length < 3) return false;
                    // The handle text is parsed as hexadecimal, matching Handle.ToString.
                    var h = new Handle(Convert.ToInt64((string)data[0].Value, 16));
                    reverse = Convert.ToInt32(data[1].Value) != 0;
                    start = Convert.ToDouble(data[2].Value);
                    // Returns false when the handle no longer resolves or points to an erased
                    // object, though reverse and start are already filled in by then.
                    if (!db.TryGetObjectId(h, out id) || id.IsNull || id.IsErased) return false;
                    tr.Commit(); return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Yields null outside application context or when the database has no open document. A
        /// using block over a null lock is allowed and locks nothing.
        /// </summary>
        private static DocumentLock LockFor(Database db)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.GetDocument(db);
                return doc != null && Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.IsApplicationContext
                    ? doc.LockDocument() : null;
            }
            catch { return null; }
        }
    }
}
