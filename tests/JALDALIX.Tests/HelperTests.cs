/*
 * Checks lorlaVik extension helpers against the host that TestHost starts. The helpers covered are
 * extents of points and entities, zooming, message output with no drawing open, and number parsing
 * with defaults. The tests also cover setting polyline vertices, moving single-point entities,
 * MoveAndExtend's exit on a zero move, and attribute text. Tests that need a document or database
 * call TestHost.Start first; the others work on entities that are never added to a drawing.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using lorlaVik;
using lorlaVik.AutoCad;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JALDALIX.Tests
{
    /// <summary>The lorlaVik helpers the plug-in's commands rest on.</summary>
    public class HelperTests
    {
        /// <summary>
        /// Shorthand for points in the XY plane.
        /// </summary>
        static Point3d P(double x, double y) => new Point3d(x, y, 0);

        [Fact]
        public void Extents_of_points_and_of_entities_away_from_the_origin_leave_the_origin_out()
        {
            // Points at (10,20) and (30,5) must give the box (10,5)–(30,20), not a box stretched
            // to the origin.
            var e = new[] { P(10, 20), P(30, 5) }.GetExtents3d();
            Assert.Equal((P(10, 5), P(30, 20)), (e.MinPoint, e.MaxPoint));
            // The radius-2 circle at (40,10) reaches x 42, which sets the right side of the
            // combined box.
            e = Ents.GeometricExtents(new DBObjectCollection { new Line(P(10, 20), P(30, 5)), new Circle(P(40, 10), Vector3d.ZAxis, 2) });
            Assert.Equal((P(10, 5), P(42, 20)), (e.MinPoint, e.MaxPoint));
        }

        [Fact]
        public void ZoomToHere_centres_the_view_on_the_point_when_the_target_is_off_the_origin()
        {
            var ed = TestHost.Start().Document.Editor;
            var v = ed.GetCurrentView();
            // The target is moved off the origin so the test shows whether ZoomToHere accounts for
            // it.
            v.Target = P(100, 50);
            ed.SetCurrentView(v);
            ed.ZoomToHere(130, 60);
            // The centre point is measured from the target: (130,60) − (100,50) = (30,10).
            Assert.Equal((30.0, 10.0), (ed.GetCurrentView().CenterPoint.X, ed.GetCurrentView().CenterPoint.Y));
        }

        [Fact]
        public void WriteLine_with_no_drawing_open_only_keeps_the_message()
        {
            var h = TestHost.Start();
            // Closing the host's document leaves no drawing to write to.
            Application.DocumentManager.Close(h.Document);
            "no drawing".WriteLine();
            // The message is still recorded in EDs.Messages, with its leading newline.
            Assert.Equal("\nno drawing", EDs.Messages.Last());
        }

        [Fact]
        public void ToDouble_and_ToInt_keep_the_default_for_text_that_is_not_a_number()
        {
            Assert.Equal((2.5, 7), ("abc".ToDouble(2.5), "abc".ToInt(7)));
        }

        [Fact]
        public void Set_grows_and_shrinks_2d_and_3d_polylines()
        {
            var db = TestHost.Start().Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The current space is opened for write so the polylines can be appended to it.
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (var pl in new Curve[] { new Polyline2d(), new Polyline3d() })
                {
                    ms.AppendEntity(pl);
                    // Each polyline is in the database and in the transaction before Set works on
                    // its vertices.
                    tr.AddNewlyCreatedDBObject(pl, true);
                    pl.Set(tr, P(0, 0), P(10, 0), P(10, 10), P(0, 10));
                    Assert.Equal(new[] { P(0, 0), P(10, 0), P(10, 10), P(0, 10) }, pl.Coordinates().Cast<Point3d>());
                    // Set with a single point drops the extra vertices.
                    pl.Set(tr, P(5, 5));
                    Assert.Equal(new[] { P(5, 5) }, pl.Coordinates().Cast<Point3d>());
                }
                // Rewriting vertices neither adds nor removes entities: the space holds just the
                // two polylines.
                Assert.Equal(2, ms.Cast<ObjectId>().Count());
            }
        }

        [Fact]
        public void Set_moves_a_circle_and_a_text_to_the_point()
        {
            TestHost.Start();
            var c = new Circle(P(1, 1), Vector3d.ZAxis, 2);
            var t = new DBText { Position = P(1, 2), Height = 1, TextString = "A" };
            // The single point becomes the circle's centre and the text's position.
            c.Set(new[] { P(10, 10) });
            t.Set(new[] { P(5, 5) });
            Assert.Equal((P(10, 10), P(5, 5)), (c.Center, t.Position));
        }

        [Fact]
        public async Task MoveAndExtend_by_a_zero_vector_refits_the_line_once_and_returns()
        {
            var ln = new Line(P(0, 0), P(10, 0));
            var pts = new Point3dCollection();
            // Runs on a worker task so that a loop that never ends fails the test at the timeout
            // instead of blocking it.
            var run = Task.Run(() => ln.MoveAndExtend(new Circle(P(5, 0), Vector3d.ZAxis, 20), new Vector3d(), ref pts));
            // WhenAny returns the run only if it finished within 5 s.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
            // A zero vector ends after one refit, returning 1 and leaving two points in pts.
            Assert.Equal((1, 2), (await run, pts.Count));
        }

        [Fact]
        public void SetText_on_an_attribute_definition_changes_the_tag_only()
        {
            var a = new AttributeDefinition { TextString = "default", Tag = "T" };
            a.SetText("NEW");
            // GetText reads back the new value, while TextString keeps the default.
            Assert.Equal(("NEW", "default"), (a.GetText(), a.TextString));
        }
    }
}
