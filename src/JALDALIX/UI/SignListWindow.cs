/*
 * Edits a list of road sign rows (station, side, direction, code, offset, size, height, note) in a
 * grid, with a second page for picking codes from the catalog, and hands the accepted rows back to
 * the caller. The host plugs in PickPoint, ImportExcel and ExportExcel before showing the window.
 * If PickPoint is still null when the window loads, the pick button is hidden. Each row is a
 * SignRowVm held in an ObservableCollection bound to the grid, and any add or edit refreshes the
 * summary line through UpdateInfo. Accept sets Draw only when the list is non-empty and every row
 * passes TryGet, so the caller reads Draw and Rows after the window closes.
 */
namespace JALDALIX.UI;

using System.Collections.ObjectModel; using System.Linq; using System.Windows;
using System.Windows.Controls; using System.Windows.Data; using System.Windows.Media;
using JALDALIX.Core.Qc41;

/// <summary>Cửa sổ Danh sách biển: lý trình / bên / chiều xe / mã → đặt 1 lần cả loạt.</summary>
internal sealed class SignListWindow : JaldalixShellWindow
{
    private readonly Qc41Catalog cat;
    private readonly ObservableCollection<SignRowVm> rows = new ObservableCollection<SignRowVm>();
    private readonly DataGrid grid;
    private readonly TextBlock info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly SignPickerView picker;
    /// <summary>
    /// Returns a station and a side number, where a positive side is reported as "left"; a null
    /// result means nothing was picked, and Pick then changes nothing.
    /// </summary>
    public System.Func<System.Tuple<double, int>> PickPoint;   // chọn điểm trên bản vẽ (nếu CAD)
    public System.Func<System.Collections.Generic.List<SignRow>> ImportExcel;
    public System.Action<System.Collections.Generic.List<SignRow>, bool> ExportExcel; // (rows, template)
    public bool Draw { get; private set; }
    /// <summary>
    /// Holds only rows whose TryGet succeeds, so invalid rows are left out and the count can be
    /// smaller than Items.
    /// </summary>
    public System.Collections.Generic.List<SignRow> Rows => rows.Select(v => v.TryGet(out var r, out _) ? r : null).Where(r => r != null).ToList();
    /// <summary>
    /// A snapshot of every row view model, including rows that still have errors.
    /// </summary>
    public System.Collections.Generic.List<SignRowVm> Items => rows.ToList();

