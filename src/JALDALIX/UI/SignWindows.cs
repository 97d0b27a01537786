using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.EditorInput;
using MIVELIA.Road;
using JALDALIX.Core.Qc41;
using Acap = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JALDALIX.UI
{
    /// <summary>Mở các cửa sổ WPF cho lệnh LTTBIEN, LTTDSBIEN, LTTCAUTAO (MyCommands không chứa kiểu WPF).</summary>
    internal static class SignWindows
    {
        /// <summary>Mã biển chọn trong cửa sổ; null khi huỷ.</summary>
        public static string PickCode(Qc41Catalog cat, string road, string last)
        {
            var w = new SignPickerWindow(cat, road, last);
            w.ShowDialog();
            return w.Code;
        }

        /// <summary>Danh sách biển đã sửa để đặt lên bản vẽ; null khi đóng mà không đặt.</summary>
        public static List<SignRow> EditList(Qc41Catalog cat, Qc41Options o, Alignment al, IEnumerable<SignRow> initial)
        {
            var jo = JaldalixSettings.Current;
            SignRowVm.S0 = al.StartStation; SignRowVm.S1 = al.EndStation; SignRowVm.Label = jo.Label;
            var ed = Acap.DocumentManager.MdiActiveDocument.Editor;
            var win = new SignListWindow(cat, o.Road, initial, "Tim: " + jo.Label(al.StartStation) + " → " + jo.Label(al.EndStation));
            // The modal window is hidden while a point is picked in the drawing.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(win).EnsureHandle();
            win.PickPoint = () =>
            {
                using (ed.StartUserInteraction(hwnd))
                {
                    var r = ed.GetPoint("\nChọn điểm: ");
                    if (r.Status != PromptStatus.OK) return null;
                    var h = StationExts.Hit(r.Value.ToWCS());
                    return Tuple.Create(h.S + al.StartStation, h.Offset > 0 ? 1 : -1);
                }
            };
            win.ImportExcel = () =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx" };
                if (dlg.ShowDialog() != true) return null;
                var errs = new List<string>();
                var rows = Qc41SignList.Parse(Qc41Xlsx.ReadSignTable(dlg.FileName), errs);
                foreach (var e in errs) ed.WriteMessage("\n" + e);
                return rows;
            };
            win.ExportExcel = (rows, template) =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = template ? "Mau danh sach bien.xlsx" : "Danh sach bien.xlsx" };
                if (dlg.ShowDialog() == true) MIVELIA.ExcelTable.XlsxWriter.Write(dlg.FileName, Qc41Xlsx.SignList(rows, cat, jo));
            };
            win.ShowDialog();
            return win.Draw ? win.Rows : null;
        }

        /// <summary>Yêu cầu bản vẽ cấu tạo đã chỉnh trong cửa sổ; null khi huỷ.</summary>
        public static TypicalRequest Typical(Qc41Catalog cat, TypicalRequest req)
        {
            var w = new TypicalWindow(cat, req);
            w.ShowDialog();
            return w.Accepted ? w.Request : null;
        }
    }
}
