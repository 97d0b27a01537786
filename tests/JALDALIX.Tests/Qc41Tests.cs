/*
 * Checks traffic-safety layout after QCVN 41 on two levels. The commands run through TestHost on
 * its centreline and are judged by the objects Qc41Cad.Objects reads back from the drawing and by
 * the printed output. The planning rules (curve detection, curve signs, dash rhythm, markings,
 * delineator spacing, work-zone plans and checks) run directly on small alignments built with Al.
 * Cat gives each test its own catalogue from the default JSON, so tests that change spacing values
 * do not affect others. Negative offsets lie right of the road, and Dir 1 means traffic with
 * increasing station.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using JALDALIX.Core.Qc41;
using MIVELIA.ExcelTable;
using MIVELIA.Road;
using Xunit;

namespace JALDALIX.Tests
{
    /// <summary>Traffic safety after QCVN 41: LTTATGT, -LTTBIEN, LTTDBGT, LTTKTATGT, LTTKLATGT and the rules beneath.</summary>
    public class Qc41Tests
    {
        // TestHost's centreline: straight 0–500, left arc R 150 to 500+75π, straight to the end.
        static readonly double CurveEnd = 500 + 75 * Math.PI, End = 1000 + 75 * Math.PI;

        /// <summary>
        /// A new catalogue per call, so edits such as MinSpacing or ExpresswaySpacing stay inside
        /// one test.
        /// </summary>
        static Qc41Catalog Cat() => Qc41Catalog.FromJson(Qc41Data.DefaultJson());

        /// <summary>
        /// Start station 0, so stations equal lengths along the path.
        /// </summary>
        static Alignment Al(V2[] pts, double[] bulges) => new Alignment(Path2.FromVertices(pts, bulges, false), 0);

        /// <summary>
        /// Sorting by offset and then station puts the right side first and each side in road
        /// order.
        /// </summary>
        static List<Qc41Object> Of(List<Qc41Object> objs, string code) => objs.Where(o => o.Code == code).OrderBy(o => o.Offset).ThenBy(o => o.Station).ToList();

        [Fact]
        public void LTTATGT_lays_out_curve_signs_markings_and_delineators_and_a_rerun_or_a_range_replaces_them()
        {
            var h = TestHost.WithCenterLine("LTTATGT", "ToanTuyen", "TatCa");
            var objs = Qc41Cad.Objects(h.Database);
            // 100 m (60 km/h) before the curve each way, 0.5+1 m off the 3.5 m half width plus half the 0.7 m sign.
            var signs = objs.Where(o => o.Kind == Qc41Kind.Sign).OrderBy(o => o.Station).ToList();
            Assert.Equal(new[] { "W.201a", "W.201b" }, signs.Select(s => s.Code));
            // W.201a stands 100 m before the curve start at 500 for increasing traffic, and W.201b
            // stands 100 m past the curve end for the way back.
            Assert.Equal(new[] { 400, Math.Round(CurveEnd + 100, 3) }, signs.Select(s => Math.Round(s.Station, 3)));
            Assert.Equal(new[] { 1, -1 }, signs.Select(s => s.Dir));
            Assert.Equal(new[] { -4.85, 4.85 }, signs.Select(s => Math.Round(s.Offset, 6)));
            var onSign = TestHost.All<Entity>(h).Where(e => e.Layer == Qc41Cad.LayerSign).ToList();
            Assert.Equal(2, onSign.OfType<Line>().Count());                                         // posts
            Assert.Equal(2, onSign.OfType<Polyline>().Count(p => p.Closed && p.NumberOfVertices == 3)); // triangle faces
            Assert.Equal(new[] { "W.201a", "W.201b" }, onSign.OfType<DBText>().Select(t => t.TextString).OrderBy(s => s));
            // Centre line 3 m dashes every 12 m from the start; edge lines along the whole road.
            var centre = Of(objs, "1.1");
            // Dashes start at 0, 12, … 1224; the last one ends at 1227, before End ≈ 1235.6, so
            // there are 103.
            Assert.Equal(103, centre.Count);
            Assert.All(centre, c => { Assert.Equal(3, c.Length, 6); Assert.Equal(0, c.Station % 12, 6); Assert.Equal(0, c.Offset); });
            // Each dash is drawn as one polyline on the marking layer in colour 2.
            Assert.Equal(103, TestHost.All<Polyline>(h).Count(p => p.Layer == Qc41Cad.LayerMark && p.ColorIndex == 2));
            var edges = Of(objs, "3.1a");
            // Each edge line is centred 0.075 m (half its 0.15 m width) inside the 3.5 m half
            // width.
            Assert.Equal(new[] { -3.425, 3.425 }, edges.Select(e => Math.Round(e.Offset, 6)));
            Assert.All(edges, e => Assert.Equal(End, e.Length, 6));
            // Delineators on the outside (right) of the left bend, 25 posts at most 10 m apart (R 150).
            var deli = Of(objs, "CT");
            // The 75π ≈ 235.6 m curve needs 24 gaps of at most 10 m, hence 25 posts from 500 to
            // the curve end, 1 m outside the 3.5 m half width.
            Assert.Equal(25, deli.Count);
            Assert.All(deli, d => Assert.Equal(-4.5, d.Offset, 6));
            Assert.Equal(500, deli[0].Station, 6); Assert.Equal(CurveEnd, deli[24].Station, 6);

            int count = TestHost.All<Entity>(h).Count;
            h.Run("LTTATGT", "ToanTuyen", "TatCa");
            // A rerun removes what the first run drew, so neither the entity count nor the object
            // count grows.
            Assert.Equal(count, TestHost.All<Entity>(h).Count);
            Assert.Equal(objs.Count, Qc41Cad.Objects(h.Database).Count);

            // A range replaces only 100–300: the edge lines keep the rest, the dashes their rhythm; the
            // way-back curve sign, outside 450–550, is replaced, not doubled.
            h.Run("LTTATGT", "Doan", "100,0", "300,0", "Vach", "LTTATGT", "Doan", "450,5", "550,-5", "Bien");
            var again = Qc41Cad.Objects(h.Database);
            Assert.Equal(2, again.Count(o => o.Kind == Qc41Kind.Sign));
            // Dash stations after the range run match the first layout; rounding to 9 places hides
            // floating-point noise.
            Assert.Equal(centre.Select(c => c.Station), Of(again, "1.1").Select(c => Math.Round(c.Station, 9)));
            var edges2 = Of(again, "3.1a");
            // Each edge line is cut at 100 and 300 into three pieces per side, and the pieces
            // still add up to the full length on both sides.
            Assert.Equal(6, edges2.Count);
            Assert.Equal(2 * End, edges2.Sum(e => e.Length), 6);
            Assert.Contains("ATGT.VACH: 18 đối tượng.", h.Output);
        }

        [Fact]
        public void Minus_LTTBIEN_places_the_typed_sign_on_the_picked_side_and_a_circle_for_an_unknown_code()
        {
            // Each -LTTBIEN takes a code, a point and an empty answer to stop; 300,−3 lies right
            // of the road and 250,3 lies left.
            var h = TestHost.WithCenterLine("-LTTBIEN", "W.201a", "300,-3", "", "-LTTBIEN", "X.999", "250,3", "");
            var signs = Qc41Cad.Objects(h.Database).OrderBy(o => o.Station).ToList();
            Assert.Equal(new[] { "X.999", "W.201a" }, signs.Select(s => s.Code));
            // The standard offset on the picked side; the direction follows the side (right: increasing).
            Assert.Equal(4.85, signs[0].Offset, 6); Assert.Equal(-1, signs[0].Dir);
            Assert.Equal(-4.85, signs[1].Offset, 6); Assert.Equal(1, signs[1].Dir); Assert.Equal(300, signs[1].Station, 6);
            Assert.Contains("Mã X.999 chưa có trong catalog (ký hiệu hình tròn).", h.Output);
            Assert.Contains("Đã đặt 1 biển W.201a.", h.Output);
            // The unknown code gets a circle face at the picked station 250 on this eastward
            // straight.
            var face = Assert.Single(TestHost.All<Circle>(h), c => c.Layer == Qc41Cad.LayerSign);
            Assert.Equal(250, face.Center.X, 6);
            // Every entity on the sign layer carries the MIVELIA.JALDALIX xdata, whose third value
            // is BIEN.
            Assert.All(TestHost.All<Entity>(h).Where(e => e.Layer == Qc41Cad.LayerSign),
                e => Assert.Equal("BIEN", (string)TestHost.XData(e, "MIVELIA.JALDALIX")[2].Value));
        }

        [Fact]
        public void LTTDBGT_lays_cones_and_advance_signs_prints_warnings_and_keeps_an_earlier_plan()
        {
            // Two points 2 m right of the road mark the work zone from 300 to 400.
            var h = TestHost.WithCenterLine("LTTDBGT", "300,-2", "400,-2");
            var objs = Qc41Cad.Objects(h.Database);
            var cones = objs.Where(o => o.Kind == Qc41Kind.Cone).ToList();
            // Taper 60²·3.5/155 = 81.3 m in 17 steps, buffer 20 m + zone 100 m in 12, end taper 30 m in 6.
            Assert.Equal(18, cones.Count(c => c.Note == "Côn chuyển làn"));
            Assert.Equal(12, cones.Count(c => c.Note == "Đoạn đệm" || c.Note == "Vùng thi công"));
            Assert.Equal(6, cones.Count(c => c.Note == "Côn kết thúc"));
            // The first cone is at the taper start: 300, minus the 20 m buffer, minus the 81.29 m
            // taper, about 198.71.
            Assert.Equal(300 - 20 - 60 * 60 * 3.5 / 155, cones.Min(c => c.Station), 6);
            // The end taper adds 30 m past 400.
            Assert.Equal(430, cones.Max(c => c.Station), 6);
            // All 36 cones are drawn as circles of radius 0.25 on the work-zone layer.
            Assert.Equal(36, TestHost.All<Circle>(h).Count(c => c.Layer == Qc41Cad.LayerWz && c.Radius == 0.25));
            var signs = objs.Where(o => o.Kind == Qc41Kind.Sign).OrderBy(o => o.Station).ToList();
            Assert.Equal(new[] { "W.227", "W.227", "W.227", "W.227" }, signs.Select(s => s.Code));
            // 98.71 is 100 m before the taper start, and 530 is 100 m past the end taper for the
            // way back.
            Assert.Equal(new[] { 98.71, 300, 400, 530 }, signs.Select(s => Math.Round(s.Station, 2)));
            Assert.Contains("ĐBGT: 40 đối tượng, côn 81.3 m, đệm 20 m, Km0+198.71 → Km0+430.00.", h.Output);
            // Three warnings, each marked with ⚠.
            Assert.Equal(3, h.Output.Split('⚠').Length - 1);
            Assert.Contains("Phần xe chạy còn lại 3.5 m", h.Output);

            h.Run("LTTDBGT", "648,300", "648,400");   // left lane of the last straight: a second plan beside the first
            // The second plan's 36 cones are added to the first plan's 36, which stay in place.
            Assert.Equal(72, Qc41Cad.Objects(h.Database).Count(o => o.Kind == Qc41Kind.Cone));
        }

        [Fact]
        public void LTTKTATGT_prints_the_numbered_issues_and_drops_one_when_the_end_sign_is_placed()
        {
            var h = TestHost.WithCenterLine("-LTTBIEN", "P.127", "300,-3", "", "LTTKTATGT");
            // A lone P.127 gives the first numbered issue, followed by the catalogue note.
            Assert.Contains("\n1. Biển P.127 tại Km0+300.00 chưa có biển hết hạn chế DP.134 phía sau.\n2. Catalog còn ", h.Output);
            h.Run("-LTTBIEN", "DP.134", "400,-3", "", "LTTKTATGT");
            // Only the output of the last check is read, so earlier lines cannot satisfy the
            // asserts.
            var after = h.Output.Substring(h.Output.LastIndexOf("Command: LTTKTATGT"));
            Assert.DoesNotContain("P.127", after);
            // With DP.134 downstream at 400 the P.127 issue is gone, and the catalogue note moves
            // up to number 1.
            Assert.Contains("\n1. Catalog còn ", after);
        }

        [Fact]
        public void LTTKLATGT_writes_quantities_details_and_checks_that_match_the_drawing()
        {
            // A unique name in the temp folder, removed in finally.
            string path = Path.Combine(Path.GetTempPath(), "t7-klatgt-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                // The first export runs on an empty drawing and only reports that there is nothing
                // to export.
                var h = TestHost.WithCenterLine("LTTKLATGT", "LTTATGT", "ToanTuyen", "TatCa", "-LTTBIEN", "X.999", "250,3", "", "LTTKLATGT", path);
                Assert.Contains("Chưa có đối tượng ATGT.", h.Output);
                var objs = Qc41Cad.Objects(h.Database);
                // 2 curve signs, 103 dashes, 2 edge lines, 25 delineators and the X.999 sign.
                Assert.Equal(2 + 103 + 2 + 25 + 1, objs.Count);
                using (var r = new XlsxReader(path))
                {
                    Assert.Equal(new[] { "Khoi luong", "Chi tiet", "Kiem tra" }, r.Sheets);
                    var q = r.Read("Khoi luong", 2, 1, 100, 8);
                    // Rows of the quantity sheet are keyed by the code in their third column.
                    var rows = Enumerable.Range(0, q.Rows).Where(i => q.Value(i, 2) != null).ToDictionary(i => (string)q.Value(i, 2));
                    Assert.Equal(objs.Count, rows.Values.Sum(i => (double)q.Value(i, 4)));
                    Assert.Equal(103, (double)q.Value(rows["1.1"], 4));
                    // 103 dashes × 3 m × 0.15 m gives 46.35 m², the same value the output prints
                    // below.
                    Assert.Equal(103 * 3 * 0.15, (double)q.Value(rows["1.1"], 7), 6);
                    // The two edge lines run the full length at 0.15 m width.
                    Assert.Equal(2 * End * 0.15, (double)q.Value(rows["3.1a"], 7), 6);
                    Assert.Equal(25, (double)q.Value(rows["CT"], 4));
                    // The detail sheet has one row per object.
                    Assert.Equal(objs.Count, r.Read("Chi tiet", 2, 1, 1000, 11).Rows);
                    var k = r.Read("Kiem tra", 2, 2, 100, 1);
                    Assert.Equal(2, k.Rows);
                    // The unknown code is the first check row.
                    Assert.Equal("Mã biển X.999 không có trong catalog.", k.Value(0, 0));
                }
                Assert.Contains("Vạch sơn\t1.1\t103\t46.35 m²", h.Output);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Curves_merge_same_centre_arcs_count_angle_breaks_and_CurveSigns_warn_each_once_per_direction()
        {
            // b = tan(π/16) is the bulge of a 45° arc, since a bulge is the tangent of a quarter
            // of the swept angle; s45 is 100 × sin 45°.
            double b = Math.Tan(Math.PI / 16), s45 = 100 * Math.Sqrt(0.5);
            // 100 m east, a left R 100 arc split into two 45° arcs, 100 m north, a right 90° break, a 5° break.
            var al = Al(new[] { new V2(0, 0), new V2(100, 0), new V2(100 + s45, 100 - s45), new V2(200, 100), new V2(200, 200), new V2(300, 200),
                                new V2(400, 200 + 100 * Math.Tan(5 * Math.PI / 180)) }, new[] { 0, b, b, 0, 0, 0 });
            // Breaks under 10° are ignored.
            var cv = Qc41Plan.Curves(al, 10 * Math.PI / 180);
            double arcEnd = 100 + 50 * Math.PI, brk = arcEnd + 100;
            // The two 45° arcs share a centre and merge into one 90° curve; the 90° break counts,
            // while the 5° one does not.
            Assert.Equal(2, cv.Count);
            Assert.Equal(100, cv[0].S0, 6); Assert.Equal(arcEnd, cv[0].S1, 6); Assert.Equal(100, cv[0].Radius, 6);
            Assert.True(cv[0].Left); Assert.Equal(Math.PI / 2, cv[0].Deflection, 9);
            // A break is a curve of zero length with radius 0.
            Assert.Equal(brk, cv[1].S0, 6); Assert.Equal(cv[1].S0, cv[1].S1); Assert.Equal(0, cv[1].Radius);
            Assert.False(cv[1].Left); Assert.Equal(Math.PI / 2, cv[1].Deflection, 9);
            // A 4° threshold also counts the 5° break.
            Assert.Equal(3, Qc41Plan.Curves(al, 4 * Math.PI / 180).Count);
            // Inside the arc the radius is 100; at a break, RadiusAt gives infinity.
            Assert.Equal(100, Qc41Plan.RadiusAt(cv, 150)); Assert.Equal(double.PositiveInfinity, Qc41Plan.RadiusAt(cv, brk));

            var signs = Qc41Plan.CurveSigns(al, Cat(), new Qc41Options()).Select(s => s.Code + "@" + Math.Round(s.Station, 6) + "/" + s.Dir);
            // 100 m before the arc start at 100 is station 0. The left arc warns with W.201a going
            // up and W.201b coming back, and the right break the other way round, each sign 100 m
            // ahead in its own direction.
            Assert.Equal(new[] { "W.201a@0/1", "W.201b@" + Math.Round(arcEnd + 100, 6) + "/-1", "W.201b@" + Math.Round(brk - 100, 6) + "/1",
                                 "W.201a@" + Math.Round(brk + 100, 6) + "/-1" }, signs);
            // One way only; a mountain road warns only up to R 40; 80 km/h warns 150 m ahead (before the start: none).
            Assert.Equal(2, Qc41Plan.CurveSigns(al, Cat(), new Qc41Options { BothDirections = false }).Count);
            // The break has radius 0, within 40, so only it is warned, once each way.
            Assert.Equal(2, Qc41Plan.CurveSigns(al, Cat(), new Qc41Options { Mountain = true }).Count);
            // The arc's sign would fall at 100 − 150 < 0, so only the break keeps a forward sign.
            Assert.Equal(new[] { brk - 150 }, Qc41Plan.CurveSigns(al, Cat(), new Qc41Options { Speed = 80 }).Where(s => s.Dir > 0).Select(s => s.Station));
        }

        [Fact]
        public void Dashes_keep_their_rhythm_across_ranges_and_Markings_put_the_solid_line_on_tight_curves()
        {
            // Prints each dash as start-end with invariant formatting, so the expectations do not
            // depend on culture.
            string D(List<KeyValuePair<double, double>> l) => string.Join(" ", l.Select(x => x.Key.ToString(CultureInfo.InvariantCulture) + "-" + x.Value.ToString(CultureInfo.InvariantCulture)));
            // Dashes of 3 m with 9 m gaps repeat every 12 m from station 0; inside 20–50 they are
            // 24–27, 36–39 and 48–50, the last cut at the range end.
            Assert.Equal("24-27 36-39 48-50", D(Qc41Plan.Dashes(20, 50, 3, 9)));
            // The fifth argument shifts the rhythm to start at 5.
            Assert.Equal("5-8 17-20 29-30", D(Qc41Plan.Dashes(0, 30, 3, 9, 5)));
            // A zero dash length gives one solid piece over the whole range.
            Assert.Equal("0-10", D(Qc41Plan.Dashes(0, 10, 0, 9)));
            // An empty range gives no dashes.
            Assert.Empty(Qc41Plan.Dashes(10, 10, 3, 9));
            // Splitting at 37.5 only cuts the dash 36–39 in two; every other dash stays where the
            // single run puts it.
            Assert.Equal(D(Qc41Plan.Dashes(0, 100, 3, 9)), D(Qc41Plan.Dashes(0, 37.5, 3, 9).Concat(Qc41Plan.Dashes(37.5, 100, 3, 9)).ToList()).Replace("36-37.5 37.5-39", "36-39"));

            // The same shape as TestHost's centreline (500 m east, a 90° left arc of radius 150,
            // then north), so CurveEnd applies here too.
            var al = Al(new[] { new V2(0, 0), new V2(500, 0), new V2(650, 150), new V2(650, 650) }, new[] { 0, Math.Tan(Math.PI / 8), 0 });
            // The radius 150 is within CenterSolidRMax 200, so the centre line turns solid over
            // the arc.
            var m = Qc41Plan.Markings(al, Cat(), new Qc41Options { CenterSolidRMax = 200, Speed = 80, LanesPerDir = 2, HalfWidth = 7 });
            var solid = Assert.Single(m, x => x.Code == "1.2");
            Assert.Equal(500, solid.Station, 6); Assert.Equal(CurveEnd, solid.Station2, 6);
            var dashed = m.Where(x => x.Code == "1.1").ToList();
            Assert.All(dashed, x => Assert.True(x.Station2 <= 500 + 1e-9 || x.Station >= CurveEnd - 1e-9));
            // Dashes clear of the curve start are whole, 4 m long at 80 km/h.
            Assert.All(dashed.Where(x => x.Station2 < 490), x => Assert.Equal(4, x.Length, 9));   // 80 km/h: 4 m dashes
            // With two lanes per direction, the lane lines sit at ±3.5 inside the 7 m half width.
            Assert.Equal(new[] { -3.5, 3.5 }, m.Where(x => x.Code == "2.1").Select(x => x.Offset).Distinct().OrderBy(x => x));
            // Edge lines sit at 7 − 0.075.
            Assert.Equal(new[] { -6.925, 6.925 }, m.Where(x => x.Code == "3.1a").Select(x => Math.Round(x.Offset, 9)).OrderBy(x => x));
            // Only the range is marked; without two-way traffic there is no centre line.
            var part = Qc41Plan.Markings(al, Cat(), new Qc41Options { From = 100, To = 200, BothDirections = false });
            Assert.DoesNotContain(part, x => x.Code == "1.1");
            // Every piece lies inside 100–200.
            Assert.All(part, x => Assert.True(x.Station >= 100 && x.Station2 <= 200));
        }

        [Fact]
        public void Delineators_follow_the_radius_spacing_fill_a_short_curve_and_skip_wide_ones()
        {
            var c = Cat(); var dr = c.Delineators; var o = new Qc41Options();
            // Spacing grows with radius: 4 m at R 25, 6 at 60, 8 at 100, and 10 at 250 and on
            // straights.
            Assert.Equal(new[] { 4.0, 6, 8, 10, 10 }, new[] { 25, 60, 100, 250, double.PositiveInfinity }.Select(r => Qc41Plan.DelineatorStep(dr, o, r)));
            // A catalogue value for expressways overrides the radius table.
            dr.ExpresswaySpacing = 12;
            Assert.Equal(12, Qc41Plan.DelineatorStep(dr, new Qc41Options { Road = "expressway" }, 300));
            // Set back to 0, since the calls below use the same catalogue.
            dr.ExpresswaySpacing = 0;

            // A right R 50 arc of 20 m (5 posts at step 6) is stretched back one step to 6 posts, left of the road;
            // a left R 300 arc needs none.
            double sw = 20.0 / 50, sw2 = 0.2;
            // sw = 20/50 is the angle of the 20 m arc of radius 50; a1 is the arc's end, and a2
            // lies 100 m further along the new heading.
            V2 t = V2.Polar(-sw), a1 = new V2(100 + 50 * Math.Sin(sw), -50 + 50 * Math.Cos(sw)), a2 = a1 + t * 100;
            // a3 is the end of the 0.2 rad left arc of radius 300.
            var a3 = a2 + t * (300 * Math.Sin(sw2)) + t.Perp * (300 * (1 - Math.Cos(sw2)));
            // The negative bulge makes the first arc turn right.
            var al = Al(new[] { new V2(0, 0), new V2(100, 0), a1, a2, a3, a3 + V2.Polar(sw2 - sw) * 100 },
                        new[] { 0, -Math.Tan(sw / 4), 0, Math.Tan(sw2 / 4), 0 });
            var posts = Qc41Plan.Delineators(al, c, o);
            // The arc from 100 to 120 is stretched one 6 m step back to 94, and 26 m in 5 gaps
            // gives 5.2 m between posts.
            Assert.Equal(6, posts.Count);
            // Posts stand left, outside the right bend, at the 3.5 m half width plus 1 m.
            Assert.All(posts, p => Assert.Equal(3.5 + 1, p.Offset, 9));
            Assert.Equal(new[] { 94.0, 99.2, 104.4, 109.6, 114.8, 120 }, posts.Select(p => Math.Round(p.Station, 6)));

            // Along the whole road on both sides: 10 m on straights, a post at the curve start, 6 m on R 50.
            var all = Qc41Plan.Delineators(al, c, new Qc41Options { DelineatorOnlyRequired = false, To = 130 })
                .Where(p => p.Offset > 0).Select(p => Math.Round(p.Station, 6)).ToList();
            Assert.Equal(new[] { 0.0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100, 106, 112, 118, 124, 130 }, all);
        }

        [Fact]
        public void WorkZone_taper_follows_the_speed_formula_and_its_signs_pass_the_end_sign_check()
        {
            // At 50 km/h the taper is v² × w / 155.
            Assert.Equal(2500 * 3.5 / 155, Qc41WorkZone.TaperLength(50, 3.5), 9);
            // At 80 km/h it is 0.625 × v × w.
            Assert.Equal(0.625 * 80 * 3.5, Qc41WorkZone.TaperLength(80, 3.5), 9);
            var al = Al(new[] { new V2(0, 0), new V2(1000, 0) }, new[] { 0.0 });
            var c = Cat();
            // S0 and S1 are given high to low, and the results show the plan orders them.
            var r = Qc41WorkZone.Plan(al, c, new Qc41Options { WorkSpeedLimit = 40 }, new WorkZoneInput { S0 = 400, S1 = 300, Side = -1, Width = 2 });
            // The taper here follows 60² × w / 155 on the 2 m occupied width, not the 40 km/h work
            // limit.
            double taper = 3600 * 2 / 155.0;
            Assert.Equal(taper, r.Taper, 9); Assert.Equal(20, r.Buffer);
            // The taper ends at 300 minus the 20 m buffer, starts one taper length earlier, and
            // the end taper reaches 400 + 30.
            Assert.Equal(280, r.TaperEnd, 9); Assert.Equal(280 - taper, r.TaperStart, 9); Assert.Equal(430, r.EndTaper, 9);
            var cones = r.Objects.Where(o => o.Kind == Qc41Kind.Cone).OrderBy(o => o.Station).ToList();
            // From the edge of the carriageway (−3.5) in to the 2 m occupied (−1.5), along the zone, back out.
            Assert.Equal(-3.5, cones.First().Offset, 9); Assert.Equal(-3.5, cones.Last().Offset, 9);
            Assert.All(cones.Where(o => o.Station >= 280 - 1e-9 && o.Station <= 400 + 1e-9), o => Assert.Equal(-1.5, o.Offset, 9));
            // Cones are 1 to 5 m apart on the tapers and up to 10 m apart along the buffer and the
            // zone.
            for (int i = 1; i < cones.Count; i++) Assert.InRange(cones[i].Station - cones[i - 1].Station, 1, cones[i].Station <= 280 + 1e-9 || cones[i].Station > 400 ? 5 + 1e-9 : 10 + 1e-9);
            string S(int dir) => string.Join(" ", r.Objects.Where(o => o.Kind == Qc41Kind.Sign && o.Dir == dir).OrderBy(o => dir * o.Station)
                .Select(o => o.Code + "@" + Math.Round(o.Station, 2)));
            // For increasing traffic: a warning 100 m and a limit 50 m before the taper start,
            // W.227 at the zone start, and DP.134 5 m past the end taper.
            Assert.Equal($"W.227@{Math.Round(r.TaperStart - 100, 2)} P.127@{Math.Round(r.TaperStart - 50, 2)} W.227@300 DP.134@435", S(1));
            // The way back mirrors it: 100 and 50 m before 430, W.227 at 400, and DP.134 5 m
            // before the taper start.
            Assert.Equal($"W.227@530 P.127@480 W.227@400 DP.134@{Math.Round(r.TaperStart - 5, 2)}", S(-1));
            Assert.DoesNotContain(r.Warnings, w => w.Contains("ngoài tim"));
            // Within 0–1000 the plan raises only the catalogue note.
            Assert.Single(Qc41Check.Run(r.Objects, c, 0, 1000));   // only the unverified catalogue note
            var noEnd = r.Objects.Where(o => o.Code != "DP.134").ToList();
            // Without DP.134, both directions miss their end sign.
            Assert.Equal(2, Qc41Check.Run(noEnd, c).Count(i => i.Contains("chưa có biển hết hạn chế DP.134")));
            // Near the start of the road the plan runs off it and says so.
            var early = Qc41WorkZone.Plan(al, c, new Qc41Options(), new WorkZoneInput { S0 = 50, S1 = 100 });
            Assert.Contains(early.Warnings, w => w.StartsWith("Phương án ĐBGT vượt ra ngoài tim tuyến"));
        }

        [Fact]
        public void Check_flags_close_signs_per_direction_end_signs_upstream_unknown_codes_and_objects_off_the_road()
        {
            // A fresh catalogue, so the 50 m spacing stays in this test.
            var c = Cat(); c.SignPlacement.MinSpacing = 50;
            Qc41Object Sg(string code, double s, int dir) => new Qc41Object { Kind = Qc41Kind.Sign, Code = code, Station = s, Station2 = s, Dir = dir };
            var objs = new List<Qc41Object>
            {
                Sg("W.201a", 100, 1), Sg("W.201b", 130, 1), Sg("W.227", 130.3, 1),   // 30 m apart; 0.3 m (one post) is not
                Sg("W.201a", 110, -1),                                                // other direction: not compared
                Sg("P.127", 300, 1), Sg("DP.134", 250, 1),                            // end sign upstream: missing
                Sg("P.127", 300, -1), Sg("DP.134", 200, -1),                          // the way back ends at 200: fine
                Sg("Z.1", 600, 1),
                new Qc41Object { Kind = Qc41Kind.Marking, Code = "1.1", Station = 900, Station2 = 1100 },
            };
            var issues = Qc41Check.Run(objs, c, 0, 1000);
            // The 30 m pair in the same direction is the first issue.
            Assert.Equal("Biển W.201a (Km0+100.00) và W.201b (Km0+130.00) cách nhau 30 m < 50 m.", issues[0]);
            // The 0.3 m pair counts as one post, and W.201a at 110 faces the other way, so only
            // one spacing issue is raised.
            Assert.Equal(1, issues.Count(i => i.Contains("cách nhau")));
            // Going up, DP.134 at 250 comes before P.127 at 300; going back, 200 comes after 300,
            // so only the first is flagged.
            Assert.Equal(1, issues.Count(i => i.Contains("DP.134 phía sau")));
            Assert.Contains("Biển P.127 tại Km0+300.00 chưa có biển hết hạn chế DP.134 phía sau.", issues);
            Assert.Contains("Mã biển Z.1 không có trong catalog.", issues);
            // The marking runs to 1100, past the 0–1000 road limits.
            Assert.Contains("Có đối tượng nằm ngoài phạm vi tim tuyến (Km0+900.00).", issues);
            // Without limits, no off-road check is made.
            Assert.DoesNotContain(Qc41Check.Run(objs, c), i => i.Contains("ngoài phạm vi"));
            Assert.StartsWith("Catalog còn ", issues.Last());
        }

        [Fact]
        public void Catalogue_FillMissing_adds_only_missing_pieces_and_a_user_file_overrides_the_default()
        {
            var user = Qc41Catalog.FromJson(@"{""signs"":[{""code"":""W.201a"",""name"":""Riêng"",""shape"":""square""},
                {""code"":""P.127"",""shape"":""circle"",""fill"":""green""}],
                ""signSizes"":[{""shape"":""circle"",""road"":""ordinary"",""size"":0.9}],
                ""curveWarning"":{""rMax"":100,""signLeft"":""W.201a"",""signRight"":""W.201b""}}");
            var def = Qc41Catalog.FromJson(@"{""signs"":[{""code"":""W.201a"",""shape"":""diamond"",""fill"":""yellow"",""border"":""red"",""aspect"":0.5},
                {""code"":""P.127"",""shape"":""circle"",""fill"":""white"",""border"":""red""}],
                ""signSizes"":[{""shape"":""circle"",""road"":""ordinary"",""size"":0.7},{""shape"":""circle"",""road"":""expressway"",""size"":1.2}],
                ""signStyles"":[{""group"":""W"",""fill"":""yellow""}]}");
            // Three pieces come from the default: the signStyles table, the expressway size row
            // and W.201a's missing fields.
            Assert.Equal(3, user.FillMissing(def));   // the style table, one size row, the bare W.201a
            // The user's own 0.9 size wins, and the expressway row is taken from the default.
            Assert.Equal(0.9, user.SignSizeFor("circle", "ordinary")); Assert.Equal(1.2, user.SignSizeFor("circle", "expressway"));
            // Code lookup ignores case.
            var w = user.Sign("w.201A");
            // W.201a keeps the user's name and takes fill, shape and aspect from the default.
            Assert.Equal("Riêng", w.Name); Assert.Equal("yellow", w.Fill); Assert.Equal("diamond", w.Shape); Assert.Equal(0.5, w.Aspect);
            // P.127 keeps the user's fill and gets no border from the default.
            Assert.Equal("green", user.Sign("P.127").Fill); Assert.Null(user.Sign("P.127").Border);
            Assert.Equal(100, user.CurveWarning.RMax);
            // Nothing is left to add, so a second merge returns 0.
            Assert.Equal(0, user.FillMissing(def));

            string path = Qc41Data.UserPath;
            // The file must not exist beforehand, because the test deletes it afterwards.
            Assert.False(File.Exists(path));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, @"{""signs"":[{""code"":""W.201a"",""shape"":""triangle""}],""curveWarning"":{""rMax"":100,""signLeft"":""W.201a"",""signRight"":""W.201b""}}");
                // Reload reads the user file again.
                Qc41Data.Reload();
                var cat = Qc41Data.Catalog;
                Assert.Null(Qc41Data.LastError);
                // The source names the user file, followed by a note of what was added.
                Assert.StartsWith(path + " (+", Qc41Data.Source);
                // Only the user's one sign is kept, while the size table is filled to 24 rows.
                Assert.Single(cat.Signs);
                Assert.Equal(24, cat.SignSizes.Count);
                // R 150 is above the user's 100: the centreline's curve gets no warning sign.
                var h = TestHost.WithCenterLine("LTTATGT", "ToanTuyen", "Bien");
                Assert.Contains("ATGT.BIEN: 0 đối tượng.", h.Output);

                File.WriteAllText(path, "{ not json");
                Qc41Data.Reload();
                // The default catalogue with its six signs takes over.
                Assert.Equal(6, Qc41Data.Catalog.Signs.Count);
                Assert.StartsWith("Không đọc được " + path, Qc41Data.LastError);
                Assert.StartsWith("mặc định", Qc41Data.Source);
            }
            finally { File.Delete(path); Qc41Data.Reload(); }
        }
    }
}