    public SignListWindow(Qc41Catalog cat, string road, System.Collections.Generic.IEnumerable<SignRow> initial, string rangeText)
    {
        // The catalog is assigned on the SignRowVm type rather than on one row, so every SignRowVm
        // in the process sees the catalog of the window built last.
        this.cat = cat; SignRowVm.Catalog = cat;
        Width = 1180; Height = 760; MinWidth = 820; CloseOnEscape = false;
        BadgeLabel = "Biển báo"; BadgeLabelEn = "Signs"; RegistryKey = "JALDALIX.SignList";
        foreach (var r in initial ?? Enumerable.Empty<SignRow>()) rows.Add(SignRowVm.From(r));
        // Hooked after the initial rows are added, so those adds do not update the text; the
        // Loaded handler does that once. Edits of any row update it too.
        rows.CollectionChanged += (s, e) => { foreach (SignRowVm v in e.NewItems ?? new SignRowVm[0]) v.PropertyChanged += (_, __) => UpdateInfo(); UpdateInfo(); };
        // The initial rows were added before the CollectionChanged hook existed, so they get their
        // edit handler here; rows added later are wired by the hook above.
        foreach (var v in rows) v.PropertyChanged += (_, __) => UpdateInfo();
        var root = new DockPanel();
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        bar.Children.Add(Btn("＋ Thêm dòng", "＋ Add row", (_, __) => AddRow(null)));
        bar.Children.Add(Btn("Chọn mã biển…", "Choose sign…", (_, __) => ChooseCode()));
        var pick = Btn("📍 Lấy điểm", "📍 Pick point", (_, __) => Pick());
        pick.ToolTip = "Chọn điểm trên bản vẽ: điền lý trình và bên cho dòng đang chọn (chưa chọn dòng thì thêm dòng mới)";
        bar.Children.Add(pick);
        bar.Children.Add(Btn("Xoá dòng", "Delete", (_, __) => DeleteRows()));
        bar.Children.Add(Btn("Sắp theo lý trình", "Sort by station", (_, __) => Sort()));
        bar.Children.Add(Btn("Danh sách mẫu", "Sample list", (_, __) => FillSample()));
        bar.Children.Add(Btn("Nhập Excel…", "Import Excel…", (_, __) => Import()));
        bar.Children.Add(Btn("Xuất Excel…", "Export Excel…", (_, __) => ExportExcel?.Invoke(Rows, false)));
        // S0 counts as unset while it equals negative infinity, and 0 is used then; true marks the
        // export as a template rather than the user's rows.
        bar.Children.Add(Btn("Tệp mẫu Excel", "Excel template", (_, __) => ExportExcel?.Invoke(Qc41SignList.Sample(SignRowVm.S0 > double.NegativeInfinity ? SignRowVm.S0 : 0), true)));
        DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        info.SetResourceReference(TextBlock.ForegroundProperty, "Sh.TextSecondary");
        DockPanel.SetDock(info, Dock.Bottom); root.Children.Add(info);

        grid = new DataGrid
        {
            ItemsSource = rows, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            CanUserSortColumns = false, SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.FullRow, HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeight = 30, MinHeight = 200,
        };
        // The Status column is bound to the row's Status text and its tooltip to Error, so
        // hovering over ⚠ shows the reason.
        grid.Columns.Add(Txt("", "Status", 34, readOnly: true, tip: "Error"));   // ⚠ thông báo + lời giải thích
        grid.Columns.Add(Txt("Lý trình", "Station", 110));
        grid.Columns.Add(Combo("Bên", "Side", 80, "Trái", "Phải"));
        grid.Columns.Add(Combo("Chiều xe", "Dir", 96, "Tự động", "Tăng LT", "Giảm LT"));
        grid.Columns.Add(Txt("Mã biển", "Code", 86));
        grid.Columns.Add(Txt("Tên biển", "SignName", 1, star: true, readOnly: true));
        grid.Columns.Add(Txt("Cách tim (m)", "Offset", 96));
        grid.Columns.Add(Txt("Kích thước (m)", "Size", 104));
        grid.Columns.Add(Txt("Cao (m)", "Height", 70));
        grid.Columns.Add(Txt("Ghi chú", "Note", 180));
        // Matches the column by its Vietnamese header text, so renaming that header in the Txt
        // call would disable double-click choosing.
        grid.MouseDoubleClick += (s, e) => { if (grid.CurrentColumn != null && (grid.CurrentColumn.Header as string) == "Tên biển") ChooseCode(); };
        // Skipped while a TextBox has focus, so Delete inside a cell being edited still removes
        // characters instead of whole rows.
        grid.PreviewKeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Delete && !(System.Windows.Input.Keyboard.FocusedElement is TextBox)) { DeleteRows(); e.Handled = true; } };
        root.Children.Add(grid);
        Pages.Add(Page("Danh sách biển", "Sign list", "Lý trình, bên, chiều xe, mã biển; ô trống = tự tính theo QCVN 41 và thông số đường. " + rangeText,
            "Station, side, direction, sign code; blank = computed from QCVN 41 and road settings. " + rangeText,
            "\xE8FD", root, scroll: false));

        // trang 2: thư viện biển (nhấp đúp gán mã vào dòng đang chọn)
        picker = new SignPickerView(cat, road);
        // A code chosen in the library goes to the selected row, or to a new row, and the window
        // switches back to the list page.
        picker.Chosen += c => { SetCode(c); ShowPage(0); };
        var lib = new DockPanel();
        var hint = new TextBlock { Text = "Nhấp đúp (hoặc Enter) để gán mã cho dòng đang chọn; chưa chọn dòng thì thêm dòng mới.", Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        MIVELIA.Wpf.Shell.Loc.SetEn(hint, "Double-click (or Enter) to set the code of the selected row; with no row selected a new row is added.");
        hint.SetResourceReference(TextBlock.ForegroundProperty, "Sh.TextSecondary");
        DockPanel.SetDock(hint, Dock.Top); lib.Children.Add(hint);
        lib.Children.Add(picker);
        Pages.Add(Page("Thư viện biển", "Sign library", cat.Standard + " – " + cat.Signs.Count + " biển", cat.Standard + " – " + cat.Signs.Count + " signs",
            "\xE7C1", lib, scroll: false));

        CommandBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                Btn("Đóng", "Close", (_, __) => Close()),
                Btn("Đặt lên bản vẽ", "Place on drawing", (_, __) => Accept(), primary: true),
            }
        };
        // PickPoint is assigned by the host after construction, so the button's visibility can
        // only be decided here; the first UpdateInfo also covers the initial rows.
        Loaded += (_, __) => { pick.Visibility = PickPoint == null ? Visibility.Collapsed : Visibility.Visible; UpdateInfo(); };
    }

    private DataGridColumn Txt(string header, string path, double width, bool readOnly = false, string tip = null, bool star = false)
    {
        var c = new DataGridTextColumn { Header = header, IsReadOnly = readOnly };
        // Editable cells write back on LostFocus, which is why actions that read row values call
        // CommitEdit first; Combo columns write on every change of selection.
        c.Binding = new Binding(path) { Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus };
        c.Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width);
        var st = new Style(typeof(TextBlock));
        st.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        st.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        if (tip != null)   // cột trạng thái: rê chuột lên ⚠/✔ là thấy lý do
        {
            // The Style is applied only to cells that are not being edited, so the tooltip and
            // colours appear on the displayed ⚠/✔ text.
            st.Setters.Add(new Setter(ToolTipProperty, new Binding(tip)));
            st.Setters.Add(new Setter(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center));
            var warn = new DataTrigger { Binding = new Binding(path), Value = "⚠" };
            warn.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.Orange));
            var ok = new DataTrigger { Binding = new Binding(path), Value = "✔" };
            ok.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 160, 67))));
            st.Triggers.Add(warn); st.Triggers.Add(ok);
        }
        c.ElementStyle = st;
        return c;
    }

    private DataGridColumn Combo(string header, string path, double width, params string[] items) => new DataGridComboBoxColumn
    {
        Header = header, ItemsSource = items, Width = new DataGridLength(width),
        SelectedItemBinding = new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
    };

    private SignRowVm Current => grid.SelectedItem as SignRowVm;

    private SignRowVm AddRow(string code)
    {
        // Committing first lets the new row copy the value just typed into the current row's
        // station.
        grid.CommitEdit(DataGridEditingUnit.Row, true);
        var cur = Current ?? rows.LastOrDefault();
        // Station and side are copied from the selected row, or from the last row if none is
        // selected; with an empty list the station is S0's label (or "0") and the side is right.
        var vm = new SignRowVm { Station = cur?.Station ?? (SignRowVm.S0 > double.NegativeInfinity ? SignRowVm.Label(SignRowVm.S0) : "0"), Side = cur?.Side ?? "Phải", Code = code ?? "" };
        // The row goes right after the reference row. With 3 rows and index 1 selected, at = 2 and
        // the new row lands between the old rows 2 and 3; with no rows, at = 0.
        int at = cur == null ? rows.Count : rows.IndexOf(cur) + 1;
        rows.Insert(System.Math.Max(0, System.Math.Min(rows.Count, at)), vm);   // THÊM DÒNG = thêm biển vào danh sách
        grid.SelectedItem = vm; grid.ScrollIntoView(vm);
        return vm;
    }

    private void SetCode(string code)
    {
        var cur = Current;
        // With no row selected, a new row is created with the code already set instead of changing
        // nothing.
        if (cur == null) cur = AddRow(code); else cur.Code = code;
        SetStatus("Dòng " + (rows.IndexOf(cur) + 1) + ": " + code, "Row " + (rows.IndexOf(cur) + 1) + ": " + code);
    }

    private void ChooseCode()
    {
        grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Commits first so a code typed but not yet committed is the one preselected in the
        // picker.
        var win = new SignPickerWindow(cat, null, Current?.Code) { Owner = this };
        if (win.ShowDialog() == true && win.Code != null) SetCode(win.Code);
    }

    private void Pick()
    {
        grid.CommitEdit(DataGridEditingUnit.Row, true);
        var pt = PickPoint?.Invoke();
        if (pt == null) return;
        // Station and side are overwritten on the selected row; with no selection a new row
        // receives them.
        var cur = Current ?? AddRow(null);
        cur.Station = SignRowVm.Label(pt.Item1);
        cur.Side = Qc41SignList.SideText(pt.Item2);
        SetStatus("Đã lấy điểm: " + cur.Station + ", bên " + cur.Side, "Picked: " + cur.Station + ", " + (pt.Item2 > 0 ? "left" : "right"));
    }

    private void DeleteRows()
    {
        // The selection is copied first because removing rows changes SelectedItems while looping.
        var sel = grid.SelectedItems.OfType<SignRowVm>().ToList();
        if (sel.Count == 0) return;
        int at = rows.IndexOf(sel[0]);
        foreach (var v in sel) rows.Remove(v);
        // Selection moves to the old position of the first selected item, clamped. With 5 rows and
        // the rows at indices 1 and 2 deleted, 3 remain and rows[1] is selected.
        if (rows.Count > 0) grid.SelectedItem = rows[System.Math.Min(at, rows.Count - 1)];
    }

    private void Sort()
    {
        grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Rows with a parseable station come first in ascending order and unparseable ones come
        // after them; LINQ OrderBy is stable, so equal keys keep their current order.
        var list = rows.Select(v => new { v, ok = MIVELIA.Road.Alignment.TryParseKm(v.Station, out var s), s }).OrderBy(x => x.ok ? 0 : 1).ThenBy(x => x.s).Select(x => x.v).ToList();
        // Refilling the same collection keeps the grid binding intact and raises the change events
        // that refresh the summary line.
        rows.Clear(); foreach (var v in list) rows.Add(v);
    }

    private void FillSample()
    {
        // Asks before replacing only when there is something to lose; an empty list is filled
        // without a prompt.
        if (rows.Count > 0 && MessageBox.Show(this, "Thay danh sách hiện có bằng danh sách mẫu?", "JALDALIX", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        rows.Clear();
        foreach (var r in Qc41SignList.Sample(SignRowVm.S0 > double.NegativeInfinity ? SignRowVm.S0 + 50 : 0)) rows.Add(SignRowVm.From(r));
        SetStatus("Đã điền danh sách mẫu – sửa lý trình / mã cho đúng tuyến.", "Sample list filled – adjust stations / codes.");
    }

    private void Import()
    {
        var list = ImportExcel?.Invoke();
        if (list == null) return;
        if (rows.Count > 0)
        {
            // Yes appends the imported rows, No clears the list first, and Cancel imports nothing;
            // with an empty list the rows are simply added.
            var r = MessageBox.Show(this, "Thêm " + list.Count + " dòng vào cuối danh sách?\nYes: thêm vào cuối · No: thay danh sách hiện có", "JALDALIX", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) return;
            if (r == MessageBoxResult.No) rows.Clear();
        }
        foreach (var s in list) rows.Add(SignRowVm.From(s));
    }

    // Cảnh báo: dòng trạng thái + MessageBox Exclamation.
    private void Warn(string vi, string en) { SetStatus(vi, en, true); MessageBox.Show(this, vi, "JALDALIX – Danh sách biển", MessageBoxButton.OK, MessageBoxImage.Exclamation); }

    private void UpdateInfo()
    {
        // A row counts as needing attention whenever its Error text is non-null.
        int err = rows.Count(v => v.Error != null);
        info.Text = rows.Count + " biển" + (err > 0 ? " – " + err + " dòng cần xem (⚠, rê chuột lên ô để xem lý do)" : "") + ". Mã chưa có trong catalog vẫn đặt được (ký hiệu hình tròn).";
    }

    private void Accept()
    {
        // Commit ô đang sửa dở trước khi kiểm tra danh sách.
        try { grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
        if (rows.Count == 0)
        {
            Warn("Danh sách trống – thêm dòng, bấm \"Danh sách mẫu\" hoặc nhập Excel trước khi đặt lên bản vẽ.",
                "The list is empty – add rows, use \"Sample list\" or import Excel first.");
            return;
        }
        // Every row is checked before anything is drawn, so one bad row blocks the whole batch;
        // the first bad row is selected and shown.
        var bad = rows.Where(v => !v.TryGet(out _, out _)).ToList();
        if (bad.Count > 0)
        {
            ShowPage(0);
            grid.SelectedItem = bad[0]; grid.ScrollIntoView(bad[0]);
            var msg = bad.Count + " dòng chưa đặt được. Dòng " + (rows.IndexOf(bad[0]) + 1) + ": " + bad[0].Error;
            Warn(msg, bad.Count + " row(s) cannot be placed. Row " + (rows.IndexOf(bad[0]) + 1) + ": " + bad[0].Error);
            return;
        }
        Draw = true;
        // Setting DialogResult throws when the window was not opened with ShowDialog; the window
        // then just closes, and Draw, already true, tells the caller to place the signs.
        try { DialogResult = true; } catch (System.InvalidOperationException) { Close(); }  // không mở bằng ShowDialog thì chỉ đóng
    }
}
