/*
 * Keeps one road centreline and its station system as static state bound to one drawing, and turns
 * points into station labels. SetCenterLine builds the path and a plan copy of the curve, records
 * the drawing, handle, direction and start station, and saves them through TimStore unless persist
 * is false. CenterLine and Align return the cache only while its drawing is the working database;
 * otherwise TryRestore reloads it from TimStore. SpecifyCenterLine collects the curve, origin and
 * a reference station from the user, and GetStation offers it when no centreline exists.
 */
using MIVELIA.Road;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using lorlaVik;
using System;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JALDALIX
{
    internal static class StationExts
    {
        static Curve centerLine;            // nét tim, đã đưa về mặt bằng
        static Alignment align;             // tim tuyến + hệ lý trình
        static Database owner;              // bản vẽ đang ghi/sử dụng tim này
        static double z0;                   // cao độ nền của tim

        static bool Valid => owner != null && !owner.IsDisposed
                             && owner == HostApplicationServices.WorkingDatabase;

        public static Curve CenterLine => Valid || TryRestore() ? centerLine : null;
        public static Alignment Align => Valid || TryRestore() ? align : null;
        public static double Station0 => Align?.StartStation ?? 0;
        public static Handle CenterHandle { get; private set; }
        public static bool SetCenterLine(ObjectId id, bool reverse, double startStation, bool persist = true)
        {
            var path = CadPath.FromId(id, 0.01);
            if (path == null || path.IsEmpty) return false;
            var cv = ToPlan(id.Clone<Curve>());              // biểu diễn trên mặt bằng (an toàn, hợp lệ)
            if (cv == null) return false;
            if (reverse) { path = path.Reversed(); cv.ReverseCurve(); }
            centerLine?.Dispose();
            centerLine = cv;
            align = new Alignment(path, startStation);
            owner = id.Database;
            // Handles persist in the saved drawing while ObjectIds last only for a session, which
            // is what lets TimStore and Reload find the curve again.
            CenterHandle = id.Handle;                    // giữ handle, không giữ ObjectId
            // Foot lifts projected points to z0: a flattened 3D curve gives 0, and a 2D curve
            // gives its own elevation.
            z0 = cv.StartPoint.Z;
            reversed = reverse;
            if (persist) TimStore.Save(owner, CenterHandle, reverse, startStation);
            return true;
        }
        public static void Clear()
        {
            // The curve is dropped without being disposed. Because triedDb is reset, the next
            // Align access reads TimStore again and can bring the same centreline back.
            centerLine = null;
            align = null;
            owner = null;
            triedDb = null;
        }

        // Bộ nhớ đệm mất ⇒ thử đọc danh tính đã lưu trong bản vẽ rồi nạp lại tim.
        static bool TryRestore()
        {
            var db = HostApplicationServices.WorkingDatabase;
            // A failed load is not retried for the same drawing until Clear, Reload or a switch.
            // Visiting drawing B after A sets triedDb to B, so returning to A tries again.
            if (db == null || db == triedDb) return false;
            triedDb = db;                               // một lần cho mỗi bản vẽ
            if (!TimStore.TryLoad(db, out var id, out var rev, out var sta)) return false;
            return SetCenterLine(id, rev, sta, persist: false);
        }
        static Database triedDb = null;
        public static bool Reload()
        {
            var db = HostApplicationServices.WorkingDatabase;
            // While the cache is valid and the handle still resolves to a live object, the curve
            // is rebuilt from its current geometry, keeping direction and start station. Otherwise
            // the cache is dropped and the stored identity is read again.
            if (Valid && db.TryGetObjectId(CenterHandle, out var id) && !id.IsErased)
                return SetCenterLine(id, reversed, align.StartStation, persist: false);
            triedDb = null; owner = null;               // cho phép dàn lại lần kế
            return TryRestore();
        }
        static bool reversed = false;

        public static int Decimal { get => JaldalixSettings.Current.ProperDecimals;
            // Writes are clamped to 0 through 5, so 7 stores 5 and -2 stores 0.
            set => JaldalixSettings.Current.Decimals = Math.Min(5, Math.Max(0, value)); }
        public static int ProperDecimal => Decimal;
        // Hình chiếu XY của một điểm lên nét tim + số đo cọc.
        public static PathHit Hit(Point3d p) => Align.Path.Project(CadPath.XY(p), false);
        public static Point3d Foot(Point3d p) => CadPath.P3(Hit(p).Point, z0);

        public static string GetStation(this Point3d Position)
        {
            double dummy = 0;
            return Position.GetStation(ref dummy);
        }
        // Trả về chuỗi lý trình đã định dạng.
        public static string GetStation(this Point3d Position, ref double lt)
        {
            // Only a Yes answer runs SpecifyCenterLine. If that still leaves no centreline, the
            // label for 0 is returned and lt keeps its passed value.
            if (Align == null && MessageBox.Show("Chưa xác định tim tuyến. " +
                "Bạn có muốn xác định tim tuyến hay không?", "Lý trình tuyến - MIVELIA",
                MessageBoxButton.YesNoCancel) == MessageBoxResult.Yes)
                SpecifyCenterLine();
            var aln = Align; if (aln == null) return JaldalixSettings.Current.Label(0);
            // The distance along the path plus the start station: a distance of 120.5 with start
            // 1000 gives 1120.5.
            lt = Hit(Position).S + aln.StartStation;
            return JaldalixSettings.Current.Label(lt);
        }

        // Nét tim có thể là 3D. Chiếu ra mặt bằng.
        internal static Curve ToPlan(Curve cv)
        {
            if (cv == null) return null;
            // Only a Polyline3d, or a Line whose ends differ in Z by more than 1e-9, counts as 3D;
            // other curves, splines included, come back unchanged.
            bool is3d = cv is Polyline3d || (cv is Line ln && Math.Abs(ln.StartPoint.Z - ln.EndPoint.Z) > 1e-9);
            if (!is3d) return cv;
            try
            {
                var flat = cv.GetOrthoProjectedCurve(new Plane(Point3d.Origin, Vector3d.ZAxis));
                // On success the input is disposed and the flat copy returned. On failure the
                // message is written and the original, still 3D, curve is returned.
                if (flat != null) { cv.Dispose(); return flat; }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nKhông chiếu được tim 3D xuống mặt bằng: " + e.Message);
            }
            return cv;
        }

        // Người dùng chọn nét tim + điểm bắt đầu.
        public static void SpecifyCenterLine()
        {
            var editor = Application.DocumentManager.MdiActiveDocument.Editor;
            if (!Lics.CheckAll()) { editor.WriteMessage("\nVui lòng liên hệ 0900.000.000"); return; }
            var e1 = new PromptEntityOptions("\nChọn nét tim đường");
            e1.SetRejectMessage("\nChỉ sử dụng Line/Arc/Pline/Spline");
            e1.AddAllowedClass(typeof(Line), true); e1.AddAllowedClass(typeof(Arc), true);
            e1.AddAllowedClass(typeof(Polyline), true); e1.AddAllowedClass(typeof(Polyline2d), true);
            e1.AddAllowedClass(typeof(Polyline3d), true); e1.AddAllowedClass(typeof(Spline), true);
            var r1 = editor.GetEntity(e1);
            if (r1.Status != PromptStatus.OK) return;
            var path = CadPath.FromId(r1.ObjectId, 0.01);
            if (path == null || path.IsEmpty) { editor.WriteMessage("\nKhông đọc được hình học tim tuyến."); return; }
            // Điểm bắt đầu mặc định = đầu nét.
            var p1 = new PromptPointOptions("\nChọn gốc tuyến: ") { BasePoint = CadPath.P3(path.Start, 0).ToUCS(), UseBasePoint = true, AllowNone = true };
            var r2 = editor.GetPoint(p1);
            V2 start;
            // GetPoint returns UCS coordinates, hence ToWCS before taking XY. Enter accepts the
            // curve start shown as the base point.
            if (r2.Status == PromptStatus.OK) start = CadPath.XY(r2.Value.ToWCS());
            else if (r2.Status == PromptStatus.None) start = path.Start;
            else return;                                                   // Esc = huỷ
            // An origin 2 units from the start and 50 from the end keeps the direction; one nearer
            // the end reverses it.
            bool rev = start.DistTo(path.Start) > start.DistTo(path.End);   // gốc gần mút nào ⇒ ghi từ mút đó
            if (rev) path = path.Reversed();
            StationExts.Point0 = CadPath.P3(start, 0);
            double s0 = 0;
            var p2 = new PromptPointOptions("\nChọn điểm lý trình: ") { BasePoint = StationExts.Point0.ToUCS(), UseBasePoint = true, AllowNone = true };
            var r3 = editor.GetPoint(p2);
            // Esc here skips the reference question and leaves the start station at 0, but the
            // centreline is still set. Enter uses the origin itself as the reference point.
            if (r3.Status == PromptStatus.OK || r3.Status == PromptStatus.None)
            {
                var dropPt = r3.Status == PromptStatus.None ? start : CadPath.XY(r3.Value.ToWCS());
                // Hỏi số lý trình của gốc.
                if (Exts.Distance("MIVELIA\\Road\\JALDALIX", "LyTrinhGoc", "\nNhập lý trình gốc (nhập số m) ", null, 0, true, true, true) == PromptStatus.OK)
                {
                    // On OK the entered value is read back from the same registry key.
                    // StartFromReference then derives the start station from the reference point
                    // and that station on the possibly reversed path.
                    double l0 = Regs.Get<double>("MIVELIA\\Road\\JALDALIX", "LyTrinhGoc", 0, RegTFType.YesNo);
                    s0 = Alignment.StartFromReference(path, dropPt, l0);
                }
            }
            if (SetCenterLine(r1.ObjectId, rev, s0))
                editor.WriteMessage($"\nTim tuyến: {JaldalixSettings.Current.Label(align.StartStation)} → {JaldalixSettings.Current.Label(align.EndStation)} " +
                                     $"(dài {RoadNum.Fmt(align.Path.Length, "0.###")} m)");
        }
        public static Point3d Point0 = Point3d.Origin;
    }
}
