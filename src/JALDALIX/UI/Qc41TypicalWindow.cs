/*
 * Shows a dialog for choosing which signs and devices get typical-detail drawings, with a live WPF
 * preview. Build turns the current control states into a TypicalRequest, Qc41Typical.Sheet turns
 * that request plus the catalog into a TypicalSheet, and TypicalPreview fits the sheet's
 * primitives to its own size and draws them. Every option change, row tick or sign addition goes
 * through Refresh, which rebuilds the request and sheet and updates the summary text and status
 * line. After the window closes, the caller reads Accepted and Request. Request calls Build again,
 * so it reflects the controls as they were at close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using MIVELIA.Road;
using MIVELIA.Wpf.Shell;
using JALDALIX.Core.Qc41;
using Wpf = System.Windows;
using Mw = System.Windows.Media;
using Ctl = System.Windows.Controls;

namespace JALDALIX.UI
{
    /// <summary>Vẽ mặt cắt cấu tạo bằng WPF – cùng hệ toạ độ mm như bản vẽ CAD.</summary>
    internal sealed class TypicalPreview : Wpf.FrameworkElement
    {
        /// <summary>
        /// Assigning through the Sheet property calls InvalidateVisual, so a new sheet is redrawn
        /// at once.
        /// </summary>
        private TypicalSheet sheet;
        /// <summary>
        /// Read only inside OnRender when choosing the paper and default ink brushes.
        /// </summary>
        public bool DarkPaper;
        public TypicalSheet Sheet { get { return sheet; } set { sheet = value; InvalidateVisual(); } }
        /// <summary>
        /// Computes a bounding box over all primitives, derives one uniform scale k, and draws each
        /// primitive through the local mapping Q.
        /// </summary>
        protected override void OnRender(Mw.DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            var paper = DarkPaper ? new Mw.SolidColorBrush(Mw.Color.FromRgb(33, 40, 48)) : Mw.Brushes.White;
            dc.DrawRectangle(paper, null, new Wpf.Rect(0, 0, w, h));
            // With no sheet, no primitives or a control under 10 px in either direction, only the
            // paper rectangle is drawn.
            if (sheet == null || sheet.Prims.Count == 0 || w < 10 || h < 10) return;
            var ink = DarkPaper ? Mw.Brushes.Gainsboro : Mw.Brushes.Black;
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var p in sheet.Prims)
            {
                // Primitives without a point list (circles, dots) add the square of centre ±
                // radius to the extents instead.
                var pts = p.Pts ?? new List<V2> { p.C - new V2(p.R, p.R), p.C + new V2(p.R, p.R) };
                foreach (var v in pts)
                {
                    x0 = Math.Min(x0, v.X); y0 = Math.Min(y0, v.Y); x1 = Math.Max(x1, v.X); y1 = Math.Max(y1, v.Y);
                }
            }
            // Leaves an 8 px margin on each side and uses the smaller axis ratio so the aspect is
            // kept; the 1e-6 floor avoids division by zero for a flat extent. E.g. a 2000 × 1000
            // extent in a 416 × 216 control gives min(400/2000, 200/1000) = 0.2.
            double k = Math.Min((w - 16) / Math.Max(1e-6, x1 - x0), (h - 16) / Math.Max(1e-6, y1 - y0));
            // Flips Y: sheet Y grows upward but WPF Y grows downward, so y1 maps to the top margin
            // at 8.
            Wpf.Point Q(V2 v) { return new Wpf.Point(8 + (v.X - x0) * k, 8 + (y1 - v.Y) * k); }
            // FormattedText needs pixels-per-dip so that text stays sharp on scaled displays.
            double dpi = Mw.VisualTreeHelper.GetDpi(this).PixelsPerDip;
            foreach (var p in sheet.Prims)
            {
                // An explicit colour name wins through BrushOf; otherwise the layer picks the
                // fallback, and unknown layers use the paper-dependent ink.
                var col = BrushOf(p.Color, p.Layer == "panel-outline" ? Mw.Brushes.DimGray
                    : p.Layer == "dim" ? Mw.Brushes.SteelBlue
                    : p.Layer == "hidden" || p.Layer == "frame" ? Mw.Brushes.Gray : ink);
                // Frame lines are drawn thinner (0.6) than the others (0.9).
                var pen = new Mw.Pen(col, p.Layer == "frame" ? 0.6 : 0.9);
                if (p.Layer == "hidden") pen.DashStyle = Mw.DashStyles.Dash;
                switch (p.Kind)
                {
                    case TpKind.Poly:
                    case TpKind.Fill:
                        // A Poly or Fill with no points is drawn as a solid disc of radius R at C.
                        if (p.Pts == null) { dc.DrawEllipse(col, null, Q(p.C), p.R * k, p.R * k); break; }
                        // EvenOdd fill makes the hole figures added below cut out of the outer
                        // figure instead of filling over it.
                        var g = new Mw.StreamGeometry { FillRule = Mw.FillRule.EvenOdd };
                        // Poly paths pass through p.Flat with an angle of π/18 (10°) before
                        // drawing; Fill uses its raw points.
                        var path = p.Kind == TpKind.Poly ? p.Flat(Math.PI / 18) : p.Pts;
                        using (var ctx = g.Open())
                        {
                            // Fill figures are always filled and closed; a Poly figure is never
                            // filled and is closed only when its Closed flag is set.
                            ctx.BeginFigure(Q(path[0]), p.Kind == TpKind.Fill, p.Kind == TpKind.Fill || p.Closed);
                            ctx.PolyLineTo(path.Skip(1).Select(Q).ToList(), true, false);
                            // Holes apply only to Fill; any hole with fewer than three points is
                            // skipped.
                            if (p.Kind == TpKind.Fill && p.Holes != null)
                                foreach (var hole in p.Holes)
                                    if (hole.Count >= 3) { ctx.BeginFigure(Q(hole[0]), true, true); ctx.PolyLineTo(hole.Skip(1).Select(Q).ToList(), true, false); }
                        }
                        g.Freeze();
                        // A Poly with a width W gets a pen scaled to screen (at least 0.6 px) with
                        // round joins, replacing the layer pen.
                        if (p.Kind == TpKind.Poly && p.W > 0) pen = new Mw.Pen(col, Math.Max(0.6, p.W * k)) { LineJoin = Mw.PenLineJoin.Round };
                        // A Fill is painted with the brush and has no outline; a Poly is only
                        // stroked.
                        dc.DrawGeometry(p.Kind == TpKind.Fill ? col : null, p.Kind == TpKind.Fill ? null : pen, g);
                        break;
                    case TpKind.Circle:
                        dc.DrawEllipse(null, pen, Q(p.C), p.R * k, p.R * k);
                        break;
                    case TpKind.Text:
                        // Font size is the sheet text height scaled by k and enlarged by 1.3; text
                        // below 2.5 px is skipped as unreadable.
                        double fs = p.H * k * 1.3;
                        if (fs < 2.5) break;
                        var ft = new Mw.FormattedText(p.Text ?? "", CultureInfo.CurrentUICulture, Wpf.FlowDirection.LeftToRight,
                            new Mw.Typeface("Arial"), fs, BrushOf(p.Color, ink), dpi);
                        var q = Q(p.C);
                        // A width factor is applied only when it is positive and not 1, as a
                        // horizontal scale around the anchor point.
                        bool wide = Math.Abs(p.Wf - 1) > 1e-6 && p.Wf > 0;
                        if (wide) dc.PushTransform(new Mw.ScaleTransform(p.Wf, 1, q.X, q.Y));
                        // Centred text is centred on C; otherwise C is taken as the left end of
                        // the baseline.
                        dc.DrawText(ft, p.Center ? new Wpf.Point(q.X - ft.Width / 2, q.Y - ft.Height / 2) : new Wpf.Point(q.X, q.Y - ft.Baseline));
                        if (wide) dc.Pop();
                        break;
                    case TpKind.Dim: // 2 điểm đo + đường dim đặt tại C
                        // Needs at least two points: the measured points a and b.
                        var a = p.Pts[0]; var b = p.Pts[1];
                        var u = (b - a).Unit; var n = u.Perp;
                        // The signed distance of C along the normal sets where the dimension line
                        // sits. E.g. a=(0,0), b=(2,0), C=(1,0.5) gives d1=(0,0.5) and d2=(2,0.5),
                        // whichever way Perp points.
                        double off = (p.C - a).Dot(n);
                        var d1 = a + n * off; var d2 = b + n * off;
                        dc.DrawLine(pen, Q(a), Q(d1));
                        dc.DrawLine(pen, Q(b), Q(d2));
                        dc.DrawLine(pen, Q(d1), Q(d2));
                        double fd = p.H * k * 1.3;
                        if (fd >= 2.5)
                        {
                            // The label is the a–b distance times 1000, formatted by
                            // Qc41Typical.Fmt with zero decimals.
                            var txt = new Mw.FormattedText(Qc41Typical.Fmt(a.DistTo(b) * 1000, 0), CultureInfo.CurrentUICulture, Wpf.FlowDirection.LeftToRight,
                                new Mw.Typeface("Arial"), fd, Mw.Brushes.SteelBlue, dpi);
                            var mid = Q((d1 + d2) * 0.5);
                            // A mostly vertical dimension (|u.X| < 0.5, i.e. more than 60° from
                            // horizontal) has its text turned −90°.
                            double ang = Math.Abs(u.X) < 0.5 ? -90 : 0;
                            dc.PushTransform(new Mw.RotateTransform(ang, mid.X, mid.Y));
                            // The text is centred on the midpoint of the dimension line and sits
                            // just above it before rotation.
                            dc.DrawText(txt, new Wpf.Point(mid.X - txt.Width / 2, mid.Y - txt.Height));
                            dc.Pop();
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Resolves a colour name through Qc41TypicalCad.ColorOf. Only a ByColor true colour
        /// becomes a brush; any other colour method returns def.
        /// </summary>
        public static Mw.Brush BrushOf(string name, Mw.Brush def)
        {
            if (string.IsNullOrEmpty(name)) return def;
            var acc = Qc41TypicalCad.ColorOf(name);
            if (acc.ColorMethod != ColorMethod.ByColor) return def;
            var f = new Mw.SolidColorBrush(Mw.Color.FromRgb(acc.Red, acc.Green, acc.Blue));
            // The brush is frozen so it can be shared and rendered without change tracking.
            f.Freeze(); return f;
        }
    }

    /// <summary>Dòng danh mục: checkbox + mã + tên + kích thước, có hình biển thu nhỏ.</summary>
    internal sealed class TypicalRow
    {
        /// <summary>
        /// Build reads the checkbox state to decide whether this item goes into the request.
        /// </summary>
        public TypicalItem Item;
        public Ctl.CheckBox Box;
    }

    internal sealed class TypicalWindow : JaldalixShellWindow
    {
        /// <summary>
        /// Roads and RoadNames are parallel arrays: the road combo index is the index into Roads.
        /// </summary>
        private static readonly string[] Roads = { "expressway", "dualRural", "ordinary", "urban" };
        private static readonly string[] RoadNames = { "Cao tốc", "Đường đôi ngoài đô thị", "Đường thông thường", "Đô thị" };
        private readonly Qc41Catalog cat;
        /// <summary>
        /// The initial request; besides seeding the controls, it supplies the PerRow fallback and
        /// TextH in Build.
        /// </summary>
        private readonly TypicalRequest req;
        private readonly List<TypicalRow> rows = new List<TypicalRow>();
        private readonly Ctl.StackPanel list = new Ctl.StackPanel();
        private readonly Ctl.ComboBox post = new Ctl.ComboBox { MinWidth = 260 };
        private readonly Ctl.ComboBox road = new Ctl.ComboBox { MinWidth = 200 };
        private readonly Ctl.CheckBox urban = new Ctl.CheckBox { Content = "Khu đông dân cư (mép dưới biển 2,0 m)" };
        private readonly Ctl.CheckBox deli = new Ctl.CheckBox { Content = "Cọc tiêu" };
        private readonly Ctl.CheckBox cone = new Ctl.CheckBox { Content = "Chóp nón" };
        private readonly Ctl.CheckBox table = new Ctl.CheckBox { Content = "Bảng khối lượng" };
        private readonly Ctl.TextBox perRow = new Ctl.TextBox { Width = 60 };
        private readonly TypicalPreview preview = new TypicalPreview { MinHeight = 260 };
        private readonly Ctl.TextBlock info = new Ctl.TextBlock { TextWrapping = Wpf.TextWrapping.Wrap, Margin = new Wpf.Thickness(0, 6, 0, 0) };
        public bool Accepted { get; private set; }
        /// <summary>
        /// Rebuilt from the controls on every read, not cached.
        /// </summary>
        public TypicalRequest Request { get { return Build(); } }

        /// <summary>
        /// Lays out option controls and the sign list on the left and the preview on the right. It
        /// fills everything from the initial request before wiring the change handlers, then draws
        /// the first preview on Loaded.
        /// </summary>
        public TypicalWindow(Qc41Catalog cat, TypicalRequest initial)
        {
            this.cat = cat;
            req = initial ?? new TypicalRequest();
            Width = 1180; Height = 780; MinWidth = 860;
            BadgeLabel = "Cấu tạo"; BadgeLabelEn = "Details"; RegistryKey = "JALDALIX.Typical";
            var body = new Ctl.Grid();
            body.ColumnDefinitions.Add(new Ctl.ColumnDefinition { Width = new Wpf.GridLength(400) });
            body.ColumnDefinitions.Add(new Ctl.ColumnDefinition { Width = new Wpf.GridLength(1, Wpf.GridUnitType.Star) });
            // cột trái: tuỳ chọn + danh mục có tích
            var left = new Ctl.DockPanel { Margin = new Wpf.Thickness(0, 0, 14, 0) };
            var bar = new Ctl.WrapPanel { Margin = new Wpf.Thickness(0, 0, 0, 8) };
            bar.Children.Add(Btn("＋ Thêm biển…", "＋ Add sign…", (s, e) => AddSign(), false));
            bar.Children.Add(Btn("Chọn hết", "All", (s, e) => SetAll(true), false));
            bar.Children.Add(Btn("Bỏ chọn", "None", (s, e) => SetAll(false), false));
            Ctl.DockPanel.SetDock(bar, Ctl.Dock.Top);
            left.Children.Add(bar);
            var opt = new Ctl.StackPanel { Margin = new Wpf.Thickness(0, 10, 0, 0) };
            opt.Children.Add(Label("Loại đường (kích thước biển)", "Road class (sign size)"));
            foreach (string n in RoadNames) road.Items.Add(n);
            // A road key not in Roads falls back to index 2 ("ordinary").
            int ri = Array.IndexOf(Roads, req.Road); road.SelectedIndex = ri < 0 ? 2 : ri;
            opt.Children.Add(road);
            opt.Children.Add(Label("Cột biển", "Sign post"));
            // Entry 0 is always the automatic choice, so post i in the catalog sits at combo index
            // i + 1. The threshold shown defaults to 1.2 when the catalog has no typical section.
            post.Items.Add("Tự động: 1 trụ, biển rộng ≥ " + (cat.Typical != null ? cat.Typical.TwoPostWidth : 1.2).ToString("0.##") + " m dùng 2 trụ");
            foreach (PostDef pst in cat.Typical?.Posts ?? new List<PostDef>())
                post.Items.Add(pst.Id + " – " + pst.Name + (pst.Verified ? "" : "  ⚠"));
            int pi = (cat.Typical?.Posts ?? new List<PostDef>()).FindIndex(p => string.Equals(p.Id, req.PostId, StringComparison.OrdinalIgnoreCase));
            // An unknown or empty PostId selects the automatic entry.
            post.SelectedIndex = pi < 0 ? 0 : pi + 1;
            post.ToolTip = "Thông số cột / móng trong qc41.json (mục typical) – ⚠: lấy từ thư viện bản vẽ, chưa đối chiếu QCVN 41:2024";
            opt.Children.Add(post);
            urban.IsChecked = req.Urban; deli.IsChecked = req.Delineator; cone.IsChecked = req.Cone; table.IsChecked = req.Table;
            Loc.SetEn(urban, "Urban area (clearance 2.0 m)");
            Loc.SetEn(deli, "Delineator post");
            Loc.SetEn(cone, "Traffic cone");
            Loc.SetEn(table, "Quantity table");
            foreach (var c in new[] { urban, deli, cone, table }) { c.Margin = new Wpf.Thickness(0, 6, 0, 0); opt.Children.Add(c); }
            var perRowPanel = new Ctl.StackPanel { Orientation = Ctl.Orientation.Horizontal, Margin = new Wpf.Thickness(0, 8, 0, 0) };
            var pl = Label("Số ô mỗi hàng", "Cells per row"); pl.Margin = new Wpf.Thickness(0, 0, 8, 0); pl.VerticalAlignment = Wpf.VerticalAlignment.Center;
            perRowPanel.Children.Add(pl);
            // Written with the invariant culture to match the invariant parse in Build.
            perRow.Text = req.PerRow.ToString(CultureInfo.InvariantCulture);
            perRowPanel.Children.Add(perRow);
            opt.Children.Add(perRowPanel);
            info.SetResourceReference(Ctl.TextBlock.ForegroundProperty, "Sh.TextSecondary");
            opt.Children.Add(info);
            Ctl.DockPanel.SetDock(opt, Ctl.Dock.Bottom);
            left.Children.Add(opt);
            var sv = new Ctl.ScrollViewer { Content = list, VerticalScrollBarVisibility = Ctl.ScrollBarVisibility.Auto };
            left.Children.Add(sv);
            body.Children.Add(left);
            // cột phải: xem trước
            var prevBox = new Ctl.Border { Child = preview, BorderThickness = new Wpf.Thickness(1), CornerRadius = new Wpf.CornerRadius(4) };
            prevBox.SetResourceReference(Ctl.Border.BorderBrushProperty, "Sh.Border");
            Ctl.Grid.SetColumn(prevBox, 1);
            body.Children.Add(prevBox);
            // Every initial item starts ticked.
            foreach (TypicalItem it in req.Items) AddRow(it, true);
            road.SelectionChanged += (s, e) => Refresh();
            post.SelectionChanged += (s, e) => Refresh();
            foreach (var c in new[] { urban, deli, cone, table }) { c.Checked += (s, e) => Refresh(); c.Unchecked += (s, e) => Refresh(); }
            // Typing in the cells-per-row box refreshes only when it loses focus.
            perRow.LostFocus += (s, e) => Refresh();
            Pages.Add(JaldalixShellWindow.Page("Cấu tạo biển & thiết bị", "Sign & device details",
                "Biển đang dùng trong bản vẽ (" + req.Items.Count + " loại) – kích thước theo " + cat.Standard + ", cột / móng theo catalog",
                "Signs used in the drawing (" + req.Items.Count + " types) – sizes per " + cat.Standard + ", posts / footings per catalog", "",
                body, false));
            CommandBar = new Ctl.StackPanel { Orientation = Ctl.Orientation.Horizontal, Children =
            {
                Btn("Huỷ", "Cancel", (s, e) => Close(), false),
                Btn("Vẽ cấu tạo", "Draw details", (s, e) => Accept(), true),
            }};
            // The first preview is built on Loaded, once the preview has an actual size.
            Loaded += (s, e) => Refresh();
        }

        private static Ctl.TextBlock Label(string vi, string en)
        {
            var t = new Ctl.TextBlock { Text = vi, Margin = new Wpf.Thickness(0, 8, 0, 4) };
            t.SetResourceReference(Ctl.TextBlock.ForegroundProperty, "Sh.TextSecondary");
            Loc.SetEn(t, en);
            return t;
        }

        /// <summary>
        /// Adds one list row (checkbox, icon, label) and records it in rows so Build and SetAll can
        /// see it.
        /// </summary>
        private void AddRow(TypicalItem it, bool on)
        {
            SignDef sd = cat.Sign(it.Code);
            var g = new Ctl.Grid { Margin = new Wpf.Thickness(0, 2, 0, 2) };
            g.ColumnDefinitions.Add(new Ctl.ColumnDefinition { Width = Wpf.GridLength.Auto });
            g.ColumnDefinitions.Add(new Ctl.ColumnDefinition { Width = new Wpf.GridLength(40) });
            g.ColumnDefinitions.Add(new Ctl.ColumnDefinition { Width = new Wpf.GridLength(1, Wpf.GridUnitType.Star) });
            // IsChecked is set in the initializer before the handlers are attached, so adding a
            // row never triggers Refresh by itself.
            var cb = new Ctl.CheckBox { IsChecked = on, VerticalAlignment = Wpf.VerticalAlignment.Center };
            cb.Checked += (s, e) => Refresh();
            cb.Unchecked += (s, e) => Refresh();
            g.Children.Add(cb);
            // A code missing from the catalog still gets a plain circle icon labelled with the
            // code.
            var icon = sd != null ? SignIcon.Create(cat, sd, 30) : SignIcon.Create(it.Code, "", "circle", 30);
            Ctl.Grid.SetColumn(icon, 1);
            g.Children.Add(icon);
            var tb = new Ctl.TextBlock
            {
                Text = it.Code + (sd != null ? " – " + sd.Name : " (chưa có trong catalog)")
                    + (it.Count > 1 ? "  ×" + it.Count : "") + (it.Size > 0 ? "  (" + Qc41Typical.Fmt(it.Size * 1000, 0) + ")" : ""),
                TextTrimming = Wpf.TextTrimming.CharacterEllipsis,
                VerticalAlignment = Wpf.VerticalAlignment.Center,
            };
            tb.ToolTip = tb.Text;
            Ctl.Grid.SetColumn(tb, 2);
            g.Children.Add(tb);
            list.Children.Add(g);
            rows.Add(new TypicalRow { Item = it, Box = cb });
        }

        /// <summary>
        /// Opens the sign picker for the selected road class. If a row already holds that code
        /// (case-insensitive) with no fixed size, it is re-ticked; otherwise a new ticked row with
        /// count 1 is added. Rows that carry a size are never reused.
        /// </summary>
        private void AddSign()
        {
            string road0 = Roads[Math.Max(0, road.SelectedIndex)];
            var pick = new SignPickerWindow(cat, road0, null) { Owner = this };
            if (pick.ShowDialog() != true || pick.Code == null) return;
            var existing = rows.FirstOrDefault(r => string.Equals(r.Item.Code, pick.Code, StringComparison.OrdinalIgnoreCase) && r.Item.Size <= 0);
            if (existing != null) existing.Box.IsChecked = true;
            else AddRow(new TypicalItem { Code = pick.Code, Count = 1 }, true);
            Refresh();
        }

        private void SetAll(bool on) { foreach (TypicalRow r in rows) r.Box.IsChecked = on; Refresh(); }

        /// <summary>
        /// Collects ticked items in row order and maps the combo indices back to keys. Post index
        /// −1 (the automatic entry) yields an empty PostId.
        /// </summary>
        private TypicalRequest Build()
        {
            int pi = post.SelectedIndex - 1;
            var posts = cat.Typical?.Posts ?? new List<PostDef>();
            // A parse failure leaves pr at 0, which falls through to the initial PerRow. E.g. "20"
            // becomes 12, while "abc", "0" or "-3" keep req.PerRow.
            int pr; int.TryParse(perRow.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out pr);
            return new TypicalRequest
            {
                Items = rows.Where(r => r.Box.IsChecked == true).Select(r => r.Item).ToList(),
                Road = Roads[Math.Max(0, road.SelectedIndex)],
                Urban = urban.IsChecked == true,
                PostId = pi >= 0 && pi < posts.Count ? posts[pi].Id : "",
                Delineator = deli.IsChecked == true,
                Cone = cone.IsChecked == true,
                Table = table.IsChecked == true,
                PerRow = pr > 0 ? Math.Min(12, pr) : req.PerRow,
                TextH = req.TextH,
            };
        }

        /// <summary>
        /// Any exception from building the sheet is shown in the info text. The preview keeps its
        /// previous sheet, because it is assigned only after Sheet succeeds.
        /// </summary>
        private void Refresh()
        {
            try
            {
                TypicalRequest r = Build();
                TypicalSheet s = Qc41Typical.Sheet(cat, r);
                preview.Sheet = s;
                // Set count, steel and footing concrete are per-row values multiplied by each
                // row's Count and summed.
                info.Text = r.Items.Count + " biển, " + s.Rows.Sum(q => q.Count) + " bộ – thép "
                    + Qc41Typical.Fmt(s.Rows.Sum(q => q.SteelKg * q.Count), 1) + " kg, BT móng "
                    + Qc41Typical.Fmt(s.Rows.Sum(q => q.Concrete * q.Count), 3)
                    + " m³. Bản vẽ đơn vị mm, khổ ≈ " + Qc41Typical.Fmt(s.Width, 1) + " × " + Qc41Typical.Fmt(s.Height, 1) + " m.";
                // Shows the last note that begins with the warning sign, or "ready" when there is
                // none.
                SetStatus(s.Notes.LastOrDefault(n => n.StartsWith("⚠")) ?? "Sẵn sàng.", "Ready.", false);
            }
            catch (Exception ex) { info.Text = "Lỗi dựng bản vẽ: " + ex.Message; }
        }

        private void Accept()
        {
            // Closing with Accept needs at least one ticked sign, or the delineator or cone
            // option.
            if (rows.All(r => r.Box.IsChecked != true) && deli.IsChecked != true && cone.IsChecked != true)
            {
                SetStatus("Chưa chọn biển / thiết bị nào.", "Nothing selected.", true);
                return;
            }
            Accepted = true;
            // Setting DialogResult throws InvalidOperationException when the window was not opened
            // with ShowDialog, so the window is then just closed.
            try { DialogResult = true; } catch (InvalidOperationException) { Close(); }
        }
    }
}
