using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LMAN
{
    /// <summary>
    /// XDATA helpers. AddXdata writes [1001 app] and then one entry per value, in order, so that
    /// GetXDataForApplication(app).AsArray() gives the app name at index 0 and value i at index i + 1.
    /// </summary>
    public static class Xdatas
    {
        // DXF group codes of extended data.
        const int XApp = 1001, XText = 1000, XHandle = 1005, XPoint = 1010, XReal = 1040, XInt32 = 1071;

        /// <summary>Registers appName in the working database when it is not registered yet.</summary>
        public static void AddRegApp(string appName) => AddRegApp(appName, HostApplicationServices.WorkingDatabase);

        static void AddRegApp(string appName, Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var table = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                if (!table.Has(appName))
                {
                    table.UpgradeOpen();
                    var rec = new RegAppTableRecord { Name = appName };
                    table.Add(rec);
                    tr.AddNewlyCreatedDBObject(rec, true);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Sets obj's XDATA for appName to the values: string → 1000, double → 1040, int → 1071,
        /// Point3d → 1010, ObjectId → 1005 (its handle as hex text, "0" for a null id).
        /// The app is registered first, in obj's database or, for an object not yet added to one,
        /// in the working database. Any other value type throws ArgumentException.
        /// </summary>
        public static void AddXdata(this DBObject obj, string appName, params object[] values)
        {
            var tvs = new List<TypedValue> { new TypedValue(XApp, appName) };
            foreach (var v in values)
            {
                switch (v)
                {
                    case string s: tvs.Add(new TypedValue(XText, s)); break;
                    case double d: tvs.Add(new TypedValue(XReal, d)); break;
                    case int i: tvs.Add(new TypedValue(XInt32, i)); break;
                    case Point3d p: tvs.Add(new TypedValue(XPoint, p)); break;
                    case ObjectId id: tvs.Add(new TypedValue(XHandle, id.IsNull ? "0" : id.Handle.ToString())); break;
                    default: throw new ArgumentException("XDATA value of type " + (v?.GetType().Name ?? "null") + " is not supported", nameof(values));
                }
            }
            AddRegApp(appName, obj.Database ?? HostApplicationServices.WorkingDatabase);
            obj.XData = new ResultBuffer(tvs.ToArray());
        }
    }
}
