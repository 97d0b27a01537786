/*
 * Lets the user pick a first point while previewing a copy of a boundary curve and a circle on it
 * nearest the cursor. DVAGetFirstPoint runs DVA1stJig through Editor.Drag with options that accept
 * 3D coordinates and an empty response. It copies the jig's last point into p1 only when the drag
 * ends with OK; any other status, such as None from Enter, is returned with p1 unchanged.
 */
using MIVELIA.Road;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using lorlaVik;
using System;

namespace JALDALIX
{
    public class DVBJig
    {
        /// <summary>
        /// Read once when the class is first used; only the value VIE selects the Vietnamese
        /// prompt.
        /// </summary>
        static bool vie = Regs.Get<string>("LDT", "Language", "ENG", RegTFType.YesNo) == "VIE";

        public static PromptStatus DVAGetFirstPoint(Curve bound, ref Point3d p1)
        {
            var db = HostApplicationServices.WorkingDatabase;
            var editor = Application.DocumentManager.MdiActiveDocument.Editor;
            var jppo = new JigPromptPointOptions(vie ? "\nXác định điểm đầu của thanh trượt" : "\nSpecify first point of slider");
            jppo.UserInputControls = UserInputControls.Accept3dCoordinates;
            jppo.UserInputControls |= UserInputControls.NullResponseAccepted;
            DVA1stJig jig = new DVA1stJig(bound, jppo);
            var rst = Application.DocumentManager.MdiActiveDocument.Editor.Drag(jig);
            if (rst.Status == PromptStatus.OK) p1 = jig.dragPoint;
            return rst.Status;
        }
    }

    public class DVA1stJig : DrawJig
    {
        public Point3d dragPoint;
        public Point3d basePoint;
        JigPromptPointOptions moptions;
        Curve BoundEnt;
        Random rand = new Random();
        public Matrix3d UCS = Application.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem;
        Circle cc = new Circle();

        public DVA1stJig(Entity BoundEnt, JigPromptPointOptions options)
        {
            moptions = options;
            this.BoundEnt = BoundEnt.Clone() as Curve;
        }
        protected override bool WorldDraw(WorldDraw draw)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var geo = draw.Geometry;
            if (geo != null)
            {
                // Next(1, 11) yields a colour index from 1 to 10, chosen anew on every redraw, so
                // the preview changes colour as the cursor moves.
                BoundEnt.ColorIndex = rand.Next(1, 11);
                geo.Draw(BoundEnt);
                // With extend set to false, the marker stays on the curve itself. Its radius is 2%
                // of VIEWSIZE, read on every redraw so it follows zoom.
                cc.Center = BoundEnt.GetClosestPointTo(dragPoint, false);
                cc.Radius = lorlaVik.AutoCad.Sysvar.Double("VIEWSIZE") * 0.02;
                cc.ColorIndex = rand.Next(1, 11);
                geo.Draw(cc);
            }
            return true;
        }
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var jppo = prompts.AcquirePoint(moptions);
            if (jppo.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            dragPoint = jppo.Value; return SamplerStatus.OK;
        }
    }
}
