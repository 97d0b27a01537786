/*
 * Turns TPrim drawing primitives into AutoCAD entities on layers named Prefix plus a physical
 * name. EnsureLayers creates those layers first. Emit converts one primitive through a
 * caller-supplied point map and scale, styles it with Style and ColorOf, and passes it to an
 * append callback. DrawSheet ties these together inside one transaction on the current space and
 * returns how many entities it appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIVELIA.Road;
using JALDALIX.Core.Qc41;

namespace JALDALIX
{
    internal static class Qc41TypicalCad
    {
        public const string Prefix = "MIVELIA.JALDALIX.CT.";
        /// <summary>
        /// Logical layer name to physical layer suffix and ACI colour; several logical names share
        /// one physical layer (panel and panel-outline → BIEN, text and title → TEXT).
        /// </summary>
        static readonly Dictionary<string, Tuple<string, short>> Layers = new Dictionary<string, Tuple<string, short>>
        {
            { "panel", Tuple.Create("BIEN", (short)1) }, { "panel-outline", Tuple.Create("BIEN", (short)1) }, { "post", Tuple.Create("COT", (short)7) },
            { "concrete", Tuple.Create("MONG", (short)8) }, { "hidden", Tuple.Create("KHUAT", (short)8) }, { "ground", Tuple.Create("DAT", (short)3) },
            { "dim", Tuple.Create("DIM", (short)4) }, { "text", Tuple.Create("TEXT", (short)7) }, { "title", Tuple.Create("TEXT", (short)2) }, { "frame", Tuple.Create("KHUNG", (short)8) }
        };
        /// <summary>
        /// Tries "#RRGGBB" first, then "aci:N", then the named colours, and otherwise returns
        /// ByLayer (index 256); null, blank and unknown names all end there. Example: "#FF8000"
        /// parses to 0xFF8000, giving R 255, G 128, B 0.
        /// </summary>
        public static Autodesk.AutoCAD.Colors.Color ColorOf(string name)
        {
            string s = (name ?? "").Trim();
            int hex;
            if (s.Length == 7 && s[0] == '#' && int.TryParse(s.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out hex))
                return Autodesk.AutoCAD.Colors.Color.FromRgb((byte)(hex >> 16), (byte)((hex >> 8) & 255), (byte)(hex & 255));
            short idx;
            // Only indexes 1 to 255 are taken; "aci:0" or "aci:256" falls through to the name
            // switch and so ends as ByLayer.
            if (s.StartsWith("aci:", StringComparison.OrdinalIgnoreCase) && short.TryParse(s.Substring(4), out idx) && idx > 0 && idx < 256)
                return Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, idx);
            switch (s.ToLowerInvariant())
            {
                case "red": return Autodesk.AutoCAD.Colors.Color.FromRgb(211, 31, 38);
                case "yellow": return Autodesk.AutoCAD.Colors.Color.FromRgb(255, 209, 0);
                case "blue": return Autodesk.AutoCAD.Colors.Color.FromRgb(30, 90, 168);
                case "green": return Autodesk.AutoCAD.Colors.Color.FromRgb(0, 122, 61);
                case "orange": return Autodesk.AutoCAD.Colors.Color.FromRgb(242, 107, 29);
                case "black": return Autodesk.AutoCAD.Colors.Color.FromRgb(16, 16, 16);
                case "gray": return Autodesk.AutoCAD.Colors.Color.FromRgb(128, 128, 128);
                case "white": return Autodesk.AutoCAD.Colors.Color.FromRgb(255, 255, 255);
                default: return Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);
            }
        }
        /// <summary>
        /// A null or unmapped logical name lands on the KHAC layer.
        /// </summary>
        public static string LayerOf(string logical) { return Prefix + (Layers.TryGetValue(logical ?? "", out var v) ? v.Item1 : "KHAC"); }
        public static void EnsureLayers(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // Any failure to load the HIDDEN linetype is swallowed so that layer creation still
            // runs.
            try { db.LoadLineTypeFile("HIDDEN", "acad.lin"); } catch { }
            // One layer per distinct physical name, with the colour of its first entry: TEXT gets
            // 7 from "text", not 2 from "title". Only KHUAT uses the HIDDEN linetype.
            foreach (var v in Layers.Values.GroupBy(x => x.Item1).Select(g => g.First())) Exts.AddLayer(db, Prefix + v.Item1, true, v.Item2, v.Item1 == "KHUAT" ? "HIDDEN" : "CONTINUOUS", false);
            // KHAC is not in Layers, so it is added here as the fallback target of LayerOf.
            Exts.AddLayer(db, "MIVELIA.JALDALIX.CT.KHAC", true, 7, "CONTINUOUS", false);
        }
        /// <summary>
        /// map takes primitive coordinates to drawing coordinates, while k scales lengths that do
        /// not go through map (width, radius, text height). rot is added to text rotation, and
        /// layer, when given, overrides LayerOf(p.Layer). Other TpKind values produce no entity.
        /// </summary>
        public static void Emit(TPrim p, Func<V2, V2> map, double k, double rot, Action<Autodesk.AutoCAD.DatabaseServices.Entity> append, string layer = null)
        {
            Func<V2, Autodesk.AutoCAD.Geometry.Point3d> P = a => { var q = map(a); return new Autodesk.AutoCAD.Geometry.Point3d(q.X, q.Y, 0); };
            string lay = layer ?? LayerOf(p.Layer);
            switch (p.Kind)
            {
                case TpKind.Poly:
                    {
                        var pl = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                        for (int i = 0; i < p.Pts.Count; i++) { var q = map(p.Pts[i]); pl.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(q.X, q.Y), p.B != null && i < p.B.Count ? p.B[i] : 0, 0, 0); }
                        pl.Closed = p.Closed;
                        // W is in primitive units, hence times k; W of 0 or less leaves the
                        // polyline's default width.
                        if (p.W > 0) pl.ConstantWidth = p.W * k;
                        Style(pl, lay, p.Color); append(pl); break;
                    }
                case TpKind.Circle:
                    {
                        var c = new Autodesk.AutoCAD.DatabaseServices.Circle(P(p.C), Autodesk.AutoCAD.Geometry.Vector3d.ZAxis, p.R * k);
                        Style(c, lay, p.Color); append(c); break;
                    }
                case TpKind.Fill:
                    {
                        var h = new Autodesk.AutoCAD.DatabaseServices.Hatch(); h.SetDatabaseDefaults(); Style(h, lay, p.Color); append(h);
                        h.SetHatchPattern(Autodesk.AutoCAD.DatabaseServices.HatchPatternType.PreDefined, "SOLID"); h.Associative = false;
                        var pts = new Autodesk.AutoCAD.Geometry.Point2dCollection();
                        var bulges = new Autodesk.AutoCAD.Geometry.DoubleCollection();
                        // Without points the fill is a disc: two half-circle arcs of bulge 1, left
                        // point to right point and back. Example: C (0,0), R 0.01, k 1000 gives
                        // (-10,0), (10,0), (-10,0).
                        if (p.Pts == null)
                        {
                            var c = map(p.C); double r = p.R * k;
                            pts.Add(new Autodesk.AutoCAD.Geometry.Point2d(c.X - r, c.Y)); bulges.Add(1);
                            pts.Add(new Autodesk.AutoCAD.Geometry.Point2d(c.X + r, c.Y)); bulges.Add(1);
                            pts.Add(new Autodesk.AutoCAD.Geometry.Point2d(c.X - r, c.Y)); bulges.Add(0);
                        }
                        else
                        {
                            foreach (var a in p.Pts) { var q = map(a); pts.Add(new Autodesk.AutoCAD.Geometry.Point2d(q.X, q.Y)); bulges.Add(0); }
                            // The loop is closed by repeating its first vertex with straight edges
                            // only; any bulges on the primitive are ignored here, which is why
                            // Qc41SignArt.Prims flattens such outlines beforehand.
                            pts.Add(pts[0]); bulges.Add(0);
                        }
                        h.AppendLoop(Autodesk.AutoCAD.DatabaseServices.HatchLoopTypes.External | Autodesk.AutoCAD.DatabaseServices.HatchLoopTypes.Polyline, pts, bulges);
                        if (p.Holes != null) foreach (var hole in p.Holes)
                            {
                                // Holes with fewer than three points cannot bound an area and are
                                // skipped.
                                if (hole == null || hole.Count < 3) continue;
                                var hp = new Autodesk.AutoCAD.Geometry.Point2dCollection();
                                var hb = new Autodesk.AutoCAD.Geometry.DoubleCollection();
                                foreach (var a in hole) { var q = map(a); hp.Add(new Autodesk.AutoCAD.Geometry.Point2d(q.X, q.Y)); hb.Add(0); }
                                hp.Add(hp[0]); hb.Add(0);
                                h.AppendLoop(Autodesk.AutoCAD.DatabaseServices.HatchLoopTypes.Polyline, hp, hb);
                            }
                        h.EvaluateHatch(true); break;
                    }
                case TpKind.Text:
                    {
                        // The 1e-6 floor keeps the height positive when H is 0.
                        var t = new Autodesk.AutoCAD.DatabaseServices.DBText { TextString = p.Text ?? "", Height = Math.Max(1e-6, p.H * k), Rotation = rot + p.Rot };
                        // WidthFactor is set only for a positive value that differs from 1.
                        if (p.Wf > 0 && Math.Abs(p.Wf - 1) > 1e-6) t.WidthFactor = p.Wf;
                        // Centred text is placed through AlignmentPoint; left-aligned text uses
                        // Position alone.
                        if (p.Center) { t.HorizontalMode = Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextCenter; t.VerticalMode = Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextVerticalMid; t.Position = P(p.C); t.AlignmentPoint = P(p.C); }
                        else t.Position = P(p.C);
                        Style(t, lay, p.Color); append(t); break;
                    }
                case TpKind.Dim:
                    {
                        // Pts[0] and Pts[1] are the measured points and C positions the dimension
                        // line; the empty text shows the measured value.
                        var d = new Autodesk.AutoCAD.DatabaseServices.AlignedDimension(P(p.Pts[0]), P(p.Pts[1]), P(p.C), "", Autodesk.AutoCAD.DatabaseServices.ObjectId.Null);
                        d.SetDatabaseDefaults();
                        double th = Math.Max(1e-6, p.H * k);
                        // All sizes follow the text height th. Example: H 0.0025 with k 1000 gives
                        // th 2.5, arrows 2, extension 1.25, offset 1, gap 0.75; Dimdec 0 prints
                        // whole units and Dimtad 1 puts the text above the line.
                        d.Dimscale = 1; d.Dimtxt = th; d.Dimasz = th * .8; d.Dimexe = th * .5; d.Dimexo = th * .4; d.Dimgap = th * .3; d.Dimdec = 0; d.Dimtad = 1; d.Dimtih = false; d.Dimtoh = false; d.Dimtix = false;
                        Style(d, lay, p.Color); append(d); break;
                    }
            }
        }
        /// <summary>
        /// An empty colour leaves the entity's colour as it is.
        /// </summary>
        static void Style(Autodesk.AutoCAD.DatabaseServices.Entity e, string layer, string color) { e.Layer = layer; if (!string.IsNullOrEmpty(color)) e.Color = ColorOf(color); }
        /// <summary>
        /// Sheet coordinates are multiplied by k and shifted to at. Example: point (0.5, 0.2) with
        /// at (100, 50) and k 1000 is drawn at (600, 250).
        /// </summary>
        public static int DrawSheet(Autodesk.AutoCAD.DatabaseServices.Database db, TypicalSheet sh, Autodesk.AutoCAD.Geometry.Point3d at, double k = 1000)
        {
            EnsureLayers(db); int n = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var btr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                var o = new V2(at.X, at.Y);
                foreach (var p in sh.Prims)
                    Emit(p, v => o + v * k, k, 0, e => { btr.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); n++; });
                tr.Commit();
            }
            return n;
        }
    }
}
