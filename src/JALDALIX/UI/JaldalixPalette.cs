/*
 * Builds the JALDALIX palette in the CAD host and the WPF tab pages it holds. One lazily created
 * JaldalixPalette owns the PaletteSet: its constructor builds a page from each factory in Tabs,
 * adds the pages, then hooks document events so the palette's visibility follows a remembered
 * state across drawing switches. Show creates or reuses that instance, makes it visible and then
 * adjusts its size depending on the host. StationTab shows the current alignment from StationExts;
 * SettingsTab moves JaldalixOptions between its controls and JaldalixSettings; LicenseTab passes
 * license and update delegates into a LicensePage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MIVELIA.CadHost;
using MIVELIA.PaletteKit;
using MIVELIA.Road;
using JALDALIX.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;

using ACApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JALDALIX.UI
{

    /// <summary>Bảng palette JALDALIX: A Lý trình / B Duỗi thẳng / C ATGT / Cài đặt / Bản quyền.</summary>
    internal sealed class JaldalixPalette
    {
        /// <summary>
        /// Pages are added in this list's order. Each entry holds a factory, so no page exists
        /// until the palette constructor invokes it. The null title is replaced by LicenseTitle()
        /// at that point.
        /// </summary>
        internal static readonly List<KeyValuePair<string, Func<UserControl>>> Tabs =
            new List<KeyValuePair<string, Func<UserControl>>>
        {
            new KeyValuePair<string, Func<UserControl>>("[A] Lý trình 📏",   () => new StationTab()),
            new KeyValuePair<string, Func<UserControl>>("[B] Duỗi thẳng 🛣", () => new UnfoldTab()),
            new KeyValuePair<string, Func<UserControl>>("[C] ATGT 🚦",       () => new Qc41Tab()),
            new KeyValuePair<string, Func<UserControl>>("Cài đặt ⚙",        () => new SettingsTab()),
            new KeyValuePair<string, Func<UserControl>>(null,               () => LicenseTab.Create()),  // Title tính lúc mở
        };

        // Độ rộng tối thiểu khi dock (GstarCAD / ZWCAD), nhân theo tỉ lệ DPI.
        private const int GcMinWidth = 320;
        // Kích thước tối thiểu của bảng trong VinaCAD.
        private const int VcMinWidth = 360;
        /// <summary>
        /// Unlike GcMinWidth, the two VinaCAD limits are compared directly with
        /// DeviceIndependentSize and are not multiplied by the DPI scale.
        /// </summary>
        private const int VcMinHeight = 650;

        /// <summary>
        /// Set once in the constructor. Every document handler and size fix works on this one
        /// PaletteSet.
        /// </summary>
        public readonly PaletteSet Ps;
        /// <summary>
        /// Never reset, so hiding or closing the palette keeps the object and later Show calls only
        /// make it visible again.
        /// </summary>
        private static JaldalixPalette instance;

        /// <summary>
        /// Win32 call that returns the DPI of a given window, or 0 when it cannot. Used only by
        /// DpiScale.
        /// </summary>
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Runs before the first instance is built, so PaletteUi.App is already configured when the
        /// constructor creates tab pages through PaletteUi.
        /// </summary>
        static JaldalixPalette()
        {
            PaletteUi.App = new PaletteApp
            {
                Code = "JALDALIX",
                Assembly = typeof(JaldalixPalette).Assembly,
                LogoResource = "resources/icon.ico",
                StatusIcon = "📏",
                ParseNumber = RoadNum.Parse,
            };
        }

        private JaldalixPalette()
        {
            // The fixed Guid identifies this palette set to the host, which uses it to keep size
            // and dock state between sessions.
            Ps = new PaletteSet("📏 Lý trình tuyến 📏 | AutoLISP Thật là đơn giản", "JALDALIX", new Guid("{6F3B7C21-4E0B-4D7A-9A55-2C1E8B7D4A13}"))
            {
                Style = CadPalette.Styles(new[] { "ShowAutoHideButton", "ShowCloseButton", "ShowPropertiesMenu" }),
                MinimumSize = new System.Drawing.Size(265, 450),
            };
            // Called before any page is added. A failed icon load is swallowed, and the palette
            // keeps its default icon.
            SetIcon();
            foreach (KeyValuePair<string, Func<UserControl>> t in Tabs)
            {
                UserControl page = t.Value();
                // NaN is WPF's Auto width, so under VinaCAD each page stretches to its container
                // instead of keeping a set width.
                if (CadHost.IsVinaCAD)
                    page.Width = double.NaN;
                // The license tab's title is computed once here, so its lock symbol does not
                // change until a new palette is built.
                CadPalette.Add(Ps, t.Key ?? LicenseTitle(), page);
            }
            // Realize is called only after every page has been added.
            CadPalette.Realize(Ps);

            // Đổi / tạo bản vẽ thì hiện lại bảng theo trạng thái đã nhớ;
            // đóng bản vẽ cuối cùng thì ẩn bảng.
            DocumentCollection docs = ACApp.DocumentManager;
            // These four handlers share the static wasVisible flag. Deactivation records the
            // current visibility and activation restores it. If no document becomes current, the
            // palette is hidden.
            docs.DocumentBecameCurrent += delegate(object s, DocumentCollectionEventArgs e)
            { Ps.Visible = e.Document != null && wasVisible; };
            docs.DocumentCreated += delegate(object s, DocumentCollectionEventArgs e)
            { Ps.Visible = wasVisible; };
            docs.DocumentToBeDeactivated += delegate(object s, DocumentCollectionEventArgs e)
            { wasVisible = Ps.Visible; };
            // The document being destroyed is still counted, so a count of 1 means the last
            // drawing is closing and the palette is hidden.
            docs.DocumentToBeDestroyed += delegate(object s, DocumentCollectionEventArgs e)
            {
                wasVisible = Ps.Visible;
                if (docs.Count == 1) Ps.Visible = false;
            };
        }
        /// <summary>
        /// Starts false. Until a deactivate or destroy event records a value, DocumentCreated and
        /// DocumentBecameCurrent hide the palette.
        /// </summary>
        private static bool wasVisible;

        /// <summary>
        /// Any exception from Lics.CheckOffline counts as unlicensed and gives the locked symbol.
        /// </summary>
        private static string LicenseTitle()
        {
            bool ok = false;
            try { ok = Lics.CheckOffline(); } catch { }
            return (ok ? "🔓" : "🔒") + " Bản quyền";
        }

        /// <summary>
        /// Sets the 16-pixel logo as the palette icon. A null result or an exception leaves the
        /// icon unchanged. The attribute stops the JIT from inlining this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetIcon()
        {
            try
            {
                System.Drawing.Icon ico = Logo(16);
                if (ico != null) Ps.Icon = ico;
            }
            catch { }
        }

        /// <summary>
        /// Reads the icon from the assembly's "&lt;name&gt;.g" resource set, which is where WPF
        /// Resource items are stored. Returns null if the stream is missing or anything throws. The
        /// size argument asks Icon for the closest image of that size in the .ico.
        /// </summary>
        internal static System.Drawing.Icon Logo(int size)
        {
            try
            {
                Assembly asm = typeof(JaldalixPalette).Assembly;
                System.Resources.ResourceManager rm =
                    new System.Resources.ResourceManager(asm.GetName().Name + ".g", asm);
                // This key is the same path given as LogoResource in the static constructor.
                using (Stream s = rm.GetStream("resources/icon.ico"))
                    return s == null ? null : new System.Drawing.Icon(s, size, size);
            }
            catch { return null; }
        }


        // === === === Hiện palette ========================================

        public static void Show()
        {
            // Only the first call builds the palette, so the document handlers are subscribed
            // once.
            if (instance == null) instance = new JaldalixPalette();
            instance.Ps.Visible = true;
            // Runs on every Show, not only the first. It is called after Visible is set, so Dock
            // and Size reflect the shown palette.
            instance.FixFirstShow();
        }

        // Sau khi hiện bảng: VinaCAD thì nới kích thước tối thiểu; GstarCAD / ZWCAD thì
        // dock trái bảng nổi quá thấp và nới độ rộng bảng đang dock theo tỉ lệ DPI.
        private void FixFirstShow()
      {
        // The VinaCAD branch returns right away and skips the DPI logic below.
        if (CadHost.IsVinaCAD)
        {
            FixFirstShowVinaCAD();
            return;
        }
        // Hosts other than these three are left as they are.
        if (!CadHost.IsGstarcad && !CadHost.IsZwcad) return;
        try
        {
            double scale = DpiScale();
            // A floating palette shorter than its scaled minimum is docked left. For example, at
            // scale 1.5 the limit is 450 × 1.5 = 675 px.
            if (Ps.Dock == DockSides.None && Ps.Size.Height < Ps.MinimumSize.Height * scale)
                Ps.Dock = DockSides.Left;
            // The docked minimum width scales with DPI, for example Math.Round(320 × 1.25) = 400
            // px. Only the width is raised; the height is kept.
            int gc = (int)Math.Round(GcMinWidth * scale);
            if (Ps.Dock != DockSides.None && Ps.Size.Width < gc)
                Ps.Size = new System.Drawing.Size(gc, Ps.Size.Height);
        }
        catch { }
      }

        // Tỉ lệ DPI lớn nhất giữa màn hình hệ thống và cửa sổ chính của CAD (tối thiểu 1).
        private static double DpiScale()
      {
        // Starts at 1, and Math.Max is used for each source, so the result is never below 1.
        double scale = 1;
        // A Graphics from a zero handle reports the desktop DPI. 96 DPI means 100%, so 144 DPI
        // gives 1.5.
        try { using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) scale = Math.Max(scale, g.DpiX / 96d); } catch { }
        try
        {
            // MainWindowHandle is zero when the process has no main window. In that case only the
            // system value from above is used.
            IntPtr h = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            if (h != IntPtr.Zero)
            {
                // If this call throws, for example because the function is unavailable, the catch
                // keeps the value found so far.
                uint dpi = GetDpiForWindow(h);
                if (dpi > 0) scale = Math.Max(scale, dpi / 96d);
            }
        }
        catch { }
        // Returns the larger of the two readings, for example system 1.0 and window 1.5 give 1.5.
        return scale;
      }

        // VinaCAD: đọc / ghi DeviceIndependentSize qua reflection và nới tới kích thước tối thiểu.
        private void FixFirstShowVinaCAD()
        {
            try
            {
                // The property is found through reflection. If it is missing or read-only, nothing
                // changes.
                PropertyInfo p = Ps.GetType().GetProperty("DeviceIndependentSize");
                if (p == null || !p.CanWrite) return;
                object size = p.GetValue(Ps, null);
                Type t = size.GetType();
                double w = Convert.ToDouble(t.GetProperty("Width").GetValue(size, null));
                double h = Convert.ToDouble(t.GetProperty("Height").GetValue(size, null));
                // Nothing is written when both dimensions already meet the minimums.
                if (h >= VcMinHeight && w >= VcMinWidth) return;
                if (w < VcMinWidth) w = VcMinWidth;
                if (h < VcMinHeight) h = VcMinHeight;
                // System.Drawing.Size takes ints, so fractional values are truncated. Other types
                // need a constructor taking two doubles; if none exists, the exception is caught
                // and the size stays as it was.
                object arg = t == typeof(System.Drawing.Size)
                    ? new System.Drawing.Size((int)w, (int)h)
                    : Activator.CreateInstance(t, w, h);
                p.SetValue(Ps, arg, null);
            }
            catch { }
        }
    }

    /// <summary>[A] Lý trình: tìm tuyến, ghi lý trình, cọc.</summary>
    internal sealed class StationTab : UserControl
    {
        /// <summary>
        /// Read-only status lines, filled only by Refresh.
        /// </summary>
        private readonly TextBox tim, range;

        public StationTab()
        {
            StackPanel page = PaletteUi.Page(this);

            GroupProperties g1 = PaletteUi.Group(page, "1.", "Tim tuyến", "🧭", false);
            tim = PaletteUi.Info(g1, "Tim hiện hành", "");
            range = PaletteUi.Info(g1, "Phạm vi lý trình", "");
            PaletteUi.Bar(g1,
                PaletteUi.Cmd("Chọn tim", "LTTTIM", "Chọn tim (Line/Arc/Polyline/Polyline3d/Spline), gốc tuyến và lý trình gốc", Brushes.Yellow),
                PaletteUi.Btn("🗘", "Đọc lại tim hiện hành", Refresh, Brushes.Cyan));

            GroupProperties g2 = PaletteUi.Group(page, "2.", "Ghi lý trình", "📍", false);
            PaletteUi.Bar(g2, PaletteUi.Cmd("Ghi lý trình điểm", "JALDALIX1", "Rê chuột chọn điểm, ghi mũi tên + lý trình Km…+…", Brushes.Lime));
            PaletteUi.Bar(g2,
                PaletteUi.Cmd("Dim tới tim", "LTTDIM", "Chọn đối tượng, dim khoảng cách vuông góc tới tim", Brushes.Yellow),
                PaletteUi.Cmd("Dim tới mép", "LTTDIMMN", "Như trên, đường dim dừng ở mép nhựa đã chọn", Brushes.Orange));
            PaletteUi.Bar(g2, PaletteUi.Cmd("Tổng hợp lý trình ∑", "LTTTH", "Tổng hợp các lý trình đã ghi ra bảng / Clipboard", Brushes.Magenta));
            PaletteUi.Note(g2, "Trong lệnh JALDALIX vẫn dùng được các từ khoá Offset / Tim / Height / Arrow / Decimal / DIm / dimMn / TH / TEN.");

            GroupProperties g3 = PaletteUi.Group(page, "3.", "Cọc & bảng", "📌", false);
            PaletteUi.Bar(g3,
                PaletteUi.Cmd("Rải cọc", "LTTCOC", "Cọc Km / H / chi tiết / TĐ-P-TC / đỉnh theo thẻ Cài đặt (thay cọc tự động cũ)", Brushes.Lime),
                PaletteUi.Cmd("Làm mới 🗘", "LTTREFRESH", "Sau khi sửa tim: đọc lại tim, cập nhật chữ lý trình và vẽ lại cọc", Brushes.Cyan));
            PaletteUi.Bar(g3,
                PaletteUi.Cmd("Excel", "LTTXLSX", "Bảng cọc + điểm lý trình ra .xlsx", Brushes.Yellow),
                PaletteUi.Cmd("CSV", "LTTCSV", "Bảng cọc ra .csv (nhập lại được)", Brushes.Aquamarine),
                PaletteUi.Cmd("Nhập", "LTTNHAPCOC", "CSV / TXT / XLSX: cột lý trình (Km1+234.5 hoặc m) + tên cọc", Brushes.Magenta));
            PaletteUi.Note(g3, "Tim tuyến được lưu trong bản vẽ: mở lại bản vẽ không phải chọn lại tim.");

            PaletteUi.Footer(page);
            // Refreshes each time the tab becomes visible, so it picks up a center line chosen by
            // command while the tab was hidden.
            IsVisibleChanged += delegate(object sender, DependencyPropertyChangedEventArgs e)
            {
                if ((bool)e.NewValue) Refresh();
            };
        }

        /// <summary>
        /// With no alignment, both lines are reset and the tim line shows the prompt in the Bad
        /// color.
        /// </summary>
        private void Refresh()
        {
            Alignment align = StationExts.Align;
            if (align == null)
            {
                tim.Text = "Chưa chọn (LTTTIM)";
                tim.Foreground = PaletteUi.Bad;
                range.Text = "";
                return;
            }
            // The path length is rounded to 3 decimals before formatting, for example 1234.56789
            // becomes 1234.568.
            tim.Text = "Handle " + StationExts.CenterHandle + " – " + PaletteUi.Fmt(Math.Round(align.Path.Length, 3)) + " m";
            tim.Foreground = PaletteUi.Good;
            JaldalixOptions o = JaldalixSettings.Current;
            // The station range uses the saved Decimals setting through JaldalixOptions.Label.
            range.Text = o.Label(align.StartStation) + " → " + o.Label(align.EndStation);
        }
    }

    /// <summary>[Cài đặt] Thẻ cài đặt Ghi lý trình + Rải cọc.</summary>
    internal sealed class SettingsTab : UserControl
    {
        /// <summary>
        /// These controls mirror JaldalixOptions fields. The Unfold fields are not edited here.
        /// </summary>
        private readonly TextBoxWithGetDist height, arrow, offset, name, step, tick;
        private readonly DarkCombobox decimals, layer, leader, km, h, curve, vertex;

        public SettingsTab()
        {
            StackPanel page = PaletteUi.Page(this);

            GroupProperties g1 = PaletteUi.Group(page, "1.", "Ghi lý trình", "🔠", false);
            height = Props.AddText(g1, "Chiều cao chữ", "", "Height", false);
            arrow = Props.AddText(g1, "Tỉ lệ mũi tên", "", "Arrow: chiều dài mũi tên = tỉ lệ × chiều cao chữ (≥ 1)", false);
            offset = Props.AddText(g1, "Offset (m)", "", "Khoảng dịch điểm đặt chữ; 0 = không dịch", false);
            decimals = Props.AddCombo(g1, "Số chữ số lẻ", "", "Decimal", false, "0", "1", "2", "3", "4", "5");
            name = Props.AddText(g1, "Tên địa vật", "", "TEN: ghi kèm phía bên kia mũi tên; số cuối tự tăng", false);
            layer = Props.AddYesNo(g1, "Layer MIVELIA.JALDALIX.TEXT", true, "Đưa chữ lý trình vào layer riêng");
            leader = Props.AddYesNo(g1, "Dim dạng Leader", true, "Dim có mũi tên dạng Leader");

            GroupProperties g2 = PaletteUi.Group(page, "2.", "Rải cọc tự động", "📌", false);
            step = Props.AddText(g2, "Cọc chi tiết (m)", "", "Khoảng cách cọc chi tiết; 0 = không rải", false);
            tick = Props.AddText(g2, "Nửa vạch cọc (m)", "", "Nửa chiều dài vạch ngang tại cọc", false);
            km = Props.AddYesNo(g2, "Cọc Km", true, null);
            h = Props.AddYesNo(g2, "Cọc H (100 m)", true, null);
            curve = Props.AddYesNo(g2, "Cọc TĐ / P / TC", true, "Cọc tiếp đầu / phân giác / tiếp cuối đường cong");
            vertex = Props.AddYesNo(g2, "Cọc đỉnh Đ", true, null);

            GroupProperties g3 = PaletteUi.Group(page, "3.", "Chung", "⚙", false);
            PaletteUi.Bar(g3,
                PaletteUi.Btn("Lưu cài đặt 💾", "Ghi vào registry, áp dụng ngay", Save, Brushes.Lime),
                PaletteUi.Btn("Đọc lại 🔄", "Bỏ thay đổi chưa lưu", Load, Brushes.Cyan));

            PaletteUi.Footer(page);
            IsVisibleChanged += delegate(object sender, DependencyPropertyChangedEventArgs e)
            {
                if ((bool)e.NewValue) Load();
            };
            // Load runs at construction and again each time the tab is shown, so unsaved edits are
            // discarded when the tab is reopened.
            Load();
        }

        /// <summary>
        /// Reloads from storage first, so the controls always show persisted values rather than a
        /// changed Current object.
        /// </summary>
        private void Load()
        {
            JaldalixSettings.Reload();
            JaldalixOptions o = JaldalixSettings.Current;
            PaletteUi.Put(height, o.TextHeight);
            PaletteUi.Put(arrow, o.ArrowScale);
            PaletteUi.Put(offset, o.Offset);
            decimals.Value = o.Decimals.ToString();
            name.TB.Text = o.FeatureName;
            Props.SetYes(layer, o.UseLayer);
            Props.SetYes(leader, o.ArrowLeader);
            PaletteUi.Put(step, o.DetailStep);
            PaletteUi.Put(tick, o.TickHalf);
            Props.SetYes(km, o.MarkKm);
            Props.SetYes(h, o.MarkH);
            Props.SetYes(curve, o.MarkCurve);
            Props.SetYes(vertex, o.MarkVertex);
        }

        private void Save()
        {
            // Works on a clone, so Current stays unchanged until saving. Fields without a control
            // here, such as the Unfold settings, carry over. Each read passes the existing value
            // as the default.
            JaldalixOptions o = JaldalixSettings.Current.Clone();
            o.TextHeight = PaletteUi.Num(height, o.TextHeight);
            o.ArrowScale = PaletteUi.Num(arrow, o.ArrowScale);
            o.Offset = PaletteUi.Num(offset, o.Offset);
            // The number is cast to int here and clamped later by Normalize, so an input of 7 is
            // saved as 5.
            o.Decimals = (int)RoadNum.Parse(decimals.Value, o.Decimals);
            o.FeatureName = name.TB.Text ?? "";
            o.UseLayer = Props.IsYes(layer);
            o.ArrowLeader = Props.IsYes(leader);
            o.DetailStep = PaletteUi.Num(step, o.DetailStep);
            o.TickHalf = PaletteUi.Num(tick, o.TickHalf);
            o.MarkKm = Props.IsYes(km);
            o.MarkH = Props.IsYes(h);
            o.MarkCurve = Props.IsYes(curve);
            o.MarkVertex = Props.IsYes(vertex);
            // Normalize clamps the object in place and returns it. Reload and Load then show the
            // clamped values, so an arrow scale of 0.5 appears again as 1.
            JaldalixSettings.Save(o.Normalize());
            JaldalixSettings.Reload();
            Load();
            PaletteUi.Write("\n[JALDALIX] Đã lưu cài đặt.");
        }
    }

    /// <summary>[Bản quyền]</summary>
    internal static class LicenseTab
    {
        private const string VideoUrl = "https://video.example/@channel";

        private const string Describe = "[JALDALIX] Lý trình tuyến - Autolisp thật là đơn giản 📏"
                                        + "\n➕ Ghi lý trình điểm, dim khoảng cách tới tim"
                                        + "\n➕ Rải cọc Km / H / chi tiết / TĐ-P-TC tự động 📌"
                                        + "\n➕ Tim tuyến lưu trong bản vẽ, làm mới lý trình 🗘"
                                        + "\n➕ Xuất / nhập bảng cọc Excel, CSV 📊"
                                        + "\n➕ Bình đồ duỗi thẳng theo tim 🛣"
                                        + "\n➕ An toàn giao thông theo QCVN 41:2024 🚦"
                                        + "\n➕ Cùng nhiều tính năng vượt trội khác"
                                        + "\n\n✍ Chi tiết: https://tools.example"
                                        + "\n✍ Clip hướng dẫn: " + VideoUrl;

        /// <summary>
        /// LicensePage receives delegates instead of values, so version, license state, expiry and
        /// user name are read when the page calls them. The Version delegate discards its out
        /// argument.
        /// </summary>
        public static UserControl Create()
        {
            return new LicensePage(new LicenseInfo
            {
                Describe = Describe,
                VideoUrl = VideoUrl,
                Version = delegate { string w; return MIVELIA.Updater.MiveliaUpdater.ReadInstalledVersion(typeof(LicenseTab).Assembly, out w); },
                CheckUpdate = delegate { MIVELIA.Updater.MiveliaUpdater.RunCheckCommand("JALDALIX"); },
                IsLicensed = Lics.CheckAll,
                Expiry = delegate { return Lics.EXP; },
                UserName = delegate { return Lics.UserName; },
                Reset = Lics.Reset,
                Register = delegate { MiveliaRegisterLauncher.Launch("JALDALIX", "HERE"); },
            });
        }
    }
}
