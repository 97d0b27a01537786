/*
 * Previews a station marker while the user drags a point. On each redraw it draws a copy of a
 * boundary curve and a small circle at the cursor's perpendicular foot on the active centreline,
 * then an arrow and station labels. WorldDraw gets the foot from StationExts.Foot and lets
 * Calculate move both arrow ends. It then places the arrow built once in the constructor through a
 * model transform and labels it with the station of the cursor-side end. Text height, arrow scale,
 * Offset, DistDRPT, HasLic and the boundary copy are static, so all instances share them.
 */
using MIVELIA.Road;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using lorlaVik;
using System;
using System.Linq;

namespace JALDALIX
{
    public class DVA2ndJig : DrawJig
    {
        public Point3d dragPoint;
        public Point3d basePoint;
        JigPromptPointOptions moptions;
        public DBObjectCollection IncreaseEnts;
        public int Number = 1;
        Curve Arrow;
        static Curve BoundEnt;
        /// <summary>
        /// Writes are clamped: a text height below 0.0001 is stored as 0.0001 and an arrow scale
        /// below 1 as 1, so ArrowLength stays positive.
        /// </summary>
        public static double Textheight { get => JaldalixSettings.Current.TextHeight; set => JaldalixSettings.Current.TextHeight = Math.Max(0.0001, value); }
        public static double ArrowScale { get => JaldalixSettings.Current.ArrowScale; set => JaldalixSettings.Current.ArrowScale = Math.Max(1, value); }
        public static double ArrowLength => ArrowScale * Textheight;
        Random rand = new Random();
        readonly double viewSize;
        Circle c1 = new Circle(), c2 = new Circle(), c3 = new Circle();
        /// <summary>
        /// Txt carries the station and is drawn only when HasLic is true, and its text is
        /// overwritten before each draw. AdTxt is drawn for every shown station and keeps the
        /// height read when the jig is created.
        /// </summary>
        DBText Txt = new DBText() { TextString = "MIVELIA www.roadtools.example", Height = Textheight, VerticalMode = TextVerticalMode.TextVerticalMid, HorizontalMode = TextHorizontalMode.TextCenter, ColorIndex = 7 };
        DBText AdTxt = new DBText() { TextString = HasLic && !string.IsNullOrEmpty(DVBJigs.TENDIAVAT) ? DVBJigs.TENDIAVAT : "www.roadtools.example", Height = Textheight, VerticalMode = TextVerticalMode.TextVerticalMid, HorizontalMode = TextHorizontalMode.TextCenter, ColorIndex = 1 };
        public static Point3d DistDRPT = Point3d.Origin;
        public static bool HasLic = false;
        public static double Offset = 0;

        public DVA2ndJig(Entity _BoundEnt, JigPromptPointOptions options)
        {
            HasLic = Lics.CheckAll();
            moptions = options;
            IncreaseEnts = new DBObjectCollection();
            // BoundEnt is static, so the copy made by the previous jig is disposed before it is
            // replaced. Cloning keeps the colour change off the drawing's own entity.
            BoundEnt?.Dispose();
            BoundEnt = _BoundEnt.Clone() as Curve;
            BoundEnt.ColorIndex = 4;
            c3.ColorIndex = 2;
            viewSize = lorlaVik.AutoCad.Sysvar.Double("VIEWSIZE");
            Txt.SetDatabaseDefaults();
            Txt.AdjustAlignment(HostApplicationServices.WorkingDatabase);
            // Field initializers run before this body, so AdTxt's text was chosen with whatever
            // HasLic held beforehand; this repeats the choice with the value just read.
            if (HasLic && !string.IsNullOrEmpty(DVBJigs.TENDIAVAT)) AdTxt.TextString = DVBJigs.TENDIAVAT;
            AdTxt.SetDatabaseDefaults();
            AdTxt.AdjustAlignment(HostApplicationServices.WorkingDatabase);
            // The arrow is built along local +Y with length ArrowLength. The transform below maps local X
            // to v2 and local Y to v1 at basePt.
            Arrow = DVBJigs.CreateArrow(new Point3d(0, ArrowLength, 0), Point3d.Origin, 0.1 * ArrowLength, 0.03 * ArrowLength);
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            var geo = draw.Geometry;
            if (geo != null)
            {
                geo.Draw(BoundEnt);
                if (StationExts.Align == null) return true;   // chưa có tim: cứ kéo, không vẽ lý trình giả
                basePoint = StationExts.Foot(dragPoint);         // chân vuông góc thật lên nét tim
                c3.Center = basePoint; c3.Radius = viewSize * 0.01;
                geo.Draw(c3);
                Point3d basePt = basePoint, dragPt = dragPoint;
                if (Calculate(basePoint, dragPoint, ref basePt, ref dragPt))
                {
                    Vector3d v1 = basePt.GetVectorTo(dragPt).GetNormal();
                    Vector3d v2 = v1.RotateBy(Math.PI / 2, Vector3d.ZAxis);
                    if (Arrow != null)
                    {
                        // Maps world origin, X and Y to basePt, v2 and v1. The arrow's local +Y
                        // axis then runs from basePt toward dragPt, and its length ArrowLength
                        // ends at dragPt.
                        var mNew = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, basePt, v2, v1, Vector3d.ZAxis);
                        geo.PushModelTransform(mNew);
                        geo.Draw(Arrow);
                        geo.PopModelTransform();
                    }
                    else using (var ln = new Line(basePt, dragPt)) geo.Draw(ln);
                    // Calculate returns true only after finding a centreline, so GetStation will
                    // not show its message box here. The station comes from projecting the
                    // cursor-side end onto the path.
                    var stt = dragPt.GetStation();
                    if (!string.IsNullOrEmpty(stt))
                    {
                        if (HasLic)
                        {
                            Txt.TextString = stt;
                            Txt.Height = Textheight;
                            Txt.Rotation = dragPt.GetAngleTo(basePt);
                            DrawExts.ToNorth(Txt);
                            Txt.AdjustAlignment(HostApplicationServices.WorkingDatabase);
                            // Both labels sit at the arrow's midpoint, one text height off it on
                            // opposite sides: Txt goes through PolarUp and AdTxt through
                            // PolarDown, both with the same angle.
                            Txt.AlignmentPoint = DrawExts.MidPointTo(dragPt, basePt, 0.5).PolarUp(dragPt.GetAngleTo(basePt) + Math.PI / 2, Txt.Height);
                            geo.Draw(Txt);
                        }
                        AdTxt.Rotation = dragPt.GetAngleTo(basePt);
                        DrawExts.ToNorth(AdTxt);
                        AdTxt.AdjustAlignment(HostApplicationServices.WorkingDatabase);
                        AdTxt.AlignmentPoint = DrawExts.MidPointTo(dragPt, basePt, 0.5).PolarDown(dragPt.GetAngleTo(basePt) + Math.PI / 2, AdTxt.Height);
                        geo.Draw(AdTxt);
                    }
                }
            }
            return true;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var jppo = prompts.AcquirePoint(moptions);
            if (jppo.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            dragPoint = jppo.Value; return SamplerStatus.OK;
        }

