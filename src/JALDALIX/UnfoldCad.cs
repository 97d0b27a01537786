/*
 * Maps selected drawing objects onto the unfolded surface computed by UnfoldCore and appends new
 * entities to the current space, leaving the originals in place. Run opens one transaction and
 * sends each entity through One: hatches go to HatchOne, which samples every boundary loop in
 * LoopPoints and maps it with core.Region; curves go to CurveOne, which samples them and maps them
 * with core.Curve into one or more polylines; text, MText, blocks and points go to Rigid, which
 * moves and turns a copy using core.Place. The public counters add up across calls and are never
 * reset here. DrawFrame draws the frame lines and station ticks that core produces.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using MIVELIA.Road;
using JALDALIX.Core;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace JALDALIX
{
    /// <summary>
    /// Chiếu đối tượng đã chọn lên mặt trải: đường cong được lấy mẫu rồi đổi theo mặt trải
    /// (có thể tách nhiều mảnh), hatch đổi theo từng vòng biên.  Block/text/MText/điểm dời + xoay
    /// theo phép phẳng tại neo (điểm chèn), giữ tỉ lệ.
    /// </summary>
    internal sealed class UnfoldCad
    {
        /// <summary>
        /// Curves counts source curves and Pieces counts output polylines. Texts also counts MText
        /// and points. Outside counts objects core could not place, and Jumps adds up the jump
        /// counts returned by core.Region.
        /// </summary>
        public int Curves, Pieces, Texts, Blocks, Hatches, Skipped, Outside, Jumps;
        private readonly UnfoldCore core;
        /// <summary>
        /// This sampling step is passed to Path2.Sample for both curves and polyline hatch loops.
        /// </summary>
        private readonly double arcStep;

        public UnfoldCad(UnfoldCore core, double arcStepRad = 0.02)
        {
            this.core = core;
            arcStep = arcStepRad;
        }

        public void Run(Database db, IEnumerable<ObjectId> ids)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (ObjectId id in ids)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    // An AutoCAD runtime exception on one entity only increments Skipped, so the
                    // rest of the selection is still processed and committed.
                    try { One(tr, ms, e); }
                    catch (Exception) { Skipped++; }
                }
                tr.Commit();
            }
        }

        private void One(Transaction tr, BlockTableRecord btr, Entity e)
        {
            // Hatches and curves are handled before the single-anchor types; any other entity type
            // ends up in Skipped.
            if (e is Hatch h) { HatchOne(tr, btr, h); return; }
            if (e is Curve c) { CurveOne(tr, btr, c); return; }
            Point3d anchor;
            if (e is DBText txt)
            {   // căn trái gốc thì neo = Position, còn lại = AlignmentPoint
                anchor = txt.Justify == AttachmentPoint.BaseLeft ? txt.Position : txt.AlignmentPoint;
                if (Rigid(tr, btr, e, anchor, txt.Rotation)) Texts++;
            }
            else if (e is MText mt) { if (Rigid(tr, btr, e, mt.Location, mt.Rotation)) Texts++; }
            else if (e is BlockReference br) { if (Rigid(tr, btr, e, br.Position, br.Rotation)) Blocks++; }
            else if (e is DBPoint pt) { if (Rigid(tr, btr, e, pt.Position, 0)) Texts++; }
            else Skipped++;
        }

        /// <summary>Đối tượng KHÔNG co dãn (block/text/điểm): dời neo + xoay theo góc mặt tại neo, giữ tỉ lệ.</summary>
        private bool Rigid(Transaction tr, BlockTableRecord btr, Entity e, Point3d anchor, double angle)
        {
            // Only the XY of the anchor is mapped; the anchor's Z is carried over into the target
            // point.
            if (!core.Place(CadPath.XY(anchor), angle, out V2 tgt, out double rotation, out SO _)) { Outside++; return false; }
            // The rightmost factor applies first: the copy turns about its own anchor by the angle
            // change, then moves so the anchor lands on tgt. Scale is unchanged. For example, an
            // angle of 0.3 with a returned rotation of 0.5 turns the copy by 0.2 rad.
            Matrix3d M = Matrix3d.Displacement(new Point3d(tgt.X, tgt.Y, anchor.Z) - anchor)
                       * Matrix3d.Rotation(rotation - angle, Vector3d.ZAxis, anchor);
            if (e is BlockReference br)
            {   // dời điểm chèn + góc, chép cả thuộc tính
                // The new reference starts at the source position and rotation, so the same M
                // applied to it and to each cloned attribute keeps the attributes aligned with the
                // block.
                var ir = new BlockReference(br.Position, br.BlockTableRecord)
                { ScaleFactors = br.ScaleFactors, Rotation = br.Rotation, Normal = br.Normal };
                ir.SetPropertiesFrom(br);
                ir.TransformBy(M);
                btr.AppendEntity(ir);
                tr.AddNewlyCreatedDBObject(ir, true);
                foreach (ObjectId aid in br.AttributeCollection)
                {
                    if (!(tr.GetObject(aid, OpenMode.ForRead) is AttributeReference a)) continue;
                    var na = (AttributeReference)a.Clone();
                    na.TransformBy(M);
                    ir.AttributeCollection.AppendAttribute(na);
                    tr.AddNewlyCreatedDBObject(na, true);
                }
            }
            else
            {
                // The clone is transformed, not the source, which was opened only for read.
                var c = (Entity)e.Clone();
                c.TransformBy(M);
                btr.AppendEntity(c);
                tr.AddNewlyCreatedDBObject(c, true);
            }
            return true;
        }

        private void CurveOne(Transaction tr, BlockTableRecord btr, Curve c)
        {
            Path2 path = CadPath.FromCurve(c, tr, 0.01);
            if (path == null || path.IsEmpty) { Skipped++; return; }
            // The sample list must not be empty, since the closed test below reads pts[0]
            // directly.
            List<V2> pts = path.Sample(arcStep);
            // A curve counts as closed if flagged, or if its first and last samples coincide. The
            // repeated end point is dropped so core.Curve sees each vertex once.
            bool closed = c.Closed || pts[0].DistTo(pts[pts.Count - 1]) < 1e-9;
            if (closed && pts.Count > 1 && pts[0].DistTo(pts[pts.Count - 1]) < 1e-9)
                pts.RemoveAt(pts.Count - 1);

            // Each inner list is a separate polyline piece; an empty result means nothing fell on
            // the surface.
            List<List<V2>> fit = core.Curve(pts, closed);
            if (fit.Count == 0) { Outside++; return; }
            Curves++;
            // Only lightweight polylines pass on a width, and SafeWidth returns 0 if reading
            // ConstantWidth throws.
            double width = c is Polyline oldPl ? SafeWidth(oldPl) : 0.0;
            foreach (List<V2> f in fit)
            {
                var pl = new Polyline();
                for (int i = 0; i < f.Count; i++)
                    pl.AddVertexAt(i, new Point2d(f[i].X, f[i].Y), 0, 0, 0);
                pl.SetPropertiesFrom(c);            // layer + lineweight + ltsc + màu gốc
                if (width > 0) pl.ConstantWidth = width;
                btr.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                Pieces++;
            }
        }

        private static double SafeWidth(Polyline pl) { try { return pl.ConstantWidth; } catch { return 0; } }

        private void HatchOne(Transaction tr, BlockTableRecord btr, Hatch h)
        {
            var regions = new List<List<V2>>();
            // Loops are mapped one at a time; a loop with fewer than 3 points is dropped, and
            // core.Region returning null drops that loop only.
            for (int li = 0; li < h.NumberOfLoops; li++)
            {
                List<V2> loop = LoopPoints(h.GetLoopAt(li));
                if (loop == null || loop.Count < 3) continue;
                List<V2> region = core.Region(loop, out int j);
                Jumps += j;
                if (region != null) regions.Add(region);
            }
            if (regions.Count == 0) { Outside++; return; }
            var nh = new Hatch();               // SetHatchPattern yêu cầu gọi theo thứ tự —
            nh.SetPropertiesFrom(h);            // thuộc tính trước, đưa vào DB, pattern SAU, rồi mới vòng lặp
            btr.AppendEntity(nh);
            tr.AddNewlyCreatedDBObject(nh, true);
            // Gradients and custom-defined patterns become the predefined "SOLID" pattern; all
            // other hatches keep their type and pattern name.
            nh.SetHatchPattern(h.PatternType == HatchPatternType.CustomDefined ? HatchPatternType.PreDefined
                                                                               : h.PatternType, h.IsGradient || h.PatternType == HatchPatternType.CustomDefined
                                                                               ? "SOLID" : h.PatternName);
            // Scale and angle are copied first, and the pattern is set again so they take effect;
            // any failure keeps the default values.
            if (!h.IsSolidFill && !h.IsGradient) { try { nh.PatternScale = h.PatternScale; nh.PatternAngle = h.PatternAngle; nh.SetHatchPattern(nh.PatternType, nh.PatternName); } catch { } } // mẫu tỉ lệ theo ĐƠN VỊ bản vẽ — KHÔNG nhân hệ số unfold
            nh.HatchStyle = HatchStyle.Normal;
            foreach (List<V2> r in regions)
            {   // mỗi mảnh là một vòng khép kín
                var verts = new Point2dCollection();
                var bulges = new DoubleCollection();
                foreach (V2 p in r)
                {
                    var pt = new Point2d(p.X, p.Y);
                    // Consecutive points within 1e-6 collapse into one, and bulges stays parallel
                    // to verts with one zero per vertex.
                    if (verts.Count > 0 && verts[verts.Count - 1].GetDistanceTo(pt) < 1e-6) continue;
                    verts.Add(pt);
                    bulges.Add(0);
                }
                // A trailing copy of the first point is removed so that the loop is closed exactly
                // once below.
                if (verts.Count > 1 && verts[0].GetDistanceTo(verts[verts.Count - 1]) < 1e-6)
                {
                    verts.RemoveAt(verts.Count - 1);
                    bulges.RemoveAt(bulges.Count - 1);
                }
                if (verts.Count < 3) continue;
                // The loop is closed explicitly by repeating its first vertex.
                verts.Add(verts[0]);
                bulges.Add(0);
                nh.AppendLoop(HatchLoopTypes.Polyline, verts, bulges);
            }
            nh.EvaluateHatch(true);
            Hatches++;
        }

        private List<V2> LoopPoints(HatchLoop lp)
        {
            var pts = new List<V2>();
            // Polyline loops keep their bulges and are sampled as closed paths at arcStep. Other
            // loops are built from their edge curves.
            if (lp.IsPolyline)
            {
                var verts = new List<V2>();
                var bulges = new List<double>();
                foreach (BulgeVertex bv in lp.Polyline)
                {
                    verts.Add(new V2(bv.Vertex.X, bv.Vertex.Y));
                    bulges.Add(bv.Bulge);
                }
                if (verts.Count > 1 && verts[0].DistTo(verts[verts.Count - 1]) < 1e-9)
                {
                    verts.RemoveAt(verts.Count - 1);
                    bulges.RemoveAt(bulges.Count - 1);
                }
                // Fewer than 2 distinct vertices yields null, which HatchOne skips.
                if (verts.Count < 2) return null;
                pts = Path2.FromVertices(verts, bulges, true).Sample(arcStep);
            }
            else
            {
                foreach (Curve2d cc in lp.Curves)
                {
                    if (cc is LineSegment2d seg)
                    {
                        // A line contributes only its start point, because its end is the next
                        // edge's start.
                        pts.Add(new V2(seg.StartPoint.X, seg.StartPoint.Y));
                        continue;
                    }
                    Interval iv = cc.GetInterval();
                    // Each non-line edge gives 32 evenly spaced parameter points, leaving out the
                    // upper bound. A full circle over [0, 2π], for example, is sampled every π/16.
                    const int n = 32;
                    for (int i = 0; i < n; i++)
                    {
                        Point2d sp = cc.EvaluatePoint(iv.LowerBound + (iv.UpperBound - iv.LowerBound) * i / n);
                        pts.Add(new V2(sp.X, sp.Y));
                    }
                }
            }
            // Removes a closing duplicate so the loop reaches core.Region open.
            if (pts.Count > 1 && pts[0].DistTo(pts[pts.Count - 1]) < 1e-9) pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        /// <summary>Vẽ khung mặt trải + vạch và chữ lý trình.</summary>
        public void DrawFrame(Database db, JaldalixOptions o)
        {
            db.AddLayer("MIVELIA.JALDALIX.DUOI", true, 8);
            var lines = core.FrameLines();
            var labels = new List<UnfoldLabel>();
            StationLayoutOptions opt = StakeTable.LayoutOptions(o);
            // The frame ticks cover core.S1 to core.S2 with Detail forced to 0, whatever the stake
            // options say.
            opt.Detail = 0;
            // The tick half-length is at least 0.5, so a TickHalf of 0.2 draws ticks of 0.5. Ticks
            // appends its frame segments to lines and its text to labels.
            core.Ticks(StationLayout.Generate(core.Al, opt, core.S1, core.S2), o, Math.Max(0.5, o.TickHalf),
                    o.TextHeight, lines, labels);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (List<V2> line in lines)
                {
                    var pl = new Polyline();
                    for (int i = 0; i < line.Count; i++)
                        pl.AddVertexAt(i, new Point2d(line[i].X, line[i].Y), 0, 0, 0);
                    pl.Layer = "MIVELIA.JALDALIX.DUOI";
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                }
                foreach (UnfoldLabel L in labels)
                {
                    var t = new DBText { TextString = L.Text, Height = o.TextHeight, Rotation = L.Rotation };
                    t.Layer = "MIVELIA.JALDALIX.DUOI";
                    // A negative Align gives right-justified text, a positive one left-justified,
                    // and zero centred.
                    t.HorizontalMode = L.Align < 0 ? TextHorizontalMode.TextRight
                                     : L.Align > 0 ? TextHorizontalMode.TextLeft : TextHorizontalMode.TextCenter;
                    t.VerticalMode = TextVerticalMode.TextBottom;
                    var ap = new Point3d(L.At.X, L.At.Y, 0);
                    t.Position = ap;
                    // Both points are set before AdjustAlignment, so the text sits at L.At
                    // whichever justification was chosen.
                    t.AlignmentPoint = ap;
                    t.AdjustAlignment(db);
                    ms.AppendEntity(t);
                    tr.AddNewlyCreatedDBObject(t, true);
                }
                tr.Commit();
            }
        }
    }
}
