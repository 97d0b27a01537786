/*
 * Provides the AutoCAD commands that work from a road centerline. They label points with their
 * station, lay out stakes, import and export stake tables, unfold selected geometry along the
 * alignment, and place and check QCVN 41 traffic-safety objects. Most commands first get the
 * alignment through Align() and stop if the user cancels. A station is always
 * StationExts.Hit(point).S plus the alignment's StartStation. Drawn objects carry a source tag
 * (StakeCad.Auto or StakeCad.File), a group name or xdata, so later commands can find, erase and
 * redraw them instead of adding duplicates. Prompt answers that should be remembered are kept
 * through Regs under Defs.kpath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using MIVELIA.Road;
using MIVELIA.ExcelTable;
using JALDALIX.Core;
using JALDALIX.Core.Qc41;
using JALDALIX.UI;
using lorlaVik;
using lorlaVik.AutoCad;
using LMAN;

namespace JALDALIX
{
    /// <summary>
    /// Các lệnh của Lý trình tuyến mà ribbon, palette và từ khoá gọi tới. Cửa sổ WPF nằm trong UI/,
    /// mỗi lệnh mở cửa sổ chỉ gọi một hàm ở đó.
    /// </summary>
    public class MyCommands
    {
        /// <summary>
        /// Ed and Db look up the active document on every access, so each command works on
        /// whichever drawing is current when it runs.
        /// </summary>
        static Editor Ed => Application.DocumentManager.MdiActiveDocument.Editor;
        static Database Db => Application.DocumentManager.MdiActiveDocument.Database;

        /// <summary>Tim tuyến đã lưu, hoặc hỏi chọn tim khi chưa có; null khi người dùng bỏ.</summary>
        static Alignment Align()
        {
            // SpecifyCenterLine can leave Align null when the user cancels, so every caller must
            // check the result for null before using it.
            if (StationExts.Align == null) StationExts.SpecifyCenterLine();
            return StationExts.Align;
        }

        [CommandMethod("JALDALIX")]
        public void cmd_JALDALIX() { JaldalixPalette.Show(); }

        [CommandMethod("LTTTIM")]
        public void cmd_LTTTIM() { StationExts.SpecifyCenterLine(); }

        /// <summary>Từ khoá "?" của JALDALIX1: trạng thái bản quyền như LTTLICS.</summary>
        public static void cmd_JALDALIX_Check() { new cmdLicense().cmd_LicenseInfo(); }

        [CommandMethod("JALDALIX1")]
        public void cmd_JALDALIX1()
        {
            if (Align() == null) return;
            var o = JaldalixSettings.Current;
            // Copies the options into static fields of DVA2ndJig and DVBJigs, which the point
            // prompt and LabelPoint read; the `?? ""` keeps the Length test below from ever seeing
            // null.
            DVA2ndJig.Offset = o.Offset;
            DVBJigs.TENDIAVAT = o.FeatureName ?? "";
            int n = 0;
            // Mỗi vòng đọc lại CenterLine vì từ khoá Tim có thể đổi tim; TH/DIm/dimMn đã chạy xong thì kết thúc.
            while (true)
            {
                Point3d p = default; string kw = "";
                // Any status other than OK, such as Esc or a finished keyword, ends the loop.
                if (StationExts.CenterLine.GetSecondPointLine(ref p, ref kw) != PromptStatus.OK) break;
                // A point that cannot be labelled is skipped without counting it or advancing the
                // feature name, and the prompt repeats.
                if (!LabelPoint(Db, p, JaldalixSettings.Current)) continue;
                n++;
                if (DVBJigs.TENDIAVAT.Length > 0)
                {
                    var next = NextName(DVBJigs.TENDIAVAT);
                    // The advanced name goes to the static field used by the next LabelPoint, to
                    // the current settings and to the registry, so a later session resumes the
                    // numbering.
                    DVBJigs.TENDIAVAT = JaldalixSettings.Current.FeatureName = next;
                    Regs.Set<string>(Defs.kpath, "TENDIAVAT", next);
                }
            }
            Ed.WriteMessage($"\nĐã ghi {n} điểm lý trình.");
        }

        /// <summary>Mũi tên + chữ lý trình (+ tên địa vật khi có bản quyền) cho điểm p, như cmdDimKCTim.</summary>
        internal static bool LabelPoint(Database db, Point3d p, JaldalixOptions o)
        {
            var al = StationExts.Align;
            // b and d start as the foot point and the picked point. Calculate may replace both
            // through ref, and it returns false when no leader can be built, in which case nothing
            // is drawn.
            Point3d foot = StationExts.Foot(p), b = foot, d = p;
            if (al == null || !DVA2ndJig.Calculate(foot, p, ref b, ref d)) return false;
            double sta = StationExts.Hit(p).S + al.StartStation;
            string label = o.Label(sta);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // Arrowhead length and width are 0.1 and 0.03 of ArrowLength. When CreateArrow
                // returns null, the xdata stores ObjectId.Null instead of an arrow id.
                var arr = DVBJigs.CreateArrow(d, b, 0.1 * DVA2ndJig.ArrowLength, 0.03 * DVA2ndJig.ArrowLength);
                var arrId = arr != null ? arr.ToDatabase(tr, btr) : ObjectId.Null;
                var txt = Label(db, label, d, b, o, 7, true);
                // The xdata order must stay matched with LTTREFRESH and LTTXLSX: they read the
                // picked point at index 1, the label at 2 and the station at 3. The 2D distance
                // from the foot is the offset.
                Xdatas.AddXdata(txt, Defs.TxtLayer, p, label, sta, Curves.Dist2d(foot, p), 0.0, 0.0, 0.0, DVBJigs.TENDIAVAT, arrId);
                txt.ToDatabase(tr, btr);
                // The feature name is added only when a licence is present and the name is
                // non-empty. It is drawn in colour 1 below the leader, while the station label is
                // drawn in colour 7 above it.
                if (DVA2ndJig.HasLic && DVBJigs.TENDIAVAT.Length > 0)
                    Label(db, DVBJigs.TENDIAVAT, d, b, o, 1, false).ToDatabase(tr, btr);
                // A single transaction holds the arrow and both texts, so they are committed
                // together or not at all.
                tr.Commit();
            }
            return true;
        }

        /// <summary>
        /// Builds a centred text rotated along d→b and places it at the midpoint of d-b. It is then
        /// moved one text height to one side of the leader or the other, at angle a + π/2,
        /// depending on `up`.
        /// </summary>
        static DBText Label(Database db, string s, Point3d d, Point3d b, JaldalixOptions o, short color, bool up)
        {
            var txt = new DBText { TextString = s, Height = DVA2ndJig.Textheight, VerticalMode = TextVerticalMode.TextVerticalMid,
                                   HorizontalMode = TextHorizontalMode.TextCenter, ColorIndex = color };
            if (o.UseLayer) txt.SetLayer(Defs.TxtLayer);
            txt.AdjustAlignment(db);
            double a = d.GetAngleTo(b);
            txt.Rotation = a;
            txt.ToNorth();
            var mid = d.MidPointTo(b, 0.5);
            txt.AlignmentPoint = up ? mid.PolarUp(a + Math.PI / 2.0, txt.Height) : mid.PolarDown(a + Math.PI / 2.0, txt.Height);
            return txt;
        }

        /// <summary>Số cuối của tên tăng 1, giữ số 0 đứng đầu: "MIVELIA số 01" → "MIVELIA số 02", "12a" → "13a".</summary>
        internal static string NextName(string name)
        {
            var inc = name.GetIncrement();
            var digits = new string(inc.TakeWhile(char.IsDigit).ToArray());
            // When the increment does not begin with digits, the name is returned unchanged, and
            // JALDALIX1 keeps reusing the same name.
            if (digits.Length == 0) return name;
            // PadLeft keeps at least the original width. For example, "01" parses to 1, becomes 2
            // and is padded to "02", while "99" becomes "100" and grows by one character.
            var next = (long.Parse(digits) + 1).ToString().PadLeft(digits.Length, '0');
            return name.Substring(0, name.Length - inc.Length) + next + inc.Substring(digits.Length);
        }

        [CommandMethod("LTTDIM")]
        public void cmd_LTTDIM() { Dim(true); }

        [CommandMethod("LTTDIMMN")]
        public void cmd_LTTDIMMN() { Dim(false); }

        static void Dim(bool timtuyen)
        {
            // Như từ khoá DIm/dimMn của JALDALIX1.
            if (DVA2ndJig.Offset < 0.01)
                DVA2ndJig.Offset = Math.Max(0.0001, Regs.Get(Defs.kpath, "Offset", 1d, RegTFType.YesNo));
            cmdDimKCTim.cmd_Dim_KCL_den_Tim_Tuyen(timtuyen);
        }

        // === Cọc và tệp =====================================================================

        [CommandMethod("LTTCOC")]
        public void cmd_LTTCOC()
        {
            var al = Align(); if (al == null) return;
            Ed.WriteMessage($"\nĐã rải {DrawAuto(Db, al, JaldalixSettings.Current, out int erased)} cọc (xoá {erased}).");
        }

        /// <summary>Xoá cọc AUTO cũ rồi rải lại theo thiết lập.</summary>
        static int DrawAuto(Database db, Alignment al, JaldalixOptions o, out int erased)
        {
            // The rows come from a fresh layout of the whole alignment using the current options.
            var rows = StakeTable.Build(al, StationLayout.Generate(al, StakeTable.LayoutOptions(o)), o);
            // Only stakes tagged Auto are removed. Stakes imported from a file stay in place.
            var old = StakeCad.Collect(db).Where(s => s.Source == StakeCad.Auto).ToList();
            StakeCad.Erase(db, old.Select(s => s.Id));
            erased = old.Count(s => s.IsText);   // cọc, không phải số đối tượng (vạch + chữ)
            return StakeCad.Draw(db, al, rows, o, StakeCad.Auto);
        }

        [CommandMethod("LTTREFRESH")]
        public void cmd_LTTREFRESH()
        {
            var db = Db;
            // When reload fails the user is asked to pick a centerline again. If that is
            // cancelled, Align stays null and the command stops on the next line.
            if (!StationExts.Reload()) { Ed.WriteMessage("\nKhông đọc lại được tim tuyến, chọn lại tim (LTTTIM)."); StationExts.SpecifyCenterLine(); }
            var al = StationExts.Align; if (al == null) return;
            var o = JaldalixSettings.Current;
            int texts = 0;
            var sel = Ed.SelectAll(TextFilter());
            if (sel.Status == PromptStatus.OK)
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var id in sel.Value.GetObjectIds())
                    {
                        var t = (DBText)tr.GetObject(id, OpenMode.ForWrite);
                        var arr = t.GetXDataForApplication(Defs.TxtLayer).AsArray();
                        // Skips texts whose xdata is too short or has no point at index 1, so the
                        // fixed-index writes below only touch labels made by LabelPoint.
                        if (arr.Length < 4 || !(arr[1].Value is Point3d p)) continue;
                        double sta = StationExts.Hit(p).S + al.StartStation;
                        t.TextString = o.Label(sta);
                        // Only the label and station entries are rewritten, each keeping its type
                        // code. The picked point stays, so every refresh recomputes from the
                        // original pick. Changes to arr reach the entity only through the XData
                        // assignment.
                        arr[2] = new TypedValue(arr[2].TypeCode, t.TextString);
                        arr[3] = new TypedValue(arr[3].TypeCode, sta);
                        t.XData = new ResultBuffer(arr);
                        texts++;
                    }
                    tr.Commit();
                }
            var all = StakeCad.Collect(db);
            // Imported stakes are captured as StationMarks before they are erased, using one text
            // entry per stake, and are then rebuilt against the current alignment.
            var files = all.Where(s => s.IsText && s.Source == StakeCad.File)
                .Select(s => new StationMark { Station = s.Station, Name = s.Name, Kind = s.Kind, Radius = s.Radius, Deflection = s.Deflection }).ToList();
            // Automatic stakes are redrawn only if the drawing already had some. DrawAuto erases
            // only Auto-tagged items, so the file stakes captured above are unaffected.
            int auto = all.Any(s => s.Source == StakeCad.Auto) ? DrawAuto(db, al, o, out _) : 0;
            StakeCad.Erase(db, all.Where(s => s.Source == StakeCad.File).Select(s => s.Id));
            int file = files.Count > 0 ? StakeCad.Draw(db, al, StakeTable.Build(al, files, o), o, StakeCad.File) : 0;
            int qc = Qc41Cad.Refresh(db, al);
            Ed.WriteMessage($"\nĐã cập nhật {texts} chữ lý trình, {auto} cọc tự động, {file} cọc nhập, {qc} đối tượng ATGT.");
        }

        /// <summary>
        /// Matches TEXT entities that carry xdata registered under the name Defs.TxtLayer, which is
        /// the same name LabelPoint uses for the xdata application.
        /// </summary>
        static SelectionFilter TextFilter() => new SelectionFilter(new[] { new TypedValue(0, "TEXT"), new TypedValue((int)DxfCode.XDataStart), new TypedValue((int)DxfCode.ExtendedDataRegAppName, Defs.TxtLayer) });

        [CommandMethod("LTTXLSX")]
        public void cmd_LTTXLSX()
        {
            var al = Align(); if (al == null) return;
            var db = Db; var o = JaldalixSettings.Current;
            // MarksForTable sets fromDrawing to tell whether the marks came from stakes in the
            // drawing. The final message reports this.
            var rows = StakeTable.Build(al, StakeCad.MarksForTable(db, al, o, out bool fromDrawing), o);
            var pts = new List<StakeXlsx.TextPoint>();
            var sel = Ed.SelectAll(TextFilter());
            if (sel.Status == PromptStatus.OK)
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (var id in sel.Value.GetObjectIds())
                    {
                        var t = (DBText)tr.GetObject(id, OpenMode.ForRead);
                        var arr = t.GetXDataForApplication(Defs.TxtLayer).AsArray();
                        if (arr.Length < 4 || !(arr[1].Value is Point3d p)) continue;
                        // The station is taken from the stored xdata rather than recomputed, while
                        // the offset is recomputed against the current alignment.
                        pts.Add(new StakeXlsx.TextPoint { Text = t.TextString, Station = Convert.ToDouble(arr[3].Value), Offset = StationExts.Hit(p).Offset, X = p.X, Y = p.Y });
                    }
                    tr.Commit();
                }
            pts = pts.OrderBy(x => x.Station).ToList();
            var path = SaveName("Xuất bảng cọc", "coc.xlsx", "Excel (*.xlsx)|*.xlsx"); if (path == null) return;
            // The workbook has two sheets: the stake table first, then the labelled points sorted
            // by station.
            XlsxWriter.Write(path, new List<XlsxSheet> { new XlsxSheet { Model = StakeXlsx.Stakes(rows, o) }, new XlsxSheet { Model = StakeXlsx.Points(pts) } });
            Ed.WriteMessage($"\n{rows.Count} cọc ({(fromDrawing ? "từ bản vẽ" : "mặc định")}), {pts.Count} điểm → {path}");
        }

        [CommandMethod("LTTCSV")]
        public void cmd_LTTCSV()
        {
            var al = Align(); if (al == null) return;
            var o = JaldalixSettings.Current;
            var rows = StakeTable.Build(al, StakeCad.MarksForTable(Db, al, o, out _), o);
            var path = SaveName("Xuất bảng cọc", "coc.csv", "CSV (*.csv)|*.csv"); if (path == null) return;
            // At least three decimals are written. UTF8Encoding(true) writes a byte-order mark so
            // that readers detect UTF-8 for the Vietnamese text.
            File.WriteAllText(path, StakeTable.ToCsv(rows, Math.Max(3, o.ProperDecimals)), new UTF8Encoding(true));
            Ed.WriteMessage($"\nĐã ghi {rows.Count} cọc → {path}");
        }

        [CommandMethod("LTTNHAPCOC")]
        public void cmd_LTTNHAPCOC()
        {
            var al = Align(); if (al == null) return;
            var db = Db; var o = JaldalixSettings.Current;
            var r = Ed.GetFileNameForOpen(new PromptOpenFileOptions("\nTệp cọc (CSV / TXT / XLSX)") { Filter = "Bảng cọc (*.csv;*.txt;*.xlsx)|*.csv;*.txt;*.xlsx" });
            if (r.Status != PromptStatus.OK) return;
            // Rows from a workbook are joined with tabs, so the same text parser handles XLSX as
            // well as CSV and TXT.
            var lines = r.StringResult.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                ? Qc41Xlsx.ReadSignTable(r.StringResult).Select(row => string.Join("\t", row))
                : File.ReadAllLines(r.StringResult);
            var marks = StakeTable.Parse(lines);
            int all = marks.Count;
            // Nửa đơn vị số lẻ của nhãn: cọc cuối xuất ra "Km1+235.62" vẫn nằm trong tim 1235.6194.
            double tol = 0.5 * Math.Pow(10, -o.ProperDecimals);
            // For example, with ProperDecimals 2 the tolerance is 0.005. A stake at 1235.62
            // against an end station of 1235.6194 is 0.0006 past the end and is kept.
            marks = marks.Where(m => m.Station >= al.StartStation - tol && m.Station <= al.EndStation + tol).ToList();
            if (marks.Count < all) Ed.WriteMessage($"\nBỏ {all - marks.Count} cọc ngoài phạm vi tim.");
            // Every earlier imported stake is erased first, so an import replaces the previous one
            // instead of adding to it. Automatic stakes are left alone.
            StakeCad.Erase(db, StakeCad.Collect(db).Where(s => s.Source == StakeCad.File).Select(s => s.Id));
            Ed.WriteMessage($"\nĐã nhập {StakeCad.Draw(db, al, StakeTable.Build(al, marks, o), o, StakeCad.File)} cọc.");
        }

        static string SaveName(string message, string name, string filter)
        {
            var r = Ed.GetFileNameForSave(new PromptSaveFileOptions("\n" + message) { Filter = filter, InitialFileName = name });
            // Returns null on cancel, and every caller stops when it gets null.
            return r.Status == PromptStatus.OK ? r.StringResult : null;
        }

        // === Duỗi thẳng =====================================================================

        [CommandMethod("LTTDUOI")]
        public void cmd_LTTDUOI()
        {
            var al = Align(); if (al == null) return;
            var ed = Ed; var db = Db; var o = JaldalixSettings.Current;
            double? s1 = null, s2 = null;
            // Enter ở điểm 1 = cả tuyến.
            var r1 = ed.GetPoint(new PromptPointOptions("\nĐiểm đầu đoạn duỗi <cả tuyến>: ") { AllowNone = true });
            if (r1.Status == PromptStatus.OK)
            {
                var r2 = ed.GetPoint(new PromptPointOptions("\nĐiểm cuối đoạn duỗi: ") { BasePoint = r1.Value, UseBasePoint = true });
                if (r2.Status != PromptStatus.OK) return;
                // Picked points are in UCS and are converted to WCS before Hit. s1 may be greater
                // than s2 when the points are picked backwards, and both are passed through as
                // given.
                s1 = StationExts.Hit(r1.Value.ToWCS()).S + al.StartStation;
                s2 = StationExts.Hit(r2.Value.ToWCS()).S + al.StartStation;
            }
            else if (r1.Status != PromptStatus.None) return;
            var sel = ed.GetSelection();
            if (sel.Status != PromptStatus.OK) return;
            var pr = ed.GetPoint("\nĐiểm đặt bản vẽ duỗi: ");
            if (pr.Status != PromptStatus.OK) return;
            var cad = new UnfoldCad(new UnfoldCore(al, o, CadPath.XY(pr.Value.ToWCS()), s1, s2));
            cad.Run(db, sel.Value.GetObjectIds());
            // The counters in the message are read from cad after Run and DrawFrame have both
            // finished.
            cad.DrawFrame(db, o);
            ed.WriteMessage($"\nDuỗi: {cad.Curves} đường ({cad.Pieces} đoạn), {cad.Texts} chữ, {cad.Blocks} block, {cad.Hatches} hatch; " +
                            $"bỏ qua {cad.Skipped}, ngoài dải {cad.Outside}, bước nhảy {cad.Jumps}.");
        }

        // === ATGT (QCVN 41) ================================================================

        static Qc41Catalog Catalog()
        {
            var cat = Qc41Data.Catalog;
            // A loading error is only reported; the catalog is still returned and used.
            if (!string.IsNullOrEmpty(Qc41Data.LastError)) Ed.WriteMessage("\n" + Qc41Data.LastError);
            return cat;
        }

        static int DrawQc41(Database db, Alignment al, IEnumerable<Qc41Object> objs, string group, Qc41Catalog cat)
            => Qc41Cad.Draw(db, al, objs, group, cat, Qc41Settings.Symbol, JaldalixSettings.Current.TextHeight);

        [CommandMethod("LTTATGT")]
        public void cmd_LTTATGT()
        {
            var al = Align(); if (al == null) return;
            var ed = Ed; var db = Db; var cat = Catalog(); var o = Qc41Settings.Load();
            if (Exts.Kword(Defs.kpath, "Qc41Range", "ToanTuyen Doan", "ToanTuyen", "\nPhạm vi") != PromptStatus.OK) return;
            // The choice is read back through Regs under the same key passed to Exts.Kword.
            // Without the Doan branch, o.From and o.To keep the values from the loaded settings.
            if (Regs.Get<string>(Defs.kpath, "Qc41Range", "ToanTuyen") == "Doan")
            {
                var ln = ed.GetLine(); if (ln == null) return;
                double a = StationExts.Hit(ln.StartPoint).S + al.StartStation, b = StationExts.Hit(ln.EndPoint).S + al.StartStation;
                // The bounds are ordered, so the line may be drawn in either direction.
                o.From = Math.Min(a, b); o.To = Math.Max(a, b);
            }
            if (Exts.Kword(Defs.kpath, "Qc41Groups", "TatCa Bien Vach CocTieu", "TatCa", "\nNhóm đối tượng") != PromptStatus.OK) return;
            var g = Regs.Get<string>(Defs.kpath, "Qc41Groups", "TatCa");
            var groups = new List<Tuple<string, Func<List<Qc41Object>>>>();
            // Each plan is wrapped in a lambda and runs only when its group is replaced in the
            // loop below.
            if (g == "TatCa" || g == "Bien") groups.Add(Tuple.Create("ATGT.BIEN", (Func<List<Qc41Object>>)(() => Qc41Plan.CurveSigns(al, cat, o))));
            if (g == "TatCa" || g == "Vach") groups.Add(Tuple.Create("ATGT.VACH", (Func<List<Qc41Object>>)(() => Qc41Plan.Markings(al, cat, o))));
            if (g == "TatCa" || g == "CocTieu") groups.Add(Tuple.Create("ATGT.COCTIEU", (Func<List<Qc41Object>>)(() => Qc41Plan.Delineators(al, cat, o))));
            foreach (var x in groups)
                ed.WriteMessage($"\n{x.Item1}: {Replace(db, al, x.Item1, x.Item2(), cat, o.From, o.To)} đối tượng.");
            // The check runs over every traffic-safety object in the drawing after all the chosen
            // groups have been replaced.
            var issues = Qc41Check.Run(Qc41Cad.Objects(db), cat, al.StartStation, al.EndStation);
            ed.WriteMessage($"\nKiểm tra: {issues.Count} ghi chú" + (issues.Count > 0 ? " (xem LTTKTATGT)." : "."));
        }

        /// <summary>Thay nhóm `name` trong đoạn from..to bằng `objs`. Vạch dài hơn đoạn giữ lại phần ngoài đoạn;
        /// đối tượng cũ trùng chỗ đối tượng mới (biển trước đường cong nằm ngoài đoạn) cũng được thay.</summary>
        static int Replace(Database db, Alignment al, string name, List<Qc41Object> objs, Qc41Catalog cat, double from, double to)
        {
            var old = Qc41Cad.Collect(db).Where(i => i.Group == name).ToList();
            var keep = new List<Qc41Object>();
            // A primary marking that crosses a range boundary is cut, and the parts outside are
            // redrawn. For example, a marking from 100 to 300 with a range of 150 to 250 keeps
            // 100–150 and 250–300.
            foreach (var x in old.Where(i => i.Primary && i.Obj.Kind == Qc41Kind.Marking).Select(i => i.Obj))
            {
                double a = Math.Min(x.Station, x.Station2), b = Math.Max(x.Station, x.Station2);
                if (b < from - 1e-6 || a > to + 1e-6) continue;
                if (a < from - 1e-6) keep.Add(Piece(x, a, from));
                if (b > to + 1e-6) keep.Add(Piece(x, to, b));
            }
            Qc41Cad.EraseGroups(db, g => g == name, from, to);
            // Old objects that match a new one in kind, code, direction, station and offset within
            // 1e-6 are erased even when they lie outside the range, so running the command again
            // does not duplicate them.
            Qc41Cad.Erase(db, old.Where(i => objs.Any(n => n.Kind == i.Obj.Kind && n.Code == i.Obj.Code && n.Dir == i.Obj.Dir
                && Math.Abs(n.Station - i.Obj.Station) < 1e-6 && Math.Abs(n.Offset - i.Obj.Offset) < 1e-6)).Select(i => i.Id));
            DrawQc41(db, al, keep, name, cat);
            // The returned count covers only the new objects, not the kept pieces.
            return DrawQc41(db, al, objs, name, cat);
        }

        /// <summary>
        /// Copies every field except the stations, which become s0 and s1.
        /// </summary>
        static Qc41Object Piece(Qc41Object x, double s0, double s1) => new Qc41Object { Kind = x.Kind, Code = x.Code, Station = s0, Station2 = s1,
            Offset = x.Offset, Dir = x.Dir, Size = x.Size, Height = x.Height, Note = x.Note };

        [CommandMethod("LTTBIEN")]
        public void cmd_LTTBIEN()
        {
            if (Align() == null) return;
            // The last code used is preselected and is saved again after each pick.
            var code = SignWindows.PickCode(Catalog(), Qc41Settings.Load().Road, Regs.Get<string>(Defs.kpath, "Qc41LastSign", ""));
            if (string.IsNullOrEmpty(code)) return;
            Regs.Set<string>(Defs.kpath, "Qc41LastSign", code);
            PlaceSigns(code);
        }

        [CommandMethod("-LTTBIEN")]
        public void cmd_LTTBIEN_CommandLine()
        {
            if (Align() == null) return;
            // This is the command-line form, with no window. The code is stored in the registry
            // with W.201a as the default, then read back.
            if (Exts.GetString(Defs.kpath, "Qc41LastSign", "\nMã biển (vd W.201a): ", "W.201a", false) != PromptStatus.OK) return;
            PlaceSigns(Regs.Get<string>(Defs.kpath, "Qc41LastSign", "W.201a"));
        }

        /// <summary>Đặt biển `code` tại các điểm chọn, cho tới Enter/Esc.</summary>
        static void PlaceSigns(string code)
        {
            var al = StationExts.Align; var cat = Catalog(); var o = Qc41Settings.Load();
            // An unknown code only triggers a warning; the sign is still placed.
            if (cat.Sign(code) == null) Ed.WriteMessage($"\nMã {code} chưa có trong catalog (ký hiệu hình tròn).");
            int n = 0;
            while (true)
            {
                var r = Ed.GetPoint(new PromptPointOptions($"\nChọn điểm đặt biển {code}: ") { AllowNone = true });
                if (r.Status != PromptStatus.OK) break;
                var h = StationExts.Hit(r.Value.ToWCS());
                // The side comes from the sign of the offset, and an offset of exactly 0 counts as
                // side 1.
                var row = new SignRow { Station = h.S + al.StartStation, Side = h.Offset >= 0 ? 1 : -1, Code = code };
                // Each point is drawn straight away in its own call, in group "BIEN".
                n += DrawQc41(Db, al, new[] { Qc41SignList.ToObject(row, cat, o) }, "BIEN", cat);
            }
            Ed.WriteMessage($"\nĐã đặt {n} biển {code}.");
        }

        [CommandMethod("LTTDSBIEN")]
        public void cmd_LTTDSBIEN()
        {
            var al = Align(); if (al == null) return;
            var db = Db; var cat = Catalog(); var o = Qc41Settings.Load();
            // Signs from both DSBIEN and BIEN are loaded for editing.
            var initial = Qc41Cad.Collect(db).Where(i => i.Primary && i.Obj.Kind == Qc41Kind.Sign && (i.Group == "DSBIEN" || i.Group == "BIEN"))
                .Select(i => Qc41SignList.FromObject(i.Obj, cat, o)).ToList();
            var rows = SignWindows.EditList(cat, o, al, initial);
            if (rows == null) return;
            // After editing, both groups are erased and every sign is redrawn as DSBIEN, so signs
            // placed with LTTBIEN move into that group. A cancelled edit (rows null) leaves the
            // drawing untouched.
            Qc41Cad.EraseGroups(db, g => g == "DSBIEN" || g == "BIEN");
            Ed.WriteMessage($"\nĐã đặt {DrawQc41(db, al, rows.Select(r => Qc41SignList.ToObject(r, cat, o)), "DSBIEN", cat)} biển.");
        }

        [CommandMethod("LTTCAUTAO")]
        public void cmd_LTTCAUTAO()
        {
            var cat = Catalog(); var o = Qc41Settings.Load();
            // The request is seeded from the objects already in the drawing, and the road type and
            // urban flag come from the settings.
            var req = new TypicalRequest { Items = Qc41Typical.FromObjects(Qc41Cad.Objects(Db)), Road = o.Road, Urban = o.Urban };
            req = SignWindows.Typical(cat, req);
            if (req == null) return;
            var sheet = Qc41Typical.Sheet(cat, req);
            var pr = Ed.GetPoint("\nĐiểm đặt bản vẽ cấu tạo (góc trên trái): ");
            if (pr.Status != PromptStatus.OK) return;
            int n = Qc41TypicalCad.DrawSheet(Db, sheet, pr.Value.ToWCS(), 1000);
            foreach (var s in sheet.Notes) Ed.WriteMessage("\n" + s);
            // Each total multiplies the per-item steel or concrete by that row's count.
            Ed.WriteMessage($"\nĐã vẽ {n} đối tượng; thép {sheet.Rows.Sum(r => r.SteelKg * r.Count):0.##} kg, bê tông móng {sheet.Rows.Sum(r => r.Concrete * r.Count):0.###} m³.");
        }

        [CommandMethod("LTTDBGT")]
        public void cmd_LTTDBGT()
        {
            var al = Align(); if (al == null) return;
            var ed = Ed; var db = Db; var cat = Catalog(); var o = Qc41Settings.Load();
            var r1 = ed.GetPoint("\nĐiểm đầu vùng thi công: "); if (r1.Status != PromptStatus.OK) return;
            var r2 = ed.GetPoint(new PromptPointOptions("\nĐiểm cuối vùng thi công: ") { BasePoint = r1.Value, UseBasePoint = true });
            if (r2.Status != PromptStatus.OK) return;
            PathHit h1 = StationExts.Hit(r1.Value.ToWCS()), h2 = StationExts.Hit(r2.Value.ToWCS());
            // The side comes from the sum of both offsets. For example, 2 and -0.5 sum to 1.5,
            // which gives side 1. S0 and S1 are passed in the order they were picked.
            var z = new WorkZoneInput { S0 = h1.S + al.StartStation, S1 = h2.S + al.StartStation, Side = h1.Offset + h2.Offset >= 0 ? 1 : -1,
                                        Width = Qc41Settings.WorkWidth, Opposing = true };
            var res = Qc41WorkZone.Plan(al, cat, o, z);
            int n = DrawQc41(db, al, res.Objects, "DBGT", cat);
            var jo = JaldalixSettings.Current;
            ed.WriteMessage($"\nĐBGT: {n} đối tượng, côn {res.Taper:0.#} m, đệm {res.Buffer:0.#} m, {jo.Label(res.TaperStart)} → {jo.Label(res.EndTaper)}.");
            foreach (var w in res.Warnings) ed.WriteMessage("\n⚠ " + w);
        }

        [CommandMethod("LTTKLATGT")]
        public void cmd_LTTKLATGT()
        {
            var objs = Qc41Cad.Objects(Db);
            if (objs.Count == 0) { Ed.WriteMessage("\nChưa có đối tượng ATGT."); return; }
            var cat = Catalog(); var al = StationExts.Align;
            // Without an alignment, al is null and the check gets null station bounds.
            var check = Qc41Check.Run(objs, cat, al?.StartStation, al?.EndStation);
            var path = SaveName("Xuất khối lượng ATGT", "KL_ATGT.xlsx", "Excel (*.xlsx)|*.xlsx"); if (path == null) return;
            // The workbook is written first, and then the quantity rows are also echoed to the
            // command line.
            XlsxWriter.Write(path, Qc41Xlsx.Build(objs, cat, check, JaldalixSettings.Current));
            foreach (var r in Qc41Qty.Build(objs, cat))
                Ed.WriteMessage($"\n{r.Group}\t{r.Code}\t{r.Count}\t{r.Quantity:0.##} {r.Unit}");
            Ed.WriteMessage($"\nĐã ghi {objs.Count} đối tượng → {path}");
        }

        [CommandMethod("LTTKTATGT")]
        public void cmd_LTTKTATGT()
        {
            var al = StationExts.Align;
            var issues = Qc41Check.Run(Qc41Cad.Objects(Db), Catalog(), al?.StartStation, al?.EndStation);
            if (issues.Count == 0) Ed.WriteMessage("\nKhông phát hiện lỗi.");
            // Issues are numbered from 1 in the order Run returns them.
            for (int i = 0; i < issues.Count; i++) Ed.WriteMessage($"\n{i + 1}. {issues[i]}");
        }

        [CommandMethod("LTTTH")]
        public void cmd_LTTTH() { Ed.Tong_hop_Ly_trinh(); }
    }
}
