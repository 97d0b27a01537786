using System;
using System.Collections.Generic;
using System.Linq;
using ACApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ACDB = Autodesk.AutoCAD.DatabaseServices;
using ACGEO = Autodesk.AutoCAD.Geometry;

namespace lorlaVik.AutoCad
{
    /// <summary>
    /// Static point-geometry helpers. Members that read the UCS or open objects go through the
    /// active document or the working database.
    /// </summary>
    public static class Coords
    {
        // Convert a collection of points to an Extents3d object
        public static ACDB.Extents3d GetExtents3d(this IEnumerable<ACGEO.Point3d> pol)
        {
            // ToList walks the sequence once. The extents start at the first point, not at the
            // origin where a default Extents3d sits, and each point widens them.
            var pts = pol.ToList();
            var e3d = pts.Count > 0 ? new ACDB.Extents3d(pts[0], pts[0]) : new ACDB.Extents3d();
            pts.ForEach(x => e3d.AddPoint(x));
            return e3d;
        }


        // returns the left point of a line
        public static ACGEO.Point3d Left(this ACDB.Line ln)
        {
            // On equal X both Left and Right return EndPoint, so a vertical line gives the same
            // point from each.
            return ln.StartPoint.X < ln.EndPoint.X ? ln.StartPoint : ln.EndPoint;
        }

        // return the right point of a line
        public static ACGEO.Point3d Right(this ACDB.Line ln)
        {
            return ln.StartPoint.X > ln.EndPoint.X ? ln.StartPoint : ln.EndPoint;
        }

        // return the bottom point of a line
        public static ACGEO.Point3d Bottom(this ACDB.Line ln)
        {
            return Bottom(ln.StartPoint, ln.EndPoint);
        }

        // return the top point of a line
        public static ACGEO.Point3d Top(this ACDB.Line ln)
        {
            return Top(ln.StartPoint, ln.EndPoint);
        }
        //Returns the point with the biggest y value of a collection of points
        public static ACGEO.Point3d Top(params ACGEO.Point3d[] pts)
        {
            // OrderBy is stable, so on equal Y, Top returns the last tied point and Bottom the
            // first. An empty set throws from Last or First.
            return new List<ACGEO.Point3d>(pts).OrderBy(x => x.Y).Last();
        }
        //Returns the point with the smallest y value of a collection of points
        public static ACGEO.Point3d Bottom(params ACGEO.Point3d[] pts)
        {
            return new List<ACGEO.Point3d>(pts).OrderBy(x => x.Y).First();
        }

        //Rounds the values of a point3d object
        public static ACGEO.Point3d Round(this ACGEO.Point3d pt, int dec)
        {
            // Math.Round rounds half to even by default, so 2.5 with dec 0 gives 2. dec must be
            // between 0 and 15.
            return new ACGEO.Point3d(Math.Round(pt.X, dec), Math.Round(pt.Y, dec), Math.Round(pt.Z, dec));
        }

        //Create a point with the given x and z values and the y value of the given point
        public static ACGEO.Point3d MatchX(this ACGEO.Point3d pt, double x, double z = 0)
        {
            // Z is set from the argument, 0 by default, and is not kept from pt. MatchX(pt, pt1)
            // keeps Z.
            return new ACGEO.Point3d(x, pt.Y, z);
        }

        //Create a point with the given y and z values and the x value of the given point
        public static ACGEO.Point3d MatchY(this ACGEO.Point3d pt, double y, double z = 0)
        {
            return new ACGEO.Point3d(pt.X, y, z);
        }

        //Create a point with the given z value and the x and y values of the given point
        public static ACGEO.Point3d MatchZ(this ACGEO.Point3d pt, double z = 0)
        {
            return new ACGEO.Point3d(pt.X, pt.Y, z);
        }

        //Create a copy of the point with the x value of the second point
        public static ACGEO.Point3d MatchX(this ACGEO.Point3d pt, ACGEO.Point3d pt1)
        {
            return new ACGEO.Point3d(pt1.X, pt.Y, pt.Z);
        }

        //Create a copy of the point with the y value of the second point
        public static ACGEO.Point3d MatchY(this ACGEO.Point3d pt, ACGEO.Point3d pt1)
        {
            return new ACGEO.Point3d(pt.X, pt1.Y, pt.Z);
        }

        //Create a copy of the point with the z value of the second point
        public static ACGEO.Point3d MatchZ(this ACGEO.Point3d pt, ACGEO.Point3d pt1)
        {
            return new ACGEO.Point3d(pt.X, pt.Y, pt1.Z);
        }

