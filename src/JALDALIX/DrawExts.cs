/*
 * Extension helpers for AutoCAD drawings, built around DrawCurve. DrawCurve splits a base curve
 * where two crossing curves meet it and builds an edge offset by Kc. It then fillets both crossing
 * curves into the base curve, closes the outline into a polyline, and hatches, dimensions and
 * labels it. The splitting helpers (BreakByTwoCurves, BreakByTwoPoints) and the distance pickers
 * (Near, Far and their Extent forms) choose which pieces to keep. Explode and TryCombine turn the
 * kept Lines and Arcs into a closed boundary. Each ToDatabase and NewHatch call opens and commits
 * its own transaction on the working database and appends to the current space, so the objects
 * they return are closed afterwards and have to be reopened by ObjectId before they are edited.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using lorlaVik;
using System;
using System.Collections.Generic;
using System.Linq;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using PolylineSegmentType = Autodesk.AutoCAD.DatabaseServices.PolylineSegmentType;
namespace JALDALIX
{
    internal static class DrawExts
    {
        /// <summary>
        /// Returns true only when a hatch was created. On every early exit it writes the crossing
        /// curves, and any pieces built so far, to the drawing and returns false. DrawNew affects
        /// only the first exit.
        /// </summary>
        public static Boolean DrawCurve(this Curve cv0, Curve _c1, Curve _c2, Boolean DrawNew = true)
        {
            Editor e = Application.DocumentManager.MdiActiveDocument.Editor;
            // Both application names are registered before any XData is attached below, because
            // AutoCAD rejects XData whose application name is not registered in the database.
            Curves.AddRegApp("MIVELIA.JALDALIX", Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase);
            Curves.AddRegApp("MIVELIA.JALDALIX.TXT", Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase);
            // Settings are read on every call and clamped to a floor. For example, a stored Size
            // of 0 becomes 0.01 and a stored Kc of 0.5 becomes 1. The defaults are 1 for Size and
            // 10 for the rest.
            double SIZE = Math.Max(0.01, Regs.Get<double>("MIVELIA\\Road\\JALDALIX", "Size", 1, RegTFType.YesNo));     //size chữ
            double B = Math.Max(1, Regs.Get<double>("MIVELIA\\Road\\JALDALIX", "B", 10, RegTFType.YesNo));
            double Kc = Math.Max(1, Regs.Get<double>("MIVELIA\\Road\\JALDALIX", "Kc", 10, RegTFType.YesNo));         //Mở rộng
            double R1 = Math.Max(0.1, Regs.Get<double>("MIVELIA\\Road\\JALDALIX", "R1", 10, RegTFType.YesNo));       //Bán kính fillet
            double R2 = Math.Max(0.1, Regs.Get<double>("MIVELIA\\Road\\JALDALIX", "R2", 10, RegTFType.YesNo));
            double ScaleHatch = Math.Max(0.1, Regs.Get<double>("MIVELIA\\Road\\JALDALIX", "Hatchsc", 10, RegTFType.YesNo));
            Boolean rl = false;
            // Anything other than exactly three pieces (before, between and after the crossings)
            // aborts. BreakByTwoCurves returns an empty list when either crossing is not found.
            List<Curve> curves0 = BreakByTwoCurves(cv0, _c1, _c2);
            if (curves0.Count != 3)
            {
                if (DrawNew) { _c1.ToDatabase(); _c2.ToDatabase(); }
                return rl;
            }
            // ix is the index of the middle piece in every three-piece list below.
            int ix = 1;
            Curve cvmid = curves0[ix];
            // p1t is the end of the middle piece that lies earlier along cv0. For example, if the
            // middle piece's start maps to parameter 7 on cv0 and its end to 3, p1t is its
            // EndPoint. p2t is the other end.
            Point3d p1t = cv0.GetParameterAtPoint(cv0.GetClosestPointTo(cvmid.StartPoint, false)) > cv0.GetParameterAtPoint(cv0.GetClosestPointTo(cvmid.EndPoint, false)) ? cvmid.EndPoint  : cvmid.StartPoint;
            Point3d p2t = p1t.Far(cvmid.EndPoint, cvmid.StartPoint);
            // cv1 is whichever crossing curve lies nearest p1t, and cv2 whichever lies nearest
            // p2t, so the pair follows the direction of cv0 whatever order the arguments came in.
            Curve cv1 = p1t.Near(_c1, _c2);
            Curve cv2 = p2t.Near(_c1, _c2);
            // The endpoint of cv1 farther from the midpoint between p1t and p2t picks which
            // offset, +Kc or -Kc, is used. That offset is split by cv1 and cv2, and its middle
            // piece becomes the outer edge f1cv.
            List<Curve> curves1 = BreakByTwoCurves(p1t.MidPointTo(p2t).Far(cv1.StartPoint, cv1.EndPoint).Near(cv0.GetFirstOffsetCurve(Kc), cv0.GetFirstOffsetCurve(-Kc)), cv1, cv2);
            if (curves1.Count != 3)
            {
                cv1.ToDatabase(); cv2.ToDatabase();
                return rl;
            }
            Curve f1cv = curves1[ix];
            // The method continues only when both middle pieces are longer than 1 drawing unit.
            if (cvmid != null && cvmid.Length() > 1 && f1cv != null && f1cv.Length() > 1)
            {
                double value = 0;
                // GetStation returns a text and sets value through ref; both go into the XData of
                // the label and of the hatch.
                string station = cvmid.MidPoint().GetStation(ref value);
                // todbs holds the current pieces of the outline. Each time a curve is replaced,
                // the old one is removed from it and the new one added, so the later combine sees
                // only live pieces.
                List<Entity> todbs = new List<Entity>() { cv1, cv2, f1cv };
                // p_extend1 is the end of f1cv nearer cv1 (measured with extension allowed);
                // p_extend2 is the end nearer cv2.
                Point3d p_extend1 = f1cv.StartPoint.MinDist(cv1, true) < f1cv.EndPoint.MinDist(cv1, true) ? f1cv.StartPoint : f1cv.EndPoint;
                Point3d p_extend2 = p_extend1.Far(f1cv.StartPoint, f1cv.EndPoint);

                //Extend cv1, cv2
                cv1.TryExtend(p1t);
                cv2.TryExtend(p2t);

                //fillet
                Curve ncv1 = p1t.Near(curves0[ix - 1], curves0[ix + 1]);
                Curve ncv2 = p2t.Near(curves0[ix - 1], curves0[ix + 1]);

                // Only the B outputs of Curves.Fillet are read below. When one is non-null it
                // replaces cv1 or cv2 in the outline.
                DBObject trim1A = null, trim1B = null, trim2A = null, trim2B = null;
                Arc ncv1fillet = Curves.Fillet(p1t, ncv1, cv1, R1, ref trim1A, ref trim1B, true);
                Arc ncv2fillet = Curves.Fillet(p2t, ncv2, cv2, R2, ref trim2A, ref trim2B, true);
                // If either fillet fails, the collected pieces are written without a hatch and
                // false is returned. A fillet that did succeed is still written.
                if (ncv1fillet == null || ncv2fillet == null)
                {
                    todbs.ToDatabase();
                    if (ncv1fillet != null) ncv1fillet.ToDatabase();
                    if (ncv2fillet != null) ncv2fillet.ToDatabase();
                    return rl;
                }

                todbs.Add(ncv1fillet);
                todbs.Add(ncv2fillet);

                Curve cv1X = null, cv2X = null;
                if (trim1B != null)
                {
                    todbs.Remove(cv1);
                    cv1 = trim1B as Curve;
                    todbs.Add(cv1);
                }

                if (trim2B != null)
                {
                    todbs.Remove(cv2);
                    cv2 = trim2B as Curve;
                    todbs.Add(cv2);
                }

                // When the outer edge ends on cv1 (within 0.00001), cv1 is split there. The piece
                // nearer the fillet's midpoint stays in the outline, and the far piece is written
                // on its own with cv1's properties and kept as cv1X for dimensioning.
                if (p_extend1.MinDist(cv1, false) < 0.00001)
                {
                    AcDb.DBObjectCollection ncv1breakp = cv1.BreakByPoints(p_extend1);
                    if (ncv1breakp.Count > 1)
                    {
                        todbs.Remove(cv1);
                        cv1 = ncv1fillet.MidPoint().NearExtent(false, ncv1breakp.OfType<Curve>().ToArray());
                        cv1X = ncv1fillet.MidPoint().FarExtent(false, ncv1breakp.OfType<Curve>().ToArray());
                        cv1X.SetPropertiesFrom(cv1);
                        cv1X.ToDatabase();
                        todbs.Add(cv1);
                    }
                }
                else
                {
                    // Otherwise f1cv and the fillet arc are both extended to their intersection.
                    // The arc is split there when that point is more than 0.1 from the arc's
                    // start. cv1 then leaves the outline and is written separately, so the outline
                    // closes through the arc.
                    Point3d? IPc1_cv1 = f1cv.FirstIntersects(ncv1fillet, Intersect.ExtendThis);
                    if (IPc1_cv1 != null)
                    {
                        f1cv.TryExtend(IPc1_cv1.Value);
                        ncv1fillet.TryExtend(IPc1_cv1.Value);
                        if (ncv1fillet.StartPoint.Dist2d(IPc1_cv1.Value) > 0.1)
                        {
                            AcDb.DBObjectCollection ncv1breakp = ncv1fillet.BreakByPoints(IPc1_cv1.Value);
                            if (ncv1breakp.Count > 1)
                            {
                                todbs.Remove(ncv1fillet);
                                // The arc piece nearer p1t stays as the fillet in the outline; the
                                // other piece is written with cv1's properties.
                                ncv1fillet = p1t.Near(ncv1breakp.OfType<Arc>().ToArray());
                                Arc ncv1fillet2 = p1t.Far(ncv1breakp.OfType<Arc>().ToArray());
                                ncv1fillet2.SetPropertiesFrom(cv1);
                                ncv1fillet2.ToDatabase();
                                todbs.Add(ncv1fillet);
                            }
                        }
                        todbs.Remove(cv1);
                        cv1.ToDatabase();
                    }
                }

                // This mirrors the cv1 branch for the cv2 side, using p_extend2, the second fillet
                // and cv2X.
                if (p_extend2.MinDist(cv2, false) < 0.00001)
                {
                    AcDb.DBObjectCollection ncv2breakp = cv2.BreakByPoints(p_extend2);
                    if (ncv2breakp.Count > 1)
                    {
                        todbs.Remove(cv2);
                        cv2 = ncv2fillet.MidPoint().NearExtent(false, ncv2breakp.OfType<Curve>().ToArray());
                        cv2X = ncv2fillet.MidPoint().FarExtent(false, ncv2breakp.OfType<Curve>().ToArray());
                        cv2X.SetPropertiesFrom(cv2);
                        cv2X.ToDatabase();
                        todbs.Add(cv2);
                    }
                }
                else
                {
                    Point3d? IPc1_cv2 = f1cv.FirstIntersects(ncv2fillet, Intersect.ExtendThis);
                    if (IPc1_cv2 != null)
                    {
                        f1cv.TryExtend(IPc1_cv2.Value);
                        ncv2fillet.TryExtend(IPc1_cv2.Value);
                        if (ncv2fillet.StartPoint.Dist2d(IPc1_cv2.Value) > 0.1)
                        {
                            AcDb.DBObjectCollection ncv2breakp = ncv2fillet.BreakByPoints(IPc1_cv2.Value);
                            if (ncv2breakp.Count > 1)
                            {
                                todbs.Remove(ncv2fillet);
                                ncv2fillet = p2t.NearExtent(false, ncv2breakp.OfType<Arc>().ToArray());
                                Arc ncv2fillet2 = p2t.FarExtent(false, ncv2breakp.OfType<Arc>().ToArray());
                                ncv2fillet2.SetPropertiesFrom(cv2);
                                ncv2fillet2.ToDatabase();
                                todbs.Add(ncv2fillet);
                            }
                        }
                        todbs.Remove(cv2);
                        cv2.ToDatabase();
                    }
                }

                //Find break point
                Point3d p0 = cv1.MidPoint().Far(ncv1fillet.StartPoint, ncv1fillet.EndPoint);
                // p0 and p3 are the fillet ends farther from the midpoints of cv1 and cv2, which
                // the code takes as where each fillet meets cv0. Splitting cv0 between them gives
                // the base side of the outline.
                Point3d p3 = cv2.MidPoint().Far(ncv2fillet.StartPoint, ncv2fillet.EndPoint);
                List<Curve> cv4 = cv0.BreakByTwoPoints(p0, p3);
                // If cv0 does not split into three pieces here, no hatch is made and the method
                // returns false.
                if (cv4.Count == 3)
                {
                    cvmid = cv4[ix];
                    todbs.Add(cvmid);
                    // Where the gap between a fillet end and the new middle piece exceeds 0.00001,
                    // a bridging Line is added so the chain can close.
                    if (p0.Dist2d(p0.Near(cvmid.StartPoint, cvmid.EndPoint)) > 0.00001)
                        todbs.Add(new Line(p0, p0.Near(cvmid.StartPoint, cvmid.EndPoint)));
                    if (p3.Dist2d(p3.Near(cvmid.StartPoint, cvmid.EndPoint)) > 0.00001)
                        todbs.Add(new Line(p3, p3.Near(cvmid.StartPoint, cvmid.EndPoint)));

                    //Draw Hatch
                    Hatch newHatch = null;
                    double area = 0;
                    // This is the default label position, halfway between the midpoints of the two
                    // long edges. It is replaced by the centre of the boundary's bounding box when
                    // the area exceeds 1.
                    Point3d pt1 = f1cv.MidPoint().MidPointTo(cvmid.MidPoint());

                    try
                    {
                        // All pieces are exploded to Lines and Arcs, chained within 0.00001, and
                        // open chains are dropped. The largest-area closed polyline becomes the
                        // boundary. If nothing closes, boundary is null, the next access throws,
                        // and the catch writes all pieces without a hatch.
                        Curve boundary = todbs.Explode().ToCollection().TryCombine(false, 0.00001).OfType<Curve>().OrderBy(x => -x.Area).FirstOrDefault();
                        if (boundary is Polyline spl) { spl.Closed = true; }

                        area = boundary.Area;
                        if (area > 1)
                        {
                            if (boundary.Bounds.HasValue) pt1 = boundary.Bounds.Value.MinPoint.MidPointTo(boundary.Bounds.Value.MaxPoint);
                        }

                        boundary.SetLayer("MIVELIA.JALDALIX.LINE");
                        // The boundary is written first because NewHatch needs its ObjectId as the
                        // hatch's single outer loop, with pattern ANSI31, colour 9 and the user's
                        // scale.
                        newHatch = boundary.ToDatabase().NewHatch("ANSI31", 9, ScaleHatch);
                    }
                    catch (Exception ex)
                    {
                        e.WriteMessage("\nCannot combine: " + ex);
                        todbs.ToDatabase();
                    }

                    // One transaction covers the dimensions, the label and the hatch XData. Each
                    // ToDatabase inside it opens its own nested transaction.
                    using (Transaction myT = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                    {
                        if (cvmid != null && f1cv != null)
                        {
                            // The direction starts as the chord of f1cv and is replaced by the
                            // tangent at its start when the derivative can be taken. The dimension
                            // then runs from a point SIZE along f1cv to its projection onto cvmid,
                            // measuring the width between the two edges.
                            Vector3d vt = f1cv.StartPoint.GetVectorTo(f1cv.EndPoint).GetNormal();
                            try { vt = f1cv.GetFirstDerivative(f1cv.StartPoint).GetNormal(); }
                            catch { }
                            Point3d pt0t = f1cv.StartPoint + vt * SIZE;
                            Point3d pt1t = cvmid.GetClosestPointTo(pt0t, true);
                            RotatedDimension rot = new RotatedDimension(pt0t.Angle2d(pt1t), pt0t, pt1t, pt0t + vt * SIZE, "", ObjectId.Null);
                            rot.SetLayer("MIVELIA.JALDALIX.DIM");
                            rot.ToDatabase();
                        }
                        if (ncv1fillet != null)
                        {
                            // The leader length is 5 × SIZE, and the "<>" in the text is replaced
                            // by AutoCAD with the measured radius.
                            RadialDimension rot = new RadialDimension(ncv1fillet.Center, ncv1fillet.MidPoint(), 5 * SIZE, "R=<>", ObjectId.Null);
                            rot.SetLayer("MIVELIA.JALDALIX.DIM");
                            rot.ToDatabase();
                        }
                        if (ncv2fillet != null)
                        {
                            RadialDimension rot = new RadialDimension(ncv2fillet.Center, ncv2fillet.MidPoint(), 5 * SIZE, "R=<>", ObjectId.Null);
                            rot.SetLayer("MIVELIA.JALDALIX.DIM");
                            rot.ToDatabase();
                        }

                        // A crossing curve that was not split stands in as its own outer piece.
                        cv1X = cv1X == null ? cv1 : cv1X;
                        cv2X = cv2X == null ? cv2 : cv2X;
                        if (f1cv != null)
                        {
                            Point3d ptt1 = f1cv.StartPoint; Point3d ptt2 = f1cv.EndPoint;
                            // The dimension measures f1cv end to end. It is offset by SIZE toward
                            // the inside of cv1, from cv1's end nearest p1t toward cv1's midpoint.
                            Vector3d dimDir = p1t.Near(cv1.StartPoint, cv1.EndPoint).GetVectorTo(cv1.MidPoint()).GetNormal();
                            RotatedDimension rot = new RotatedDimension(ptt1.Angle2d(ptt2), ptt1, ptt2, ptt1 + dimDir * SIZE, "", ObjectId.Null);
                            rot.SetLayer("MIVELIA.JALDALIX.DIM");
                            rot.ToDatabase();
                        }
                        else if (cv1X != null && cv2X != null)
                        {
                            Point3d p1t1 = p1t.Near(cv1X.StartPoint, cv1X.EndPoint);
                            Point3d p2t1 = cv2X.GetClosestPointTo(p1t1, true);
                            Vector3d dimDir = p1t1.GetVectorTo(cv1X.MidPoint()).GetNormal();

                            // With a tolerance of 1, this checks whether the projected point falls
                            // within cv2X's end-to-end span. If it does not, the roles are swapped
                            // and the dimension is measured from cv2X's end nearest p2t onto cv1X
                            // instead.
                            if (!p2t1.Inside(cv2X.StartPoint, cv2X.EndPoint, 1))
                            {
                                p1t1 = p2t.Near(cv2X.StartPoint, cv2X.EndPoint);
                                p2t1 = cv1X.GetClosestPointTo(p1t1, true);
                                dimDir = p1t1.GetVectorTo(cv2X.MidPoint()).GetNormal();
                            }

                            RotatedDimension rot = new RotatedDimension(p1t1.Angle2d(p2t1), p1t1, p2t1, p1t1 + dimDir * SIZE, "", ObjectId.Null);
                            rot.SetLayer("MIVELIA.JALDALIX.DIM");
                            rot.ToDatabase();
                        }

                        if (area > 1)
                        {
                            DBText text = new DBText();
                            text.SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);
                            // In this custom format, "S=" and "m2" are copied as literal text. For
                            // example, an area of 12.5 prints as "S=12.50m2".
                            text.TextString = area.ToString("S=0.00m2");
                            text.Height = SIZE;
                            text.SetLayer("MIVELIA.JALDALIX.TEXT");
                            text.VerticalMode = TextVerticalMode.TextVerticalMid;
                            text.HorizontalMode = TextHorizontalMode.TextCenter;
                            text.AlignmentPoint = pt1;
                            text.AdjustAlignment(HostApplicationServices.WorkingDatabase);
                            // The label's XData records the base-curve midpoint, the station text
                            // and value, and the settings Kc, B, R1 and R2 under the TXT
                            // application name. B is read from settings and stored only here.
                            text.XData = new ResultBuffer(
                                new TypedValue(Convert.ToInt32(DxfCode.ExtendedDataRegAppName), "MIVELIA.JALDALIX.TXT"),
                                new TypedValue(Convert.ToInt32(DxfCode.ExtendedDataXCoordinate), cvmid.MidPoint()),
                                new TypedValue(Convert.ToInt32(DxfCode.ExtendedDataAsciiString), station),
                                new TypedValue(Convert.ToInt32(DxfCode.ExtendedDataReal), value),
                                new TypedValue(Convert.ToInt32(DxfCode.ExtendedDataReal), Kc),
                                new TypedValue(Convert.ToInt32(DxfCode.ExtendedDataReal), B),
                                new TypedValue(Convert.ToInt32(DxfCode.ExtendedDataReal), R1),
                                new TypedValue(Convert.ToInt32(DxfCode.ExtendedDataReal), R2)
                                );
                            text.ToDatabase();
                        }

                        try
                        {
                            if (newHatch != null)
                            {
                                // NewHatch committed its own transaction, so the hatch is reopened
                                // ForWrite here, with forceOpenOnLockedLayer set, before its XData
                                // is set. The hatch's own Area is stored.
                                newHatch = myT.GetObject(newHatch.ObjectId, OpenMode.ForWrite, false, true) as Hatch;
                                newHatch.XData = new ResultBuffer(
                                        new TypedValue(Convert.ToInt32(DxfCode.ExtendedDataRegAppName), "MIVELIA.JALDALIX"),
                                        new TypedValue(Convert.ToInt32(DxfCode.ExtendedDataXCoordinate), cvmid.MidPoint()),
                                        new TypedValue(Convert.ToInt32(DxfCode.ExtendedDataAsciiString), station),
                                        new TypedValue(Convert.ToInt32(DxfCode.ExtendedDataReal), value),
                                        new TypedValue(Convert.ToInt32(DxfCode.ExtendedDataReal), newHatch.Area)
                                    );
                            }
                        }
                        catch (Exception ex)
                        { e.WriteMessage("\nHatch calculate: " + ex); }

                        myT.Commit();
                    }

                    // The result reports only whether a hatch object exists, not whether its XData
                    // was written.
                    rl = newHatch != null;
                }
            }
            else
            {
                cv1.ToDatabase(); cv2.ToDatabase();
            }
            return rl;
        }
        /// <summary>
        /// Null entities and entities without bounds are dropped. Lines and Arcs pass through
        /// unchanged. Other entities are replaced by their exploded parts, or kept whole when
        /// exploding yields nothing or throws.
        /// </summary>
        public static List<Entity> Explode(this List<Entity> todbs)
        {
            List<Entity> kq = new List<Entity>();
            foreach (Entity c in todbs)
            {
                if (c != null && c.Bounds.HasValue)
                {
                    AcDb.DBObjectCollection c1 = new AcDb.DBObjectCollection();
                    try
                    {
                        if (c is Arc || c is Line) { kq.Add(c); continue; }
                        c.Explode(c1);

                        if (c1.Count > 0)
                        {
                            foreach (Entity i in c1) kq.Add(i);
                        }
                        else kq.Add(c);
                    }
                    catch { kq.Add(c); }
                }
            }
            return kq;
        }
        /// <summary>
        /// Unlike Explode, a thrown exception here adds nothing, not even c0 itself.
        /// </summary>
        public static void AddExploded(this List<Entity> todbs, Curve c0)
        {
            AcDb.DBObjectCollection c1 = new AcDb.DBObjectCollection();
            try
            {
                c0.Explode(c1);

                if (c1.Count > 0)
                {
                    foreach (Entity i in c1) todbs.Add(i);
                }
                else todbs.Add(c0);
            }
            catch { }
        }

        /// <summary>
        /// Tests that ext lies on segment p1–p2 by comparing the two distances' sum with the
        /// segment length, using checkvalue as tolerance. For p1 (0,0), p2 (10,0) and ext (5,1),
        /// the sum is about 10.198 against 10.
        /// </summary>
        public static Boolean Inside(this Point3d ext, Point3d p1, Point3d p2, double checkvalue = 0.000001)
        {
            return Curves.Eq(ext.DistanceTo(p1) + ext.DistanceTo(p2), p1.DistanceTo(p2), checkvalue);
        }

        /// <summary>
        /// A rotation strictly between 0.501π and 1.501π is turned by half a turn, and true is
        /// returned. The test uses the original angle, and the new rotation can exceed 2π: for
        /// example, π becomes 2π.
        /// </summary>
        public static bool ToNorth(this DBText atr)
        {
            double angle1 = atr.Rotation;
            if (angle1 > Math.PI * 0.501 && angle1 < Math.PI * 1.501) { atr.Rotation += Math.PI; }
            return angle1 > Math.PI * 0.501 && angle1 < Math.PI * 1.501;
        }

        /// <summary>
        /// The angle is given in degrees and converted to radians, so 45 becomes π/4. Associative
        /// is set and the loop appended only after the hatch is in the database, since
        /// associativity links to database-resident boundary objects. The returned hatch is closed
        /// once this method ends.
        /// </summary>
        public static Hatch NewHatch(this ObjectId i, string pattern, int color, double scale = 1.0, double angle = 0)
        {
            Hatch newHatch = new Hatch();
            Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
            using (Transaction tr2 = db.TransactionManager.StartTransaction())
            {
                var btr = (BlockTableRecord)tr2.GetObject(db.CurrentSpaceId, OpenMode.ForWrite, false, true);

                newHatch.SetHatchPattern(HatchPatternType.PreDefined, pattern);
                newHatch.ColorIndex = color;
                newHatch.PatternScale = scale;
                newHatch.PatternAngle = angle * Math.PI / 180;
                btr.AppendEntity(newHatch);
                tr2.AddNewlyCreatedDBObject(newHatch, true);

                newHatch.Associative = true;

                newHatch.HatchStyle = HatchStyle.Outer;

                // Recompute the hatch data based on boundaries
                newHatch.AppendLoop(HatchLoopTypes.External, new ObjectIdCollection() { i });
                newHatch.EvaluateHatch(true);

                newHatch.SetLayer("MIVELIA.VDN.HATCH");
                tr2.Commit();
            }

            return newHatch;
        }

        /// <summary>
        /// Null items are skipped; the rest are added in enumeration order.
        /// </summary>
        public static DBObjectCollection ToCollection<T>(this IEnumerable<T> cvs)
            where T : DBObject
        {
            DBObjectCollection rs = new DBObjectCollection();
            foreach (var cv in cvs)
            {
                if (cv != null) rs.Add(cv);
            }
            return rs;
        }

        /// <summary>
        /// c1 and c2 are intersected with cv0 using Intersect.ExtendThis, and cv0 is broken at both
        /// points. The list is empty if either intersection is missing.
        /// </summary>
        public static List<Curve> BreakByTwoCurves(this Curve cv0, Curve c1, Curve c2)
        {
            List<Curve> cvs = new List<Curve>();

            var p1t = c1.FirstIntersects(cv0, Intersect.ExtendThis); var p2t = c2.FirstIntersects(cv0, Intersect.ExtendThis);
            if (p1t != null && p2t != null)
            {
                cvs = cv0.BreakByTwoPoints(p1t.Value, p2t.Value);
            }
            return cvs;
        }

        /// <summary>
        /// The result is either [before, between, after] along cv0 or an empty list. The pieces are
        /// sorted by the cv0 parameter of their midpoints. The middle piece is the first one
        /// passing within 1 unit of the point on cv0 nearest the midpoint between p1 and p2, and it
        /// must have a neighbour on each side. A split at an end of cv0 leaves only two pieces and
        /// therefore an empty result.
        /// </summary>
        public static List<Curve> BreakByTwoPoints(this Curve cv0, Point3d p1, Point3d p2)
        {
            List<Curve> cvs = new List<Curve>();
            DBObjectCollection breakt = cv0.BreakByPoints(new Point3dCollection() { p1, p2 });
            if (breakt.Count > 2)
            {
                List<Curve> breakt2 = breakt.OfType<Curve>().OrderBy(x => cv0.GetParameterAtPoint(cv0.GetClosestPointTo(x.MidPoint(), false))).ToList();
                Point3d ptmid = cv0.GetClosestPointTo(p1.MidPointTo(p2), false);

                int kmid = breakt2.IndexOf(breakt2.FirstOrDefault(x => x.GetClosestPointTo(ptmid, false).Dist2d(ptmid) < 1));

                if (kmid > 0 && kmid < (breakt2.Count - 1))
                {
                    cvs.Add(breakt2[kmid - 1]);
                    cvs.Add(breakt2[kmid]);
                    cvs.Add(breakt2[kmid + 1]);
                }
            }

            return cvs;
        }

        /// <summary>
        /// Non-entities and entities that already have an ObjectId are skipped, so passing the same
        /// list twice does not append anything twice. A failure on one item is ignored and the rest
        /// continue. An empty list starts no transaction.
        /// </summary>
        public static ObjectIdCollection ToDatabase<T>(this List<T> dbs)
            where T : DBObject
        {
            ObjectIdCollection ids = new ObjectIdCollection();
            if (dbs.Count == 0) return ids;
            Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
            using (Transaction tr2 = db.TransactionManager.StartTransaction())
            {
                var btr = (BlockTableRecord)tr2.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (T v in dbs)
                {
                    Entity vt = v as Entity;
                    try
                    {
                        if (vt == null || vt.ObjectId != ObjectId.Null) continue;

                        ids.Add(btr.AppendEntity(vt));
                        
                        tr2.AddNewlyCreatedDBObject(vt, true);
                    }
                    catch { }
                }
                tr2.Commit();
            }
            return ids;
        }

        /// <summary>
        /// Interpolates along p1→p2. For p1 (0,0) and p2 (10,0), a param of 0.2 gives (2,0), and a
        /// param above 1 extrapolates beyond p2.
        /// </summary>
        public static Point3d MidPointTo(this Point3d p1, Point3d p2, double param = 0.5)
        {
            return p1 + param * p1.GetVectorTo(p2);
        }

        /// <summary>
        /// Unlike MidPointTo, param is a distance, not a fraction. For p1 (0,0), p2 (10,0) and
        /// param 3, the result is (3,0).
        /// </summary>
        public static Point3d Polar(this Point3d p1, Point3d p2, double param)
        {
            return p1 + param * p1.GetVectorTo(p2).GetNormal();
        }

        /// <summary>
        /// Null curves and curves of length 0.1 or less are ignored. The curve with the smallest
        /// MinDist wins; null is returned if none qualifies. OrderBy is stable, so a tie goes to
        /// the earlier argument.
        /// </summary>
        public static T Near<T>(this Point3d p1, params T[] cvs)
            where T : Curve
        {
            return cvs.Where(x => x != null && x.Length() > 0.1).OrderBy(x => x.MinDist(p1, false)).FirstOrDefault();
        }

        /// <summary>
        /// This is the same as Near, except the ext flag is passed through to MinDist.
        /// </summary>
        public static T NearExtent<T>(this Point3d p1, bool ext, params T[] cvs)
         where T : Curve
        {
            return cvs.Where(x => x != null && x.Length() > 0.1).OrderBy(x => x.MinDist(p1, ext)).FirstOrDefault();
        }

        /// <summary>
        /// Returns the curve with the largest MinDist. On ties LastOrDefault picks the later
        /// argument, so Near and Far can return the same curve when all distances are equal.
        /// </summary>
        public static T Far<T>(this Point3d p1, params T[] cvs)
            where T : Curve
        {
            return cvs.Where(x => x != null && x.Length() > 0.1).OrderBy(x => x.MinDist(p1, false)).LastOrDefault();
        }

        public static T FarExtent<T>(this Point3d p1, bool ext, params T[] cvs)
         where T : Curve
        {
            return cvs.Where(x => x != null && x.Length() > 0.1).OrderBy(x => x.MinDist(p1, ext)).LastOrDefault();
        }

        /// <summary>
        /// Points are ranked by 2D distance. On a tie the earlier argument wins here and the later
        /// one in Far. An empty array gives the default Point3d (origin).
        /// </summary>
        public static Point3d Near(this Point3d p1, params Point3d[] cvs)
        {
            return cvs.OrderBy(x => x.Dist2d(p1)).FirstOrDefault();
        }

        public static Point3d Far(this Point3d p1, params Point3d[] cvs)
        {
            return cvs.OrderBy(x => x.Dist2d(p1)).LastOrDefault();
        }

        /// <summary>
        /// A null input, a non-entity, or a failed append all return ObjectId.Null. The transaction
        /// is committed in every case.
        /// </summary>
        public static ObjectId ToDatabase(this DBObject o)
        {
            if (o == null) return ObjectId.Null;
            ObjectId id = ObjectId.Null;
            Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
            using (Transaction tr2 = db.TransactionManager.StartTransaction())
            {
                var btr = tr2.GetObject(db.CurrentSpaceId, OpenMode.ForWrite, false, true) as BlockTableRecord;

                if (o is Entity vt)
                {
                    try
                    {
                        id = btr.AppendEntity(vt);
                        tr2.AddNewlyCreatedDBObject(vt, true);
                    }
                    catch { }
                }

                tr2.Commit();
            }
            return id;
        }

            /// <summary>
        /// Nối các Line/Arc đầu-cuối (sai số tol) thành polyline; chuỗi khép kín được đóng.
        /// </summary>
        public static DBObjectCollection TryCombine(this DBObjectCollection curves, bool keepOpen, double tol)
        {
            var res = new DBObjectCollection();
            // Only Lines and Arcs are chained; every other curve is dropped.
            var left = curves.OfType<Curve>().Where(c => c is Line || c is Arc).ToList();
            while (left.Count > 0)
            {
                var pl = new Polyline();
                Curve c = left[0]; left.RemoveAt(0);
                Point3d end = c.EndPoint;
                // The seed curve supplies the first vertex at its start, carrying its own bulge.
                pl.AddVertexAt(0, new Point2d(c.StartPoint.X, c.StartPoint.Y), Bulge(c, false), 0, 0);
                while (true)
                {
                    // The chain grows greedily from the current end by taking the first remaining
                    // piece that touches it at either end within tol.
                    var nx = left.FirstOrDefault(x => x.StartPoint.Dist2d(end) <= tol || x.EndPoint.Dist2d(end) <= tol);
                    if (nx == null) break;
                    left.Remove(nx);
                    // A piece matched by its EndPoint is traversed backwards, so its bulge is
                    // negated and its StartPoint becomes the new end.
                    bool rev = nx.StartPoint.Dist2d(end) > tol;
                    pl.AddVertexAt(pl.NumberOfVertices, new Point2d(end.X, end.Y), Bulge(nx, rev), 0, 0);
                    end = rev ? nx.StartPoint : nx.EndPoint;
                }
                // If the chain returns to its first vertex, the polyline is closed; otherwise a
                // final vertex is added at the open end.
                if (end.Dist2d(pl.GetPoint3dAt(0)) <= tol) pl.Closed = true;
                else pl.AddVertexAt(pl.NumberOfVertices, new Point2d(end.X, end.Y), 0, 0, 0);
                // Open chains are kept only when keepOpen is true.
                if (pl.Closed || keepOpen) res.Add(pl);
            }
            return res;
        }
        /// <summary>
        /// The bulge is the tangent of a quarter of the included angle, with its sign taken from
        /// the arc normal's Z. A quarter arc (π/2) gives about 0.414. The +2π modulo handles arcs
        /// that cross angle 0: for example, a start of 350° and an end of 10° gives 20°. Lines
        /// return 0.
        /// </summary>
        static double Bulge(Curve c, bool rev)
        {
            if (!(c is Arc a)) return 0;
            double b = Math.Tan(((a.EndAngle - a.StartAngle + 2 * Math.PI) % (2 * Math.PI)) / 4) * Math.Sign(a.Normal.Z);
            return rev ? -b : b;
        }

    }
}
