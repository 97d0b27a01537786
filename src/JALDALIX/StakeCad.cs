using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using MIVELIA.Road;
using LMAN;
using JALDALIX.Core;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace JALDALIX
{
    /// <summary>
    /// Cọc Km/Hm/Dm/C (+ chữ) do JALDALIX vẽ — nhận biết & xoá bằng XDATA, dữ liệu đính kèm để xuất
    /// Excel mà không phải hỏi lại.  XDATA: COC | AUTO|FILE | trạm m | tên | loại | R | Δ(rad).
    /// </summary>
    internal static class StakeCad
    {
        /// <summary>
        /// The XDATA as read back holds the app name at index 0, then these values: the tag at 1,
        /// the source at 2, the station at 3, the name at 4, the kind at 5, R at 6 and Δ at 7.
        /// </summary>
        public const string Tag = "COC", Auto = "AUTO", File = "FILE";

        public struct Stake { public ObjectId Id; public string Source, Name; public double Station; public StationKind Kind;
                              public double Radius, Deflection; public bool IsText; }

        /// <summary>Cọc hiện có trong bản vẽ (theo XDATA tag).</summary>
        public static List<Stake> Collect(Database db)
        {
            var res = new List<Stake>();
            // This queries the active document's editor, so db must be that document's database or
            // the returned ids belong to another drawing.
            var ssp = Application.DocumentManager.MdiActiveDocument.Editor.SelectAll(
                new SelectionFilter(new[] { new TypedValue((int)DxfCode.XDataStart),
                                            new TypedValue((int)DxfCode.ExtendedDataRegAppName, "MIVELIA.JALDALIX") }));
            // When nothing carries the app name, the result is an empty list, not an error.
            if (ssp.Status != PromptStatus.OK) return res;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in ssp.Value.GetObjectIds())
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    var d = e?.GetXDataForApplication("MIVELIA.JALDALIX")?.AsArray();
                    // It needs the app name, tag, source, station, name and kind, which is six
                    // entries. R and Δ are optional so older drawings still load.
                    if (d == null || d.Length < 6) continue;
                    if (d[1].Value as string != Tag) continue;
                    // One stake gives up to two entries here, its tick line and its text, because
                    // both carry the same XDATA.
                    res.Add(new Stake
                    {
                        Id = id,
                        Source = d[2].Value as string ?? Auto,
                        Station = Convert.ToDouble(d[3].Value),
                        Name = d[4].Value as string ?? "",
                        Kind = (StationKind)Convert.ToInt32(d[5].Value),
                        IsText = e is DBText,
                        // R/Δ: bản vẽ cũ thiếu thì = 0
                        Radius = d.Length > 6 ? Convert.ToDouble(d[6].Value) : 0.0,
                        Deflection = d.Length > 7 ? Convert.ToDouble(d[7].Value) : 0.0,
                    });
                }
                tr.Commit();
            }
            return res;
        }

        /// <summary>Xoá các cọc này.</summary>
        public static int Erase(Database db, IEnumerable<ObjectId> ids)
        {
            int n = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    // Ids already erased are skipped and not counted, so the return value counts
                    // only entities erased by this call.
                    if (id.IsErased) continue;
                    tr.GetObject(id, OpenMode.ForWrite).Erase();
                    n++;
                }
                tr.Commit();
            }
            return n;
        }

        /// <summary>Vẽ Km cọc (vạch ngang tâm + tên đặt trái/phải) có XDATA để lần sau nhận ra.</summary>
        public static int Draw(Database db, Alignment al, IList<StakeRow> rows, JaldalixOptions o, string source)
        {
            // The layer and the registered app must exist before any entity takes that layer or
            // XDATA.
            db.AddLayer("MIVELIA.JALDALIX.COC", true, 3);
            Xdatas.AddRegApp("MIVELIA.JALDALIX");
            // A negative TickHalf is clamped to 0, and then no tick line is drawn.
            double h = o.TextHeight, half = Math.Max(0, o.TickHalf);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (var k in rows)
                {
                    // The order must match the indices Collect reads. Kind is stored as an int.
                    object[] xd = { Tag, source, k.Station, k.Name ?? "", (int)k.Kind, k.Radius, k.Deflection };
                    if (half > 0)
                    {   // vạch ngang tại tim
                        var l = new Line(CadPath.P3(al.PointAt(k.Station, half)), CadPath.P3(al.PointAt(k.Station, -half)));
                        l.SetLayer("MIVELIA.JALDALIX.COC");
                        l.AddXdata("MIVELIA.JALDALIX", xd);
                        ms.AppendEntity(l); tr.AddNewlyCreatedDBObject(l, true);
                    }
                    var t = new DBText
                    {
                        TextString = string.IsNullOrEmpty(k.Name) ? k.Label : k.Name + " " + k.Label,
                        Height = h,
                        HorizontalMode = TextHorizontalMode.TextLeft,
                        VerticalMode = TextVerticalMode.TextBottom,
                    };
                    t.SetLayer(o.UseLayer ? "MIVELIA.JALDALIX.TEXT" : "MIVELIA.JALDALIX.COC");
                    // The text sits half a text height beyond the tick end on the positive-offset
                    // side. For example, half 2 and h 2.5 give offset 3.25.
                    var ap = CadPath.P3(al.PointAt(k.Station, half + 0.5 * h));
                    double rot = Norm(k.Direction + Math.PI / 2);     // vuông góc tim = tiếp tuyến + 90°
                    // vẽ luôn ở chiều đọc trên trang (không lộn ngược về trái nửa dưới hình tròn)
                    if (rot > Math.PI / 2 + 0.001 * Math.PI && rot < 3 * Math.PI / 2 + 0.001 * Math.PI)
                    {
                        rot = Norm(rot + Math.PI);
                        t.HorizontalMode = TextHorizontalMode.TextRight;
                    }
                    t.Rotation = rot;
                    t.Position = ap;
                    // Both points are set so the anchor holds whichever horizontal mode applies;
                    // AdjustAlignment then recomputes Position.
                    t.AlignmentPoint = ap;
                    t.AdjustAlignment(db);
                    t.AddXdata("MIVELIA.JALDALIX", xd);
                    ms.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true);
                }
                tr.Commit();
            }
            // This counts rows, not entities; each row adds one or two.
            return rows.Count;
        }

        /// <summary>
        /// The % operator keeps the sign, so negatives are shifted up. For example, -π/2 becomes
        /// 3π/2, and the result is always in [0, 2π).
        /// </summary>
        private static double Norm(double a)
        {
            a %= 2 * Math.PI;
            return a < 0 ? a + 2 * Math.PI : a;
        }

        /// <summary>
        /// Nguồn điểm cho tab Điểm: cọc JALDALIX đang có trong bản vẽ (thứ tự trong bản vẽ — đã sửa thì
        /// GIỮ) hoặc, chưa có cọc nào, layout mặc định.  Trả <paramref name="fromDrawing"/>.
        /// </summary>
        public static List<StationMark> MarksForTable(Database db, Alignment al, JaldalixOptions o, out bool fromDrawing)
        {
            // Only texts are kept, so each stake counts once even when its tick line shares the
            // XDATA.
            var stakes = Collect(db).Where(s => s.IsText).ToList();
            fromDrawing = stakes.Count > 0;
            // The order is the selection order, not sorted by station.
            if (fromDrawing)
                return stakes.Select(s => new StationMark { Station = s.Station, Name = s.Name, Kind = s.Kind,
                                                            Radius = s.Radius, Deflection = s.Deflection }).ToList();
            return StationLayout.Generate(al, StakeTable.LayoutOptions(o));
        }
    }
}