        //Returns the right most point
        public static ACGEO.Point3d MaxX(params ACGEO.Point3d[] pts)
        {
            // An empty input returns default(Point3d), the origin, instead of throwing. On equal X
            // the first point in input order wins.
            return pts.OrderBy(x => -x.X).FirstOrDefault();
        }

        //Returns the right most point
        public static ACGEO.Point3d MaxX(this IEnumerable<ACGEO.Point3d> pts)
        {
            return pts.OrderBy(x => -x.X).FirstOrDefault();
        }

        //Returns the lowest point
        public static ACGEO.Point3d LowerPoint(params ACGEO.Point3d[] pts)
        {
            // Same rule as MaxX: an empty input gives the origin, and ties go to the first point
            // in input order.
            return pts.OrderBy(x => x.Y).FirstOrDefault();
        }

        //Returns the lowest point
        public static ACGEO.Point3d LowerPoint(this IEnumerable<ACGEO.Point3d> pts)
        {
            return pts.OrderBy(x => x.Y).FirstOrDefault();
        }

        //Returns the point withe the biggest y value
        public static ACGEO.Point3d HigherPoint(params ACGEO.Point3d[] pts)
        {
            return pts.OrderBy(x => -x.Y).FirstOrDefault();
        }

        //Returns the point withe the biggest y value
        public static ACGEO.Point3d HigherPoint(this IEnumerable<ACGEO.Point3d> pts)
        {
            return pts.OrderBy(x => -x.Y).FirstOrDefault();
        }

        //Calculates the intersections of a circle and a line through two points
        public static ACGEO.Point3d[] Intersect(ACGEO.Point3d pt, double r, ACGEO.Point3d p1, ACGEO.Point3d p2)
        {
            var l = new ACGEO.Line3d(p1, p2);
            // The circle lies in the WCS XY plane around pt. Line3d is unbounded, so hits beyond
            // p1 and p2 are returned too.
            return new ACGEO.EllipticalArc3d(pt, ACGEO.Vector3d.XAxis, ACGEO.Vector3d.YAxis, r, r).IntersectWith(l);
        }

        //returns the angle of the x axis of the current UCS
        public static double Rot0()
        {
            // Returns the UCS X axis angle in radians, measured in the WCS XY plane. Needs an
            // active document.
            return ACApp.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis.AngleOnPlane(new ACGEO.Plane());
        }
        //returns the closest point of one point 1 or point 2
        public static ACGEO.Point3d Near1(this ACGEO.Point3d givenpt, ACGEO.Point3d p1, ACGEO.Point3d p2)
        {
            ACGEO.Point3d rt = p1;
            // The comparison is strict, so a tie returns p1; Far1 behaves the same way.
            if (p2.DistanceTo(givenpt) < p1.DistanceTo(givenpt))
            {
                rt = p2;
            }
            return rt;
        }

        //returns the farest point of one point 1 or point 2
        public static ACGEO.Point3d Far1(this ACGEO.Point3d givenpt, ACGEO.Point3d p1, ACGEO.Point3d p2)
        {
            ACGEO.Point3d rt = p1;
            if (p2.DistanceTo(givenpt) > p1.DistanceTo(givenpt))
            {
                rt = p2;
            }
            return rt;
        }

        //returns true if the points run clockwise
        public static bool IsClockwise(this ACGEO.Point3dCollection pts)
        {
            return IsClockwise(pts.OfType<ACGEO.Point3d>().ToList());
        }

        //returns true if the points run clockwise
        public static bool IsClockwise(this List<ACGEO.Point3d> pts)
        {
            // Fewer than two points has no orientation and counts as clockwise.
            if (pts.Count < 2) return true;
            double sum = 0.0;
            for (int i = 0; i < pts.Count - 1; i++)
            {
                // Subtracting twice the first Y shifts every Y by pts[0].Y. Over a closed loop
                // this leaves the sum unchanged and keeps the terms small far from the origin.
                // Each term is (x2 - x1)(y2 + y1), twice the signed area under that edge.
                sum += (pts[i + 1].X - pts[i].X) * (pts[i + 1].Y + pts[i].Y - 2 * pts[0].Y);
            }
            // This closing edge runs from the last point back to the first. When the list already
            // repeats its first point, the X difference is zero and so is the term.
            sum += (pts[0].X - pts[pts.Count - 1].X) * (pts[0].Y + pts[pts.Count - 1].Y - 2 * pts[0].Y);
            // A positive sum means clockwise with Y pointing up. Example: (0,0),(0,1),(1,1),(1,0)
            // gives 0 + 2 + 0 + 0 = 2, so true. The reverse order gives -2.
            return (sum > 0.0);
        }



