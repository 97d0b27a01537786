using System.Collections.Generic;
using System.Linq;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JALDALIX.Tests
{
    /// <summary>A host session on an empty drawing, with a clean MIVELIA\Road\JALDALIX registry key.</summary>
    static class TestHost
    {
        /// <summary>Straight 500 m, arc R 150 turning left 90°, straight 500 m: 1235.6 m.</summary>
        public static readonly string[] CenterPline = { "PLINE", "0,0", "500,0,0.41421356237", "650,150", "650,650", "" };

        public static Host Start(params string[] lines)
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Velrirel\ObjectARX\MIVELIA\Road\JALDALIX", false);
            JaldalixSettings.Reload();
            StationExts.Clear();
            Lics.Reset();
            var h = new Host();
            h.Load(typeof(MyCommands).Assembly.Location);
            h.Run(lines);
            return h;
        }

        /// <summary>The centreline drawn and set behind the licence check (the step after it), as LTTTIM would.</summary>
        public static Host WithCenterLine(params string[] lines)
        {
            var h = Start(CenterPline);
            Assert(StationExts.SetCenterLine(All<Polyline>(h).Last().ObjectId, false, 0));
            h.Run(lines);
            return h;
        }

        static void Assert(bool ok) => Xunit.Assert.True(ok);

        public static List<T> All<T>(Host h) where T : Entity
        {
            var db = h.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                var list = new List<T>();
                foreach (ObjectId id in ms) if (tr.GetObject(id, OpenMode.ForRead) is T e) list.Add(e);
                tr.Commit();
                return list;
            }
        }

        public static TypedValue[] XData(Entity e, string app) => e.GetXDataForApplication(app)?.AsArray();
    }
}
