using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LMAN;
using JALDALIX.Core.Qc41;
using V2 = MIVELIA.Road.V2;

namespace JALDALIX
{
    /// <summary>Vẽ &amp; nhận diện đối tượng QC 41 trong bản vẽ (entity + XDATA).
    /// Hình học biển/vạch/cọc: line phụ thay vì block (tránh nhân bản/đổi tên block).</summary>
    internal static class Qc41Cad
    {
        public const string Tag = "QC41";
        public const string LayerSign = "MIVELIA.JALDALIX.QC41.BIEN";     // biển
        public const string LayerMark = "MIVELIA.JALDALIX.QC41.VACH";     // vạch sơn
        public const string LayerDeli = "MIVELIA.JALDALIX.QC41.COCTIEU";  // cọc tiêu
        public const string LayerWz = "MIVELIA.JALDALIX.QC41.DBGT";       // cọc nón/ĐB giao thông

        // XDATA: [1]=Tag [2]=Group [3]=Kind [4]=Code [5]=Sta [6]=Sta2 [7]=Offset [8]=Dir [9]=Size [10]=Height [11]=Note [12]=Primary(1/0).
        public struct Item { public ObjectId Id; public string Group; public bool Primary; public Qc41Object Obj; }

        /// <summary>
        /// Reads from the active document's editor, so db must be that document's database. It
        /// returns an empty list when nothing matches.
        /// </summary>
        public static List<Item> Collect(Database db)
        {
            var items = new List<Item>();
            // XDataStart with the registered application name selects only entities that carry
            // XDATA for this application.
            var filter = new Autodesk.AutoCAD.EditorInput.SelectionFilter(new[] { new TypedValue((int)DxfCode.XDataStart), new TypedValue((int)DxfCode.ExtendedDataRegAppName, "MIVELIA.JALDALIX") });
            var psr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.SelectAll(filter);
            if (psr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return items;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in psr.Value.GetObjectIds())
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    var xd = ent?.GetXDataForApplication("MIVELIA.JALDALIX")?.AsArray();
                    // Index 0 holds the application name. Records that are shorter or have another
                    // tag are skipped.
                    if (xd == null || xd.Length < 13 || xd[1].Value as string != Tag) continue;
                    items.Add(new Item
                    {
                        Id = id,
                        Group = xd[2].Value as string ?? "",
                        Primary = System.Convert.ToInt32(xd[12].Value) == 1,
                        Obj = new Qc41Object
                        {
                            Kind = (Qc41Kind)System.Convert.ToInt32(xd[3].Value),
                            Code = xd[4].Value as string ?? "",
                            Station = System.Convert.ToDouble(xd[5].Value),
                            Station2 = System.Convert.ToDouble(xd[6].Value),
                            Offset = System.Convert.ToDouble(xd[7].Value),
                            Dir = System.Convert.ToInt32(xd[8].Value),
                            Size = System.Convert.ToDouble(xd[9].Value),
                            Height = System.Convert.ToDouble(xd[10].Value),
                            Note = xd[11].Value as string ?? "",
                        },
                    });
                }
                tr.Commit();
            }
            return items;
        }

        /// <summary>
        /// Only the primary entity of each object counts. Sign faces and labels carry the same data
        /// with Primary 0 and would otherwise duplicate it.
        /// </summary>
        public static List<Qc41Object> Objects(Database db)
            => Collect(db).Where(i => i.Primary).Select(i => i.Obj).ToList();

        public static int Erase(Database db, IEnumerable<ObjectId> ids) => StakeCad.Erase(db, ids);

        /// <summary>Xoá đối tượng QC 41 thuộc các nhóm (tuỳ chọn lọc thêm theo đoạn Lý trình).</summary>
        public static int EraseGroups(Database db, System.Func<string, bool> group,
            double from = double.NegativeInfinity, double to = double.PositiveInfinity)
            => Erase(db, Collect(db).Where(i => group(i.Group)
                && System.Math.Max(i.Obj.Station, i.Obj.Station2) >= from - 1e-6
                && System.Math.Min(i.Obj.Station, i.Obj.Station2) <= to + 1e-6)
                .Select(i => i.Id));

        public static void EnsureLayers(Database db)
        {
            db.AddLayer(LayerSign, true, 1, "CONTINUOUS");
            db.AddLayer(LayerMark, true, 7, "CONTINUOUS");
            db.AddLayer(LayerDeli, true, 2, "CONTINUOUS");
            db.AddLayer(LayerWz, true, 30, "CONTINUOUS");
            // The application must be registered before Add attaches XDATA.
            Xdatas.AddRegApp("MIVELIA.JALDALIX");
        }

        /// <summary>Vẽ `objs` theo trục `al`, ghi nhóm `group` cùng dữ liệu đối tượng vào XDATA.</summary>
        public static int Draw(Database db, MIVELIA.Road.Alignment al, IEnumerable<Qc41Object> objs, string group, Qc41Catalog cat, double symbol, double textH)
        {
            EnsureLayers(db);
            int n = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                void Add(Entity e, string layer, Qc41Object o, bool primary)
                {
                    e.SetLayer(layer);
                    // The field order must match the indices read in Collect.
                    Xdatas.AddXdata(e, "MIVELIA.JALDALIX", Tag, group ?? "", (int)o.Kind, o.Code ?? "", o.Station, o.Station2, o.Offset, o.Dir,
                        o.Size, o.Height, o.Note ?? "", primary ? 1 : 0);
                    btr.AppendEntity(e);
                    tr.AddNewlyCreatedDBObject(e, true);
                }

                foreach (var o in objs)
                {
                    switch (o.Kind)
                    {
                        case Qc41Kind.Marking:
                            // The marking is clipped to the alignment. On an alignment from 0 to
                            // 500, a marking at 480–520 draws 480–500.
                            double s0 = System.Math.Max(al.StartStation, System.Math.Min(o.Station, o.Station2));
                            double s1 = System.Math.Min(al.EndStation, System.Math.Max(o.Station, o.Station2));
                            // Empty or fully outside markings are skipped and not counted in n.
                            if (s1 - s0 < 1e-6) continue;
                            // Sub takes distances along the path, so stations are shifted by
                            // StartStation.
                            var mp = al.Path.Sub(s0 - al.StartStation, s1 - al.StartStation);
                            if (System.Math.Abs(o.Offset) > 1e-9) mp = mp.Offset(o.Offset);
                            var pl = ToPolyline(mp);
                            // For markings, Size is the painted line width.
                            pl.ConstantWidth = o.Size;
                            var mmdef = cat.Marking(o.Code);
                            // Yellow markings get colour 2. All others keep the layer colour.
                            if (mmdef != null && string.Equals(mmdef.Color, "yellow", System.StringComparison.OrdinalIgnoreCase)) pl.ColorIndex = 2;
                            Add(pl, LayerMark, o, true);
                            break;
                        case Qc41Kind.Delineator:
                            // Delineators and cones are fixed-radius circles that ignore the
                            // symbol size.
                            Add(new Circle(CadPath.P3(al.PointAt(o.Station, o.Offset)), Vector3d.ZAxis, 0.15), LayerDeli, o, true);
                            break;
                        case Qc41Kind.Cone:
                            Add(new Circle(CadPath.P3(al.PointAt(o.Station, o.Offset)), Vector3d.ZAxis, 0.25), LayerWz, o, true);
                            break;
                        default:
                            // Only the post line is primary. The face and label are rebuilt from
                            // it.
                            DrawSign(al, o, cat, symbol, textH, (e, primary) => Add(e, LayerSign, o, primary));
                            break;
                    }
                    // Counts objects, not entities.
                    n++;
                }
                tr.Commit();
            }
            return n;
        }

        private static Polyline ToPolyline(MIVELIA.Road.Path2 p)
        {
            var pl = new Polyline();
            int i = 0;
            // Each segment adds its start point with its bulge, and the last end point closes the
            // polyline. This needs at least one segment.
            foreach (var s in p.Segs) { pl.AddVertexAt(i++, new Point2d(s.A.X, s.A.Y), s.Bulge, 0, 0); }
            var last = p.Segs[p.Segs.Count - 1].B;
            pl.AddVertexAt(i, new Point2d(last.X, last.Y), 0, 0, 0);
            return pl;
        }

        // Biển: trụ đỡ đặt tại cọc, mặt biển vẽ bằng Qc41TypicalCad, kèm mã biển.
        private static void DrawSign(MIVELIA.Road.Alignment al, Core.Qc41.Qc41Object o, Core.Qc41.Qc41Catalog cat, double symbol, double textH, System.Action<Autodesk.AutoCAD.DatabaseServices.Entity, bool> add)
        {
            var def = cat.Sign(o.Code);
            // A negative Dir turns the sign to face the other travel direction.
            double th = al.DirectionAt(o.Station) + (o.Dir < 0 ? System.Math.PI : 0);
            V2 fwd = V2.Polar(th);
            int side = o.Offset >= 0 ? 1 : -1;                              // mắt biển ở bên phải (hoặc trái nếu Offset âm)
            var P0 = al.PointAt(o.Station, o.Offset);                       // vết trụ trên mặt đường
            var pn = al.Path.NormalAt(o.Station - al.StartStation) * side;
            double panelW = System.Math.Max(0.2, o.Size);                   // bề rộng trụ (m)
            add(new Autodesk.AutoCAD.DatabaseServices.Line(CadPath.P3(P0 - pn * (panelW / 2)), CadPath.P3(P0 + pn * (panelW / 2))), true);   // trụ đỡ, vuông góc tim đường
            // The face centre sits half a post, half a symbol and 0.2 m out from the post. With
            // Size 0.5 and symbol 3, that is 1.95 m.
            var C = P0 + pn * (panelW / 2 + symbol / 2 + 0.2);                   // tâm mặt biển
            var look = Core.Qc41.Qc41Typical.Look(cat, def);
            var ext = Core.Qc41.Qc41Typical.PanelExtent(look, symbol);
            // Scales the art so its larger extent equals symbol. An extent of 2 × 1.5 with symbol 3 gives
            // 1.5.
            double artScale = symbol / System.Math.Max(ext.X, ext.Y);
            var right = -fwd.Perp;                                    // +x mẫu = −pháp tuyến hướng đi; +y = hướng đi
            foreach (var p in Core.Qc41.Qc41Typical.Panel(look, symbol * artScale, new V2(0, 0), null, "panel"))
                Qc41TypicalCad.Emit(p, v => C + right * v.X + fwd * v.Y, 1.0,
                    System.Math.Atan2(right.Y, right.X), e => add(e, false), LayerSign);
            var lab = new Autodesk.AutoCAD.DatabaseServices.DBText { TextString = o.Code, Height = textH, HorizontalMode = Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextCenter, VerticalMode = Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextVerticalMid };
            var lnP = C + pn * (symbol / 2 + textH);        // mã biển đặt ngoài mặt biển
            // Between about 90° and 270° the label is turned 180° to stay readable. For example,
            // 200° becomes 20°.
            double lrot = NormAng(al.DirectionAt(o.Station)); if (lrot > System.Math.PI * 0.501 && lrot < System.Math.PI * 1.501) lrot = NormAng(lrot + System.Math.PI); // đọc từ trái
            lab.Rotation = lrot; lab.Position = CadPath.P3(lnP); lab.AlignmentPoint = CadPath.P3(lnP);
            add(lab, false);
        }
        /// <summary>
        /// Maps any angle into [0, 2π).
        /// </summary>
        private static double NormAng(double a) { a %= 2 * System.Math.PI; return a < 0 ? a + 2 * System.Math.PI : a; }

        /// <summary>Vẽ lại các nhóm từ XDATA — theo trục+Lý trình hiện tại.</summary>
        public static int Refresh(Database db, MIVELIA.Road.Alignment al)
        {
            // Everything is erased first, then only primary records are redrawn with the current
            // catalog and symbol size. Markings now outside the alignment are not drawn back.
            var items = Collect(db);
            if (items.Count == 0) return 0;
            Erase(db, items.Select(i => i.Id));
            int n = 0;
            var cat = Qc41Data.Catalog;
            double textH = JaldalixSettings.Current.TextHeight;
            foreach (var grp in items.Where(i => i.Primary).GroupBy(i => i.Group))
                n += Draw(db, al, grp.Select(i => i.Obj).ToList(), grp.Key, cat, Qc41Settings.Symbol, textH);
            return n;
        }
    }
}