        //returns true if the point is outside of the polyline
        public static bool Outside(this ACGEO.Point3d testPoint, ACGEO.Point3dCollection polygon)
        {
            return !testPoint.Inside(polygon);
        }
        //returns true if the point is outside of the polyline
        public static bool Outside(this ACGEO.Point3d testPoint, IEnumerable<ACGEO.Point3d> polygon)
        {
            return !testPoint.Inside(polygon);
        }

        //returns true if the point is inside of the polyline
        public static bool Inside(this ACGEO.Point3d testPoint, ACGEO.Point3dCollection polygon)
        {
            // Crossing-number test on X and Y only. A horizontal ray runs left from testPoint, and
            // each edge it crosses flips the result. j trails i, so the first edge joins the last
            // vertex to the first. A repeated closing point forms a zero-length edge that never
            // passes the test, so open and closed lists give the same answer. An empty polygon
            // returns false.
            bool result = false;
            int j = polygon.Count - 1;
            for (int i = 0; i < polygon.Count; i++)
            {
                // One end must be strictly below testPoint.Y and the other at or above it. A
                // vertex lying exactly on the ray is therefore counted for only one of its edges,
                // and horizontal edges never pass. This also keeps the denominator below non-zero.
                if (polygon[i].Y < testPoint.Y && polygon[j].Y >= testPoint.Y || polygon[j].Y < testPoint.Y && polygon[i].Y >= testPoint.Y)
                {
                    // This is the X where the edge meets the horizontal line through testPoint,
                    // and only crossings left of testPoint count. Example: square
                    // (0,0),(2,0),(2,2),(0,2) and point (1,1). The edges at x = 2 and x = 0
                    // straddle y = 1, only 0 < 1, so one flip and the point is inside. Points
                    // exactly on an edge can come out either way.
                    if (polygon[i].X + (testPoint.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) * (polygon[j].X - polygon[i].X) < testPoint.X)
                    {
                        result = !result;
                    }
                }
                j = i;
            }
            return result;
        }
        //returns true if the point is inside of the polyline
        public static bool Inside(this ACGEO.Point3d testPoint, IEnumerable<ACGEO.Point3d> polygon)
        {
            return testPoint.Inside(polygon.ToArray());
        }
        //returns true if the point is inside of the polyline
        public static bool Inside(this ACGEO.Point3d testPoint, params ACGEO.Point3d[] polygon)
        {
            // Same crossing-number rule as the Point3dCollection overload; keep the two in step.
            bool result = false;
            int j = polygon.Length - 1;
            for (int i = 0; i < polygon.Length; i++)
            {
                if (polygon[i].Y < testPoint.Y && polygon[j].Y >= testPoint.Y || polygon[j].Y < testPoint.Y && polygon[i].Y >= testPoint.Y)
                {
                    if (polygon[i].X + (testPoint.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) * (polygon[j].X - polygon[i].X) < testPoint.X)
                    {
                        result = !result;
                    }
                }
                j = i;
            }
            return result;
        }//returns true if the point is inside of the polyline
        /// <summary>
        /// Non-extension copy of the same test as Inside; keep it in step.
        /// </summary>
        public static bool InsideP(ACGEO.Point3d testPoint, ACGEO.Point3dCollection polygon)
        {
            bool result = false;
            int j = polygon.Count - 1;
            for (int i = 0; i < polygon.Count; i++)
            {
                if (polygon[i].Y < testPoint.Y && polygon[j].Y >= testPoint.Y || polygon[j].Y < testPoint.Y && polygon[i].Y >= testPoint.Y)
                {
                    if (polygon[i].X + (testPoint.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) * (polygon[j].X - polygon[i].X) < testPoint.X)
                    {
                        result = !result;
                    }
                }
                j = i;
            }
            return result;
        }

        //converts a point from WCS to UCS
        public static ACGEO.Point3d ToUCS(ACGEO.Point3d p)
        {
            // CurrentUserCoordinateSystem maps UCS to WCS, so its inverse maps WCS to UCS.
            return p.TransformBy(ACApp.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem.Inverse());
        }

        //converts a point from UCS to WCS
        public static ACGEO.Point3d ToWCS(ACGEO.Point3d p)
        {
            ACGEO.Matrix3d ucs = ACApp.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem;
            return p.TransformBy(ucs);
        }

        //converts polyline vertexes from WCS to UCS
        public static void ToUCS(ref ACGEO.Point3dCollection pts)
        {
            if (pts != null && pts.Count > 0)
            {
                for (int i = 0; i < pts.Count; i++)
                {
                    // Rewrites the given collection in place; a null or empty collection is left
                    // as is.
                    pts[i] = ToUCS(pts[i]);
                }
            }
        }

        //converts polyline vertexes from UCS to WCS
        public static void ToWCS(ref ACGEO.Point3dCollection pts)
        {
            if (pts != null && pts.Count > 0)
            {
                for (int i = 0; i < pts.Count; i++)
                {
                    pts[i] = ToWCS(pts[i]);
                }
            }
        }

