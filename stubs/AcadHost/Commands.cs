// Stand-in for AutoCAD's own commands, the few a session needs to make and check drawings:
// LINE, PLINE, ARC, CIRCLE, TEXT, HATCH, MOVE, ERASE, LIST, SAVE, OPEN, NEW (QUIT is in Host.cs).
// They use the same API as a plug-in. SAVE/OPEN use the stand-in's own drawing file format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost
{
    public sealed partial class Host
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        Editor Ed => Document.Editor;

        Dictionary<string, Action> Builtins() => new Dictionary<string, Action>
        {
            ["LINE"] = LineCommand, ["PLINE"] = PlineCommand, ["ARC"] = ArcCommand, ["CIRCLE"] = CircleCommand,
            ["TEXT"] = TextCommand, ["HATCH"] = HatchCommand, ["MOVE"] = MoveCommand, ["ERASE"] = EraseCommand,
            ["LIST"] = ListCommand, ["SAVE"] = SaveCommand, ["OPEN"] = OpenCommand, ["NEW"] = NewCommand,
        };

        Point3d Wcs(Point3d ucs) => ucs.TransformBy(Ed.CurrentUserCoordinateSystem);

        T New<T>(T entity) where T : Entity { entity.SetDatabaseDefaults(Database); return entity; }

        void Append(Entity entity)
        {
            var db = Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                space.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
                tr.Commit();
            }
        }

        bool Point(string message, out Point3d point, Point3d? basePoint = null)
        {
            var o = new PromptPointOptions(message) { BasePoint = basePoint ?? default, UseBasePoint = basePoint != null };
            var r = Ed.GetPoint(o);
            point = r.Status == PromptStatus.OK ? Wcs(r.Value) : default;
            return r.Status == PromptStatus.OK;
        }

        bool Number(PromptNumericalOptions o, out double value)
        {
            var r = o is PromptDistanceOptions d ? Ed.GetDistance(d) : Ed.GetDouble((PromptDoubleOptions)o);
            value = r.Value;
            return r.Status == PromptStatus.OK;
        }

        static double Radians(double degrees) => degrees * Math.PI / 180.0;

        void LineCommand()
        {
            if (Point("\nSpecify first point", out var p1) && Point("\nSpecify next point", out var p2, p1))
                Append(New(new Line(p1, p2)));
        }

        // Vertices "x,y" or "x,y,bulge" (bulge of the segment that starts there); Enter ends, C closes.
        void PlineCommand()
        {
            var pl = New(new Polyline());
            while (true)
            {
                // Vertices are typed as strings here, unlike AutoCAD's PLINE, which picks points
                // and offers Arc and Width options.
                var r = Ed.GetString(new PromptStringOptions(pl.NumberOfVertices == 0
                    ? "\nSpecify start point x,y[,bulge]" : "\nSpecify next point x,y[,bulge] or [Close] <end>"));
                if (r.Status != PromptStatus.OK) return;
                var s = r.StringResult;
                if (s.Length == 0) break;
                if (pl.NumberOfVertices > 1 && (s.Equals("C", StringComparison.OrdinalIgnoreCase) || s.Equals("CLOSE", StringComparison.OrdinalIgnoreCase)))
                {
                    pl.Closed = true;
                    break;
                }
                var v = s.Split(',');
                double x = 0, y = 0, bulge = 0;
                if (v.Length < 2 || v.Length > 3 || !Editor.TryNumber(v[0], out x) || !Editor.TryNumber(v[1], out y)
                    || v.Length == 3 && !Editor.TryNumber(v[2], out bulge))
                {
                    Ed.WriteMessage("\nExpects x,y or x,y,bulge" + (pl.NumberOfVertices > 1 ? ", C" : "") + " or Enter.");
                    continue;
                }
                // Start and end widths are always 0 in this stub.
                pl.AddVertexAt(pl.NumberOfVertices, new Point2d(x, y), bulge, 0, 0);
            }
            if (pl.NumberOfVertices < 2) { Ed.WriteMessage("\nA polyline needs two vertices."); return; }
            Append(pl);
        }

        void ArcCommand()
        {
            // The stub's ARC only takes a center, radius and angles, while AutoCAD's ARC starts
            // from a start point with a Center option.
            if (Point("\nSpecify center point of arc", out var c)
                && Number(new PromptDistanceOptions("\nSpecify radius") { BasePoint = c, UseBasePoint = true, AllowZero = false, AllowNegative = false }, out var r)
                && Number(new PromptDoubleOptions("\nSpecify start angle (degrees)"), out var a1)
                && Number(new PromptDoubleOptions("\nSpecify end angle (degrees)"), out var a2))
                Append(New(new Arc(c, r, Radians(a1), Radians(a2))));
        }

        void CircleCommand()
        {
            // The stub's CIRCLE only takes a center and radius, without AutoCAD's 3P, 2P and Ttr
            // options.
            if (Point("\nSpecify center point for circle", out var c)
                && Number(new PromptDistanceOptions("\nSpecify radius of circle") { BasePoint = c, UseBasePoint = true, AllowZero = false, AllowNegative = false }, out var r))
                Append(New(new Circle(c, Vector3d.ZAxis, r)));
        }

        void TextCommand()
        {
            if (!Point("\nSpecify start point of text", out var p)
                || !Number(new PromptDistanceOptions("\nSpecify height") { BasePoint = p, UseBasePoint = true, AllowZero = false, AllowNegative = false }, out var h)
                || !Number(new PromptDoubleOptions("\nSpecify rotation angle of text (degrees)") { DefaultValue = 0, UseDefaultValue = true }, out var a))
                return;
            var r = Ed.GetString(new PromptStringOptions("\nEnter text") { AllowSpaces = true });
            if (r.Status != PromptStatus.OK || r.StringResult.Length == 0) return;
            var text = New(new DBText());
            text.Position = p;
            text.Height = h;
            text.Rotation = Radians(a);
            text.TextString = r.StringResult;
            Append(text);
        }

        // Hatches the loop of a closed polyline with SOLID or ANSI31.
        void HatchCommand()
        {
            // The stub's HATCH needs a picked closed polyline and offers only SOLID and ANSI31,
            // while AutoCAD's HATCH also picks internal points and offers every pattern.
            var o = new PromptEntityOptions("\nSelect a closed polyline");
            o.SetRejectMessage("\nOnly a polyline can be hatched.");
            o.AddAllowedClass(typeof(Polyline), true);
            var pick = Ed.GetEntity(o);
            if (pick.Status != PromptStatus.OK) return;
            var k = new PromptKeywordOptions("\nPattern");
            k.Keywords.Add("SOLID");
            k.Keywords.Add("ANSI31");
            k.Keywords.Default = "SOLID";
            var pattern = Ed.GetKeywords(k);
            if (pattern.Status != PromptStatus.OK) return;
            var db = Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var pl = (Polyline)tr.GetObject(pick.ObjectId, OpenMode.ForRead);
                if (!pl.Closed) { Ed.WriteMessage("\nThe polyline is not closed."); return; }
                var points = new Point2dCollection();
                var bulges = new DoubleCollection();
                for (int i = 0; i <= pl.NumberOfVertices; i++)
                {
                    var p = pl.GetPoint3dAt(i % pl.NumberOfVertices);
                    points.Add(new Point2d(p.X, p.Y));
                    bulges.Add(i < pl.NumberOfVertices ? pl.GetBulgeAt(i) : 0);
                }
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var hatch = New(new Hatch());
                space.AppendEntity(hatch);
                tr.AddNewlyCreatedDBObject(hatch, true);
                hatch.SetHatchPattern(HatchPatternType.PreDefined, pattern.StringResult);
                hatch.AppendLoop(HatchLoopTypes.External | HatchLoopTypes.Polyline, points, bulges);
                hatch.EvaluateHatch(true);
                tr.Commit();
            }
        }

        void MoveCommand()
        {
            var sel = Ed.GetSelection();
            if (sel.Status != PromptStatus.OK || !Point("\nSpecify base point", out var from) || !Point("\nSpecify second point", out var to, from)) return;
            var move = Matrix3d.Displacement(from.GetVectorTo(to));
            using (var tr = Database.TransactionManager.StartTransaction())
            {
                foreach (var id in sel.Value.GetObjectIds()) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).TransformBy(move);
                tr.Commit();
            }
        }

        void EraseCommand()
        {
            var sel = Ed.GetSelection();
            if (sel.Status != PromptStatus.OK) return;
            using (var tr = Database.TransactionManager.StartTransaction())
            {
                foreach (var id in sel.Value.GetObjectIds()) tr.GetObject(id, OpenMode.ForWrite).Erase();
                tr.Commit();
            }
        }

        // Every model-space entity: handle, type, layer, colour, geometry, XDATA.
        void ListCommand()
        {
            // AutoCAD's LIST asks for a selection, but this stub takes none.
            var db = Database;
            int n = 0;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(db.ModelSpaceId, OpenMode.ForRead))
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    n++;
                    Ed.WriteMessage("\n" + id.Handle + "  " + e.GetType().Name + "  layer \"" + e.Layer + "\"  color " + e.Color + "  " + e.Describe());
                    var xdata = e.XData;
                    if (xdata == null) continue;
                    foreach (var tv in xdata.AsArray())
                        Ed.WriteMessage(tv.TypeCode == 1001 ? "\n    XDATA " + tv.Value + ":" : " " + Show(tv.Value));
                }
                tr.Commit();
            }
            Ed.WriteMessage("\n" + n + " entities in model space");
        }

        static string Show(object value) => value is string s ? "\"" + s + "\"" : Convert.ToString(value, Inv);

        void SaveCommand()
        {
            var r = Ed.GetFileNameForSave(new PromptSaveFileOptions("\nSave drawing as"));
            if (r.Status != PromptStatus.OK) return;
            Database.SaveTo(r.StringResult);
            Ed.WriteMessage("\nSaved " + r.StringResult);
        }

        void OpenCommand()
        {
            var r = Ed.GetFileNameForOpen(new PromptOpenFileOptions("\nOpen drawing"));
            if (r.Status == PromptStatus.OK) Replace(Database.LoadFrom(r.StringResult));
        }

        void NewCommand() => Replace(new Database(true, true));

        // One drawing at a time: the current one is closed and db opened in its place.
        void Replace(Database db)
        {
            var docs = Application.DocumentManager;
            // AutoCAD can keep several drawings open, but in this stub NEW and OPEN close the
            // active drawing.
            if (docs.MdiActiveDocument != null) docs.Close(docs.MdiActiveDocument);
            docs.Open(db);
        }
    }
}
