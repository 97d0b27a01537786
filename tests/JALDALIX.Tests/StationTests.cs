using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using static JALDALIX.Tests.TestHost;

namespace JALDALIX.Tests
{
    /// <summary>LTTTIM, JALDALIX1, LTTDIM, LTTDIMMN and the rules they rest on.</summary>
    public class StationTests
    {
        const string Text = "MIVELIA.JALDALIX.TEXT";

        static DBText[] Labels(AcadHost.Host h) => All<DBText>(h).Where(t => XData(t, Text) != null).ToArray();

        [Fact]
        public void LTTTIM_stops_at_the_licence_message_and_keeps_no_centreline()
        {
            var h = Start(CenterPline.Concat(new[] { "LTTTIM" }).ToArray());
            Assert.Contains("Vui lòng liên hệ", h.Output);
            Assert.Null(StationExts.Align);
        }

        [Fact]
        public void The_centreline_set_in_a_drawing_comes_back_when_the_saved_drawing_is_opened()
        {
            var path = Path.Combine(Path.GetTempPath(), "jaldalix-tim.dwgx");
            var h = WithCenterLine("SAVE " + path, "NEW");
            Assert.Null(StationExts.Align);
            h.Run("OPEN " + path, "JALDALIX1", "200,-8", "");
            Assert.Equal(1235.62, StationExts.Align.EndStation, 2);
            Assert.Equal("Km0+200.00", Labels(h).Single().TextString);
        }

        [Fact]
        public void JALDALIX1_labels_points_with_arrow_station_and_xdata_and_keywords_change_the_next_label()
        {
            // 10 m left of the arc at 45° (station 500 + 150·π/4), 8 m right of the first straight.
            var h = WithCenterLine("JALDALIX1", "TEN", "Cống 09", "598.9949,51.0051", "200,-8", "Height", "2.5", "Decimal", "3", "300,-8", "ESC", "LINE", "0,0", "1,1");
            var t = Labels(h);
            Assert.Equal(new[] { "Km0+617.81", "Km0+200.00", "Km0+300.000" }, t.Select(x => x.TextString));
            Assert.Equal(new[] { 1.0, 1.0, 2.5 }, t.Select(x => x.Height));
            var x0 = XData(t[0], Text);
            Assert.Equal(500 + 150 * Math.PI / 4, (double)x0[3].Value, 3);
            Assert.Equal(10, (double)x0[4].Value, 3);
            Assert.Equal(new[] { "Cống 09", "Cống 10", "Cống 11" }, t.Select(x => (string)XData(x, Text)[8].Value));
            Assert.Equal(3, All<Leader>(h).Count);
            Assert.Single(All<Line>(h));   // ESC ended the command; the next one ran
        }

        [Fact]
        public void The_question_keyword_shows_the_licence_state_and_ends_without_a_label()
        {
            var h = WithCenterLine("JALDALIX1", "?");
            Assert.Contains("Trạng thái: Chưa có bản quyền", h.Output);
            Assert.Empty(Labels(h));
        }

        [Fact]
        public void LTTDIM_dimensions_each_vertex_to_the_centreline_with_arrow_and_label()
        {
            var h = WithCenterLine("PLINE", "100,20", "300,-30", "", "LTTDIM", "100,20", "");
            var dims = All<RotatedDimension>(h);
            Assert.Equal(new[] { 20.0, 30.0 }, dims.Select(d => Math.Round(d.Measurement, 6)));
            Assert.Equal(new[] { "Km0+100.00", "Km0+300.00" }, Labels(h).Select(x => x.TextString));
            Assert.Equal(2, All<Leader>(h).Count);
        }

        [Fact]
        public void LTTDIMMN_stops_the_dimensions_at_the_pavement_edge()
        {
            var h = WithCenterLine("PLINE", "100,20", "300,30", "", "PLINE", "0,7", "500,7", "", "LTTDIMMN", "100,20", "", "400,7", "");
            var dims = All<RotatedDimension>(h);
            Assert.Equal(new[] { 13.0, 23.0 }, dims.Select(d => Math.Round(d.Measurement, 6)));
            Assert.All(dims, d => Assert.Equal(7, d.XLine1Point.Y, 6));
            Assert.Contains("(1 mép nhựa)", h.Output);
        }

        [Fact]
        public void Calculate_puts_the_tip_at_the_point_or_at_the_offset_and_picks_the_side_on_the_centreline()
        {
            WithCenterLine();
            Point3d b = default, d = default;
            try
            {
                DVA2ndJig.Offset = 0;
                Assert.True(DVA2ndJig.Calculate(new Point3d(200, 0, 0), new Point3d(200, -8, 0), ref b, ref d));
                Assert.Equal(new Point3d(200, -8, 0), d);
                Assert.Equal(new Point3d(200, -18, 0), b);   // tail ArrowLength = 10 beyond the tip
                DVA2ndJig.Offset = 5;
                DVA2ndJig.Calculate(new Point3d(200, 0, 0), new Point3d(200, -8, 0), ref b, ref d);
                Assert.Equal(new Point3d(200, -5, 0), d);
                DVA2ndJig.Offset = 0;
                DVBJigs.left = false;
                DVA2ndJig.Calculate(new Point3d(200, 0, 0), new Point3d(200, 0, 0), ref b, ref d);
                Assert.Equal(-1, d.Y, 9);
                DVBJigs.left = true;
                DVA2ndJig.Calculate(new Point3d(200, 0, 0), new Point3d(200, 0, 0), ref b, ref d);
                Assert.Equal(1, d.Y, 9);
            }
            finally { DVA2ndJig.Offset = 0; DVBJigs.left = true; }
        }
    }
}