        //Reverse the polyline vertexes
        public static ACGEO.Point3dCollection Reverse(ACGEO.Point3dCollection pts)
        {
            // For null or fewer than two points the same instance is returned, not a copy, so
            // changing the result changes the input.
            ACGEO.Point3dCollection rcol = pts;
            if (pts != null && pts.Count > 1)
            {
                rcol = new ACGEO.Point3dCollection();
                for (int i = pts.Count - 1; i >= 0; i--)
                {
                    rcol.Add(pts[i]);
                }
            }
            return rcol;
        }

        //Reverse the polyline vertexes
        public static void Reverse(ref ACGEO.Point3dCollection pts)
        {
            pts = Reverse(pts);
        }

        //Calculates the internal angle of a triple vertex
        public static double InternalAngle(this ACGEO.Point3d pt1, ACGEO.Point3d pcenter, ACGEO.Point3d pt2)
        {
            double ang1 = Angle2d(pcenter, pt1);
            double ang2 = Angle2d(pcenter, pt2);
            double fAngle = Math.Abs(ang1 - ang2);
            // Both angles lie in [0, 2π), so the difference is folded into 0..π. Example: 350° and
            // 10° differ by 340°, which is returned as 20°. The result is unsigned and ignores Z.
            if (fAngle > Math.PI)
                fAngle = 2.0 * Math.PI - fAngle;
            return fAngle;
        }


        //Returns the mid point between two points
        public static ACGEO.Point3d MidPoint(ACGEO.Point3d p1, ACGEO.Point3d p2)
        {
            // Z is always 0.
            return new ACGEO.Point3d(((p1.X + p2.X) * 0.5), ((p1.Y + p2.Y) * 0.5), 0);
        }
        //Returns the mid point of a line
        public static ACGEO.Point3d MidPoint(ACDB.Curve ln)
        {
            // This is the chord midpoint between start and end, not the point halfway along the
            // curve. A closed curve gives its start point.
            return MidPoint(ln.StartPoint, ln.EndPoint);
        }

        //Returns the mid point of a extension
        public static ACGEO.Point3d MidPoint(this ACDB.Extents3d ext)
        {
            return new ACGEO.Point3d(((ext.MaxPoint.X + ext.MinPoint.X) * 0.5), ((ext.MaxPoint.Y + ext.MinPoint.Y) * 0.5), 0);
        }


        //Returns the central point between the x and y of an entity
        public static ACGEO.Point3d CenterPoint(ACDB.ObjectId id)
        {
            ACGEO.Point3d rpt = ACGEO.Point3d.Origin;
            using (ACDB.Transaction tr = ACDB.HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                ACDB.DBObject o = tr.GetObject(id, ACDB.OpenMode.ForRead);
                rpt = CenterPoint(o);
                tr.Commit();
            }
            return rpt;
        }


        //Returns the central point between the x and y of an entity
        public static ACGEO.Point3d CenterPoint(ACDB.DBObject d)
        {
            // d must be an Entity whose Bounds has a value. The result lies on Z = 0.
            return MidPoint((d as ACDB.Entity).Bounds.Value);
        }


        //Returns a point based on a distance and an angle
        public static ACGEO.Point3d Polar(ACGEO.Point3d basepoint, double angle, double distance)
        {
            // The angle is in radians from the X axis, and the Z of basepoint is kept.
            return new ACGEO.Point3d(basepoint.X + distance * Math.Cos(angle), basepoint.Y + distance * Math.Sin(angle), basepoint.Z);
        }

        //Returns a point based on a distance and the angle of a line
        public static ACGEO.Point3d Polar(ACGEO.Point3d basepoint, ACGEO.Point3d pt1, ACGEO.Point3d pt2, double distance)
        {
            return Polar(basepoint, Angle2d(pt1, pt2), distance);
        }

        //Returns a point based on a distance and the angle of a line
        public static ACGEO.Point3d Polar(ACGEO.Point3d pt1, ACGEO.Point3d pt2, double distance)
        {
            // Moves from pt1 toward pt2. Example: (0,0), (3,4) and 5 give (3,4).
            return Polar(pt1, pt1, pt2, distance);
        }

        //Returns a vector base on the angle and distante
        public static ACGEO.Vector3d VectorPolar(double angle, double distance)
        {
            return new ACGEO.Vector3d(distance * Math.Cos(angle), distance * Math.Sin(angle), 0);
        }

        //Returns a vector base on the distante and the angle of a line
        public static ACGEO.Vector3d VectorPolar(ACGEO.Point3d pt1, ACGEO.Point3d pt2, double distance)
        {
            return VectorPolar(Angle2d(pt1, pt2), distance);
        }

