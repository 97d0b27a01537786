/*
 * AutoCAD extension entry point that wires the plugin into the host on load and unload. Initialize
 * runs four setup steps in a fixed order: dependency loading, the ribbon panel, the updater, and
 * the licence proxy. Each step sits in its own try block, so a failure in one step is swallowed
 * and the next step still runs. Terminate logs the licence account out for the same app code.
 */
using System;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using MIVELIA.CadHost;
using MIVELIA.Updater;

namespace JALDALIX
{
    public class MyPlugin : IExtensionApplication
    {
        void IExtensionApplication.Initialize()
        {
            // Nạp nhanh các file phụ thuộc cùng plugin trước khi dùng
            try { CadHost.EnsureDependencies(typeof(MyPlugin).Assembly); } catch (System.Exception) { }
            // AddRibbon runs after dependency loading because it uses CadRibbon and RibbonCommand.
            try { AddRibbon(); } catch (System.Exception) { }
            try { MiveliaUpdater.Start("JALDALIX", null, typeof(MyPlugin).Assembly); } catch { }
            // Nạp module license sau khi host đã sẵn sàng
            try { MIVELIA.License.Client.ManagedWrapper.MiveliaLicenseProxy.Initialize("JALDALIX", null); } catch (System.Exception) { }
        }
        private static void AddRibbon()
        {
            Assembly a = typeof(MyPlugin).Assembly;
            var small = CadRibbon.LoadImage(a, "Ribbon.JALDALIX16.png");
            var large = CadRibbon.LoadImage(a, "Ribbon.JALDALIX32.png");
            // Builds one panel of 14 buttons that all share the same small and large icons. Only
            // the first two buttons, the palette and the chainage command, are large. A help HTML
            // file from the bundle is attached to the panel.
            CadRibbon.AddPanel("Lý trình tuyến by MIVELIA", new[]
            {
                B("Palette", "JALDALIX", "Mở palette Lý trình tuyến (lệnh, cài đặt, bản quyền)", true, small, large),
                B("Lý trình", "JALDALIX1", "Ghi lý trình Km…+… tại điểm chọn", true, small, large),
                B("Chọn tim", "LTTTIM", "Chọn tim tuyến, gốc tuyến và lý trình gốc", false, small, large),
                B("Dim tới tim", "LTTDIM", "Dim khoảng cách từ đối tượng tới tim", false, small, large),
                B("Dim tới mép", "LTTDIMMN", "Dim khoảng cách tới tim, dừng ở mép nhựa", false, small, large),
                B("Rải cọc", "LTTCOC", "Rải cọc Km / H / chi tiết / TĐ-P-TC / đỉnh", false, small, large),
                B("Làm mới", "LTTREFRESH", "Cập nhật lý trình và cọc sau khi sửa tim", false, small, large),
                B("Xuất Excel", "LTTXLSX", "Bảng cọc + điểm lý trình ra .xlsx", false, small, large),
                B("Duỗi thẳng", "LTTDUOI", "Bình đồ duỗi thẳng theo tim (đường, chữ, block, hatch)", false, small, large),
                B("ATGT QC41", "LTTATGT", "Biển cảnh báo đường cong, vạch sơn, cọc tiêu theo QCVN 41:2024", false, small, large),
                B("Đặt biển", "LTTBIEN", "Đặt biển báo theo mã tại điểm chọn", false, small, large),
                B("ĐBGT", "LTTDBGT", "Bố trí đảm bảo giao thông khi thi công", false, small, large),
                B("KL ATGT", "LTTKLATGT", "Khối lượng biển, vạch, cọc tiêu, chóp nón ra .xlsx", false, small, large),
                B("Tổng hợp", "LTTTH", "Tổng hợp lý trình đã ghi", false, small, large)
            }, "JALDALIX", CadRibbon.BundleFile(a, "JALDALIX_help.html"), true);
        }
        /// <summary>
        /// Logout errors are ignored so that unloading the plugin cannot throw.
        /// </summary>
        void IExtensionApplication.Terminate() { try { MIVELIA.License.Client.ManagedWrapper.MiveliaLicenseProxy.AccountLogout("JALDALIX"); } catch { } }
        private static RibbonCommand B(string text, string cmd, string tip, bool big, System.Windows.Media.ImageSource small, System.Windows.Media.ImageSource large)
        {
            // The leading underscore is AutoCAD's language-independent command prefix, and the
            // trailing space acts as Enter to submit the command. For example, "LTTCOC" becomes
            // "_LTTCOC " with the tooltip "LTTCOC – Rải cọc …".
            return new RibbonCommand { Text = text, Command = "_" + cmd + " ", ToolTip = cmd + " – " + tip, Large = big, Image = small, LargeImage = large };
        }
    }
}
