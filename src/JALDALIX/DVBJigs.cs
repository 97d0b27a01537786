/*
 * Runs an interactive pick of a station point along a curve and builds arrow geometry for the
 * annotations. GetSecondPointLine drags a DVA2ndJig over the curve and loops while the user picks
 * keywords. Most keywords change shared static settings (text height, arrow scale, offset,
 * decimals, side, object name), and the jig is usually rebuilt so the preview uses them. A few
 * keywords hand off to other commands and end the prompt. The side and name settings live in
 * static properties that persist between calls, and CreateArrow draws either a leader or a tapered
 * polyline depending on a settings flag.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using lorlaVik;
using System;
using System.Linq;
using System.Text;

namespace JALDALIX
{
    public static class DVBJigs
    {
        /// <summary>
        /// Returns the status of the last drag and writes the dragged point to bspt only on OK. kw
        /// receives the last keyword chosen. A centre line picked with Tim replaces bound for the
        /// rest of this call.
        /// </summary>
        public static PromptStatus GetSecondPointLine(this Curve bound, ref Point3d bspt, ref string kw)
        {
            var db = HostApplicationServices.WorkingDatabase;
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var jpo = new JigPromptPointOptions(Defs.vie ? "\nXác định điểm lý trình" : "\nSpecify station point");
            jpo.UserInputControls = UserInputControls.Accept3dCoordinates;

            jpo.UserInputControls |= UserInputControls.NullResponseAccepted;
            // Reset on every call so a side confirmed with Left or Right only counts for the
            // current prompt.
            Confirmleft = false;
            jpo.Keywords.Add("Offset");
            jpo.Keywords.Add("Tim");
            jpo.Keywords.Add("Left");
            jpo.Keywords.Add("Right");

            jpo.Keywords.Add("Height");
            jpo.Keywords.Add("Arrow");
            jpo.Keywords.Add("Decimal");
            jpo.Keywords.Add("Clayer");
            jpo.Keywords.Add("Select");
            jpo.Keywords.Add("DIm");
            jpo.Keywords.Add("dimMn");
            jpo.Keywords.Add("TH");
            jpo.Keywords.Add("TEN");
            jpo.Keywords.Add("?");
            jpo.Keywords.Default = "TEN";
            var jpt2 = new DVA2ndJig(bound, jpo);
            var res2 = ed.Drag(jpt2);
            // Each pass either returns early or updates state and drags again with jpt2, so
            // several settings can be changed before a point is picked.
            while (res2.Status == PromptStatus.Keyword)
            {
                kw = res2.StringResult;
                if (res2.StringResult.Equals("Height"))
                {
                    if (Exts.Distance("MIVELIA\\Road\\JALDALIX", res2.StringResult, $"\nXác định {res2.StringResult}", null, 10d, true, false, false) != PromptStatus.OK)
                        return PromptStatus.Cancel;

                    // The prompt stores the value in the registry, and it is read back from there.
                    // The result is clamped to at least 0.0001 so the text height is never zero or
                    // negative.
                    DVA2ndJig.Textheight = Math.Max(0.0001, Regs.Get("MIVELIA\\Road\\JALDALIX", "Height", 1d, RegTFType.YesNo));
                    jpt2 = new DVA2ndJig(bound, jpo);
                }
                else if (res2.StringResult.Equals("Arrow"))
                {
                    if (Exts.Distance("MIVELIA\\Road\\JALDALIX", res2.StringResult, $"\nXác định Chiều dài mũi tên {res2.StringResult}", null, 10d, true, false, false) != PromptStatus.OK)
                        return PromptStatus.Cancel;

                    // Arrow scale is read back the same way and kept at 1 or more.
                    DVA2ndJig.ArrowScale = Math.Max(1d, Regs.Get("MIVELIA\\Road\\JALDALIX", "Arrow", 10d, RegTFType.YesNo));
                    jpt2 = new DVA2ndJig(bound, jpo);
                }
                else if (res2.StringResult.Equals("Offset"))
                {
                    ed.WriteMessage("\nNhập [0] để bỏ Offset!!!");
                    if (Exts.Distance("MIVELIA\\Road\\JALDALIX", res2.StringResult, $"\nXác định kc {res2.StringResult.ToUpper()}", null, 10d, true, true, false) != PromptStatus.OK)
                        return PromptStatus.Cancel;

                    // The offset is clamped to at least 0.0001, so an entered 0 comes back as
                    // 0.0001. The near-zero check with tolerance 0.1 then reports it as removed.
                    DVA2ndJig.Offset = Math.Max(0.0001, Regs.Get("MIVELIA\\Road\\JALDALIX", "Offset", 1d, RegTFType.YesNo));
                    if (DVA2ndJig.Offset.Eq(0d, 0.1))
                        ed.WriteMessage("\nOffset đã được loại bỏ!!!");
                }
                else if (res2.StringResult.Equals("Decimal"))
                {
                    if (Exts.GetInt("MIVELIA\\Road\\JALDALIX", res2.StringResult, $"\nXác định số chữ số thập phân {res2.StringResult}", 2, true, true, false, 0, 5) != PromptStatus.OK)
                        return PromptStatus.Cancel;

                    // Clamped to 0–5, the same range given to GetInt. For example, a stored 7
                    // becomes 5 and a stored -1 becomes 0.
                    StationExts.Decimal = Math.Min(Math.Max(0, Regs.Get("MIVELIA\\Road\\JALDALIX", "Decimal", 1, RegTFType.YesNo)), 5);
                    jpt2 = new DVA2ndJig(bound, jpo);
                }
                else if (res2.StringResult.Equals("Tim"))
                {
                    StationExts.SpecifyCenterLine();

                    // If no centre line was chosen, the whole prompt is cancelled instead of
                    // keeping the old curve.
                    if (StationExts.CenterLine == null)
                        return PromptStatus.Cancel;

                    bound = StationExts.CenterLine;
                    jpt2 = new DVA2ndJig(bound, jpo);
                }
                else if (res2.StringResult.Equals("Left"))
                {
                    // Left and Right both set Confirmleft, so callers can tell an explicit choice
                    // from the default side.
                    left = true;
                    Confirmleft = true;
                }
                else if (res2.StringResult.Equals("TH"))
                {
                    // TH, DIm and dimMn run another command and return Keyword status, so the
                    // caller gets no point from these paths.
                    CountExts.Tong_hop_Ly_trinh(ed);
                    return res2.Status;
                }
                else if (res2.StringResult.Equals("TEN"))
                {
                    var res3 = Exts.GetString("MIVELIA\\Road\\JALDALIX", nameof(TENDIAVAT), "Nhập tên đối tượng", "MIVELIA số 01", true);
                    if (res3 != PromptStatus.OK)
                        return res3;
                    TENDIAVAT = Regs.Get("MIVELIA\\Road\\JALDALIX", nameof(TENDIAVAT), "MIVELIA số 01", RegTFType.YesNo);
                    jpt2 = new DVA2ndJig(bound, jpo);
                }
                else if (res2.StringResult.Equals("DIm"))
                {
                    // Dimensioning needs a usable offset. A value below 0.01 is reloaded from the
                    // registry, which is clamped to at least 0.0001.
                    if (DVA2ndJig.Offset < 0.01)
                        DVA2ndJig.Offset = Math.Max(0.0001, Regs.Get("MIVELIA\\Road\\JALDALIX", "Offset", 1d, RegTFType.YesNo));
                    cmdDimKCTim.cmd_Dim_KCL_den_Tim_Tuyen(true);
                    return res2.Status;
                }
                else if (res2.StringResult.Equals("dimMn"))
                {
                    if (DVA2ndJig.Offset < 0.01)
                        DVA2ndJig.Offset = Math.Max(0.0001, Regs.Get("MIVELIA\\Road\\JALDALIX", "Offset", 1d, RegTFType.YesNo));
                    cmdDimKCTim.cmd_Dim_KCL_den_Tim_Tuyen(false);
                    return res2.Status;
                }
                else if (res2.StringResult.Equals("Right"))
                {
                    left = false;
                    Confirmleft = true;
                }
                else if (res2.StringResult.Equals("Clayer"))
                {
                    // The setting is toggled and saved at once, so the change persists even if the
                    // prompt is later cancelled.
                    JaldalixSettings.Current.UseLayer = !JaldalixSettings.Current.UseLayer;
                    JaldalixSettings.Save(JaldalixSettings.Current);
                    ed.WriteMessage("\nĐưa chữ vào layer MIVELIA.JALDALIX.TEXT: " + (JaldalixSettings.Current.UseLayer ? "Có" : "Không"));
                }
                else if (res2.StringResult.Equals("?"))
                {
                    MyCommands.cmd_JALDALIX_Check();
                    return PromptStatus.Cancel;
                }

                res2 = ed.Drag(jpt2);
            }
            // On Cancel or a null response, bspt keeps the value the caller passed in.
            if (res2.Status == PromptStatus.OK)
                bspt = jpt2.dragPoint;

            return res2.Status;
        }

        /// <summary>
        /// Returns null when the points coincide in 2D. In leader mode the arrow size is one eighth
        /// of the length, so a 40-unit leader gets a size of 5. Otherwise d and w are the head
        /// length and width. When the points are closer than d, both become percentages of the
        /// distance: at distance 8 with d=10 and w=3, they become 0.8 and 0.24. The first polyline
        /// segment widens from 0 at p1 to w at pd, so the tip sits at p1. Only X and Y are used.
        /// </summary>
        public static Curve CreateArrow(this Point3d p1, Point3d p2, double d = 10, double w = 3)
        {
            if (p1.Dist2d(p2) < 1e-10)
                return null;

            if (JaldalixSettings.Current.ArrowLeader)
            {
                var leader = new Leader();
                leader.AppendVertex(p1);
                leader.AppendVertex(p2);
                leader.Dimasz = 0.125 * (leader.StartPoint.DistanceTo(leader.EndPoint));
                leader.SetArrow("_CLOSED");
                return leader;
            }

            if (p1.Dist2d(p2) < d)
            {
                d = p1.Dist2d(p2) * d / 100;
                w = p1.Dist2d(p2) * w / 100;
            }

            var diff = p1.GetVectorTo(p2).GetNormal();
            var pd = p1 + d * diff;
            var polyline = new Polyline();
            var ic = 0;
            polyline.AddVertexAt(ic++, new Point2d(p1.X, p1.Y), 0, 0, w);
            polyline.AddVertexAt(ic++, new Point2d(pd.X, pd.Y), 0, 0, 0);
            polyline.AddVertexAt(ic++, new Point2d(p2.X, p2.Y), 0, 0, 0);

            return polyline;
        }

        /// <summary>
        /// True only after Left or Right was chosen during the current GetSecondPointLine call.
        /// </summary>
        public static bool Confirmleft { get; set; } = false;

        /// <summary>
        /// Side chosen by the Left/Right keywords. It defaults to left and keeps its value across
        /// calls.
        /// </summary>
        public static bool left { get; set; } = true;

        /// <summary>
        /// Object name set through the TEN keyword and refreshed from the registry after each
        /// entry.
        /// </summary>
        public static string TENDIAVAT { get; set; } = "";
    }
}
