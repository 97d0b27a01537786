/*
 * These tests feed command lines to a scripted host running the stake commands, then read back the
 * drawing's entities with their XDATA and the CSV or XLSX files written to a temp folder. A stake
 * is recognised by XDATA under the app name: index 1 holds "COC", index 2 the source (AUTO or
 * FILE), index 3 the station and index 4 the name. Each stake is a tick line plus a text under one
 * name, so Text and Tick filter by entity type and demand exactly one match. Positions are checked
 * to three decimals, and command messages are checked on the host output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using DocumentFormat.OpenXml.Packaging;
using JALDALIX.Core;
using MIVELIA.ExcelTable;
using MIVELIA.Road;
using Xunit;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace JALDALIX.Tests
{
    /// <summary>Stakes and stake files: LTTCOC, LTTREFRESH, LTTCSV, LTTXLSX, LTTNHAPCOC and the rules beneath them.</summary>
    public class StakeTests
    {
        /// <summary>
        /// XDATA application name that Stakes filters on; entities carrying other applications'
        /// data are ignored.
        /// </summary>
        const string App = "MIVELIA.JALDALIX";

        /// <summary>
        /// All files go into one shared temp subfolder, and the same names are reused, so each run
        /// overwrites the previous run's files.
        /// </summary>
        static string Tmp(string name)
        {
            var dir = Path.Combine(Path.GetTempPath(), "jaldalix-stakes");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>The stake texts and tick lines of the drawing, with their COC XDATA.</summary>
        static List<(Entity E, string Source, double Station, string Name)> Stakes(Host h) =>
            TestHost.All<Entity>(h).Select(e => (e, x: TestHost.XData(e, App))).Where(p => p.x != null && (string)p.x[1].Value == "COC")
                .Select(p => (p.e, (string)p.x[2].Value, Convert.ToDouble(p.x[3].Value), (string)p.x[4].Value)).ToList();

        /// <summary>
        /// Single throws on zero or several matches, so leftover stakes from an earlier run with
        /// the same source and name fail the test here.
        /// </summary>
        static DBText Text(Host h, string source, string name) =>
            Stakes(h).Where(s => s.Source == source && s.Name == name).Select(s => s.E).OfType<DBText>().Single();

        static Line Tick(Host h, string source, string name) =>
            Stakes(h).Where(s => s.Source == source && s.Name == name).Select(s => s.E).OfType<Line>().Single();

        /// <summary>
        /// Three decimal places means a difference of up to about 0.0005 in each coordinate still
        /// passes.
        /// </summary>
        static void Near(double x, double y, Autodesk.AutoCAD.Geometry.Point3d p)
        {
            Assert.Equal(x, p.X, 3);
            Assert.Equal(y, p.Y, 3);
        }

        [Fact]
        public void LTTCOC_draws_km_h_detail_curve_and_vertex_stakes_and_a_second_run_replaces_them()
        {
            // The test centreline with a 45° break at (650,650) on to (900,900).
            var h = TestHost.Start("PLINE", "0,0", "500,0,0.41421356237", "650,150", "650,650", "900,900", "");
            // The last polyline is the one just drawn. LTTCOC is run twice so the second run must
            // delete the first run's 85 stakes before drawing new ones.
            Assert.True(StationExts.SetCenterLine(TestHost.All<Polyline>(h).Last().ObjectId, false, 0));
            h.Run("LTTCOC", "LTTCOC");

            Assert.Contains("Đã rải 85 cọc (xoá 0).", h.Output);
            Assert.Contains("Đã rải 85 cọc (xoá 85).", h.Output);
            var all = Stakes(h);
            Assert.Equal(170, all.Count);                                        // a tick and a text each, no leftovers
            Assert.All(all, s => Assert.Equal("AUTO", s.Source));
            Assert.All(all.Where(s => s.E is Line), s => Assert.Equal("MIVELIA.JALDALIX.COC", s.E.Layer));

            Assert.Equal("TĐ1 Km0+500.00", Text(h, "AUTO", "TĐ1").TextString);
            // Station 500 lies on the first straight along the x axis, so the tick spans y = +2 to
            // -2 through (500,0).
            Near(500, 2, Tick(h, "AUTO", "TĐ1").StartPoint);
            Near(500, -2, Tick(h, "AUTO", "TĐ1").EndPoint);
            // The bulge 0.41421356 is tan(π/8), a quarter arc of radius 150, length 150·π/2 ≈
            // 235.62, so P1 at the midpoint is (500 + 735.62) / 2 = 617.81.
            Assert.Equal("P1 Km0+617.81", Text(h, "AUTO", "P1").TextString);
            Assert.Equal("TC1 Km0+735.62", Text(h, "AUTO", "TC1").TextString);
            Assert.Equal("Km1 Km1+000.00", Text(h, "AUTO", "Km1").TextString);
            Assert.Equal("C1 Km0+020.00", Text(h, "AUTO", "C1").TextString);
            Assert.Equal(2, all.Count(s => s.E is DBText && s.Name == "H1"));   // H numbers start again after Km1
            var d = Text(h, "AUTO", "Đ2");                                    // the break, 2.5 left of (650,650)
            Assert.Equal("Đ2 Km1+235.62", d.TextString);
            // The offset of 2.5 splits evenly over both axes, about 1.768 each, giving roughly
            // (648.232, 651.768).
            Near(650 - 2.5 / Math.Sqrt(2), 650 + 2.5 / Math.Sqrt(2), d.AlignmentPoint);
            Assert.Equal(1.75 * Math.PI, d.Rotation, 9);
        }

        [Fact]
        public void LTTCSV_writes_the_default_layout_with_a_BOM_header_and_one_row_per_stake()
        {
            var path = Tmp("coc.csv");
            var h = TestHost.WithCenterLine("LTTCSV", path);

            Assert.Contains("Đã ghi 66 cọc → " + path, h.Output);
            // EF BB BF is the UTF-8 byte order mark, written ahead of the header.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(path).Take(3));
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            // 66 stakes plus the header give 67 lines, and the stake number in the first field
            // equals the line index.
            Assert.Equal(67, lines.Length);
            Assert.Equal(string.Join(";", StakeTable.Header), lines[0]);
            Assert.Equal("27;TĐ1;Tiếp đầu;Km0+500.00;500.000;0.000;500.000;500.000;0.000;150;90", lines[27]);
            // The gap 17.810 is measured from the 600 stake. The X and Y values are the arc
            // midpoint about centre (500,150): 500 + 150·sin45° = 606.066 and 150 − 150·cos45° =
            // 43.934.
            Assert.Equal("33;P1;Giữa cong;Km0+617.81;617.810;17.810;617.810;606.066;43.934;150;90", lines[33]);
        }

        [Fact]
        public void LTTXLSX_writes_the_stake_sheet_and_the_station_labels_sheet()
        {
            var path = Tmp("coc.xlsx");
            // The two points entered after JALDALIX1 become the two station labels. The points
            // sheet lists them by station, so 100,20 comes first although it was entered second.
            var h = TestHost.WithCenterLine("JALDALIX1", "600,100", "100,20", "", "LTTCOC", "LTTXLSX", path);

            Assert.Contains("66 cọc (từ bản vẽ), 2 điểm → " + path, h.Output);
            using (var r = new XlsxReader(path))
            {
                Assert.Equal(new[] { "Coc", "Diem ly trinh" }, r.Sheets);
                var coc = r.Read("Coc", 1, 1, 500, 20);
                Assert.Equal(67, coc.Rows);
                Assert.Equal("TĐ1", coc.Value(27, 1));
                Assert.Equal(500.0, coc.Value(27, 4));
                // The deflection is stored in degrees, 90 for the quarter arc.
                Assert.Equal(90.0, (double)coc.Value(27, 10), 6);
                Assert.Equal("Cuối tuyến", coc.Value(66, 2));

                var pts = r.Read("Diem ly trinh", 1, 1, 500, 20);
                Assert.Equal(3, pts.Rows);                                         // sorted by station
                Assert.Equal(new object[] { 1.0, "Km0+100.00", 100.0, 20.0, "Trái", 100.0, 20.0 }, Enumerable.Range(0, 7).Select(c => pts.Value(1, c)));
                Assert.Equal("Km0+666.07", pts.Value(2, 1));                        // 100 in from the arc of R150 centred (500,150)
                // (600,100) lies √(100² + 50²) ≈ 111.80 from the centre, so its station is 500 +
                // 150·atan2(100,50) ≈ 666.07 and its offset is 150 − 111.80 ≈ 38.20.
                Assert.Equal(500 + 150 * Math.Atan2(100, 50), (double)pts.Value(2, 2), 6);
                Assert.Equal(150 - Math.Sqrt(100 * 100 + 50 * 50), (double)pts.Value(2, 3), 6);
            }
        }

        [Fact]
        public void LTTNHAPCOC_draws_file_stakes_skips_bad_rows_and_a_second_import_replaces_them()
        {
            var csv = Tmp("nhap.csv");
            // The rows are a header, a good row, a row whose name and station fields are swapped,
            // a row with an empty station, and another good row. The swapped row is still read as
            // station 300 named "Cọc A", and the empty one is dropped, leaving 3 stakes.
            File.WriteAllLines(csv, new[] { "Tên cọc;Lý trình", "C1;Km0+125.5", "K0+300;Cọc A", "C9;", "C2;Km0+410" }, new UTF8Encoding(true));
            var xlsx = Tmp("nhap.xlsx");
            // A header row and three stakes. The last station is the number 1300 rather than text,
            // and it lies beyond the line's end.
            var m = new TableModel(4, 3) { SheetName = "Coc" };
            object[][] cells = { new object[] { "STT", "Tên cọc", "Lý trình" }, new object[] { 1.0, "A", "Km0+050" },
                                 new object[] { 2.0, "Cuối", "Km1+235.62" }, new object[] { 3.0, "Ngoài", 1300.0 } };
            for (int r = 0; r < 4; r++) for (int c = 0; c < 3; c++) m.SetCell(r, c, cells[r][c], null);
            XlsxWriter.Write(xlsx, new[] { new XlsxSheet { Model = m } });

            var h = TestHost.WithCenterLine("LTTCOC", "LTTNHAPCOC", csv);
            Assert.Contains("Đã nhập 3 cọc.", h.Output);
            var file = Stakes(h).Where(s => s.Source == "FILE").ToList();
            // Three imported stakes, each with a tick and a text.
            Assert.Equal(6, file.Count);
            Assert.Equal(new[] { 125.5, 300, 410 }, file.Where(s => s.E is DBText).Select(s => s.Station).OrderBy(x => x));
            Assert.Equal("Cọc A Km0+300.00", Text(h, "FILE", "Cọc A").TextString);
            Near(125.5, 2, Tick(h, "FILE", "C1").StartPoint);

            // The second import replaces every FILE stake from the CSV, which is why only A and
            // Cuối remain afterwards.
            h.Run("LTTNHAPCOC", xlsx);
            // The end stake, written to two decimals (1235.62 beyond the end 1235.6194), is kept; 1300 is not.
            Assert.Contains("Bỏ 1 cọc ngoài phạm vi tim.", h.Output);
            Assert.Contains("Đã nhập 2 cọc.", h.Output);
            file = Stakes(h).Where(s => s.Source == "FILE" && s.E is DBText).ToList();
            Assert.Equal(new[] { "A", "Cuối" }, file.OrderBy(s => s.Station).Select(s => s.Name));
            // 132 is the 66 AUTO stakes times two entities each.
            Assert.Equal(132, Stakes(h).Count(s => s.Source == "AUTO"));           // AUTO stakes untouched
        }

        [Fact]
        public void LTTREFRESH_after_MOVE_rewrites_the_labels_and_redraws_auto_and_file_stakes()
        {
            var csv = Tmp("refresh.csv");
            File.WriteAllLines(csv, new[] { "C1;Km0+125.5", "C2;Km0+410" });
            // MOVE picks the centreline at 250,0, ends the selection with the empty entry, and
            // shifts it by 5 along x. The label at 100,20 stays where it was.
            var h = TestHost.WithCenterLine("JALDALIX1", "100,20", "", "LTTCOC", "LTTNHAPCOC", csv,
                                            "MOVE", "250,0", "", "0,0", "5,0", "LTTREFRESH");

            Assert.Contains("Đã cập nhật 1 chữ lý trình, 66 cọc tự động, 2 cọc nhập, 0 đối tượng ATGT.", h.Output);
            Assert.Equal(5, StationExts.Align.PointAt(0, 0).X, 9);
            var label = TestHost.All<DBText>(h).Single(t => TestHost.XData(t, "MIVELIA.JALDALIX.TEXT") != null);
            // The label did not move but the line did, so its station drops from 100 to 95. Both
            // the text and the stored XDATA are rewritten.
            Assert.Equal("Km0+095.00", label.TextString);
            var x = TestHost.XData(label, "MIVELIA.JALDALIX.TEXT");
            Assert.Equal("Km0+095.00", x[2].Value);
            Assert.Equal(95, (double)x[3].Value, 9);

            Assert.Equal(132, Stakes(h).Count(s => s.Source == "AUTO"));
            // Stakes follow the moved line: H3 at station 300 now sits at x 305.
            Near(305, 2, Tick(h, "AUTO", "H3").StartPoint);
            // TC1 at (650,150) moves to (655,150). Its text sits 2.5 to the left of the northward
            // straight, which is the −x side.
            Near(655 - 2.5, 150, Text(h, "AUTO", "TC1").AlignmentPoint);
            Assert.Equal(4, Stakes(h).Count(s => s.Source == "FILE"));
            Near(130.5, 2, Tick(h, "FILE", "C1").StartPoint);
            Near(415, -2, Tick(h, "FILE", "C2").EndPoint);
        }

        [Fact]
        public void MarksForTable_takes_the_stakes_in_the_drawing_once_each_or_else_the_default_layout()
        {
            var csv = Tmp("marks.csv");
            File.WriteAllLines(csv, new[] { "Km0+410;B", "Km0+125.5;A" });
            var h = TestHost.WithCenterLine();
            var al = StationExts.Align; var o = JaldalixSettings.Current;

            // The drawing has no stakes yet, so the generated default layout is returned and
            // fromDrawing is false.
            var marks = StakeCad.MarksForTable(h.Database, al, o, out bool fromDrawing);
            Assert.False(fromDrawing);
            Assert.Equal(StationLayout.Generate(al, StakeTable.LayoutOptions(o)).Select(k => k.Name), marks.Select(k => k.Name));

            h.Run("LTTNHAPCOC", csv);
            marks = StakeCad.MarksForTable(h.Database, al, o, out fromDrawing);
            Assert.True(fromDrawing);
            Assert.Equal(new[] { ("A", 125.5), ("B", 410.0) }, marks.OrderBy(k => k.Station).Select(k => (k.Name, k.Station)));
            // Imported stakes come back as Detail, with no curve data.
            Assert.All(marks, k => Assert.Equal(StationKind.Detail, k.Kind));

            h.Run("LTTCOC");
            marks = StakeCad.MarksForTable(h.Database, al, o, out fromDrawing);
            // 68 is 66 AUTO plus 2 FILE stakes. Each is counted once even though it is drawn as
            // both a tick and a text.
            Assert.Equal(68, marks.Count);
            var td = marks.Single(k => k.Name == "TĐ1");
            Assert.Equal(StationKind.CurveStart, td.Kind);
            Assert.Equal(150, td.Radius, 6);
            Assert.Equal(Math.PI / 2, td.Deflection, 6);
        }

        [Fact]
        public void Stakes_sheet_round_trips_through_the_xlsx_writer_and_reader_with_its_styles_and_sizes()
        {
            var al = new Alignment(Path2.FromVertices(new[] { new V2(0, 0), new V2(300, 0), new V2(400, 100) }, new[] { Math.Tan(Math.PI / 8), 0 }, false), 1000);
            var o = new JaldalixOptions { Decimals = 2 };
            var rows = StakeTable.Build(al, StationLayout.Generate(al, StakeTable.LayoutOptions(o)), o);
            var path = Tmp("roundtrip.xlsx");
            XlsxWriter.Write(path, new[] { new XlsxSheet { Model = StakeXlsx.Stakes(rows, o) } });

            using (var r = new XlsxReader(path))
            {
                var m = r.Read("Coc", 1, 1, 500, 20);
                Assert.Equal((rows.Count + 1, 11), (m.Rows, m.Cols));
                Assert.Equal(StakeTable.Header, Enumerable.Range(0, 11).Select(c => m.Value(0, c)));
                for (int i = 0; i < rows.Count; i++)
                {
                    var k = rows[i];
                    // An empty name, a zero radius and a zero deflection are expected back as
                    // empty cells. The deflection is expected in degrees.
                    object[] want = { (double)k.No, k.Name.Length > 0 ? k.Name : null, StakeTable.KindName(k.Kind), k.Label, k.Station, k.Gap, k.Cumulative,
                                      k.X, k.Y, k.Radius > 0 ? k.Radius : (object)null, k.Deflection != 0 ? k.Deflection * 180 / Math.PI : (object)null };
                    Assert.Equal(want, Enumerable.Range(0, 11).Select(c => m.Value(i + 1, c)));
                }
            }

            using (var doc = SpreadsheetDocument.Open(path, false))
            {
                var wb = doc.WorkbookPart;
                var ws = ((WorksheetPart)wb.GetPartById(wb.Workbook.Sheets.Elements<S.Sheet>().Single(s => s.Name == "Coc").Id)).Worksheet;
                var ss = wb.WorkbookStylesPart.Stylesheet;
                var xf = ss.CellFormats.Elements<S.CellFormat>().ToList();
                var fmt = ss.NumberingFormats.Elements<S.NumberingFormat>().ToDictionary(n => n.NumberFormatId.Value, n => n.FormatCode.Value);
                S.CellFormat Xf(string cell) => xf[(int)ws.Descendants<S.Cell>().Single(c => c.CellReference == cell).StyleIndex.Value];

                var head = Xf("A1");
                Assert.NotNull(ss.Fonts.Elements<S.Font>().ElementAt((int)head.FontId.Value).Bold);
                Assert.Equal("FFD9E1F2", ss.Fills.Elements<S.Fill>().ElementAt((int)head.FillId.Value).PatternFill.ForegroundColor.Rgb.Value);
                Assert.True(head.Alignment.WrapText.Value);
                Assert.Equal("0.00", fmt[Xf("E2").NumberFormatId.Value]);                  // station
                Assert.Equal(S.HorizontalAlignmentValues.Right, Xf("E2").Alignment.Horizontal.Value);
                Assert.Equal("0.000", fmt[Xf("H2").NumberFormatId.Value]);                 // X
                Assert.Equal("0.0000", fmt[Xf("K2").NumberFormatId.Value]);                // deflection
                Assert.Equal(S.HorizontalAlignmentValues.Left, Xf("B2").Alignment.Horizontal.Value);

                var widths = ws.Descendants<S.Column>().Select(c => c.Width.Value).ToList();
                // Widths given in characters are stored as truncate((n·7 + 5) / 7 · 256) / 256.
                // For example, 6 becomes 47/7 ≈ 6.714, which times 256 is 1718.86, truncated to
                // 1718 and divided back to about 6.7109.
                Assert.Equal(new[] { 6, 10, 11, 14, 13, 11, 13, 14, 14, 10, 12 }.Select(n => Math.Truncate((n * 7 + 5) / 7.0 * 256) / 256), widths);
                var heights = ws.Descendants<S.Row>().Select(x => x.Height.Value).ToList();
                Assert.Equal(30, heights[0]);
                // The header row is 30 points tall to fit wrapped titles, and every data row is
                // 16.
                Assert.All(heights.Skip(1), x => Assert.Equal(16, x));
            }
        }
    }
}
