/*
 * Palette page holding the unfold settings: left and right strip widths, chainage and width
 * scales, the subdivision step, and vertical placement. Fields are filled from
 * JaldalixSettings.Current at construction and again each time the tab becomes visible. Save
 * builds a modified clone, normalizes it, stores it, and reloads the fields. The run button saves
 * before launching LTTDUOI, so the command uses the values currently shown.
 */
using System;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Acap = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using MIVELIA.PaletteKit;
using JALDALIX.Core;

namespace JALDALIX.UI
{
    internal sealed class UnfoldTab : UserControl
    {
        /// <summary>
        /// Text boxes for the two strip widths, the chainage scale (ks), the width scale (ko) and
        /// the subdivision step, in that order.
        /// </summary>
        private readonly TextBoxWithGetDist left, right, ks, ko, step;
        private readonly DarkCombobox vertical;

        public UnfoldTab()
        {
            var page = PaletteUi.Page(this);

            var dai = PaletteUi.Group(page, "1.", "Dải duỗi", "↔", false);
            left = Props.AddText(dai, "Dải trái (m)", "", "Phần bình đồ bên trái tim được duỗi; ngoài dải bị cắt", false);
            right = Props.AddText(dai, "Dải phải (m)", "", "Phần bình đồ bên phải tim được duỗi; ngoài dải bị cắt", false);
            PaletteUi.Note(dai, "Duỗi bình đồ (đường, chữ, block, hatch) theo tim: lý trình thành trục thẳng, độ lệch thành bề rộng.");

            var ts = PaletteUi.Group(page, "2.", "Tỉ lệ & hướng", "📐", false);
            ks = Props.AddText(ts, "Tỉ lệ lý trình", "", "1 = giữ nguyên; 0.5 = nén chiều dài một nửa", false);
            ko = Props.AddText(ts, "Tỉ lệ bề rộng", "", "> 1 để phóng to bề rộng khi tuyến dài", false);
            step = Props.AddText(ts, "Bước chia mịn (m)", "", "Cạnh thẳng dài hơn được chia nhỏ để bám tim cong", false);
            vertical = Props.AddYesNo(ts, "Đặt đứng", false, "Yes: lý trình tăng lên trên");

            var cay = PaletteUi.Group(page, "3.", "Thực hiện", "🛣", false);
            PaletteUi.Bar(cay,
                PaletteUi.Btn("Duỗi thẳng 🛣", "Lưu rồi chạy LTTDUOI (chọn đoạn lý trình, đối tượng, điểm đặt)", () => { Save(); PaletteUi.Run("LTTDUOI"); }, System.Windows.Media.Brushes.Lime),
                PaletteUi.Btn("Lưu 💾", "Lưu cài đặt duỗi", Save, System.Windows.Media.Brushes.Yellow));

            PaletteUi.Footer(page);
            // NewValue arrives boxed. Reloading only when the tab becomes visible picks up
            // settings changed elsewhere while it was hidden.
            IsVisibleChanged += (s, e) => { if ((bool)e.NewValue) Load(); };
            Load();
        }

        private void Load()
        {
            var o = JaldalixSettings.Current;
            PaletteUi.Put(left, o.UnfoldLeft);
            PaletteUi.Put(right, o.UnfoldRight);
            PaletteUi.Put(ks, o.UnfoldKS);
            PaletteUi.Put(ko, o.UnfoldKO);
            PaletteUi.Put(step, o.UnfoldStep);
            Props.SetYes(vertical, o.UnfoldVertical);
        }

        private void Save()
        {
            // The clone is edited, so the shared Current instance stays untouched until
            // JaldalixSettings.Save receives the normalized copy.
            var o = JaldalixSettings.Current.Clone();
            o.UnfoldLeft = PaletteUi.Num(left, o.UnfoldLeft);
            o.UnfoldRight = PaletteUi.Num(right, o.UnfoldRight);
            o.UnfoldKS = PaletteUi.Num(ks, o.UnfoldKS);
            o.UnfoldKO = PaletteUi.Num(ko, o.UnfoldKO);
            o.UnfoldStep = PaletteUi.Num(step, o.UnfoldStep);
            o.UnfoldVertical = Props.IsYes(vertical);
            JaldalixSettings.Save(o.Normalize());
            // Reloading makes the boxes show the values as Normalize produced them, not the raw
            // text the user typed.
            Load();
        }
    }
}
