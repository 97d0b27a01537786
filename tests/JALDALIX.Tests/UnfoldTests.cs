/*
 * Tests the LTTDUOI unfold, which redraws entities lying beside a road centreline as a straight
 * strip: station becomes distance along the strip and offset becomes distance across it. The first
 * two tests drive the whole command through the host with scripted input. The other two call the
 * engine directly through Unfold and check its counters and the new entities. Layout: the station
 * maps to X, a left offset adds to Y, and the base point (0,-200) is station 0. With
 * UnfoldVertical, the station maps to Y and a left offset goes to −X; with UnfoldKO, offsets are
 * scaled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JALDALIX.Core;
using MIVELIA.Road;
using Xunit;

namespace JALDALIX.Tests
{
    /// <summary>LTTDUOI: the selection straightened along TestHost's centreline (arc centre (500,150), R 150, P1 at 617.81).</summary>
    public class UnfoldTests
    {
        /// <summary>
        /// End = 500 + 235.62 + 500 = 1235.62, the station of the far end of the last straight. P1
        /// is the station halfway round the quarter arc.
        /// </summary>
        const double P1 = 500 + 150 * Math.PI / 4, End = 500 + 150 * Math.PI / 2 + 500;
        const string Layer = "MIVELIA.JALDALIX.DUOI";
        // 5 m left of the centreline all along; a line across it; a text 5 m left of P1 at 30° to the road; a hatched
        // 10 × 10 square at station 300; a circle 100 m off.
        static readonly string[] Drawing =
        {
            "PLINE", "0,5", "500,5,0.41421356237", "645,150", "645,650", "",
            "LINE", "100,-20", "100,20",
            "TEXT", "602.5305,47.4695", "2.5", "75", "ARC",
            "PLINE", "300,2", "310,2", "310,12", "300,12", "C", "HATCH", "300,2", "ANSI31",
            "CIRCLE", "300,-100", "3",
        };

        static Host Drawn() => TestHost.WithCenterLine(Drawing);

        /// <summary>
        /// The unfolded copies lie about y = −200, while every original in these drawings has y ≥
        /// −20. The y &lt; −150 filter therefore keeps only output, and the layer filter drops the
        /// frame.
        /// </summary>
        static List<Polyline> Copies(Host h) => TestHost.All<Polyline>(h).Where(p => p.Layer == "0" && p.NumberOfVertices > 0 && p.GetPoint3dAt(0).Y < -150).ToList();

        static IEnumerable<Point3d> Verts(Polyline p) => Enumerable.Range(0, p.NumberOfVertices).Select(p.GetPoint3dAt);

        [Fact]
        public void LTTDUOI_whole_range_straightens_lines_text_and_hatch_and_draws_the_frame()
        {
            var h = Drawn();
            // The first empty answer takes the whole station range, "ALL" and the next empty
            // answer select everything, and "0,-200" is the base point.
            h.Run("LTTDUOI", "", "ALL", "", "0,-200");
            // The centreline itself is selected too; the far circle is outside the band.
            Assert.Contains("4 đường (4 đoạn), 1 chữ, 0 block, 1 hatch; bỏ qua 0, ngoài dải 1, bước nhảy 0.", h.Output);

            // A left offset of 5 gives y = −200 + 5 = −195 at every vertex, including along the
            // arc.
            var par = Assert.Single(Copies(h), p => Math.Abs(p.GetPoint3dAt(1).Y + 195) < 0.01);
            Assert.All(Verts(par), v => Assert.Equal(-195, v.Y, 0.01));
            Assert.Equal(0, par.StartPoint.X, 6);
            Assert.Equal(End, par.EndPoint.X, 3);
            // The line across the road at station 100 spans offsets −20 to +20, so it maps to y
            // −220 to −180.
            var cross = Assert.Single(Copies(h), p => Math.Abs(p.StartPoint.X - 100) < 1e-6);
            Assert.Equal(-220, cross.StartPoint.Y, 6);
            Assert.Equal(-180, cross.EndPoint.Y, 6);

            var t = Assert.Single(TestHost.All<DBText>(h), x => x.TextString == "ARC" && x.Position.Y < 0);
            Assert.Equal(P1, t.Position.X, 3);
            Assert.Equal(-195, t.Position.Y, 3);
            // The text was drawn at 75° where the road runs at 45°. Its angle to the road, 30°, is
            // kept on the horizontal strip.
            Assert.Equal(30, t.Rotation * 180 / Math.PI, 3);
            var hatch = TestHost.All<Hatch>(h).Last();
            // The 10 × 10 square sits on the first straight, so its area stays 100 with KO 1.
            Assert.Equal(100, hatch.Area, 6);
            Assert.Equal("ANSI31", hatch.PatternName);

            var frame = TestHost.All<Polyline>(h).Where(p => p.Layer == Layer).ToList();
            // The frame draws the axis from station 0 to End at y −200. The left edge sits 30 m
            // off it, which is why the circle 100 m away counts as outside the band.
            Assert.Contains(frame, p => p.StartPoint == new Point3d(0, -200, 0) && Math.Abs(p.EndPoint.X - End) < 1e-6 && p.EndPoint.Y == -200);
            Assert.Contains(frame, p => p.StartPoint == new Point3d(0, -170, 0));   // left edge 30 m
            // A 4 m tick centred on the axis marks station 1000, and its label sits 30.5 m below
            // the axis.
            Assert.Contains(frame, p => p.StartPoint == new Point3d(1000, -198, 0) && p.EndPoint == new Point3d(1000, -202, 0));
            var km1 = Assert.Single(TestHost.All<DBText>(h), x => x.Layer == Layer && x.TextString == "Km1 Km1+000.00");
            Assert.Equal(new Point3d(1000, -230.5, 0), km1.AlignmentPoint);
        }

        [Fact]
        public void LTTDUOI_range_picked_backwards_with_Vertical_and_KO_stands_the_strip_up()
        {
            var h = Drawn();
            var o = JaldalixSettings.Current.Clone();
            o.UnfoldVertical = true; o.UnfoldKO = 2;
            JaldalixSettings.Save(o);
            // From station 885.62 back to 300: the core orders them.
            h.Run("LTTDUOI", "650,300", "300,0", "ALL", "", "0,-200");
            Assert.Contains("3 đường (3 đoạn), 1 chữ, 0 block, 1 hatch; bỏ qua 0, ngoài dải 2, bước nhảy 0.", h.Output);   // the line at 100 and the circle are out

            // With a vertical strip, the top end is −200 + (885.62 − 300) = 385.62.
            double top = -200 + 885.6194490 - 300;
            // The 5 m left offset times KO 2 puts the parallel at x = −10, running up from y −200.
            var par = Assert.Single(TestHost.All<Polyline>(h), p => p.Layer == "0" && Math.Abs(p.StartPoint.X + 10) < 1e-6);   // 5 m × KO 2 to the left (−X)
            Assert.All(Verts(par), v => Assert.Equal(-10, v.X, 0.02));
            Assert.Equal(-200, par.StartPoint.Y, 6);
            Assert.Equal(top, par.EndPoint.Y, 3);
            Assert.Contains(TestHost.All<Polyline>(h), p => p.Layer == Layer && p.StartPoint == new Point3d(0, -200, 0) && Math.Abs(p.EndPoint.Y - top) < 1e-3 && p.EndPoint.X == 0);

            // 30° to the road, widths doubled: atan(2 tan 30°) past the upright axis.
            var t = Assert.Single(TestHost.All<DBText>(h), x => x.TextString == "ARC" && x.Position.X < 0);
            Assert.Equal(-10, t.Position.X, 3);
            Assert.Equal(-200 + P1 - 300, t.Position.Y, 3);
            // Doubling the across-road component turns the direction (cos30°, sin30°) into
            // (cos30°, 2·sin30°), which is about 49.1° off the road. Adding 90° for the upright
            // road gives about 139.1°.
            Assert.Equal(90 + Math.Atan(2 * Math.Tan(Math.PI / 6)) * 180 / Math.PI, t.Rotation * 180 / Math.PI, 3);
            // KO 2 doubles the 100 m² square to 200.
            Assert.Equal(200, TestHost.All<Hatch>(h).Last().Area, 6);
        }

        /// <summary>
        /// All entities are appended to the current space in a single committed transaction. The
        /// ids are returned in argument order, so callers can index into them.
        /// </summary>
        static List<ObjectId> Add(Database db, params Entity[] es)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var ids = es.Select(e => { var id = ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); return id; }).ToList();
                tr.Commit();
                return ids;
            }
        }

        /// <summary>
        /// This skips the command prompts: it builds the core from the centreline alignment, the KO
        /// and base (0,-200), then unfolds only the given ids. The returned object exposes the
        /// counters.
        /// </summary>
        static UnfoldCad Unfold(Host h, List<ObjectId> ids, double ko = 1)
        {
            var cad = new UnfoldCad(new UnfoldCore(StationExts.Align, new JaldalixOptions { UnfoldKO = ko }.Normalize(), new V2(0, -200)));
            cad.Run(h.Database, ids);
            return cad;
        }

        /// <summary>
        /// Only entities whose ObjectId value exceeds the snapshot taken before unfolding are kept,
        /// so the input entities are excluded.
        /// </summary>
        static List<T> New<T>(Host h, int after) where T : Entity => TestHost.All<T>(h).Where(e => e.ObjectId.Value > after).ToList();

        [Fact]
        public void Rigid_objects_move_to_their_station_and_turn_with_the_road_keeping_attributes_and_properties()
        {
            var h = TestHost.WithCenterLine();
            var db = h.Database;
            db.AddLayer("L1", true, 3);
            // The road runs at 45° at P1, so the unfold turns things here by −45°.
            Point3d a = new Point3d(602.5305, 47.4695, 0);                      // 5 m left of P1, road at 45°
            ObjectId def;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var b = new BlockTableRecord { Name = "B" };
                def = bt.Add(b);
                tr.AddNewlyCreatedDBObject(b, true);
                var ln = new Line(Point3d.Origin, new Point3d(2, 0, 0));
                b.AppendEntity(ln);
                tr.AddNewlyCreatedDBObject(ln, true);
                tr.Commit();
            }
            double r75 = 75 * Math.PI / 180;
            var br = new BlockReference(a, def) { Rotation = r75, Layer = "L1", ColorIndex = 5 };
            var ids = Add(db, br);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var w = (BlockReference)tr.GetObject(ids[0], OpenMode.ForWrite);
                // The attribute sits 3 m from the insertion point along the block's 75° direction.
                // It should move rigidly with the block.
                var at = new AttributeReference { Tag = "T", TextString = "1", Rotation = r75, Position = a + new Vector3d(3 * Math.Cos(r75), 3 * Math.Sin(r75), 0) };
                w.AttributeCollection.AppendAttribute(at);
                tr.AddNewlyCreatedDBObject(at, true);
                tr.Commit();
            }
            // The MText is at station 500 + 235.62 + 150 = End − 350 with offset −5. The point is
            // at End − 250 with offset +5. Text "C" is at station 300 with offset 10, and "far",
            // at offset 40, is beyond the 30 m band.
            ids.AddRange(Add(db,
                new MText { Location = new Point3d(655, 300, 0), Rotation = Math.PI / 2, Contents = "M" },     // 5 m right on the last straight
                new DBPoint(new Point3d(645, 400, 0)),
                new DBText { TextString = "C", HorizontalMode = TextHorizontalMode.TextCenter, AlignmentPoint = new Point3d(300, 10, 0), Rotation = 0.1 },
                new DBText { TextString = "far", Position = new Point3d(300, 40, 0) },
                new Line(new Point3d(200, -10, 0), new Point3d(200, 10, 0)) { Layer = "L1", ColorIndex = 1 }));

            // The snapshot is taken after every input exists, so New returns only unfold output.
            int before = (int)TestHost.All<Entity>(h).Max(e => e.ObjectId.Value);
            var cad = Unfold(h, ids);
            // Only "far" is counted as outside. The line becomes the one curve.
            Assert.Equal(new[] { 1, 3, 1, 1 }, new[] { cad.Blocks, cad.Texts, cad.Curves, cad.Outside });

            var nb = Assert.Single(New<BlockReference>(h, before));
            Assert.Equal(P1, nb.Position.X, 3);
            Assert.Equal(-195, nb.Position.Y, 3);
            Assert.Equal(30, nb.Rotation * 180 / Math.PI, 3);
            Assert.Equal("L1", nb.Layer);
            Assert.Equal(5, nb.ColorIndex);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var na = (AttributeReference)tr.GetObject(Assert.Single(nb.AttributeCollection.Cast<ObjectId>()), OpenMode.ForRead);
                Assert.Equal("T", na.Tag);
                // Turning the block by −45° gives the attribute offset 3·(cos30°, sin30°) from the
                // new insertion point.
                Assert.Equal(P1 + 3 * Math.Cos(Math.PI / 6), na.Position.X, 3);
                Assert.Equal(-195 + 3 * Math.Sin(Math.PI / 6), na.Position.Y, 3);
                Assert.Equal(30, na.Rotation * 180 / Math.PI, 3);
            }
            var m = Assert.Single(New<MText>(h, before));
            // The MText lay along the last straight, which runs at 90°, so its rotation of 90° −
            // 90° becomes 0.
            Assert.Equal(0, new Point3d(End - 350, -205, 0).DistanceTo(m.Location), 3);
            Assert.Equal(0, m.Rotation, 6);
            var pt = Assert.Single(New<DBPoint>(h, before));
            Assert.Equal(0, new Point3d(End - 250, -195, 0).DistanceTo(pt.Position), 3);
            var c = Assert.Single(New<DBText>(h, before), x => x.TextString == "C");
            // On the first straight the road runs along X, so the 0.1 rad rotation is unchanged.
            Assert.Equal(0, new Point3d(300, -190, 0).DistanceTo(c.AlignmentPoint), 6);   // a centred text keeps its alignment point as anchor
            Assert.Equal(0.1, c.Rotation, 6);
            var pl = Assert.Single(New<Polyline>(h, before));
            // The line is redrawn as a polyline that keeps its layer and colour.
            Assert.Equal("L1", pl.Layer);
            Assert.Equal(1, pl.ColorIndex);
        }

        [Fact]
        public void Hatch_keeps_its_hole_and_curved_edge_loops_and_scales_area_by_KO()
        {
            var h = TestHost.WithCenterLine();
            var db = h.Database;
            // Sq gives a closed five-point square of side d starting at its lower-left corner. The
            // zero collection supplies one bulge per point.
            Point2dCollection Sq(double x, double y, double d)
            {
                var pc = new Point2dCollection();
                foreach (var p in new[] { new Point2d(x, y), new Point2d(x + d, y), new Point2d(x + d, y + d), new Point2d(x, y + d), new Point2d(x, y) }) pc.Add(p);
                return pc;
            }
            var zero = new DoubleCollection();
            for (int i = 0; i < 5; i++) zero.Add(0);
            // A 20 × 20 square across the axis with a 10 × 10 hole: 300 m².
            var holed = new Hatch();
            // The hatches are created empty here and get their loops later, in a write
            // transaction.
            var ids = Add(db, holed);
            // A half disc r 5 left of station 105, bounded by a line and an arc: a loop of edges.
            var ln = new Line(new Point3d(100, 5, 0), new Point3d(110, 5, 0));
            var arc = new Arc(new Point3d(105, 5, 0), 5, 0, Math.PI);
            var bound = Add(db, ln, arc);
            var half = new Hatch();
            ids.AddRange(Add(db, half));
            // Setting loops afterwards creates no entities, so this snapshot still separates the
            // inputs from the output.
            int before = (int)TestHost.All<Entity>(h).Max(e => e.ObjectId.Value);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var w = (Hatch)tr.GetObject(ids[0], OpenMode.ForWrite);
                w.SetHatchPattern(HatchPatternType.PreDefined, "ANSI31");
                // The outer square spans offsets −10 to 10 across the axis at stations 200–220.
                // Both loops are appended as External, and the area check below asserts the hole
                // is subtracted.
                w.AppendLoop(HatchLoopTypes.External, Sq(200, -10, 20), zero);
                w.AppendLoop(HatchLoopTypes.External, Sq(205, -5, 10), zero);
                var w2 = (Hatch)tr.GetObject(ids[1], OpenMode.ForWrite);
                w2.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                var oc = new ObjectIdCollection();
                foreach (var id in bound) oc.Add(id);
                // This loop is built from the line and arc ids, giving a half disc of radius 5
                // over stations 100–110, left of the axis.
                w2.AppendLoop(HatchLoopTypes.External, oc);
                tr.Commit();
            }
            Assert.Equal(300, holed.Area, 6);

            var cad = Unfold(h, ids, ko: 2);
            Assert.Equal(2, cad.Hatches);
            var nh = New<Hatch>(h, before);
            Assert.Equal(2, nh[0].NumberOfLoops);
            // 300 m² doubled by KO 2.
            Assert.Equal(600, nh[0].Area, 6);
            Assert.Equal(1, nh[1].NumberOfLoops);
            // 32 chords over a half circle enclose ½·25·32·sin(π/32) ≈ 39.21 instead of 39.27.
            // Doubled, the shortfall is about 0.13, which is inside the 0.2 tolerance.
            Assert.Equal(Math.PI * 25 / 2 * 2, nh[1].Area, 0.2);   // the arc edge sampled in 32 chords
        }
    }
}
