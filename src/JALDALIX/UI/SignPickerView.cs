/*
 * A WPF panel lists the catalog's signs and narrows them with a search box and group tabs,
 * rebuilding the list and the detail card whenever the text, the tab or the highlighted row
 * changes. The list is rebuilt by Refresh, which tries to keep the highlighted code. Highlight
 * changes raise SelectionChanged, and double-click or Enter raises Chosen. SignPickerWindow hosts
 * the panel, shows the highlighted code in its status bar, preselects the last used code once it
 * has loaded, and closes with Code set when Chosen fires or the place button is pressed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JALDALIX.Core.Qc41;
using MIVELIA.Wpf.Shell;

namespace JALDALIX.UI
{
    // Khung chọn biển. Chọn biển → nhóm, hình, màu, kích thước, nguồn đối chiếu.
    // Bấm đúp hoặc Enter ⇒ Chosen.
    internal sealed class SignPickerView : DockPanel
    {
        /// <summary>
        /// Raised with the highlighted code on a double-click over a list item, or on Enter in
        /// either the search box or the list, and only when a code is highlighted.
        /// </summary>
        public event Action<string> Chosen;
        public event Action<string> SelectionChanged;          // mã đang highlight (xem trước)

        private readonly Qc41Catalog cat;
        private readonly string road;
        private readonly ListBox list = new ListBox();
        private readonly TextBox search = new TextBox { MinWidth = 220 };
        private readonly Border detail = new Border();
        private string group = "";
        /// <summary>
        /// Each row holds the filter key, the label and the English label. An empty key means no
        /// filter, and Match widens "P" and "I" to cover related group codes.
        /// </summary>
        private static readonly string[][] Groups =
        {
            new[]{"", "Tất cả", "All"}, new[]{"P","Cấm","Prohibitory"}, new[]{"W","Nguy hiểm","Warning"},
            new[]{"R","Hiệu lệnh","Mandatory"}, new[]{"I","Chỉ dẫn","Information"}, new[]{"S","Phụ","Supplementary"},
        };

        public SignPickerView(Qc41Catalog cat, string road)
        {
            // A null or empty road falls back to "ordinary", which sets the size column in every
            // list row.
            this.cat = cat; this.road = string.IsNullOrEmpty(road) ? "ordinary" : road;
            LastChildFill = true;

            var top = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var find = new TextBlock { Text = "Tìm", VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0) };
            find.SetResourceReference(TextBlock.ForegroundProperty, "Sh.TextSecondary");
            Loc.SetEn(find, "Search");
            DockPanel.SetDock(find, Dock.Left); top.Children.Add(find);
            search.ToolTip = "Mã hoặc tên biển, gõ không dấu được (vd: ngoat, 127, cong truong)";
            search.TextChanged += (s, e) => Refresh();
            // Up and Down move the list highlight while focus stays in the search box, clamped to
            // the list. From no selection (-1), Down gives 0 and Up gives Max(0, -2) = 0.
            search.PreviewKeyDown += (s, e) => {
                if (e.Key == Key.Down && list.Items.Count > 0)
                { list.SelectedIndex = Math.Min(list.Items.Count - 1, list.SelectedIndex + 1);
                  list.ScrollIntoView(list.SelectedItem); e.Handled = true; }
                else if (e.Key == Key.Up && list.Items.Count > 0)
                { list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1);
                  list.ScrollIntoView(list.SelectedItem); e.Handled = true; }
                else if (e.Key == Key.Return && SelectedCode != null)
                { Chosen?.Invoke(SelectedCode); e.Handled = true; }
            };
            top.Children.Add(search);
            DockPanel.SetDock(top, Dock.Top); Children.Add(top);

            var tabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            foreach (var g in Groups)
            {
                // Tab counts are taken once here over the whole catalog, so they ignore the search
                // text and are not refreshed later.
                int n = g[0].Length == 0 ? cat.Signs.Count : cat.Signs.Count(x => Match(x, g[0]));
                // Adding the hash code to GroupName keeps these tabs from sharing one radio group
                // with another picker's tabs.
                var rb = new RadioButton { Content = g[1] + " (" + n + ")", GroupName = "sigGroup" + GetHashCode(),
                    Margin = new Thickness(0, 0, 14, 0), IsChecked = g[0].Length == 0, Tag = g[0] };
                Loc.SetEn(rb, g[2] + " (" + n + ")");
                // The tab's Tag carries its filter key. The handler is attached after IsChecked is
                // set, so the initially checked "All" tab does not trigger a Refresh here.
                rb.Checked += (s, e) => { group = (string)((FrameworkElement)s).Tag; Refresh(); };
                tabs.Children.Add(rb);
            }
            DockPanel.SetDock(tabs, Dock.Top); Children.Add(tabs);

            detail.SetResourceReference(StyleProperty, "Card");
            detail.Margin = new Thickness(0, 10, 0, 0);
            // The detail card is docked before the list is added, so the list is the last child
            // and LastChildFill gives it the remaining space.
            DockPanel.SetDock(detail, Dock.Bottom); Children.Add(detail);

            // Refresh clears and refills the items, so this also fires during rebuilds, and the
            // code passed on can be null until the highlight is restored.
            list.SelectionChanged += (s, e) => { ShowDetail(); SelectionChanged?.Invoke(SelectedCode); };
            list.MouseDoubleClick += (s, e) => {
                // ContainerFromElement returns non-null only when the click landed inside an item,
                // so double-clicks on the scrollbar or on empty space are ignored.
                if (SelectedCode != null && e.OriginalSource is DependencyObject src
                    && ItemsControl.ContainerFromElement(list, src) != null)
                    Chosen?.Invoke(SelectedCode);
            };
            list.KeyDown += (s, e) => {
                if (e.Key == Key.Return && SelectedCode != null) { Chosen?.Invoke(SelectedCode); e.Handled = true; }
            };
            VirtualizingPanel.SetIsVirtualizing(list, true);
            Children.Add(list);

            Refresh();
            Loaded += (s, e) => search.Focus();
        }

        public string SelectedCode
        {
            // Each list item is a Grid whose Tag is its SignDef (see Item), and null means nothing
            // is highlighted.
            get => (list.SelectedItem as FrameworkElement)?.Tag is SignDef d ? d.Code : null;
            set {
                // Null or empty values are ignored. The match is case-insensitive, and a code not
                // in the current filtered list leaves the selection as it was.
                if (string.IsNullOrEmpty(value)) return;
                foreach (FrameworkElement it in list.Items)
                    if (it.Tag is SignDef d && string.Equals(d.Code, value, StringComparison.OrdinalIgnoreCase))
                    { list.SelectedItem = it; list.ScrollIntoView(it); return; }
            }
        }

        public int Count => list.Items.Count;

        private static bool Match(SignDef s, string g)
        {
            // The group is upper-cased before comparing, so a sign with group "dp" falls under the
            // "P" tab and "IE" under "I". Every other tab needs an exact match, so "S" matches
            // only "S".
            string x = (s.Group ?? "").ToUpperInvariant();
            if (g == "P") return x == "P" || x == "DP";
            if (g == "I") return x == "I" || x == "IE";
            return x == g;
        }

        private void Refresh()
        {
            // The current code is saved before the items are cleared, so the same sign stays
            // highlighted if it passes the new filter; otherwise the first row is taken.
            var pick = SelectedCode;
            string q = Qc41SignList.Key(search.Text);
            list.Items.Clear();
            // Signs are sorted by Qc41Xlsx group order, then by its code comparer.
            foreach (var s in cat.Signs.OrderBy(x => Qc41Xlsx.GroupOrder(x.Group)).ThenBy(x => x.Code, new Qc41Xlsx.CodeOrder()))
            {
                if (group.Length > 0 && !Match(s, group)) continue;
                // The query and the sign's code and name all go through Qc41SignList.Key, and a
                // substring hit on either the code or the name keeps the sign. An empty query
                // keeps every sign in the group.
                if (q.Length > 0 && !Qc41SignList.Key(s.Code).Contains(q) && !Qc41SignList.Key(s.Name).Contains(q)) continue;
                list.Items.Add(Item(s));
            }
            SelectedCode = pick;
            if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
            ShowDetail();
        }

        private FrameworkElement Item(SignDef s)
        {
            // Tag = s is what SelectedCode and ShowDetail read back. The columns hold a 46 px
            // icon, the code and name text in the remaining width, and the size sized to fit.
            var g = new Grid { Tag = s };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var icon = SignIcon.Create(cat, s, 34);
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            g.Children.Add(icon);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = s.Code, FontWeight = FontWeights.SemiBold, FontSize = 13 });
            var nm = new TextBlock { Text = s.Name, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12 };
            nm.SetResourceReference(TextBlock.ForegroundProperty, "Sh.TextSecondary");
            text.Children.Add(nm);
            Grid.SetColumn(text, 1); g.Children.Add(text);
            // The size depends on the sign's shape and on the road chosen for this picker, and
            // "0.###" prints 0.7 as "0.7 m" and 1.0 as "1 m". The warning mark flags signs whose
            // Verified is false.
            double sz = cat.SignSizeFor(s.Shape, road);
            var sizeTb = new TextBlock {
                Text = sz.ToString("0.###") + " m" + (s.Verified ? "" : "  ⚠"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0)
            };
            sizeTb.SetResourceReference(TextBlock.ForegroundProperty, "Sh.TextTertiary");
            if (!s.Verified) sizeTb.ToolTip = "Số liệu chưa đối chiếu QCVN 41 (verified = false trong qc41.json)";
            Grid.SetColumn(sizeTb, 2); g.Children.Add(sizeTb);
            g.ToolTip = s.Code + " – " + s.Name;
            return g;
        }

        private void ShowDetail()
        {
            var s = (list.SelectedItem as FrameworkElement)?.Tag as SignDef;
            // With nothing highlighted, the text tells an empty filter result apart from a list
            // that simply has no selection.
            if (s == null)
            {
                var empty = new TextBlock { Text = list.Items.Count == 0 ? "Không có biển nào khớp." : "Chọn một biển." };
                Loc.SetEn(empty, list.Items.Count == 0 ? "No matching sign." : "Select a sign.");
                detail.Child = empty; return;
            }
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            var icon = SignIcon.Create(cat, s, 68);
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            g.Children.Add(icon);
            var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = s.Code + "  " + s.Name, FontWeight = FontWeights.SemiBold,
                FontSize = 14, TextWrapping = TextWrapping.Wrap });
            // The detail card lists sizes for all four road types, not only the picker's own road.
            string sizes = string.Join("   ", new[] { "expressway", "dualRural", "ordinary", "urban" }
                .Select(r => RoadName(r) + " " + cat.SignSizeFor(s.Shape, r).ToString("0.###") + " m"));
            // Local helper: it appends one wrapped line to sp, coloured by the named brush
            // resource.
            void Line(string t, string brush = "Sh.TextSecondary")
            {
                var tb = new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
                tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
                sp.Children.Add(tb);
            }
            Line(Qc41Xlsx.GroupName(s.Group) + " · hình " + s.Shape + " · "
                 + LookText(Qc41Typical.Look(cat, s))
                 + (string.IsNullOrEmpty(s.EndCode) ? "" : " · hết hạn chế: " + s.EndCode));
            Line("Kích thước: " + sizes);
            // A source line appears for unverified signs even when Source is empty, and for
            // verified signs only when Source is set.
            if (!s.Verified || !string.IsNullOrEmpty(s.Source))
                Line((s.Verified ? "Nguồn: " : "⚠ Chưa đối chiếu – ") + s.Source, "Sh.TextTertiary");
            Grid.SetColumn(sp, 1); g.Children.Add(sp);
            detail.Child = g;
        }

        /// <summary>
        /// Builds the fill, border, symbol, inner and bar description. Colours are matched
        /// case-insensitively, unknown colours pass through unchanged, and a null colour adds
        /// nothing, because the default case returns it as is. For example, Fill "White", Border
        /// "Red", Symbol "Black" and Bar "red" give "nền trắng, viền đỏ, hình đen, gạch chéo đỏ".
        /// </summary>
        internal static string LookText(SignLook l)
        {
            string ColorName(string c) {
                switch ((c ?? "").ToLowerInvariant())
                {
                    case "red": return "đỏ"; case "yellow": return "vàng"; case "blue": return "xanh lam";
                    case "white": return "trắng"; case "black": return "đen"; case "green": return "xanh lá"; case "orange": return "cam"; default: return c;
                }
            }
            string bar = (l.Bar ?? "").ToLowerInvariant() == "red" ? ", gạch chéo đỏ"
                       : (l.Bar ?? "").ToLowerInvariant() == "x-red" ? ", hai gạch chéo đỏ"
                       : (l.Bar ?? "").ToLowerInvariant() == "black" ? ", sọc chéo đen"
                       : (l.Bar ?? "").ToLowerInvariant() == "h-white" ? ", vạch ngang trắng" : "";
            return "nền " + ColorName(l.Fill) + ", viền " + ColorName(l.Border) + ", hình " + ColorName(l.Symbol)
                 + (string.IsNullOrEmpty(l.Inner) ? "" : ", ô " + ColorName(l.Inner)) + bar;
        }

        /// <summary>
        /// Any road key other than the three named ones, including "ordinary", is shown as "Thông
        /// thường".
        /// </summary>
        private static string RoadName(string r) {
            switch (r) { case "expressway": return "Cao tốc"; case "dualRural": return "Đường đôi";
                case "urban": return "Đô thị"; default: return "Thông thường"; }
        }
    }

    internal sealed class SignPickerWindow : JaldalixShellWindow
    {
        public string Code { get; private set; }
        private readonly SignPickerView picker;

        /// <summary>
        /// last is the code to preselect; the window's Code stays null until Accept succeeds.
        /// </summary>
        public SignPickerWindow(Qc41Catalog cat, string road, string last)
        {
            Width = 760; Height = 720; MinWidth = 560;
            BadgeLabel = "Biển báo"; BadgeLabelEn = "Signs";
            RegistryKey = "JALDALIX.SignPicker";
            picker = new SignPickerView(cat, road);
            picker.Chosen += Accept;
            picker.SelectionChanged += c => SetStatus(c == null ? "Chưa chọn biển."
                : "Đã chọn " + c + ". Nhấp đúp hoặc Enter để đặt biển.",
                c == null ? "No sign selected." : c + " selected. Double-click or Enter to place.", false);
            Pages.Add(Page("Chọn biển", "Choose a sign",
                cat.Standard + " – " + cat.Signs.Count + " biển trong catalog",
                cat.Standard + " – " + cat.Signs.Count + " signs in catalog", "\uE7C1", picker, false));
            CommandBar = new StackPanel {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children = { Btn("Huỷ", "Cancel", (s, e) => Close(), false),
                             Btn("Đặt biển", "Place sign", (s, e) => Accept(picker.SelectedCode), true) }
            };
            // Runs after the picker's constructor has already highlighted the first row. An empty
            // or unknown last leaves that row highlighted.
            Loaded += (s, e) => picker.SelectedCode = last;
        }

        private void Accept(string code)
        {
            // An empty code, for example pressing place with nothing highlighted, leaves the
            // window open.
            if (string.IsNullOrEmpty(code)) return;
            Code = code;
            // Setting DialogResult throws InvalidOperationException when the window was not opened
            // with ShowDialog, so it is closed directly instead.
            try { DialogResult = true; } catch (InvalidOperationException) { Close(); }
        }
    }
}
