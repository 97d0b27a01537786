/*
 * Changes the active document's view, erases database objects and regenerates the drawing. Zoom
 * fits a box given in world coordinates, or the drawing extents when both corners are the origin,
 * or recentres the view on a point. It builds a matrix from the view's direction, target and twist
 * and uses its inverse to convert the world box or point into display coordinates. It then writes
 * the new centre and size back with SetCurrentView. ZoomToHere uses the same matrix to move the
 * view centre to a world point without resizing. Delete erases one object in its own transaction.
 */
using lorlaVik;
using System;
using System.Xml.Serialization;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using lorlaVik.AutoCad;

namespace lorlaVik.AutoCad
{
    public static partial class EDs
    {
        /// <summary>
        /// Extents3d taşıyan acadda pek çok metodda kullanılan zoom metodu yardımcı
        /// </summary>
        /// <param name="e3d"></param>
        /// <param name="dFactor"> 1 zoom factor iken Extens sınırlarını sığdıran pencere, 2 iki kat daha geniş bir pencereyi ayarlar</param>
        public static void Zoom(this Extents3d e3d, double dFactor = 1.0)
        {
            // Passes the origin as the centre, so Zoom takes its corner-box path. An extents box
            // with both corners at the origin is treated as no box and zooms to the drawing
            // extents.
            Zoom(e3d.MinPoint, e3d.MaxPoint, new Point3d(), dFactor);
        }
        /// <summary>
        /// Verilen sınırlara veya merkez noktasına göre zoom yapar
        /// </summary>
        /// <param name="pMin"></param>
        /// <param name="pMax"></param>
        /// <param name="pCenter"></param>
        /// <param name="dFactor"></param>
        public static void Zoom(Point3d pMin, Point3d pMax, Point3d pCenter, double dFactor = 1.0)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database database = doc.Database;
            int cvport = System.Convert.ToInt32(Application.GetSystemVariable("CVPORT"));
            // Corners are replaced by the drawing extents only when both are exactly the origin; a
            // single origin corner is kept as given.
            if (database.TileMode)
            {
                if (pMin.Equals(new Point3d()))
                {

                    if (pMax.Equals(new Point3d()))
                    {
                        pMin = database.Extmin;
                        pMax = database.Extmax;
                    }
                }
            }
            else
            {
                // On a layout, CVPORT 1 is paper space itself, so the paper-space extents are
                // used; inside a floating viewport the model-space extents are used instead.
                if (cvport == 1)
                {
                    if (pMin.Equals(new Point3d()))
                    {
                        if (pMax.Equals(new Point3d()))
                        {
                            pMin = database.Pextmin;
                            pMax = database.Pextmax;
                        }
                    }

                }
                else
                {
                    if (pMin.Equals(new Point3d()))
                    {

                        if (pMax.Equals(new Point3d()))
                        {
                            pMin = database.Extmin;
                            pMax = database.Extmax;
                        }
                    }
                }
            }

