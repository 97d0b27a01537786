// Stand-in for the maker's MIVELIA.PaletteKit library: the licence tab of a palette, filled from
// the plug-in's own licence functions.
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace MIVELIA.PaletteKit
{
    public class LicenseInfo
    {
        public string Describe { get; set; }
        public string VideoUrl { get; set; }
        public Func<string> Version { get; set; }
        public Action CheckUpdate { get; set; }
        public Func<bool> IsLicensed { get; set; }
        public Func<DateTime> Expiry { get; set; }
        public Func<string> UserName { get; set; }
        public Action Reset { get; set; }
        public Action Register { get; set; }
    }

    public class LicensePage : UserControl
    {
        readonly LicenseInfo info;
        readonly TextBox status, user, expiry, version;

        public LicensePage(LicenseInfo info)
        {
            this.info = info;
            StackPanel page = PaletteUi.Page(this);

            GroupProperties g1 = PaletteUi.Group(page, "1.", "Bản quyền", "🔑");
            status = PaletteUi.Info(g1, "Trạng thái", "");
            user = PaletteUi.Info(g1, "Người dùng", "");
            expiry = PaletteUi.Info(g1, "Hạn dùng", "");
            PaletteUi.Bar(g1,
                PaletteUi.Btn("Đăng ký ✍", "Đăng ký / mua bản quyền", () => info.Register(), Brushes.Lime),
                PaletteUi.Btn("Kiểm tra lại 🗘", "Kiểm tra lại bản quyền", () => { info.Reset(); Refresh(); }, Brushes.Cyan));

            GroupProperties g2 = PaletteUi.Group(page, "2.", "Phiên bản", "⬆");
            version = PaletteUi.Info(g2, "Đang dùng", "");
            PaletteUi.Bar(g2, PaletteUi.Btn("Kiểm tra cập nhật", "Tìm phiên bản mới", () => info.CheckUpdate(), Brushes.Yellow));

            GroupProperties g3 = PaletteUi.Group(page, "3.", "Giới thiệu", "ℹ");
            PaletteUi.Note(g3, info.Describe);
            PaletteUi.Bar(g3, PaletteUi.Btn("Clip hướng dẫn ▶", info.VideoUrl, () => PaletteUi.Open(info.VideoUrl), Brushes.Orange));

            PaletteUi.Footer(page);
            IsVisibleChanged += (s, e) => { if ((bool)e.NewValue) Refresh(); };
            Refresh();
        }

        void Refresh()
        {
            bool ok = info.IsLicensed();
            status.Text = ok ? "Đã kích hoạt" : "Chưa có bản quyền";
            status.Foreground = ok ? PaletteUi.Good : PaletteUi.Bad;
            user.Text = info.UserName();
            expiry.Text = ok ? info.Expiry().ToString("dd/MM/yyyy") : "";
            version.Text = info.Version();
        }
    }
}
