/*
 * Extension helpers and prompt wrappers for an AutoCAD plug-in: polar point math, symbol-table
 * lookup with layer creation on demand, offset curve selection by area, curve length and
 * midpoints, cloning of database objects, and command-line prompts whose defaults come from Regs.
 * SetLayer goes through AddLayer, which calls Search to find or load the linetype; each of these
 * opens its own transaction on the given database. The prompt helpers return only the
 * PromptStatus; an accepted value is not returned but stored with Regs.Set under the path and key.
 * InsertTableJig previews a set of entities under the cursor by moving them from the origin to the
 * dragged point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.ApplicationServices;
using lorlaVik;

namespace JALDALIX
{
    internal static class Exts
    {
        /// <summary>
        /// Returns the last run of digits together with any non-digit text after it, and drops
        /// everything before that run. It works on the reversed string: the trailing non-digits
        /// form the suffix, then the digits just before them are taken, and the joined result is
        /// reversed back. Example "A12b": reversed "b21A", suffix "b", digits "21", joined "b21",
        /// reversed "12b".
        /// </summary>
        public static string GetIncrement(this string text)
        {
            var txt = text.Where(n => char.IsNumber(n));
            // A string with no digits at all comes back unchanged, e.g. "AB" returns "AB".
            if (txt.Count() == 0)
            {
                return text;
            }
            string suffix = new string(text.Reverse().TakeWhile(n => !char.IsNumber(n)).ToArray());
            var beforeSuffix = text.Reverse().Skip(suffix.Length);
            string digits = new string(beforeSuffix.TakeWhile(n => char.IsNumber(n)).ToArray());
            StringBuilder str = new StringBuilder();
            str.Append(suffix);
            str.Append(digits);
            return new string(str.ToString().Reverse().ToArray());
        }
        /// <summary>
        /// Picks whichever of the two directions, angle or angle+π, points toward larger Y, and
        /// then moves the signed distance along it. A negative distance therefore lands below the
        /// base point. Example: angle π/2 and distance 3 gives Y+3. When both candidates have equal
        /// Y, as with angle 0, the else branch uses angle+π, so the point moves toward −X.
        /// </summary>
        public static Point3d PolarUp(this Point3d basepoint, double angle, double distance)
        {
            var upPoint = basepoint.Polar(angle, distance.Abs());
            var downPoint = basepoint.Polar(angle + Math.PI, distance.Abs());
            if (upPoint.Y > downPoint.Y) return basepoint.Polar(angle, distance);
            else return basepoint.Polar(angle + Math.PI, distance);
        }
        /// <summary>
        /// Mirror of PolarUp that picks the direction toward smaller Y. With equal Y it also falls
        /// to angle+π.
        /// </summary>
        public static Point3d PolarDown(this Point3d basepoint, double angle, double distance)
        {
            var upPoint = basepoint.Polar(angle, distance.Abs());
            var downPoint = basepoint.Polar(angle + Math.PI, distance.Abs());
            if (upPoint.Y < downPoint.Y) return basepoint.Polar(angle, distance);
            else return basepoint.Polar(angle + Math.PI, distance);
        }
        /// <summary>
        /// Moves only in X and Y and keeps the base Z, so the angle is taken in the XY plane of the
        /// point's own coordinates.
        /// </summary>
        public static Point3d Polar(this Point3d basepoint, double angle, double distance)
        {
            return new Point3d(basepoint.X + distance * Math.Cos(angle), basepoint.Y + distance * Math.Sin(angle), basepoint.Z);
        }
        public static double Abs(this double d)
        {
            return Math.Abs(d);
        }
        /// <summary>
        /// Moves the given distance from basepoint toward pt, using the XY angle from GetAngleTo.
        /// Any Z difference between the two points is ignored.
        /// </summary>
        public static Point3d Polar(this Point3d basepoint, Point3d pt, double distance)
        {
            double angle = basepoint.GetAngleTo(pt);
            return new Point3d(basepoint.X + distance * Math.Cos(angle), basepoint.Y + distance * Math.Sin(angle), basepoint.Z);
        }
        public static double GetAngleTo(this Point3d pt1, Point3d pt2)
        {
            // Projects the vector onto a default Plane and returns its 2D angle from +X, so Z
            // components do not affect the result.
            return pt1.GetVectorTo(pt2).Convert2d(new Plane()).Angle;
        }
        /// <summary>
        /// Assigns a layer by name and creates it first if needed, plottable with color index 0 and
        /// CONTINUOUS. An entity already in a database uses its own database; a new entity uses the
        /// working database. Any exception from the assignment is swallowed, so a failure leaves
        /// the layer unchanged without notice.
        /// </summary>
        public static void SetLayer(this Entity ent, string layer)
        {
            ObjectId layerId = ent.ObjectId != ObjectId.Null ? AddLayer(ent.Database, layer, true, 0, "CONTINUOUS") : AddLayer(HostApplicationServices.WorkingDatabase, layer, true, 0, "CONTINUOUS");
            try
            {
                if (ent != null && layerId != ObjectId.Null)
                {
                    ent.LayerId = layerId;
                }
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Returns the id of an existing layer, or creates one with the given plot flag, ACI color
        /// and linetype. It returns ObjectId.Null for a null, empty or whitespace-only name, and
        /// for a name that fails validation. The Editor is used only for cmdecho messages and
        /// always comes from the active document, even when db belongs to another one.
        /// </summary>
        public static ObjectId AddLayer(this Database db, string layername,
          bool isplottable = true, short colorIndex = 0, string line = "CONTINUOUS", bool cmdecho = false)
        {
            if (layername == null || layername.Trim() == "")
            {
                return ObjectId.Null;
            }

            Editor ed =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            var layerId = ObjectId.Null;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt =
                    tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                try
                {
                    // An existing layer is returned as it is; the color, plot flag and linetype
                    // arguments are not applied to it.
                    if (lt.Has(layername))
                    {
                        if (cmdecho) ed.WriteMessage("\nLayer \"{0}\" already exists.", layername);
                        layerId = lt[layername];
                    }
                    else
                    {
                        // Could raise an Autodesk.AutoCAD.Runtime.Exception
                        // "eInvalidSymbolName"
                        SymbolUtilityServices.ValidateSymbolName(layername, false);

                        LayerTableRecord newlayer = new LayerTableRecord();
                        newlayer.Name = layername;
                        newlayer.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                        newlayer.IsPlottable = isplottable;

                        // Search also tries to load a missing linetype from acad.lin. If the
                        // linetype still can't be found, the new layer keeps its default linetype.
                        ObjectId od = db.Search(line, TBType.LineType);
                        if (od != ObjectId.Null)
                        {
                            newlayer.LinetypeObjectId = od;
                        }

                        // The table was opened for read, so it must be upgraded before Add.
                        // AddNewlyCreatedDBObject must follow so the transaction owns the new
                        // record.
                        lt.UpgradeOpen();
                        layerId = lt.Add(newlayer);
                        tr.AddNewlyCreatedDBObject(newlayer, true);
                        if (cmdecho) ed.WriteMessage("\nLayer \"{0}\" added.", layername);
                    }


                }
                catch
                {
                    if (cmdecho) ed.WriteMessage("\nInvalid layer name.");
                    // Returning here skips Commit, so disposing the transaction aborts any partial
                    // change.
                    return ObjectId.Null;
                }

                tr.Commit();
            }

            return layerId;
        }
        /// <summary>
        /// Looks up a named entry in the table chosen by tp and returns ObjectId.Null when nothing
        /// matches, including for any tp value not handled below. DimStyle and LineType behave
        /// differently, as noted on those branches.
        /// </summary>
        public static ObjectId Search(this Database db, string entryname, TBType tp)
        {
            ObjectId rs = ObjectId.Null;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                if (tp == TBType.Block)
                {
                    BlockTable tb = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    if (tb.Has(entryname)) rs = tb[entryname];
                }
                else if (tp == TBType.TextStyle)
                {
                    TextStyleTable tb = tr.GetObject(db.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
                    if (tb.Has(entryname)) rs = tb[entryname];
                }
                else if (tp == TBType.DimStyle)
                {
                    DimStyleTable tb = tr.GetObject(db.DimStyleTableId, OpenMode.ForRead) as DimStyleTable;
                    if (tb.Has(entryname))
                    {
                        rs = tb[entryname];

                    }
                    else
                    {
                        // An unknown dimension style name falls back to the database's current
                        // dimension style instead of Null.
                        rs = db.Dimstyle;
                    }
                }
                else if (tp == TBType.Layer)
                {
                    LayerTable tb = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                    if (tb.Has(entryname)) rs = tb[entryname];
                }
                else if (tp == TBType.LineType)
                {
                    LinetypeTable tb = tr.GetObject(db.LinetypeTableId, OpenMode.ForRead) as LinetypeTable;
                    if (tb.Has(entryname))
                    {
                        rs = tb[entryname];
                    }
                    else
                    {
                        try
                        {
                            // A missing linetype is loaded from acad.lin and looked up again. A
                            // load failure is swallowed and leaves the result Null.
                            db.LoadLineTypeFile(entryname, "acad.lin");
                            if (tb.Has(entryname))
                            {
                                rs = tb[entryname];
                            }
                        }
                        catch
                        {

                        }

                    }
                }
                else if (tp == TBType.MLineStyle)
                {
                    // Multiline styles are kept in a dictionary, not a symbol table, so the lookup
                    // uses Contains and GetAt.
                    DBDictionary tb = (DBDictionary)tr.GetObject(db.MLStyleDictionaryId, OpenMode.ForRead);
                    if (tb.Contains(entryname))
                    {
                        rs = tb.GetAt(entryname);
                    }
                }

                tr.Commit();
            }
            return rs;
        }
        /// <summary>
        /// Returns one new offset curve that the caller owns; it is not added to any database. An
        /// offset below 0.0001 in size returns a plain clone. If the given sign yields nothing, the
        /// opposite sign is tried. For curves with area, the sign sets the side: a negative offset
        /// must not grow the area and a positive one must not shrink it. Otherwise the offset is
        /// recomputed with the flipped sign. Open or zero-area curves return the first result as it
        /// is, or null if neither sign works.
        /// </summary>
        public static Curve GetFirstOffsetCurve(this Curve cv,double offset)
        {
            if (Math.Abs(offset) < 0.0001)
            {
                return cv.Clone() as Curve;
            }
            double area = cv.Area;
            DBObjectCollection offsets = cv.GetOffsetCurves(offset);
            Curve cv1 = null;
            if (offsets.Count > 0)
            {
                cv1 = offsets[0] as Curve;
            }
            else
            {
                offsets = cv.GetOffsetCurves(-offset);
                if (offsets.Count > 0)
                {
                    cv1 = offsets[0] as Curve;
                }
            }

            // Example: a circle of radius 10 has area ≈314.16. With offset −2, if the first result
            // is radius 12 (area ≈452.4, larger), it is replaced by the −offset result, radius 8.
            if (cv1 != null && area > 0.0000000001)
            {
                if (offset < 0)
                {

                    if (cv1.Area > area)
                    {
                        offsets = cv.GetOffsetCurves(-offset);
                        if (offsets.Count > 0)
                        {
                            cv1.Dispose();
                            cv1 = offsets[0] as Curve;
                            return cv1;
                        }
                    }
                    else
                    {
                        return cv1;
                    }
                }
                else
                {
                    if (cv1.Area < area)
                    {
                        offsets = cv.GetOffsetCurves(-offset);
                        if (offsets.Count > 0)
                        {
                            cv1.Dispose();
                            cv1 = offsets[0] as Curve;
                            return cv1;
                        }
                    }
                    else
                    {
                        return cv1;
                    }
                }
            }

            return cv1;
        }
        /// <summary>
        /// Splits on single spaces and skips empty tokens, so double spaces do not add blank
        /// keywords. With clear set, existing keywords are removed first.
        /// </summary>
        static void AddKword(string kwords, KeywordCollection kws, bool clear = false)
        {
            string[] kws1 = kwords.Split(new char[] { ' ' });
            if (clear)
            {
                kws.Clear();
            }

            foreach (string item in kws1)
            {
                if (item != "")
                {
                    kws.Add(item);
                }
            }
        }
        /// <summary>
        /// Prompts for an integer. The default is read with Regs.Get, with value as the fallback,
        /// and an accepted entry is written back with Regs.Set. The entered value itself is not
        /// returned, only the status.
        /// </summary>
        public static PromptStatus GetInt(string path, string kname, string prompt = "", int value = 0
          , bool AllowNone = true, bool AllowZero = true, bool AllowNegative = true, int min = 0, int max = 0)
        {
            Editor ed = JaldalixEDs.Editor;
            PromptIntegerOptions pio = new PromptIntegerOptions(prompt != "" ? prompt : ("\nEnter new value for " + kname.ToUpper()));
            // Limits apply only when min and max differ, so the default min = max = 0 means no
            // range check.
            if (max != min)
            {
                pio.LowerLimit = min;
                pio.UpperLimit = max;
            }
            pio.DefaultValue = Regs.Get<int>(path, kname, value);
            pio.AllowNone = AllowNone;
            pio.AllowNegative = AllowNegative;
            pio.AllowZero = AllowZero;
            pio.UseDefaultValue = true;
            PromptIntegerResult pdr = ed.GetInteger(pio);
            if (pdr.Status == PromptStatus.OK)
            {
                Regs.Set<int>(path, kname, pdr.Value);

            }
            return pdr.Status;
        }
        /// <summary>
        /// Prompts for one keyword from the space-separated kwords and uses the stored choice as
        /// the default. The selected keyword is saved with Regs.Set.
        /// </summary>
        public static PromptStatus Kword(string path, string kname, string kwords, string value, string prompt = "")
        {
            Editor ed = JaldalixEDs.Editor;
            PromptKeywordOptions pks1 = new PromptKeywordOptions(prompt != "" ? prompt : ("\nSelect option for " + kname.ToUpper()));
            AddKword(kwords, pks1.Keywords);
            // The stored value may not be in kwords. It is then added as an extra keyword so it
            // can still serve as the default.
            if (!kwords.Split(' ').Contains(Regs.Get<string>(path, kname, value)))
            {
                pks1.Keywords.Add(Regs.Get<string>(path, kname, value));
            }

            pks1.Keywords.Default = Regs.Get<string>(path, kname, value);
            PromptResult dr2 = ed.GetKeywords(pks1);
            if (dr2.Status == PromptStatus.OK)
            {
                Regs.Set<string>(path, kname, dr2.StringResult);
            }
            return dr2.Status;
        }
        /// <summary>
        /// Prompts for a string with the stored value as the default and saves an accepted entry
        /// with Regs.Set. Only the status is returned.
        /// </summary>
        public static PromptStatus GetString(string path, string kname, string prompt = "", string value = "", bool AllowSpaces = true)
        {
            Editor ed = JaldalixEDs.Editor;
            PromptStringOptions psjo = new PromptStringOptions(prompt != "" ? prompt : ("\nEnter new string for " + kname.ToUpper()));
            psjo.DefaultValue = Regs.Get<string>(path, kname, value);
            psjo.AllowSpaces = AllowSpaces;
            psjo.UseDefaultValue = true;
            PromptResult dr2 = ed.GetString(psjo);
            if (dr2.Status == PromptStatus.OK)
            {
                Regs.Set<string>(path, kname, dr2.StringResult);
            }
            return dr2.Status;
        }
        /// <summary>
        /// Prompts for a distance with the stored value as the default and saves an accepted entry
        /// with Regs.Set. If pt is given it must be a boxed Point3d, or the cast below throws.
        /// </summary>
        public static PromptStatus Distance(string path,
            string kname, string prompt = "", object pt = null, double value = 0, bool AllowNone = true,
            bool AllowZero = true, bool AllowNegative = true)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptDistanceOptions psjo = new PromptDistanceOptions(prompt != "" ? prompt : ("\nEnter new value for " + kname.ToUpper()));
            if (pt != null)
            {
                psjo.BasePoint = (Point3d)pt;
                // With a base point, the distance can be picked as a rubber band from that point
                // instead of two clicks.
                psjo.UseBasePoint = true;
            }
            psjo.DefaultValue = Regs.Get<double>(path, kname, value);
            psjo.AllowNone = AllowNone;
            psjo.AllowNegative = AllowNegative;
            psjo.AllowZero = AllowZero;
            psjo.UseDefaultValue = true;
            PromptDoubleResult dr2 = ed.GetDistance(psjo);
            if (dr2.Status == PromptStatus.OK)
            {
                Regs.Set<double>(path, kname, dr2.Value);
            }
            return dr2.Status;
        }
        /// <summary>
        /// Asks for two points and returns a new Line in WCS that is not in any database, so the
        /// caller must add or dispose it. It returns null if either prompt ends with any status
        /// other than OK.
        /// </summary>
        public static Line GetLine(this Editor ed)
        {
            PromptPointOptions ppr = new PromptPointOptions("\nChọn điểm 1");
            ppr.AllowNone = true;
            PromptPointResult pr = ed.GetPoint(ppr);
            if (pr.Status != PromptStatus.OK)
            {
                return null;
            }
            Point3d st = pr.Value.ToWCS();
            ppr.Message = "\nChọn điểm 2";
            // The base point stays in UCS because it feeds the second prompt's rubber band. Only
            // the stored endpoints are converted to WCS.
            ppr.BasePoint = pr.Value;
            ppr.UseBasePoint = true;
            pr = ed.GetPoint(ppr);
            if (pr.Status != PromptStatus.OK)
            {
                return null;
            }
            Point3d end = pr.Value.ToWCS();
            return new Line(st, end);
        }
        /// <summary>
        /// Same two-point prompt, but it also offers space-separated keywords, with the first one
        /// as the default; the same options, keywords included, are reused for the second point. On
        /// any non-OK status it returns null and copies the result's StringResult into kw.
        /// </summary>
        public static Line GetLine(this Editor ed, string kws, ref string kw)
        {
            PromptPointOptions ppr = new PromptPointOptions("\nChọn điểm 1");
            ppr.AllowNone = true;
            if(!string.IsNullOrEmpty(kws))
            {
                string[] kws2 = kws.Split(new char[] { ' '});
                foreach (var item in kws2)
                {
                    ppr.Keywords.Add(item);
                }
                ppr.Keywords.Default = kws2.FirstOrDefault();
            }
            PromptPointResult pr = ed.GetPoint(ppr);
            if (pr.Status != PromptStatus.OK)
            {
                kw = pr.StringResult;
                return null;
            }
            Point3d st = pr.Value.ToWCS();
            ppr.Message = "\nChọn điểm 2";
            ppr.BasePoint = pr.Value;
            ppr.UseBasePoint = true;
            pr = ed.GetPoint(ppr);
            if (pr.Status != PromptStatus.OK)
            {
                kw = pr.StringResult;
                return null;
            }
            Point3d end = pr.Value.ToWCS();
            return new Line(st, end);
        }
        /// <summary>
        /// Clones every object of type T in ids inside one transaction on the database of the first
        /// id. An empty list returns an empty list without touching any database. The clones are
        /// not database-resident, so the caller owns them.
        /// </summary>
        public static List<T> Clone<T>(this List<ObjectId> ids, Func<T, bool> predicate = null) where T : DBObject
        {
            if (ids.Count == 0) return new List<T>();
            List<T> objects;
            using (Transaction tr = ids[0].Database.TransactionManager.StartTransaction())
            {
                objects = ids.Clone(tr, predicate);
                tr.Commit();
            }

            if (predicate != null) return objects.Where(predicate).ToList();
            else return objects;
        }
        /// <summary>
        /// Returns a non-resident copy of the entity. The result is null if the object is not a T.
        /// </summary>
        public static T Clone<T>(this ObjectId id) where T : Entity
        {
            T re = null;
            using (Transaction tr = id.Database.TransactionManager.StartTransaction())
            {
                re = tr.GetObject(id, OpenMode.ForRead).Clone() as T;
                tr.Commit();
            }
            return re;
        }
        /// <summary>
        /// Uses the caller's transaction. Ids whose objects are not T are skipped, and each match
        /// is cloned, so the originals stay untouched. The predicate is applied to the clones.
        /// </summary>
        public static List<T> Clone<T>(this List<ObjectId> ids, Transaction tr, Func<T, bool> predicate = null) where T : DBObject
        {

            List<T> objects = new List<T>();
            foreach (ObjectId item in ids)
            {
                if (tr.GetObject(item, OpenMode.ForRead) is T obj)
                {
                    objects.Add(obj.Clone() as T);
                }
            }

            if (predicate != null) return objects.Where(predicate).ToList();
            else return objects;
        }
        /// <summary>
        /// Applies the active editor's current UCS matrix, turning UCS input into WCS. ToUCS below
        /// applies its inverse.
        /// </summary>
        public static Point3d ToWCS(this Point3d pt)
        {
            return pt.TransformBy(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem);
        }
        public static Point3d ToUCS(this Point3d p)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            return p.TransformBy(ed.CurrentUserCoordinateSystem.Inverse());
        }
        /// <summary>
        /// Returns the point at fraction d of the curve length; the default 0.5 gives the midpoint.
        /// Example: length 20 and d 0.25 give the point at distance 5. A curve of near-zero length
        /// returns its StartPoint.
        /// </summary>
        public static Point3d MidPoint(this Curve cv, double d = 0.5)
        {
            if (cv.Length() > 0.0000000001)
            {
                return cv.GetPointAtDist(d * cv.Length());
            }
            else
            {
                return cv.StartPoint;
            }

        }
        /// <summary>
        /// With extend true, the closest point may lie on the curve's extension rather than on the
        /// curve itself.
        /// </summary>
        public static double MinDist(this Curve cv, Point3d p, bool extend = false)
        {
            return p.DistanceTo(cv.GetClosestPointTo(p, extend));
        }
        public static double MinDist(this Point3d p, Curve cv, bool extend = false)
        {
            return p.DistanceTo(cv.GetClosestPointTo(p, extend));
        }
        /// <summary>
        /// Returns 0 for null. The exact-type checks read the built-in Length of lines, polylines
        /// and arcs, or compute 2πr for a circle. Any other curve, including subclasses, falls
        /// through to the parameter-based measure at the end.
        /// </summary>
        public static double Length(this Curve cv)
        {

            if (cv == null) return 0;


            if (cv.GetType() == typeof(Line))
            {
                return (cv as Line).Length;
            }
            if (cv.GetType() == typeof(Polyline))
            {
                return (cv as Polyline).Length;
            }
            if (cv.GetType() == typeof(Polyline2d))
            {
                return (cv as Polyline2d).Length;
            }
            if (cv.GetType() == typeof(Polyline3d))
            {
                return (cv as Polyline3d).Length;
            }
            if (cv.GetType() == typeof(Arc))
            {
                return (cv as Arc).Length;
            }
            if (cv.GetType() == typeof(Circle))
            {
                return ((cv as Circle).Radius * 2) * Math.PI;
            }
            if (cv is Circle c)
            {
                return c.Radius * Math.PI * 2;
            }
            // The general case is the distance at EndParam minus the distance at StartParam.
            double ds = cv.GetDistanceAtParameter(cv.StartParam);
            return cv.GetDistanceAtParameter(cv.EndParam) - ds;
        }

    }
    /// <summary>
    /// Drag preview for a set of entities. Each sample stores the cursor point in DragPoint, and
    /// WorldDraw redraws every entity shifted by DragPoint − origin. The entities should therefore
    /// be built around the origin.
    /// </summary>
    public class InsertTableJig : DrawJig
    {
        public Point3d DragPoint;
        JigPromptPointOptions moptions;
        public Table JigTable;
        public DBObjectCollection jigdbs;
        System.Random rand = new System.Random();
        public InsertTableJig(JigPromptPointOptions options, DBObjectCollection dbs)
        {
            moptions = options;
            jigdbs = dbs;
        }
        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
        {
            Autodesk.AutoCAD.GraphicsInterface.WorldGeometry geo = draw.Geometry;
            if (geo != null)
            {
                // The pushed displacement only affects the preview drawing; the entities
                // themselves are never moved. The Pop keeps the transform from leaking into later
                // drawing.
                geo.PushModelTransform(Matrix3d.Displacement(DragPoint - Point3d.Origin));
                // Every item in jigdbs is cast to Entity.
                foreach (Entity item in jigdbs)
                {
                    geo.Draw(item);
                }
                geo.PopModelTransform();
            }

            return true;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            // Any non-OK result from the point prompt cancels the drag. Otherwise the point is
            // stored and OK is returned on every sample.
            PromptPointResult pr = prompts.AcquirePoint(moptions);
            if (pr.Status != PromptStatus.OK)
            {
                return SamplerStatus.Cancel;
            }
            else
            {
                DragPoint = pr.Value;
                return SamplerStatus.OK;
            }
        }
    }
}
