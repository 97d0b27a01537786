/*
 * Checks the road core on one fixed centreline that starts at station 850. It covers station
 * labels, the stake table built from a generated layout, the table's CSV round trip and its
 * lenient parser, and perpendicular dimensions from a point to the road. It also covers
 * straightening polylines, points and hatch loops into a band where x grows with station and y
 * with offset. Road, Stakes and Core build fresh objects for every test, so no test shares state
 * with another. The constants hold the expected stations worked out from the geometry, so a change
 * in arc length or start station breaks many asserts at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALDALIX.Core;
using MIVELIA.Road;
using Xunit;

namespace JALDALIX.Tests
{
    /// <summary>The computing core under the station, stake and straightening jobs (JALDALIX.Core on MIVELIA.Road).</summary>
    public class CoreTests
    {
        // The centreline as CadPath.FromCurve reads a polyline with a bulge: 300 m east, a 90° left arc of
        // radius 100 (bulge tan 22.5°, centre (300,100)), 200 m north, a 45° right break, 100√2 m north-east.
        static Alignment Road() => new Alignment(Path2.FromVertices(
            new[] { new V2(0, 0), new V2(300, 0), new V2(400, 100), new V2(400, 300), new V2(500, 400) },
            new[] { 0, Math.Tan(Math.PI / 8), 0, 0 }, false), 850);

        /// <summary>
        /// The arc leaves (300,0) heading east and turns left into (400,100), so its centre lies
        /// 100 m north of the arc start; the dimension and straightening tests build their points
        /// around it.
        /// </summary>
        static readonly V2 Centre = new V2(300, 100);
        /// <summary>
        /// Stations are 850 plus length along the road. The 300 m straight puts TD at 1150, and
        /// half the 50π arc adds 25π ≈ 78.54 for P (≈ 1228.54). The whole arc gives TC and the 200
        /// m north straight gives the break Dv. Total adds the 100√2 m diagonal to the 500 m of
        /// straights and the arc, so the end sits near station 1648.5.
        /// </summary>
        const double TD = 1150, P = TD + 25 * Math.PI, TC = TD + 50 * Math.PI, Dv = TC + 200, Total = 500 + 50 * Math.PI + 100 * 1.4142135623730951;

        static List<StakeRow> Stakes()
        {
            var al = Road();
            // The same options feed both the layout spacing and Build, so the generated stations
            // and the table agree.
            var o = new JaldalixOptions();
            // Handed over in reverse, so the order of the table is Build's own.
            return StakeTable.Build(al, Enumerable.Reverse(StationLayout.Generate(al, StakeTable.LayoutOptions(o))), o);
        }

        /// <summary>
        /// The results below show the mapping x = 1000 + (station − 850) × ks and y = −500 + offset
        /// × ko, so ks stretches along the road and ko across it.
        /// </summary>
        static UnfoldCore Core(double ks, double ko) =>
            new UnfoldCore(Road(), new JaldalixOptions { UnfoldKS = ks, UnfoldKO = ko }, new V2(1000, -500));

        /// <summary>
        /// Shoelace sum of cross products of consecutive vertices, wrapping the last vertex back to
        /// the first; the absolute value makes the result independent of loop direction, so a 10 ×
        /// 10 square gives 100 either way.
        /// </summary>
        static double Area(IList<V2> poly)
        {
            double a = 0;
            for (int i = 0; i < poly.Count; i++)
                a += poly[i].Cross(poly[(i + 1) % poly.Count]);
            return Math.Abs(a / 2);
        }

        [Fact]
        public void Label_writes_km_and_zero_padded_metres()
        {
            var o = new JaldalixOptions { Decimals = 2 };
            // 1234.5 splits into km 1 and 234.50 metres.
            Assert.Equal("Km1+234.50", o.Label(1234.5));
            // 999.999 rounds to 1000.00 and carries into the kilometre instead of printing
            // Km0+1000.00.
            Assert.Equal("Km1+000.00", o.Label(999.999));
            // The metre part is padded to three digits before the decimals.
            Assert.Equal("Km0+050.00", o.Label(50));
        }

        [Fact]
        public void Build_lays_out_km_h_curve_vertex_and_detail_stakes_in_station_order()
        {
            var rows = Stakes();
            StakeRow R(string name) => rows.Single(r => r.Name == name);

            // 46 rows: start and end, Km1 at 1000, seven H stakes (900 and 1100 to 1600), TĐ1, P1,
            // TC1, Đ2, and 32 detail stakes. The detail stakes fall every 20 m from 860 to 1640,
            // except the eight hundreds already taken by Km and H stakes.
            Assert.Equal(46, rows.Count);
            // The rows come back sorted by station and numbered from 1, even though Stakes hands
            // them over reversed.
            Assert.Equal(Enumerable.Range(1, 46), rows.Select(r => r.No));
            Assert.Equal(StationKind.Start, rows[0].Kind);
            Assert.Equal(850, rows[0].Station);
            Assert.Equal(0, rows[0].Gap);
            Assert.Equal(StationKind.End, rows[45].Kind);
            Assert.Equal(850 + Total, rows[45].Station, 1e-6);
            Assert.Equal(Total, rows[45].Cumulative, 1e-6);
            Assert.Equal(500, rows[45].X, 1e-6);
            Assert.Equal(400, rows[45].Y, 1e-6);
            // Gap is the distance from the previous stake and Cumulative the running sum from the
            // start, so every gap must be positive and no two rows may share a station.
            for (int i = 1; i < rows.Count; i++)
                Assert.True(rows[i].Gap > 0 && Math.Abs(rows[i - 1].Cumulative + rows[i].Gap - rows[i].Cumulative) < 1e-9);

            var km = R("Km1");
            Assert.Equal(StationKind.Km, km.Kind);
            Assert.Equal(1000, km.Station);
            Assert.Equal("Km1+000.00", km.Label);
            // Station 1000 is 150 m past the start station 850, still on the first straight along
            // the x axis.
            Assert.Equal(150, km.X, 1e-9);
            // Hundreds are named by their place inside the kilometre: 900 is H9, 1100 to 1600 are
            // H1 to H6, and 1000 is the Km stake rather than an H0.
            Assert.Equal(new[] { "H9", "H1", "H2", "H3", "H4", "H5", "H6" }, rows.Where(r => r.Kind == StationKind.H).Select(r => r.Name));
            Assert.Equal(1600, R("H6").Station);

            var td = R("TĐ1");
            Assert.Equal(StationKind.CurveStart, td.Kind);
            Assert.Equal(TD, td.Station, 1e-6);
            Assert.Equal(10, td.Gap, 1e-6);                         // after the detail stake at 1140
            Assert.Equal(300, td.X, 1e-6);
            Assert.Equal(100, td.Radius, 1e-6);
            // A left turn gives a positive deflection; this arc turns through 90°.
            Assert.Equal(Math.PI / 2, td.Deflection, 1e-9);
            var p = R("P1");
            Assert.Equal(StationKind.CurveMid, p.Kind);
            Assert.Equal(P, p.Station, 1e-6);
            Assert.Equal("Km1+228.54", p.Label);
            // P1 lies on the arc 45° round from its start, at (300 + 50√2, 100 − 50√2), where the
            // tangent points north-east, hence the direction π/4.
            Assert.Equal(300 + 50 * Math.Sqrt(2), p.X, 1e-6);
            Assert.Equal(100 - 50 * Math.Sqrt(2), p.Y, 1e-6);
            Assert.Equal(Math.PI / 4, p.Direction, 1e-9);
            var tc = R("TC1");
            Assert.Equal(TC, tc.Station, 1e-6);
            Assert.Equal(400, tc.X, 1e-6);
            Assert.Equal(100, tc.Y, 1e-6);

            var d = R("Đ2");                                         // curves and breaks share the number
            Assert.Equal(StationKind.Vertex, d.Kind);
            Assert.Equal(Dv, d.Station, 1e-6);
            Assert.Equal(400, d.X, 1e-6);
            Assert.Equal(300, d.Y, 1e-6);
            // A sharp break has radius 0, and the right turn to north-east gives a negative
            // deflection of 45°.
            Assert.Equal(0, d.Radius);
            Assert.Equal(-Math.PI / 4, d.Deflection, 1e-9);

            var det = rows.Where(r => r.Kind == StationKind.Detail).ToList();
            Assert.Equal(Enumerable.Range(1, 32).Select(i => "C" + i), det.Select(r => r.Name));
            // Detail stakes fall only on multiples of 20 that are not multiples of 100.
            Assert.All(det, r => Assert.True(r.Station % 20 == 0 && r.Station % 100 != 0));
            Assert.Equal(860, det[0].Station);
            Assert.Equal(1640, det[31].Station);
            // Index 12 counts 860, 880, 920 to 980, 1020 to 1080, 1120 and 1140, so the thirteenth
            // detail stake is 1160, 10 m past TĐ1 at 1150.
            Assert.Equal(TD + 10, det[12].Station);
            Assert.Equal(10, det[12].Gap, 1e-6);
        }

        [Fact]
        public void ToCsv_then_Parse_gives_the_stations_and_names_back_and_skips_a_row_without_station()
        {
            var rows = Stakes();
            // Both line endings are accepted, so the split does not depend on which one ToCsv
            // writes.
            var lines = StakeTable.ToCsv(rows).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
            Assert.Equal(string.Join(";", StakeTable.Header), lines[0]);
            // A row with empty numeric cells is put mid-table; the name check below holds only if
            // Parse drops it.
            lines.Insert(10, "99;Cọc X;Chi tiết;;;;;;;;");

            var back = StakeTable.Parse(lines);
            Assert.Equal(rows.Select(r => r.Name), back.Select(m => m.Name));
            for (int i = 0; i < rows.Count; i++)
                Assert.Equal(rows[i].Station, back[i].Station, 0.005);   // read from the 2-decimal label column
        }

        [Fact]
        public void Parse_finds_the_station_by_header_or_by_content_and_ToCsv_quotes_names()
        {
            // Header: the "Lý trình" column wins over content, a name cell that is a station is dropped.
            var h = StakeTable.Parse(new[] { "STT\tTên cọc\tGhi chú\tLý trình", "1\tA1\t7\t1+234", "2\t0+050\tx\tK0+060" });
            // 1+234 and K0+060 are both read from the header's station column, while the 7 in the
            // note column is ignored.
            Assert.Equal(new[] { 1234.0, 60.0 }, h.Select(m => m.Station));
            Assert.Equal(new[] { "A1", "" }, h.Select(m => m.Name));

            // No header: first station cell; a leading row number is skipped only in rows of more than two cells.
            var c = StakeTable.Parse(new[] { "K0+300;Cọc A", "5;K0+320;Cọc B", "7;Cọc C", "1234,5", "Ghi chú;abc" });
            // "7;Cọc C" has only two cells, so 7 is its station; "1234,5" reads with a decimal
            // comma; "Ghi chú;abc" holds no station and yields no row.
            Assert.Equal(new[] { 300.0, 320.0, 7.0, 1234.5 }, c.Select(m => m.Station));
            Assert.Equal(new[] { "Cọc A", "Cọc B", "Cọc C", "" }, c.Select(m => m.Name));

            var rows = new List<StakeRow>
            {
                new StakeRow { No = 1, Kind = StationKind.Detail, Name = "a;b", Label = "Km0+010.00", Station = 10 },
                new StakeRow { No = 2, Kind = StationKind.H, Name = "say \"hi\"", Label = "Km0+100.00", Station = 100, Gap = 90, Cumulative = 90 },
            };
            var lines = StakeTable.ToCsv(rows).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            // A name holding the separator is quoted, numbers get three decimals with a point,
            // unset numeric fields print as 0.000, and the last two columns stay empty.
            Assert.Equal("1;\"a;b\";Chi tiết;Km0+010.00;10.000;0.000;0.000;0.000;0.000;;", lines[1]);
            // Quotes inside a name are doubled inside the quoted cell.
            Assert.Equal("2;\"say \"\"hi\"\"\";H;Km0+100.00;100.000;90.000;90.000;0.000;0.000;;", lines[2]);
            // Parse undoes both the quoting and the doubled quotes.
            Assert.Equal(new[] { "a;b", "say \"hi\"" }, StakeTable.Parse(lines).Select(m => m.Name));
        }

        [Fact]
        public void Dim_gives_station_and_offset_stops_on_an_edge_and_refuses_a_point_on_the_centreline()
        {
            var al = Road();
            V2 dir = V2.Polar(-Math.PI / 4), foot = Centre + dir * 100, p = Centre + dir * 70;   // 30 m left of P1

            // The point sits 30 m from the arc towards its centre, on the left of the road, so the
            // foot is P1 and the offset is +30.
            Assert.True(new DimCore(al).Dim(p, out DimResult r));
            Assert.Equal(P, r.Station, 1e-6);
            Assert.Equal(30, r.Offset, 1e-6);
            Assert.Equal(foot.X, r.Foot.X, 1e-6);
            Assert.Equal(foot.Y, r.Foot.Y, 1e-6);
            Assert.False(r.OnEdge);
            Assert.Equal(30, r.Length, 1e-6);

            Assert.True(new DimCore(al, new[] { al.Path.Offset(10) }).Dim(p, out r));
            Assert.True(r.OnEdge);
            Assert.Equal(Centre.X + dir.X * 90, r.Target.X, 1e-6);
            Assert.Equal(Centre.Y + dir.Y * 90, r.Target.Y, 1e-6);
            Assert.Equal(30, r.Offset, 1e-6);

            // A point on the centreline has no offset to measure, so Dim reports failure.
            Assert.False(new DimCore(al).Dim(foot, out r));
        }

        [Fact]
        public void Curve_straightens_a_parallel_polyline_and_clips_to_the_band()
        {
            var u = Core(1, 2);
            var par = new List<V2> { new V2(250, 5), new V2(300, 5) };                 // 5 m left, along straight–arc–straight
            // Points every degree on radius 95 stay 5 m inside the left bend, from just after TĐ1
            // to just before TC1.
            for (int a = -89; a < 0; a++) par.Add(Centre + V2.Polar(a * Math.PI / 180, 95));
            par.Add(new V2(395, 100));
            par.Add(new V2(395, 150));

            // The whole run stays inside the band, so it comes back as a single chain.
            var ch = Assert.Single(u.Curve(par, false));
            Assert.All(ch, q => Assert.Equal(-500 + 2 * 5, q.Y, 0.01));               // offset 5 × KO 2
            // (250,5) is at station 1100, so its x is 1000 + 1100 − 850.
            Assert.Equal(1000 + 1100 - 850, ch[0].X, 1e-6);
            // (395,150) lies 50 m past TC1 on the northbound straight.
            Assert.Equal(1000 + TC + 50 - 850, ch[ch.Count - 1].X, 1e-6);
            // Station keeps growing through the arc, so the straightened chain never doubles back.
            for (int i = 1; i < ch.Count; i++) Assert.True(ch[i].X > ch[i - 1].X);

            var cut = Assert.Single(u.Curve(new[] { new V2(100, -10), new V2(100, 50) }, false));   // crosses the left edge at 30
            // (100,−10) is at station 950, 10 m right of the road, so it maps to (1100, −520) with
            // KO 2.
            Assert.Equal(1100, cut[0].X, 1e-6);
            Assert.Equal(-520, cut[0].Y, 1e-6);
            Assert.Equal(1100, cut[cut.Count - 1].X, 1e-6);
            // The end is clipped where the run meets the 30 m edge, at y = −500 + 2 × 30.
            Assert.Equal(-500 + 2 * 30, cut[cut.Count - 1].Y, 1e-6);

            Assert.Empty(u.Curve(new[] { new V2(0, 100), new V2(50, 100) }, false));   // 100 m left: outside
        }

        [Fact]
        public void Place_gives_the_straightened_position_and_angle()
        {
            var u = Core(1, 2);
            V2 a = Centre + V2.Polar(-Math.PI / 4, 95);                                  // 5 m left of P1
            Assert.True(u.Place(a, Math.PI / 4 + Math.PI / 6, out V2 at, out double rot, out SO so));   // 30° to the road
            Assert.Equal(P, so.S, 1e-6);
            Assert.Equal(5, so.O, 1e-6);
            // x follows the station with KS 1, and y is −500 + 5 × 2.
            Assert.Equal(1000 + P - 850, at.X, 1e-6);
            Assert.Equal(-490, at.Y, 1e-6);
            // A heading 30° off the road becomes (cos 30°, sin 30° × KO), so the straightened
            // angle is atan2(2 × 0.5, cos 30°).
            Assert.Equal(Math.Atan2(2 * 0.5, Math.Cos(Math.PI / 6)), rot, 1e-9);

            Assert.False(u.Place(new V2(-20, 0), 0, out at, out rot, out so));           // foot beyond the start
            // The point lies 20 m before the start, so the projected station 830 is still returned
            // even though Place fails.
            Assert.Equal(830, so.S, 1e-6);
        }

        [Fact]
        public void Region_maps_a_hatch_loop_to_a_polygon_of_scaled_area_and_counts_jumps()
        {
            var sq = new[] { new V2(100, 5), new V2(110, 5), new V2(110, 15), new V2(100, 15) };
            // A 10 × 10 square lying 5 to 15 m left maps with unit scales to the same area, with
            // no jumps.
            Assert.Equal(100, Area(Core(1, 1).Region(sq, out int j)), 1e-6);
            Assert.Equal(0, j);
            // Scales 2 and 3 multiply the area by 6.
            Assert.Equal(600, Area(Core(2, 3).Region(sq, out j)), 1e-6);

            var half = new[] { new V2(100, 25), new V2(110, 25), new V2(110, 35), new V2(100, 35) };   // left edge at 30
            // This square spans 25 to 35 m left, so only the 5 m strip inside the 30 m edge is
            // kept.
            Assert.Equal(50, Area(Core(1, 1).Region(half, out j)), 1e-6);

            // Inside the 45° break at (400,300) the loop crosses the bisector twice: the foot jumps
            // from one straight to the other, far more than 3 × the 1 m step.
            var corner = new[] { new V2(410, 290), new V2(418, 290), new V2(418, 298), new V2(410, 298) };
            Core(1, 1).Region(corner, out j);
            Assert.Equal(2, j);
        }
    }
}