        //Returns the angle of a line in 2d space
        public static double Angle2d(ACGEO.Point3d pt1, ACGEO.Point3d pt2)
        {
            // Z is ignored, and Vector2d.Angle lies in [0, 2π).
            ACGEO.Vector2d v = new ACGEO.Vector2d(pt2.X - pt1.X, pt2.Y - pt1.Y);
            return v.Angle;
        }

        //Returns the distance of a line in 2d space
        public static double Dist2d(ACGEO.Point3d pt1, ACGEO.Point3d pt2)
        {
            ACGEO.Vector2d v = new ACGEO.Vector2d(pt2.X - pt1.X, pt2.Y - pt1.Y);
            return v.Length;
        }

        //Converts a point3d to a point2d represented as a point3d with z = 0
        public static ACGEO.Point3d To2d(ACGEO.Point3d pt)
        {
            return new ACGEO.Point3d(pt.X, pt.Y, 0);
        }

        //Converts a point3dcollection to a point2dcollection
        public static ACGEO.Point2dCollection To2dCollection(ACGEO.Point3dCollection pts)
        {
            var rcol = new ACGEO.Point2dCollection();
            foreach (ACGEO.Point3d p in pts)
            {
                // Z is dropped.
                rcol.Add(new ACGEO.Point2d(p.X, p.Y));
            }
            return rcol;
        }
        //Returns the defining points of a given entity
        public static ACGEO.Point3dCollection Get(ACDB.ObjectId id)
        {
            // Point3d is a value type, so the returned points stay valid after the transaction
            // ends.
            var rcol = new ACGEO.Point3dCollection();
            using (ACDB.Transaction tr = ACDB.HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                ACDB.DBObject o = tr.GetObject(id, ACDB.OpenMode.ForRead);
                if (o != null)
                {
                    rcol = Coordinates(o);
                }
                tr.Commit();
            }
            return rcol;
        }
        //Returns the defining points of a given entity
        public static ACGEO.Point3dCollection Coordinates(this ACDB.DBObject obj)
        {

            // The UCS is read before the null check, so an active document is required even for a
            // null object.
            ACGEO.Matrix3d ucs = ACApp.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem;

            var rcol = new ACGEO.Point3dCollection();

            if (obj == null) return rcol;

            var pline = obj as ACDB.Polyline;
            if (pline != null)
            {
                int n = pline.NumberOfVertices;
                for (int i = 0; i < n; i++)
                {
                    ACGEO.Point3d pt = pline.GetPoint3dAt(i);
                    rcol.Add(pt);
                }
                // Closed outlines repeat the first vertex at the end, so n vertices yield n + 1
                // points. Inside and IsClockwise both accept that extra point.
                if (pline.Closed)
                {
                    rcol.Add(rcol[0]);
                }
            }

            else
            {
                var pl2 = obj as ACDB.Polyline2d;
                if (pl2 != null)
                {
                    // For a database-resident polyline, vertices are read through their ids in a
                    // nested transaction.
                    if (obj.ObjectId != ACDB.ObjectId.Null)
                    {
                        using (ACDB.Transaction tr = obj.ObjectId.Database.TransactionManager.StartTransaction())
                        {
                            foreach (ACDB.ObjectId v in pl2)
                            {
                                var vertex = tr.GetObject(v, ACDB.OpenMode.ForRead) as ACDB.Vertex2d;
                                if (vertex != null)
                                {
                                    rcol.Add(vertex.Position);
                                }
                            }
                            if (pl2.Closed)
                            {
                                rcol.Add(rcol[0]);
                            }
                            tr.Commit();
                        }
                    }

                    else
                    {
                        var poly = new ACDB.Polyline();
                        // For an object not in a database, a clone is converted to a lightweight
                        // polyline and read through the Polyline branch. The object passed in is
                        // left unchanged.
                        pl2 = pl2.Clone() as ACDB.Polyline2d;
                        ACDB.ObjectId oid = pl2.ToDatabase();
                        poly.ConvertFrom(pl2, false);
                        rcol = Coordinates(poly);
                        EDs.Delete(oid);
                    }
                }

                else
                {

                    var pl3 = obj as ACDB.Polyline3d;
                    if (pl3 != null)
                    {
                        if (obj.ObjectId != ACDB.ObjectId.Null)
                        {
                            using (ACDB.Transaction tr = obj.ObjectId.Database.TransactionManager.StartTransaction())
                            {
                                foreach (ACDB.ObjectId v in pl3)
                                {
                                    var vertex = (ACDB.PolylineVertex3d)tr.GetObject(v, ACDB.OpenMode.ForRead);
                                    if (vertex != null)
                                    {
                                        rcol.Add(vertex.Position);
                                    }
                                }
                                if (pl3.Closed)
                                {
                                    rcol.Add(rcol[0]);
                                }
                                tr.Commit();
                            }
                        }

                        else
                        {
                            var poly = new ACDB.Polyline();
                            pl3 = pl3.Clone() as ACDB.Polyline3d;
                            ACDB.ObjectId oid = pl3.ToDatabase();
                            poly.ConvertFrom(pl3, false);
                            rcol = Coordinates(poly);
                            EDs.Delete(oid);
                        }
                    }

                    else
                    {

                        var arc = obj as ACDB.Arc;
                        if (arc != null)
                        {
                            // Arcs give only their two end points, not points along the curve.
                            rcol.Add(arc.StartPoint);
                            rcol.Add(arc.EndPoint);
                        }

                        else
                        {
                            var ln = obj as ACDB.Line;
                            if (ln != null)
                            {
                                rcol.Add(ln.StartPoint);
                                rcol.Add(ln.EndPoint);
                            }

                            else
                            {
                                var cr = obj as ACDB.Circle;
                                if (cr != null)
                                {
                                    // Circles give their center only.
                                    rcol.Add(cr.Center);
                                }

                                else
                                {
                                    var blk = obj as ACDB.BlockReference;
                                    if (blk != null)
                                    {
                                        rcol.Add(blk.Position);
                                    }

                                    else
                                    {
                                        var pnt = obj as ACDB.DBPoint;
                                        if (pnt != null)
                                        {
                                            rcol.Add(pnt.Position);
                                        }

                                        else
                                        {
                                            var txt = obj as ACDB.DBText;
                                            if (txt != null)
                                            {
                                                rcol.Add(txt.BasePoint());
                                            }

                                            else
                                            {
                                                var mtx = obj as ACDB.MText;
                                                if (mtx != null)
                                                {
                                                    rcol.Add(mtx.Location);
                                                }

                                                else
                                                {
                                                    var spl = obj as ACDB.Spline;
                                                    if (spl != null)
                                                    {
                                                        // Only fit points are read, so a spline defined
                                                        // without fit points yields an empty collection.
                                                        for (int k = 0; k < spl.NumFitPoints; k++)
                                                        {
                                                            rcol.Add(spl.GetFitPointAt(k));
                                                        }
                                                    }

                                                    else
                                                    {
                                                        var rg = obj as ACDB.Region;
                                                        if (rg != null)
                                                        {
                                                            ACDB.DBObjectCollection ents = new ACDB.DBObjectCollection();
                                                            // Exploded boundary curves are read through this
                                                            // same method, then disposed. Points already collected
                                                            // are skipped, so shared corners appear once.
                                                            rg.Explode(ents);
                                                            foreach (ACDB.DBObject o in ents)
                                                            {
                                                                var c = o as ACDB.Curve;
                                                                if (c != null)
                                                                {
                                                                    foreach (ACGEO.Point3d p in c.Coordinates())
                                                                    {
                                                                        if (!rcol.Contains(p))
                                                                        {
                                                                            rcol.Add(p);
                                                                        }
                                                                    }
                                                                }
                                                                o.Dispose();
                                                            }
                                                        }

                                                        else
                                                        {
                                                            var mln = obj as ACDB.Mline;
                                                            if (mln != null)
                                                            {
                                                                for (int k = 0; k < mln.NumberOfVertices; k++)
                                                                {
                                                                    rcol.Add(mln.VertexAt(k));
                                                                }
                                                            }

                                                            else
                                                            {

                                                                var ent = obj as ACDB.Entity;
                                                                if (ent != null)
                                                                {
                                                                    // Any other entity gives its extents rectangle in
                                                                    // the UCS as five points, with the min corner
                                                                    // repeated at the end. The order is min, (minX,
                                                                    // maxY), max, (maxX, minY), which IsClockwise
                                                                    // reports as clockwise. The two built corners have Z
                                                                    // = 0.
                                                                    ACDB.Extents3d ext = ent.GeometricExtents;
                                                                    ext.TransformBy(ucs.Inverse());
                                                                    ACGEO.Point3d PT1 = ext.MinPoint;
                                                                    ACGEO.Point3d PT2 = ext.MaxPoint;
                                                                    rcol.Add(PT1);
                                                                    rcol.Add(new ACGEO.Point3d(PT1.X, PT2.Y, 0));
                                                                    rcol.Add(PT2);
                                                                    rcol.Add(new ACGEO.Point3d(PT2.X, PT1.Y, 0));
                                                                    rcol.Add(PT1);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return rcol;
        }

        //Modifies the given entity to match the given points
        public static void Set(this ACDB.DBObject obj, ACDB.Transaction tr, params ACGEO.Point3d[] pts)
        {
            Set(obj, new ACGEO.Point3dCollection(pts.ToArray()), tr);
        }

        //Modifies the given entity to match the given points
        public static void Set(this ACDB.DBObject obj, IEnumerable<ACGEO.Point3d> pts)
        {
            Set(obj, new ACGEO.Point3dCollection(pts.ToArray()));
        }

        //Modifies the given entity to match the given points
        public static void Set(this ACDB.DBObject obj, ACDB.Transaction tr, IEnumerable<ACGEO.Point3d> pts)
        {
            Set(obj, new ACGEO.Point3dCollection(pts.ToArray()), tr);
        }

        //Modifies the given entity to match the given points
        public static void Set(this ACDB.DBObject obj, ACGEO.Point3dCollection pts, ACDB.Transaction tr = null)
        {
            ACGEO.Matrix3d ucs = ACApp.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem;
            // Only database-resident objects are upgraded, and an AutoCAD runtime exception here
            // is ignored. If the upgrade fails, the object must already be open for write for the
            // edits below to succeed.
            try { if (obj.ObjectId != ACDB.ObjectId.Null) obj.UpgradeOpen(); } catch (Autodesk.AutoCAD.Runtime.Exception) { }
            var pline = obj as ACDB.Polyline;
            if (pline != null)
            {
                int n = pline.NumberOfVertices;
                for (int i = 0; i < Math.Min(n, pts.Count); i++)
                {
                    // Only X and Y are written, so the polyline keeps its own elevation. Existing
                    // vertices keep their bulges and widths.
                    pline.SetPointAt(i, new ACGEO.Point2d(pts[i].X, pts[i].Y));
                }
                if (n > pts.Count)
                {
                    for (int i = pts.Count; i < n; i++)
                    {
                        // Removal is always at index pts.Count because each removal shifts the
                        // later vertices down. Example: five vertices and three points removes
                        // index 3 twice.
                        pline.RemoveVertexAt(pts.Count);
                    }
                }
                else
                {
                    for (int i = n; i < pts.Count; i++)
                    {
                        // Added vertices are straight segments with zero start and end width.
                        pline.AddVertexAt(i, new ACGEO.Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                    }
                }

            }
            else
            {
                var pl2 = obj as ACDB.Polyline2d;
                if (pl2 != null)
                {
                    var vertexIds = new ACDB.ObjectIdCollection();
                    foreach (ACDB.ObjectId item in pl2)
                    {
                        vertexIds.Add(item);
                    }
                    for (int i = 0; i < Math.Min(vertexIds.Count, pts.Count); i++)
                    {
                        // The Polyline2d and Polyline3d branches need a non-null transaction. The
                        // last argument opens vertices on locked layers too.
                        var vertex = tr.GetObject(vertexIds[i], ACDB.OpenMode.ForWrite, false, true) as ACDB.Vertex2d;
                        vertex.Position = pts[i];
                    }
                    if (pts.Count > vertexIds.Count)
                    {
                        for (int i = vertexIds.Count; i < pts.Count; i++)
                        {
                            // A vertex belongs to its polyline alone, so it is appended there and
                            // not to the space.
                            var v = new ACDB.Vertex2d(pts[i], 0, 0, 0, 0 );
                            pl2.AppendVertex(v);
                            tr.AddNewlyCreatedDBObject(v, true);
                        }
                    }
                    else
                    {
                        for (int i = pts.Count; i < vertexIds.Count; i++)
                        {
                            var delVtx = tr.GetObject(vertexIds[i], ACDB.OpenMode.ForWrite, false, true) as ACDB.Vertex2d;
                            delVtx.Erase(true);
                        }
                    }
                }
                else
                {
                    var pl3 = obj as ACDB.Polyline3d;
                    if (pl3 != null)
                    {
                        var vertexIds = new ACDB.ObjectIdCollection();
                        foreach (ACDB.ObjectId item in pl3)
                        {
                            vertexIds.Add(item);
                        }
                        for (int i = 0; i < Math.Min(vertexIds.Count, pts.Count); i++)
                        {
                            var vertex = (ACDB.PolylineVertex3d)tr.GetObject(vertexIds[i], ACDB.OpenMode.ForWrite, false, true);
                            vertex.Position = pts[i];
                        }
                        if (vertexIds.Count > pts.Count)
                        {
                            for (int i = pts.Count; i < vertexIds.Count; i++)
                            {
                                var delVtx = (ACDB.PolylineVertex3d)tr.GetObject(vertexIds[i], ACDB.OpenMode.ForWrite, false, true);
                                delVtx.Erase(true);
                            }
                        }
                        else
                        {
                            for (int i = vertexIds.Count; i < pts.Count; i++)
                            {
                                var v = new ACDB.PolylineVertex3d(pts[i]);
                                pl3.AppendVertex(v);
                                tr.AddNewlyCreatedDBObject(v, true);
                            }
                        }

                    }
                    else
                    {

                        var ln = obj as ACDB.Line;
                        if (ln != null)
                        {
                            // A line needs at least two points; any beyond the second are ignored.
                            ln.StartPoint = pts[0];
                            ln.EndPoint = pts[1];
                        }
                        else
                        {
                            var cr = obj as ACDB.Circle;
                            if (cr != null)
                            {
                                // A circle is moved so that its centre, its one point in
                                // Coordinates, lies on the first point.
                                cr.Center = pts[0];
                            }
                            else
                            {

                                var ent = obj as ACDB.Entity;
                                if (ent != null)
                                {
                                    // Any other entity is moved whole so that its first point in
                                    // Coordinates (a block's position, a text's base point, the
                                    // min corner of the extents for types without their own)
                                    // lies on the first point.
                                    ent.TransformBy(ACGEO.Matrix3d.Displacement(pts[0] - Coordinates(ent)[0]));
                                }
                            }

                        }
                    }
                }
            }
        }

        //Returns the points of the given curve at each whole parameter value up to its end
        public static ACGEO.Point3dCollection GetOffsetVertexs(ACDB.Curve c)
        {
            ACGEO.Point3dCollection rcl = new ACGEO.Point3dCollection();
            double ss = c.GetParameterAtPoint(c.StartPoint);
            double el = c.GetParameterAtPoint(c.EndPoint);
            // Visits whole parameters from 0 up to the end parameter; for a polyline these are its
            // vertices. Example: four vertices, end parameter 3, points at 0, 1, 2 and 3.
            // Parameters the curve rejects are skipped by the catch.
            for (int i = 0; i <= el; i++)
            {
                try
                {
                    rcl.Add(c.GetPointAtParameter(i));
                }
                catch { }
            }
            return rcl;
        }

        //Removes the duplicates of a Point3dCollection
        public static ACGEO.Point3dCollection RemoveDuplicate(ACGEO.Point3dCollection inpts)
        {
            var rcol = new ACGEO.Point3dCollection();
            foreach (ACGEO.Point3d p in inpts)
            {
                // Only exact repeats are dropped; first occurrences keep their order.
                if (!rcol.Contains(p))
                {
                    rcol.Add(p);
                }
            }
            return rcol;
        }
        //Removes the duplicates of a Point3dCollection

        public static ACGEO.Point3dCollection RemoveDuplicate(this ACGEO.Point3dCollection inpts, int dec)
        {
            // Each Contains scans the whole list, so time grows with the square of the point
            // count.
            var rcol = new ACGEO.Point3dCollection();
            var rcol2 = new ACGEO.Point3dCollection();
            foreach (ACGEO.Point3d p in inpts)
            {
                // Rounded copies are compared, but the first original point is kept unrounded.
                // Example with dec 2: (1.001, 2, 0) and (1.004, 2, 0) both round to (1.00, 2, 0),
                // so only the first is kept, as it was. Points on either side of a rounding
                // boundary, such as 1.004 and 1.006, stay distinct.
                if (!rcol2.Contains(p.Round(dec)))
                {
                    rcol2.Add(p.Round(dec));
                    rcol.Add(p);
                }
            }
            return rcol;
        }

        //Merge a list of points to an already existing Point3dCollection removing any duplicate
        public static void AddRange(this ACGEO.Point3dCollection pts, ACGEO.Point3dCollection inpts)
        {
            if (inpts.Count > 0)
            {
                foreach (ACGEO.Point3d p in inpts)
                {
                    // Points are checked against pts including those added earlier in this loop.
                    // Duplicates already present in pts stay.
                    if (!pts.Contains(p))
                    {
                        pts.Add(p);
                    }
                }
            }
        }

        //Return the last poin of a collection
        public static ACGEO.Point3d Last(ACGEO.Point3dCollection pts)
        {
            // pts must not be empty.
            return pts[pts.Count - 1];
        }

        //Marker points built from the smallest double value
        public static ACGEO.Point3d Absolute = new ACGEO.Point3d(double.MinValue, double.MinValue, 0);
        /// <summary>
        /// double.MinValue is the most negative finite double, not the value nearest zero.
        /// </summary>
        public static ACGEO.Point3d AbsoluteX = new ACGEO.Point3d(double.MinValue, 0, 0);
        public static ACGEO.Point3d AbsoluteY = new ACGEO.Point3d(0, double.MinValue, 0);
    }
}