        // Vị trí bắt được → hình chiếu XY lên nét tim → mũi tên → nhãn.
        // Trả về FALSE khi chưa có tim.
        public static bool Calculate(Point3d basePoint, Point3d dragPoint, ref Point3d bspt, ref Point3d drpt)
        {
            bspt = basePoint; drpt = dragPoint;
            var dis = Curves.Dist2d(drpt, bspt);
            // DistDRPT changes only when the cursor is at least 0.001·ArrowLength from the foot.
            if (dis > 0.001 * ArrowLength) DistDRPT = drpt;
            var aln = StationExts.Align;
            if (aln == null) return false;
            var pStart = CadPath.P3(aln.Path.Start, bspt.Z);
            var pEnd = CadPath.P3(aln.Path.End, bspt.Z);
            // The foot-to-cursor direction is replaced by the path normal in two cases. One is
            // when the cursor is almost on the foot, where that direction is undefined. The other
            // is when the foot sits at a path end, where the cursor can lie beyond the end and the
            // foot-to-cursor line need not be perpendicular to the path.
            if (dis < 0.001 || Curves.Dist2d(bspt, pStart) < 0.001 * ArrowLength || Curves.Dist2d(bspt, pEnd) < 0.001 * ArrowLength)
            {
                // Any exception while projecting or taking the tangent makes Calculate return
                // false, which skips the arrow and labels for this redraw.
                try
                {
                    var t = aln.Path.TangentAt(aln.Path.Project(CadPath.XY(bspt), false).S);
                    var vt = new Vector3d(t.X, t.Y, 0);
                    if (vt.Length > 1e-5)
                    {
                        var nor = vt.RotateBy(Math.PI / 2, Vector3d.ZAxis).GetNormal();
                        // On the centreline itself, drpt goes one unit to the side set by
                        // DVBJigs.left. Otherwise it keeps the cursor's distance, and
                        // DrawExts.Near picks one of the two points on either side of the normal,
                        // measured against the cursor.
                        if (dis < 0.001) drpt = bspt + (DVBJigs.left ? nor : -nor);
                        else drpt = DrawExts.Near(dragPoint, new Point3d[] { bspt + nor * Curves.Dist2d(dragPoint, basePoint), bspt - nor * Curves.Dist2d(dragPoint, basePoint) });
                    }
                }
                catch { return false; }
            }
            // Offset values strictly between 1 and 1000 fix drpt's distance from the foot. With
            // Offset 5, foot (0,0) and cursor (0,20), drpt becomes (0,5); with ArrowLength 25 the
            // next step sets bspt to (0,30).
            if (Offset > 1 && Offset < 1000) drpt = bspt + bspt.GetVectorTo(drpt).GetNormal() * Offset;
            // Moves bspt ArrowLength past the tip, away from the centreline. The arrow then spans bspt to
            // drpt.
            bspt = drpt + bspt.GetVectorTo(drpt).GetNormal() * ArrowLength;   // chân mũi tên
            return true;
        }
    }
}
