/*
 * Provides a settings panel for traffic-safety layout with four groups: road parameters, signs and
 * markings, work-zone control, and quantities with catalog status. Load copies the stored
 * Qc41Settings into the controls and shows the catalog's sign, marking and unverified counts. Save
 * reads the controls back, stores them, then calls Load again so the fields show what was actually
 * kept. The command buttons built with PaletteUi.Btn call Save before starting their command.
 * SignIcon turns a sign definition into a unit-sized list of primitives from Qc41Typical, and
 * PanelGlyph paints that list scaled to the control.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using MIVELIA.PaletteKit;
using MIVELIA.Road;
using MIVELIA.Wpf.Shell;
using JALDALIX.Core.Qc41;
using lorlaVik;

namespace JALDALIX.UI
{
    internal sealed class Qc41Tab : System.Windows.Controls.UserControl
    {
        public Qc41Tab()
        {
            // The groups below are all attached to this page, and the footer closes it at the end
            // of the constructor.
            var page = PaletteUi.Page(this);

            var road = PaletteUi.Group(page, "1.", "Thông số đường", "🛣");
            // The local group variable has the same name as the combo field, so the field is
            // reached as this.road. The combo starts on the third name, which is also the fallback
            // used in Load and Save.
            this.road = Props.AddCombo(road, "Loại đường", RoadNames[2],
                "Quyết định kích thước biển (QCVN 41:2024 Điều 12, Bảng 2)", false, RoadNames);
            // Text fields start empty; the Load call at the end of the constructor fills them from
            // the stored settings.
            speed = Props.AddText(road, "Tốc độ TK (km/h)", "",
                "Chọn nét/hở vạch, côn công trường, khoảng cách biển báo trước");
            half = Props.AddText(road, "Nửa phần xe chạy (m)", "", "Từ tim tới mép phần xe chạy");
            shoulder = Props.AddText(road, "Bề rộng lề (m)", "",
                "Mép biển cách mép phần xe chạy = lề, kẹp trong 0,5–1,7 m");
            lanes = Props.AddText(road, "Số làn mỗi chiều", "");
            twoWay = Props.AddYesNo(road, "Đường hai chiều", true, "Vạch tim, biển cả hai chiều");
            urban = Props.AddYesNo(road, "Khu đông dân cư", false, "Biển cao 2,0 m");
            mountain = Props.AddYesNo(road, "Đường vùng núi", false, "Biển ngoặt khi R ≤ 40 m");

            var mark = PaletteUi.Group(page, "2.", "Biển, vạch, cọc tiêu", "🚦");
            edge = Props.AddYesNo(mark, "Vạch mép 3.1a", true, null);
            solidR = Props.AddText(mark, "Vạch tim liền khi R ≤", "",
                "0 = không đổi; > 0: vạch 1.2 (cấm vượt) trên đường cong bán kính nhỏ (m)");
            required = Props.AddYesNo(mark, "Cọc tiêu lưng cong", true,
                "Yes: chỉ phía lưng đường cong (Điều 54.1); No: hai bên toàn đoạn");
            symbol = Props.AddText(mark, "Cỡ ký hiệu biển (m)", "",
                "Ký hiệu trên bình đồ; nét tấm biển vẫn đúng kích thước thật");
            // Saving first makes the stored settings match the form before the command starts.
            PaletteUi.Bar(mark, PaletteUi.Btn("Lập ATGT tự động 🚦",
                "LTTATGT: biển ngoặt + vạch + cọc tiêu (chọn đoạn/nhóm bằng từ khoá)",
                () => { Save(); PaletteUi.Run("LTTATGT"); }, Brushes.Lime));
            PaletteUi.Bar(mark, PaletteUi.Btn("Đặt biển ⚠",
                "LTTBIEN: chọn loại biển trong cửa sổ rồi chọn điểm đặt (-LTTBIEN: gõ mã trên dòng lệnh)",
                () => { Save(); PaletteUi.Run("LTTBIEN"); }, Brushes.Yellow),
                PaletteUi.Btn("Lưu 💾", "Lưu thông số", Save, Brushes.Cyan));
            PaletteUi.Bar(mark, PaletteUi.Btn("Danh sách biển mẫu 📋",
                "LTTDSBIEN: soạn danh sách biển theo lý trình (bên, chiều xe, loại biển, thông số), nhập / xuất Excel, rồi đặt lên bản vẽ",
                () => { Save(); PaletteUi.Run("LTTDSBIEN"); }, Brushes.Orange));
            PaletteUi.Bar(mark, PaletteUi.Btn("Cấu tạo biển & thiết bị 📐",
                "LTTCAUTAO: bản vẽ cấu tạo tấm biển (theo mã, kích thước theo loại đường), cột 1 / 2 trụ, móng, cọc tiêu, chóp nón + bảng khối lượng – mặc định các biển đang có trong bản vẽ",
                () => { Save(); PaletteUi.Run("LTTCAUTAO"); }, Brushes.Aquamarine));

            var work = PaletteUi.Group(page, "3.", "ĐBGT khi thi công", "🚧");
            workWidth = Props.AddText(work, "Bề rộng chiếm dụng (m)", "", "Tính từ mép phần xe chạy vào trong");
            workLimit = Props.AddText(work, "Hạn chế tốc độ (km/h)", "", "0 = không đặt P.127 / biển hết hạn chế");
            PaletteUi.Bar(work, PaletteUi.Btn("Bố trí ĐBGT 🚧",
                "LTTDBGT: chọn hai điểm đầu/cuối vùng thi công trong làn bị chiếm",
                () => { Save(); PaletteUi.Run("LTTDBGT"); }, Brushes.Orange));

            var bom = PaletteUi.Group(page, "4.", "Khối lượng & kiểm tra", "📊");
            PaletteUi.Bar(bom,
                PaletteUi.Cmd("Khối lượng", "LTTKLATGT", "Xuất khối lượng ATGT ra .xlsx", Brushes.Yellow),
                PaletteUi.Cmd("Kiểm tra ✔", "LTTKTATGT", "Kiểm tra bố trí theo QCVN 41", Brushes.Magenta));

            catInfo = PaletteUi.Info(bom, "Catalog", "");
            catUnverified = PaletteUi.Info(bom, "Chưa đối chiếu", "");
            catSource = PaletteUi.Info(bom, "Nguồn", "");
            // Reload and Load run right after Open returns. The "Nạp lại" button repeats them once
            // the file has been edited.
            PaletteUi.Bar(bom, PaletteUi.Btn("Sửa catalog 📝",
                "Chép catalog mặc định ra %APPDATA%\\MIVELIA\\JALDALIX\\qc41.json (nếu chưa có) rồi mở",
                () => { PaletteUi.Open(Qc41Data.EnsureUserCopy()); Qc41Data.Reload(); Load(); },
                Brushes.Aquamarine),
                PaletteUi.Btn("Nạp lại 🔄", "Đọc lại qc41.json sau khi sửa",
                () => { Qc41Data.Reload(); Load(); }, Brushes.Cyan));

            PaletteUi.Footer(page);
            // Refilling whenever the tab becomes visible picks up settings saved while it was
            // hidden.
            IsVisibleChanged += (s, e) => { if ((bool)e.NewValue) Load(); };
            Load();
        }

        /// <summary>
        /// Roads and RoadNames are parallel arrays: index i in one matches index i in the other,
        /// and index 2 is the fallback in both directions. Their order must stay in sync.
        /// </summary>
        private static readonly string[] Roads = { "expressway", "dualRural", "ordinary", "urban" };
        private static readonly string[] RoadNames = { "Cao tốc", "Đường đôi ngoài đô thị", "Đường thông thường", "Đô thị" };

        private readonly TextBoxWithGetDist speed, half, shoulder, lanes, solidR,
            workLimit, workWidth, symbol;
        private readonly DarkCombobox road, twoWay, urban, mountain, edge, required;
        private readonly System.Windows.Controls.TextBox catInfo, catUnverified, catSource;

        /// <summary>
        /// The stored road key is mapped to its display name by index. For example "urban" gives 3
        /// and "Đô thị", while an unknown key gives -1 and falls back to "Đường thông thường".
        /// WorkWidth and Symbol are read from static Qc41Settings properties, not from the loaded
        /// object.
        /// </summary>
        private void Load()
        {
            var o = Qc41Settings.Load();
            int i = Array.IndexOf(Roads, o.Road);
            road.Value = RoadNames[i < 0 ? 2 : i];
            PaletteUi.Put(speed, o.Speed);
            PaletteUi.Put(half, o.HalfWidth);
            PaletteUi.Put(shoulder, o.Shoulder);
            lanes.TB.Text = o.LanesPerDir.ToString();
            Props.SetYes(twoWay, o.BothDirections);
            Props.SetYes(urban, o.Urban);
            Props.SetYes(mountain, o.Mountain);
            Props.SetYes(edge, o.EdgeLines);
            PaletteUi.Put(solidR, o.CenterSolidRMax);
            Props.SetYes(required, o.DelineatorOnlyRequired);
            PaletteUi.Put(workLimit, o.WorkSpeedLimit);
            PaletteUi.Put(workWidth, Qc41Settings.WorkWidth);
            PaletteUi.Put(symbol, Qc41Settings.Symbol);

            // Trạng thái catalog; tự kiểm để người dùng biết số liệu nào chưa đối chiếu (verified)
            try
            {
                // Catalog status sits in its own try block, so an error here leaves the road
                // fields filled. Only catInfo shows the failure, and the other two boxes keep
                // their previous text.
                var c = Qc41Data.Catalog;
                int pending = c.Unverified().Count;
                catInfo.Text = c.Signs.Count + " biển, " + c.Markings.Count + " vạch";
                catInfo.ToolTip = c.Standard;
                // A nonzero count is shown in orange, for example "3 số liệu"; zero shows "Không"
                // in the good colour.
                catUnverified.Text = pending > 0 ? pending + " số liệu" : "Không";
                catUnverified.Foreground = pending > 0 ? Brushes.Orange : PaletteUi.Good;
                catUnverified.ToolTip = "Số liệu thiết kế / chưa đối chiếu QCVN (verified = false trong qc41.json)";
                catSource.Text = Qc41Data.Source;
                // When the catalog reported an error, it is appended to the tooltip on a new line
                // and the source text turns to the bad colour.
                catSource.ToolTip = Qc41Data.Source
                    + (Qc41Data.LastError != null ? "\n" + Qc41Data.LastError : "");
                catSource.Foreground = Qc41Data.LastError != null ? PaletteUi.Bad : PaletteUi.Fore;
            }
            catch (Exception ex)
            {
                catInfo.Text = "Lỗi đọc catalog";
                catInfo.ToolTip = ex.Message;
            }
        }

        /// <summary>
        /// Saving starts from the stored settings, so values not on the form are kept. Each
        /// PaletteUi.Num call gets the current stored value as its fallback argument.
        /// </summary>
        private void Save()
        {
            var o = Qc41Settings.Load();
            int i = Array.IndexOf(RoadNames, road.Value);
            o.Road = Roads[i < 0 ? 2 : i];
            o.Speed = PaletteUi.Num(speed, o.Speed);
            o.HalfWidth = PaletteUi.Num(half, o.HalfWidth);
            o.Shoulder = PaletteUi.Num(shoulder, o.Shoulder);
            // The lane count is truncated and clamped to at least 1. For example, "2.7" gives 2
            // and "0" or "-2" gives 1.
            o.LanesPerDir = Math.Max(1, (int)PaletteUi.Num(lanes, o.LanesPerDir));
            o.BothDirections = Props.IsYes(twoWay);
            o.Urban = Props.IsYes(urban);
            o.Mountain = Props.IsYes(mountain);
            o.EdgeLines = Props.IsYes(edge);
            o.CenterSolidRMax = PaletteUi.Num(solidR, o.CenterSolidRMax);
            o.DelineatorOnlyRequired = Props.IsYes(required);
            o.WorkSpeedLimit = PaletteUi.Num(workLimit, o.WorkSpeedLimit);

            Qc41Settings.Save(o);
            // WorkWidth and Symbol are static properties set directly, outside the object passed
            // to Qc41Settings.Save.
            Qc41Settings.WorkWidth = PaletteUi.Num(workWidth, Qc41Settings.WorkWidth);
            Qc41Settings.Symbol = PaletteUi.Num(symbol, Qc41Settings.Symbol);
            // Reloading shows the normalized values, such as the clamped lane count or a road name
            // that fell back to the default.
            Load();
        }
    }

    // Biểu tượng biển vẽ bằng nét vector.
    internal static class SignIcon
    {
        public static FrameworkElement Create(Qc41Catalog cat, SignDef s, double size)
        {
            // A null sign is labelled "?". The catalog is passed through to Qc41Typical.Look
            // unchanged, including null.
            return Build(Qc41Typical.Look(cat, s), s?.Code ?? "?", size);
        }

        public static FrameworkElement Create(SignDef s, double size)
        {
            return Create(null, s, size);
        }

        public static FrameworkElement Create(string code, string group, string shape, double size)
        {
            // A throwaway SignDef carries only the code, group and shape, for callers that have no
            // catalog entry.
            return Build(Qc41Typical.Look(null, new SignDef { Code = code, Group = group, Shape = shape }), code, size);
        }

        private static FrameworkElement Build(SignLook look, string code, double size)
        {
            // A null code becomes empty, and everything up to and including the first dot is
            // removed from the label.
            string c = code ?? "";
            int dot = c.IndexOf('.');
            if (dot >= 0) c = c.Substring(dot + 1);                 // "P.245" → "245"
            // The extent is measured at scale 1. scale rescales the longest side to 1: an extent of
            // 1.2 × 0.8 gives scale ≈ 0.833.
            var ext = Qc41Typical.PanelExtent(look, 1);
            double scale = 1.0 / Math.Max(ext.X, ext.Y);
            var prims = Qc41Typical.Panel(look, scale, new V2(0, 0), c, "panel");   // cao = 1 → cạnh dài nhất đúng size
            // The glyph is square at size × size. The tooltip keeps the full code, including its
            // prefix.
            return new PanelGlyph(prims) { Width = size, Height = size, SnapsToDevicePixels = true, ToolTip = code };
        }

        /// <summary>
        /// Holds primitives in panel units, with the longest side equal to 1, and maps them to
        /// pixels only when rendering.
        /// </summary>
        private sealed class PanelGlyph : System.Windows.FrameworkElement
        {
            private readonly List<TPrim> prims;
            public PanelGlyph(List<TPrim> p) { prims = p; }

            protected override void OnRender(DrawingContext dc)
            {
                double px = Math.Min(ActualWidth, ActualHeight);
                // Below 2 px on the smaller side nothing is drawn.
                if (px < 2) return;
                // k makes one panel unit span 96% of the smaller side. Panel (0,0) lands at the
                // control centre and Y is flipped, because screen Y grows downward. With a 40×40
                // control, k = 38.4 and point (0.5, 0.5) maps to (39.2, 0.8).
                double ox = ActualWidth / 2, oy = ActualHeight / 2, k = px * 0.96;
                double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                Point toScreen(V2 v) => new Point(ox + v.X * k, oy - v.Y * k);
                // The closed flag sets both filled and closed on the figure. The point list must
                // contain at least one point, since its first entry starts the figure.
                Geometry geo(List<Point> pts, bool closed)
                {
                    var sg = new StreamGeometry();
                    using (var gc = sg.Open())
                    {
                        gc.BeginFigure(pts[0], closed, closed);
                        gc.PolyLineTo(pts.Skip(1).ToList(), true, true);
                    }
                    sg.Freeze();
                    return sg;
                }
                foreach (var p in prims)
                {
                    // Each primitive's colour becomes a brush, with black as the fallback.
                    Brush fill = TypicalPreview.BrushOf(p.Color, Brushes.Black);
                    switch (p.Kind)
                    {
                        case TpKind.Fill:
                            // A fill with no point list is a solid disc of radius R around C.
                            if (p.Pts == null) dc.DrawEllipse(fill, null, toScreen(p.C), p.R * k, p.R * k);
                            else if (p.Holes != null && p.Holes.Count > 0)
                            {
                                // khoét lỗ theo quy tắc EvenOdd
                                var gg = new GeometryGroup { FillRule = FillRule.EvenOdd };
                                gg.Children.Add(geo(p.Pts.Select(toScreen).ToList(), true));
                                foreach (var h in p.Holes)
                                    if (h.Count >= 3) gg.Children.Add(geo(h.Select(toScreen).ToList(), true));
                                gg.Freeze();
                                dc.DrawGeometry(fill, null, gg);
                            }
                            else dc.DrawGeometry(fill, null, geo(p.Pts.Select(toScreen).ToList(), true));
                            break;
                        case TpKind.Circle:
                            // The Circle kind is always drawn as a thin gray outline, whatever its
                            // colour.
                            dc.DrawEllipse(null, new Pen(Brushes.Gray, 0.5), toScreen(p.C), p.R * k, p.R * k);
                            break;
                        case TpKind.Poly:
                            if (p.Pts != null && p.Pts.Count >= 2)
                            {
                                // With no colour the line is a 0.5 px gray hairline. Otherwise its
                                // width is W·k with a 0.6 px floor, so W = 0.01 at k = 38.4 gives
                                // 0.384 and is raised to 0.6.
                                var pen = p.Color == null ? new Pen(Brushes.Gray, 0.5) : new Pen(fill, Math.Max(0.6, p.W * k)) { LineJoin = PenLineJoin.Round };
                                // The angle passed to Flat is 10° converted to radians, about
                                // 0.1745.
                                dc.DrawGeometry(null, pen, geo(p.Flat(10.0 * Math.PI / 180).Select(toScreen).ToList(), p.Closed));
                            }
                            break;
                        case TpKind.Text:
                            // Arial is used for width-scaled, uncentred or "#"-coloured text;
                            // other text is bold Segoe UI with a 6 px minimum. At H = 0.3 and k =
                            // 38.4, Segoe gives 14.4 px and Arial about 15.55 px. Only Arial text
                            // can fall under the 1.5 px skip.
                            bool useArial = p.Wf != 1.0 || !p.Center || (p.Color != null && p.Color.StartsWith("#"));
                            double size = useArial ? p.H * k * 1.35 : Math.Max(6.0, p.H * k * 1.25);
                            if (size < 1.5) break;
                            var ft = new FormattedText(p.Text ?? "", CultureInfo.CurrentUICulture,
                                FlowDirection.LeftToRight,
                                new Typeface(new FontFamily(useArial ? "Arial" : "Segoe UI"),
                                             FontStyles.Normal, useArial ? FontWeights.Normal : FontWeights.Bold,
                                             FontStretches.Normal),
                                size, fill, ppd);
                            var at = toScreen(p.C);
                            // A positive Wf other than 1 stretches horizontally around the anchor,
                            // so the anchor stays fixed. A non-positive Wf is drawn unscaled,
                            // though still in Arial.
                            bool stretched = Math.Abs(p.Wf - 1) > 1e-6 && p.Wf > 0;
                            if (stretched) dc.PushTransform(new ScaleTransform(p.Wf, 1, at.X, at.Y));
                            // Centred text is boxed around the anchor; otherwise the anchor is the
                            // left end of the baseline.
                            dc.DrawText(ft, p.Center ? new Point(at.X - ft.Width / 2, at.Y - ft.Height / 2) : new Point(at.X, at.Y - ft.Baseline));
                            if (stretched) dc.Pop();
                            break;
                    }
                }
            }
        }
    }
}
