/*
 * Extension helpers for AutoCAD curves that sample polylines into point lists, fillet two curves
 * with an arc, split curves at points, extend curves to meet each other, and query intersections.
 * Fillet finds the arc centre with FirstIntersects on offset curves, trims with BreakByPoints, and
 * calls AddRegApp before it writes XData under that name. BreakInSets clones a set, closes tiny
 * gaps with the collection TryExtend, then splits every curve at its crossings with the others.
 * DividePts turns a Polyline2d into a lightweight Polyline through a temporary database entry that
 * Delete removes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;

namespace JALDALIX
{
    internal static class Curves
    {
        /// <summary>
        /// Keeps straight segments as their end vertices and samples arc segments (nonzero bulge)
        /// at a spacing of min(mind, segment length / number); e.g. arc length 2, mind 0.1, number
        /// 10 gives spacing min(0.1, 0.2) = 0.1, so points at about 0.1 to 1.9 and then the vertex.
        /// Returns null when fewer than two points result, which includes any curve that is neither
        /// Polyline nor Polyline2d.
        /// </summary>
        public static Point3dCollection DividePts(this Curve input, double mind = 0.1, double number = 10)
        {
            Point3dCollection pC = new Point3dCollection();
            Polyline pl = input as Polyline;
            if (pl != null)  //Polyline
            {
                int num = pl.NumberOfVertices;
                pC.Add(pl.GetPoint3dAt(0));
                // param starts at the start parameter; each lightweight polyline segment spans one
                // parameter unit, so param + 1 is the next vertex.
                double param = pl.GetParameterAtDistance(0);
                if (num > 1)
                {
                    for (int i = 1; i < num; i++)
                    {
                        // The bulge stored at vertex i-1 describes the segment from vertex i-1 to
                        // vertex i.
                        if (pl.GetBulgeAt(i - 1) == 0)
                        {
                            pC.Add(pl.GetPoint3dAt(i));
                        }
                        else
                        {
                            double sdis = pl.GetDistanceAtParameter(param);
                            double dis = pl.GetDistanceAtParameter(param + 1) - pl.GetDistanceAtParameter(param);
                            double dismind = Math.Min(mind, dis / number);
                            // Starting at dismind and stopping below dis keeps both end vertices
                            // out of the loop; the far vertex is added explicitly after it.
                            for (double len = dismind; len < dis; len += dismind)
                            {
                                pC.Add(pl.GetPointAtDist(sdis + len));
                            }
                            pC.Add(pl.GetPoint3dAt(i));
                        }
                        param += 1;
                    }
                    // The closing segment runs from the last vertex back to vertex 0; param
                    // already equals num - 1 here.
                    if (pl.Closed)
                    {
                        if (pl.GetBulgeAt(num - 1) == 0)
                        {
                            pC.Add(pl.GetPoint3dAt(0));
                        }
                        else//计算弧线平均距离值，然后按距离值划分
                        {
                            double sdis = pl.GetDistanceAtParameter(param);
                            double dis = pl.GetDistanceAtParameter(param + 1) - pl.GetDistanceAtParameter(param);
                            double dismind = Math.Min(mind, dis / number);
                            for (double len = dismind; len < dis; len += dismind)
                            {
                                pC.Add(pl.GetPointAtDist(sdis + len));
                            }
                            pC.Add(pl.GetPoint3dAt(0));
                        }
                    }
                }
            }
            else if (input is Polyline2d)
            {
                var plyline = new Polyline();
                var id = ObjectId.Null;
                // Working on a clone leaves the caller's Polyline2d unchanged by the conversion.
                var polyl = (input as Polyline2d).Clone() as Polyline2d;
                // The clone is put in the database for ConvertFrom and deleted again after it.
                if (polyl.ObjectId == ObjectId.Null)
                {
                    id = polyl.ToDatabase();
                }
                plyline.ConvertFrom(polyl, false);
                // If the clone already had an id, id stays Null and Delete does nothing.
                id.Delete();
                // Recurses on the converted lightweight polyline, so the Polyline branch produces
                // the result.
                return plyline.DividePts(mind, number);
            }
            if (pC.Count < 2)
            {
                return null;
            }
            else
            {
                return pC;
            }
        }

        /// <summary>
        /// Opens the object for write even if already erased and erases it; any exception is
        /// swallowed and the transaction is still committed. A null id is ignored.
        /// </summary>
        public static void Delete(this ObjectId id)
        {
            if (id != ObjectId.Null)
            {
                using (Transaction tran = id.Database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        DBObject dobj = tran.GetObject(id, OpenMode.ForWrite,false,true);
                        dobj.Erase(true);
                    }
                    catch { }
                    tran.Commit();
                }         
            }
        }

        /// <summary>
        /// 对两条直线进行线性倒角，设置半径，该成可能因为参数导致无法倒角
        /// </summary>
        /// <param name="pt">焊接点</param>
        /// <param name="dobj1">线段1</param>
        /// <param name="dobj2">线段2</param>
        /// <param name="radius">半径</param>
        /// <param name="newobj1">c处得到线段1</param>
        /// <param name="newobj2">c处得到线段2</param>
        /// <returns></returns>
        public static Arc Fillet(this Point3d pt, DBObject dobj1, DBObject dobj2, double radius,ref DBObject newobj1,ref DBObject newobj2, bool trim = true)
        {
            var line1 = dobj1 as Curve;
            var line2 = dobj2 as Curve;
            if (line1 == null || line2 == null) return null;

            // The fillet centre is where both curves, offset by radius, intersect. The sign pairs
            // (+,+), (-,+), (+,-), (-,-) are tried in that order as vector runs from -1 to 2; if
            // none meets, null is returned.
            double vector1 = 1;
            double vector2 = 1;
            int vector = -1; //offset方向问题，分四个方位进行，确保c点存在
            DBObjectCollection dbs1;
            DBObjectCollection dbs2;
            object obj;
            while (true)
            {
                dbs1 = line1.GetOffsetCurves(vector1 * radius);
                dbs2 = line2.GetOffsetCurves(vector2 * radius);
                // The reverse call is tried when the first order returns nothing.
                obj = dbs1[0].FirstIntersects(dbs2[0], Intersect.OnBothOperands);
                if (obj == null)
                {
                    obj = dbs2[0].FirstIntersects(dbs1[0], Intersect.OnBothOperands);
                }
                // Only the intersection point is needed, so the offset curves are disposed right
                // away.
                foreach (DBObject o in dbs1) o.Dispose();
                foreach (DBObject o in dbs2) o.Dispose();
                if (obj != null)
                {
                    break;
                }

                vector += 1;
                switch (vector)
                {
                    case 0:
                        vector1 = -1;
                        vector2 = 1;
                        break;
                    case 1:
                        vector1 = 1;
                        vector2 = -1;
                        break;
                    case 2:
                        vector1 = -1;
                        vector2 = -1;
                        break;
                    default:
                        return null;
                }
            }
            Point3d pc = (Point3d)obj;  //偏移后的交点
            // The tangent points are the closest points on the original curves to the centre: pi
            // on line1 and pj on line2.
            Point3d pi = line1.GetClosestPointTo(pc, false);
            Point3d pj = line2.GetClosestPointTo(pc, false);
            double angle_1 = pc.Angle2d(pi);
            double angle_2 = pc.Angle2d(pj);

            // Arc runs counterclockwise from start to end angle. When that gives more than half a
            // circle the angles are swapped to take the minor arc; e.g. angle_1 = 0 and angle_2 =
            // 3π/2 give a three-quarter arc, and swapping yields the quarter arc from 3π/2 to 0.
            Arc arc = new Arc(pc, radius, angle_1, angle_2);
            if (arc.Length > Math.PI * radius)
            {
                arc.StartAngle = angle_2;
                arc.EndAngle = angle_1;
            }
            // Each curve is split at its tangent point, and the first piece whose distance to pt
            // is at least 0.0001 is kept, which is the part away from the corner. XData is copied
            // from the source object. If no piece qualifies, the ref output keeps its incoming
            // value.
            if (trim)
            {
                var cut1 = new Point3dCollection();
                cut1.Add(pi);
                foreach (Curve ccv in line1.BreakByPoints(cut1))  //打断
                {
                    if (ccv.MinDist(pt, false) < 0.0001) continue;
                    newobj1 = ccv;
                    newobj1.XData = dobj1.XData;
                    break;
                }

                Point3dCollection cut2 = new Point3dCollection();
                cut2.Add(pj);
                foreach (Curve ccv in line2.BreakByPoints(cut2))  //打断
                {
                    if (ccv.MinDist(pt, false) < 0.0001) continue;
                    newobj2 = ccv;
                    newobj2.XData = dobj2.XData;
                    break;
                }
            }
            // The application name has to be registered before XData that names it can be
            // assigned.
            AddRegApp("MIVELIA.JALDALIX", HostApplicationServices.WorkingDatabase);
            // The weld point pt is stored as an XData coordinate. The arc is not added to any
            // database; the caller owns it.
            arc.XData = new ResultBuffer(new TypedValue[]{
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, "MIVELIA.JALDALIX"),
                    new TypedValue((int)DxfCode.ExtendedDataXCoordinate, pt)   //将焊接点写入XData
            });

            return arc;
        }

        /// <summary>
        /// 添加RegApp
        /// </summary>
        /// <param name="appname">RegApp名称</param>
        /// <param name="db">数据库</param>
        public static void AddRegApp(string appname, Database db = null)
        {
            // A null db means the working database; the record is created only when the name is
            // not yet present.
            using (Transaction trans = (db ?? HostApplicationServices.WorkingDatabase).TransactionManager.StartTransaction())
            {
                var reappTbl = trans.GetObject((db ?? HostApplicationServices.WorkingDatabase).RegAppTableId, OpenMode.ForRead) as RegAppTable;
                if (!reappTbl.Has(appname))
                {
                    reappTbl.UpgradeOpen();
                    var newReapp = new RegAppTableRecord();
                    newReapp.Name = appname;
                    reappTbl.Add(newReapp);
                    trans.AddNewlyCreatedDBObject(newReapp, true);
                }
                trans.Commit();
            }
        }

        #region BreakByPoints打断线
        /// <summary>
        /// Both overloads forward to the IEnumerable version.
        /// </summary>
        public static DBObjectCollection BreakByPoints(this Curve cv, params Point3d[] pts)
        {
            return cv.BreakByPoints(pts.ToList());
        }

        public static DBObjectCollection BreakByPoints(this Curve cv, Point3dCollection pts)
        {
            return cv.BreakByPoints(pts.OfType<Point3d>());
        }

        /// <summary>
        /// Projects each point onto the curve and skips it when it lies more than 1e-5 off the
        /// curve or within 1e-5 of either end. Parameters that are exactly equal are kept once.
        /// With no usable point the collection holds cv itself rather than a copy; otherwise it
        /// holds the split pieces carrying cv's XData.
        /// </summary>
        public static DBObjectCollection BreakByPoints(this Curve cv, IEnumerable<Point3d> pts)
        {      
            DBObjectCollection ents = new DBObjectCollection();
            Point3dCollection ptsFloat = new Point3dCollection();
            if(cv == null) return ents;

            var resbuf = cv.XData;
            DoubleCollection dc = new DoubleCollection();
            foreach (Point3d pt in pts)
            {
                Point3d ppt = Point3d.Origin;
                double param = 0;
                // A failing point is swallowed, so it is simply skipped and the rest are still
                // processed.
                try
                {
                    ppt = cv.GetClosestPointTo(pt, false); //获取距离最近的线上的点
                    ppt = cv.GetClosestPointTo(ppt, false);   //GetClosestPointTo函数有BUG，多次转换才能得到正确的数据

                    if (ppt.DistanceTo(pt) > 1e-05 ||
                        ppt.DistanceTo(cv.EndPoint) < 1e-05 ||
                       ppt.DistanceTo(cv.StartPoint) < 1e-05)
                    {
                        continue;
                    }

                    param = cv.GetParameterAtPoint(ppt);
                    if (!dc.Contains(param))
                    {
                        dc.Add(param);
                        ptsFloat.Add(pt);
                    }
                }

                catch (System.Exception) { }
            }

            if (dc.Count == 0)
            {
                ents.Add(cv);
                return ents;
            }


            // Exchange sort into ascending order, the order in which the split parameters are
            // passed to GetSplitCurves.
            if (dc.Count > 1)
            {
                //排序
                for (int i = 0; i < dc.Count - 1; i++)
                {
                    for (int j = i + 1; j < dc.Count; j++)
                    {
                        if (dc[i] > dc[j])
                        {
                            var t = dc[i];
                            dc[i] = dc[j];
                            dc[j] = t;
                        }
                    }
                }
            }

            try
            {
                foreach (DBObject dbo in cv.GetSplitCurves(dc))
                {
                    var e = dbo as Entity;
                    if (e == null) continue;
                    e.XData = resbuf;
                    ents.Add(e);
                }
            }
            catch (System.Exception)
            {
                // If splitting throws, the result is a single unsplit copy of the curve.
                ents.Add(cv.Clone() as DBObject);
            }
            return ents;
        }
        #endregion BreakByPoints打断线

        #region 求两条线段的夹角
        /// <summary>
        /// 求两点形成的线段[pt1,pt2]构成的线段与X轴正方向的夹角
        /// </summary>
        /// <param name="pt1"></param>
        /// <param name="pt2"></param>
        /// <returns></returns>
        public static double Angle2d(this Point3d pt1, Point3d pt2)
        {
            // Only X and Y are used; Vector2d.Angle measures from the positive X axis in [0, 2π),
            // e.g. (0,0) to (0,1) gives π/2.
            var v = new Vector2d(pt2.X - pt1.X, pt2.Y - pt1.Y);
            return v.Angle;
        }
        #endregion 求两条线段的夹角

        #region IntersectWith自交
        /// <summary>
        /// 与某图元自交
        /// </summary>
        /// <returns></returns>
        public static Point3dCollection IntersectWith<T>(this T db1, T db2, Intersect itype = Intersect.OnBothOperands) where T : DBObject
        {
            // Returns an empty collection, never null, when either argument is not an Entity.
            Point3dCollection pts = new Point3dCollection();
            Entity ent0 = db1 as Entity;
            if (ent0 != null)
            {
                Entity ent1 = db2 as Entity;
                if (ent1 != null)
                {
                    ent0.IntersectWith(ent1, itype, pts, IntPtr.Zero, IntPtr.Zero);
                }
            }
            return pts;
        }

        public static Point3d? FirstIntersects(this DBObject db1, DBObject db2, Intersect itype = Intersect.OnBothOperands)
        {
            Point3dCollection pts = db1.IntersectWith(db2, itype);
            if (pts != null && pts.Count > 0)
            {
                // For extend modes with several hits, picks the point nearest the unextended
                // geometry of the curve being extended (db1 for ExtendThis, db2 for
                // ExtendArgument), i.e. the hit needing the least extension. On ties the earlier
                // point wins. Other modes return the first point.
                if (itype == Intersect.ExtendThis || itype == Intersect.ExtendArgument)
                {
                    Curve ocurve = (itype == Intersect.ExtendThis ? db1 : db2) as Curve;
                    if (ocurve != null)
                    {
                        Point3d pt = pts[0];
                        double dis = pt.DistanceTo(ocurve.GetClosestPointTo(pt, false));
                        foreach (Point3d item in pts)
                        {
                            if (item.DistanceTo(ocurve.GetClosestPointTo(item, false)) < dis)
                            {
                                pt = item;
                                dis = pt.DistanceTo(ocurve.GetClosestPointTo(pt, false));
                            }
                        }
                        return pt;
                    }
                }
                
                return pts[0];
            }
            return null;
        }
        #endregion IntersectWith自交

        #region TryExtend 单线段延伸
        public static void TryExtend(this Curve cv, Curve thatcv)
        {
            // Intersections of the other curve with cv extended. A Line with two or more hits
            // becomes the segment between the first two; other curves are extended toward each of
            // them. Fewer than two hits leave cv unchanged.
            Point3dCollection pts = cv.IntersectWith(thatcv, Intersect.ExtendThis);
            if (pts.Count >= 2)
            {
                Line line = cv as Line;
                if (line != null)
                {
                    line.StartPoint = pts[0];
                    line.EndPoint = pts[1];
                }
                else
                {
                    cv.TryExtend(pts[0]);
                    cv.TryExtend(pts[1]);
                }
            }
        }

        public static void TryExtend(this Curve cv, Point3d p)
        {
            try
            {
                // Extends from the start when p is closer to the start, otherwise from the end; a
                // failed extension is ignored.
                cv.Extend(p.DistanceTo(cv.StartPoint) < p.DistanceTo(cv.EndPoint), p);
            }
            catch { }
        }
        #endregion TryExtend 单线段延伸

        #region BreakInSets相交线组打断 + 单图元TryExtend + 集合版块打断延伸

        /// <summary>
        /// Works on clones, so the input objects are never modified, and it expects every item to
        /// be a Curve. Each clone is split at its crossings with the other clones plus any values
        /// lying on it within 1e-8; curves with no split points are cloned again into the result.
        /// </summary>
        public static DBObjectCollection BreakInSets(this DBObjectCollection dbs0, params Point3d[] values)
        {
            DBObjectCollection dbs = new DBObjectCollection();
            DBObjectCollection dbscopy = dbs0.Clone();
            try
            {
                // Closes gaps up to 0.0001 first so ends that nearly touch register as
                // intersections.
                dbscopy.TryExtend(0.0001);
            }
            catch { }
            foreach (Curve mcurve in dbscopy)  //需要打断的线图元
            {
                Point3dCollection pts = mcurve.IntersectWith(dbscopy, Autodesk.AutoCAD.DatabaseServices.Intersect.OnBothOperands);
                if (values != null && values.Length > 0)
                {
                    foreach (Point3d pt in values)
                    {
                        if (mcurve.MinDist(pt, false) < 1e-08)
                        {
                            pts.Add(pt);
                        }
                    }
                }

                if (pts.Count == 0)
                {
                    dbs.Add(mcurve.Clone() as DBObject);
                }
                else
                {
                    foreach (var item in mcurve.BreakByPoints(pts))
                    {
                        dbs.Add(item);
                    }
                }
            }
            return dbs;
        }

        /// <summary>
        /// Curves whose Length() does not exceed max are left out. For each ordered pair, cv0 is
        /// extended to a point on its extension when the gap lies between 1e-10 and max; e.g. with
        /// max 0.0001, an end 0.00005 short of another line is extended, while one 0.001 short is
        /// left alone.
        /// </summary>
        public static void TryExtend(this DBObjectCollection dbs0, double max)
        {
            double eps = max;
            DBObjectCollection dbs = new DBObjectCollection();
            foreach (Curve cv in dbs0)
            {
                if (cv.Length() > eps)
                {
                    dbs.Add(cv);
                }
            }
            foreach (Curve cv0 in dbs)  //延伸线求交点
            {
                foreach (Curve cv1 in dbs)  //延伸出的交点与线求交点
                {
                    if (cv1 == cv0) continue;
                    foreach (Point3d pt in cv0.IntersectWith(cv1, Intersect.ExtendThis))
                    {
                        double min = cv0.MinDist(pt, false);
                        // A point off an end is nearest to that endpoint, so its distance to start
                        // or end matches min. Points beside the curve's interior fail both tests
                        // and are skipped.
                        if (!Eq(cv0.StartPoint.Dist2d(pt), min, eps) && !Eq(cv0.EndPoint.Dist2d(pt), min, eps)) continue;
                        if (min > 1e-10 && min < eps)
                        {
                            cv0.TryExtend(pt);
                        }
                    }
                }
            }
        }
        #endregion BreakInSets相交线组打断

        #region BreakByPoints自交打断,二维JIG版块打断线
        public static double Dist2d(this Point3d pt, Point3d pt2)
        {
            // Compares planar distance only, ignoring Z on both points.
            return pt.NoZ().DistanceTo(pt2.NoZ());
        }

        public static Point3d NoZ(this Point3d p)
        {
            return new Point3d(p.X, p.Y, 0);
        }

        /// <summary>
        /// Both bounds are open: a value exactly epsilon away does not count as equal.
        /// </summary>
        public static bool Eq(this double a, double value, double epsilon = 0.1)
        {
            // E.g. Eq(1.05, 1) is true and Eq(1.2, 1) is false with the default epsilon 0.1.
            return a > value - epsilon && a < value + epsilon;
        }

        public static DBObjectCollection Clone(this DBObjectCollection dbs)
        {
            DBObjectCollection newdbs = new DBObjectCollection();
            foreach (DBObject item in dbs)
            {
                // The clones are not in any database; the caller is responsible for them.
                newdbs.Add(item.Clone() as DBObject);
            }
            return newdbs;
        }

        /// <summary>
        /// 线与集合中其余线自交
        /// </summary>
        /// <returns></returns>
        public static Point3dCollection IntersectWith(this Entity e, DBObjectCollection dbs, Intersect its)
        {
            // Skips only the same object reference and concatenates hits with all other entities,
            // keeping duplicates; a non-Entity item in dbs makes the foreach cast throw.
            Point3dCollection pts = new Point3dCollection();
            foreach (Entity ent in dbs)
            {
                if (ent == e) continue;
                Point3dCollection tmp = e.IntersectWith(ent, its);
                if (tmp != null && tmp.Count > 0)
                {
                    foreach (Point3d p in tmp)
                    {
                        pts.Add(p);
                    }
                }
            }
            return pts;
        }
        #endregion BreakByPoints自交打断，二维JIG版块打断线
    }
}