            using (Transaction tr = database.TransactionManager.StartTransaction())
            {

                using (ViewTableRecord view = doc.Editor.GetCurrentView())
                {
                    Extents3d ext;
                    // This chain maps display coordinates to world: the plane of the view
                    // direction, then a move to the target, then a rotation by the negative twist.
                    // It is inverted below before use.
                    Matrix3d matWCS2DCS = Matrix3d.PlaneToWorld(view.ViewDirection);
                    //impliment the transformation WCS<->DCS
                    matWCS2DCS = Matrix3d.Displacement(view.Target - Point3d.Origin) * matWCS2DCS;
                    matWCS2DCS = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * matWCS2DCS;

                    // A centre other than the origin replaces the corners with a box the size of
                    // the current view around it. A centre exactly at the origin means the corners
                    // are fitted instead.
                    if (pCenter.DistanceTo(Point3d.Origin) != 0)
                    {
                        pMin = new Point3d(pCenter.X - (view.Width / 2), pCenter.Y - (view.Height / 2), 0);
                        pMax = new Point3d((view.Width / 2) + pCenter.X, (view.Height / 2) + pCenter.Y, 0);
                    }
                    double viewRatio;
                    double width;
                    double height;
                    Point2d oPt;
                    // pMax ve pMin noktaları line çizgisindeki en büyük ve en küçük noktaları bulmada kullanılıyor 
                    using (var oLine = new Line(pMin, pMax))
                    {
                        // A temporary line between the corners gives an axis-aligned box through
                        // its Bounds, so the corners may be passed in either order.
                        ext = new Extents3d(oLine.Bounds.Value.MinPoint, oLine.Bounds.Value.MaxPoint);
                    }
                    // görünümün genişlik / yükseklik oranı
                    viewRatio = view.Width / view.Height;

                    matWCS2DCS = matWCS2DCS.Inverse();
                    // From here ext is in display coordinates, so its width and height are what
                    // the view would show.
                    ext.TransformBy(matWCS2DCS);

                    if (pCenter.DistanceTo(Point3d.Origin) != 0)
                    {
                        width = view.Width;
                        height = view.Height;
                        // With factor 0 the centre is converted to display coordinates. With any
                        // other factor it is used as the view centre unchanged.
                        if (dFactor == 0)
                        {
                            pCenter = pCenter.TransformBy(matWCS2DCS);
                        }
                        oPt = new Point2d(pCenter.X, pCenter.Y);
                    }
                    else // if it is not a dynamic zoom
                    {
                        width = ext.MaxPoint.X - ext.MinPoint.X;
                        height = ext.MaxPoint.Y - ext.MinPoint.Y;
                        // The midpoint of the display-space box becomes the new view centre.
                        oPt = new Point2d((ext.MaxPoint.X + ext.MinPoint.X) * 0.5,
                                                 (ext.MaxPoint.Y + ext.MinPoint.Y) * 0.5);

                    }
                    // current view ratio
                    if (width > (height * viewRatio)) 
                        height = width / viewRatio;

                    // Factor 0 leaves the size alone, so only the centre moves. Factor 2 makes the
                    // window twice as wide and twice as high as the fit.
                    if (dFactor != 0)
                    {
                        view.Height = height * dFactor;
                        view.Width = width * dFactor;
                    }

                    ("pNewCentPt=" + oPt.ToString()).Princ();
                    view.CenterPoint = oPt;
                    // GetCurrentView hands back a record, so the edits only reach the display when
                    // it is passed to SetCurrentView.
                    doc.Editor.SetCurrentView(view);
                }
                tr.Commit();
            }
        }
        /// <summary>
        ///             Silmek için enine boyuna kullandığım şey
        ///             Object silmek için kullanmalı
        /// </summary>
        /// <param name="id"></param>
        public static void Delete(this ObjectId id)
        {

            // Null ids are skipped. The database comes from the id itself, so objects in drawings
            // other than the active one can be erased too.
            if (id != ObjectId.Null)
            {
                using (var tr = id.Database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // The object is opened with openErased false and forceOpenOnLockedLayer
                        // true, so objects on locked layers are erased as well. An already erased
                        // object makes GetObject throw.
                        DBObject dbo = tr.GetObject(id, OpenMode.ForWrite, false, true);
                        dbo.Erase(true);
                    }
                    catch
                    {
                    }
                    // Any exception from opening or erasing is swallowed and the transaction still
                    // commits, so the caller cannot tell whether the erase happened.
                    tr.Commit();
                }
            }
        }
        /// <summary>
        /// Aktif çizimi Regenerate eder
        /// </summary>
        public static void Regen()
        {
            // Always acts on the active document, whatever database the caller is working with.
            Application.DocumentManager.MdiActiveDocument.Editor.Regen();
        }
        /// <summary>
        /// Bulunulan noktanın ekranın ortasında olmasını sağlayan metot. Manupulation
        /// </summary>
        /// <param name="ed"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public static void ZoomToHere(this Editor ed, double x = 0, double y = 0)
        {
            Point3d oPt = new Point3d(x, y, 0);

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database database = doc.Database;

            using (Transaction tr = database.TransactionManager.StartTransaction())
            {

                using (ViewTableRecord view = doc.Editor.GetCurrentView())
                {

                    Matrix3d matWCS2DCS = Matrix3d.PlaneToWorld(view.ViewDirection);
                    matWCS2DCS = Matrix3d.Displacement(view.Target - Point3d.Origin) * matWCS2DCS;
                    matWCS2DCS = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * matWCS2DCS;
                    // As in Zoom, the matrix built above maps display coordinates to world; its
                    // inverse takes the world point into the view coordinates CenterPoint uses.
                    matWCS2DCS = matWCS2DCS.Inverse();
                    Point2d oNewPt = new Point2d();
                    // A world point of (0,0) skips the conversion and leaves the centre at display
                    // (0,0). That is where the view target sits, because the matrix maps the
                    // display origin onto the target.
                    if (oPt.DistanceTo(Point3d.Origin) != 0)
                    {
                        oPt = oPt.TransformBy(matWCS2DCS);
                        oNewPt = new Point2d(oPt.X, oPt.Y);
                    }

                    // Only the centre changes; the view's width and height stay as they were.
                    view.CenterPoint = oNewPt;
                    doc.Editor.SetCurrentView(view);

                }
                tr.Commit();
            }
        }
    }
}
