/*
 * Measures the distance from each vertex of the picked lines and polylines to the centre
 * alignment, or to picked edge objects, and draws the results. Each vertex that DimCore resolves
 * becomes a rotated dimension from its foot point. If DVA2ndJig.Calculate accepts the pair, an
 * arrow and a station label are added beside it. All entities go into the current space in one
 * transaction, and the count of dimensioned points is reported at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using MIVELIA.Road;
using JALDALIX.Core;
using lorlaVik;
using lorlaVik.AutoCad;
using LMAN;

namespace JALDALIX
{
    /// <summary>
    /// Tác dụng: dim khoảng cách từ các đối tượng người dùng chọn trên AutoCad
    /// đến Tim tuyến hoặc Mép nhựa, kèm ghi chú lý trình.
    /// </summary>
    internal static class cmdDimKCTim
    {
        /// <param name="timtuyen">true = đến Tim tuyến, false = đến Mép nhựa</param>
        public static void cmd_Dim_KCL_den_Tim_Tuyen(bool timtuyen = true)
        {
            var ed = lorlaVik.AutoCad.EDs.Editor;
            var db = lorlaVik.AutoCad.EDs.Database;

            // If no alignment is set, the user is asked once; cancelling that ends the command
            // with nothing drawn.
            if (StationExts.Align == null) StationExts.SpecifyCenterLine();
            if (StationExts.Align == null) return;

            lorlaVik.AutoCad.EDs.WriteLine(timtuyen ? "Lựa chọn đối tượng cần dim Kc đến Tim tuyến..." : "Lựa chọn đối tượng cần dim Kc đến Mép nhựa...", "");
            var sel = ed.GetSelection(new SelectionFilter(new[] { new TypedValue(0, "LINE,POLYLINE,LWPOLYLINE") }));
            if (sel.Status != PromptStatus.OK) return;

            var edgeIds = new List<ObjectId>();
            // Edge objects are asked for only when measuring to the edge. Otherwise the list stays
            // empty and DimCore gets no edges.
            if (!timtuyen)
            {
                lorlaVik.AutoCad.EDs.WriteLine("Lựa chọn đối tượng Mép nhựa...", "");
                var selEdge = ed.GetSelection(new SelectionFilter(new[] { new TypedValue(0, "LINE,POLYLINE,LWPOLYLINE") }));
                if (selEdge.Status != PromptStatus.OK) return;
                edgeIds = selEdge.Value.GetObjectIds().ToList();
            }

            var ids = sel.Value.GetObjectIds().ToList();
            var o = JaldalixSettings.Current;
            // Each edge is converted in its own read transaction before the write transaction
            // starts, and edges that give a null path are dropped.
            var dc = new DimCore(StationExts.Align, edgeIds.Select(x=>CadPath.FromId(x, 0.01)).Where(x=>x!=null));
            int count = 0;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                foreach (var id in ids)
                {
                    // Erased objects are not opened, but objects on locked layers are. Anything
                    // that is not a curve is skipped.
                    var entity = tr.GetObject(id, OpenMode.ForRead, false, true) as Curve;
                    if (entity == null) continue;

                    foreach (var p in entity.Coordinates())
                    {
                        DimResult res;
                        // Vertices that DimCore cannot resolve get no dimension and are not
                        // counted.
                        if (!dc.Dim(p.XY(), out res)) continue;
                        Point3d t = res.Foot.P3();
                        
                        Point3d b = p.NoZ();

                        // Vẽ đường dim
                        RotatedDimension dim = new RotatedDimension(
                            t.GetAngleTo(b),
                            t, b,
                            t.MidPointTo(b, 0.5),
                            "",
                            ObjectId.Null);
                        dim.SetLayer("MIVELIA.JALDALIX.DIM");

                        Xdatas.AddXdata(dim, "MIVELIA.JALDALIX.DIM", t, b);
                        // When the result lies on an edge, the first extension line moves to the
                        // target point and the dimension line moves midway between foot and
                        // target.
                        if (res.OnEdge)
                        {
                            var extAt = res.Target.P3();
                            dim.XLine1Point=extAt;
                            dim.DimLinePoint = t.MidPointTo(extAt, 0.5);
                        }
                        // Adding the dimension here gives it the ObjectId that the label's xdata
                        // stores further down.
                        dim.ToDatabase(tr, btr);
                        count++;


                        // Calculate may replace t and b through ref, so the arrow and label use
                        // its points rather than the dimension's.
                        if (DVA2ndJig.Calculate(t, p, ref t, ref b))
                        {
                            // Arrow sizes scale with ArrowLength: for ArrowLength = 100, length 10 and width 3.
                            var arr = DVBJigs.CreateArrow(b, t, 0.1 * DVA2ndJig.ArrowLength, 0.03 * DVA2ndJig.ArrowLength);
                            if (arr != null)
                                arr.ToDatabase(tr, btr);

                            double sta = res.Station;
                            string label = o.Label(sta);
                            var txt = new DBText
                            {
                                TextString = label,
                                Height = DVA2ndJig.Textheight,
                                VerticalMode = TextVerticalMode.TextVerticalMid,
                                HorizontalMode = TextHorizontalMode.TextCenter,
                                ColorIndex = 1
                            };
                            // Only the label's layer depends on UseLayer; the dimension always
                            // goes on its own layer.
                            if(o.UseLayer)
                                txt.SetLayer("MIVELIA.JALDALIX.TEXT");
                            txt.AdjustAlignment(HostApplicationServices.WorkingDatabase);
                            txt.Rotation = b.GetAngleTo(t);
                            txt.ToNorth();
                            // The label sits one text height off the midpoint, perpendicular to
                            // the b-to-t direction, after ToNorth has adjusted its rotation.
                            txt.AlignmentPoint = b.MidPointTo(t, 0.5).PolarUp(b.GetAngleTo(t) + Math.PI / 2.0, txt.Height);
                            Xdatas.AddXdata(txt, "MIVELIA.JALDALIX.TEXT", p, label, sta, dim.Measurement, 0.0, 0.0, 0.0, "", dim.ObjectId);
                            txt.ToDatabase(tr, btr);
                        }
                    }
                }
                // One commit covers every dimension, arrow and label, so an exception before it
                // leaves none of them in the drawing.
                tr.Commit();
            }

            ed.WriteMessage($"\nĐã dim {count} điểm" + (dc.EdgeCount > 0 ? $" ({dc.EdgeCount} mép nhựa)" : "") + ".");
        }
    }
}
