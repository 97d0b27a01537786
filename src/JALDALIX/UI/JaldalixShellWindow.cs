/*
 * Sets up the application's main shell window. The constructor fills in bilingual titles, the
 * badge text and the window icon. When the template is applied, the text in the badge's Border is
 * replaced with the logo, taken from the embedded icon. The base class's load and save hooks for
 * language, theme and page choice are stored as strings under one registry path, and a failed read
 * falls back to the given default. Two static helpers build the ShellPage objects and the styled,
 * localized buttons that other tabs use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MIVELIA.PaletteKit;
using MIVELIA.Road;
using MIVELIA.Wpf.Shell;
using JALDALIX.Core.Qc41;

namespace JALDALIX.UI
{
    /// <summary>
    /// Main JALDALIX window. Language, theme and page choices persist in the registry under
    /// MIVELIA\Road\JALDALIX.
    /// </summary>
    internal class JaldalixShellWindow : ShellWindow
    {
        public JaldalixShellWindow()
        {
            AppTitle = "MIVELIA JALDALIX – Lý trình tuyến";
            AppTitleEn = "MIVELIA JALDALIX – Road stationing";
            Badge = "JALDALIX";
            // The icon is assigned only when a logo frame could be decoded, because LogoImage
            // returns null if the resource is missing or anything throws.
            var ico = LogoImage(32);
            if (ico != null) Icon = ico;
        }

        // Thay chữ trong ô huy hiệu bằng logo.
        public override void OnApplyTemplate()
        {
            // Base template handling runs first, so the template parts looked up below already
            // exist.
            base.OnApplyTemplate();
            try
            {
                var tb = GetTemplateChild("PART_Badge") as TextBlock;
                // If the template has no PART_Badge or its parent is not a Border, nothing is
                // changed and the text badge stays.
                if (tb?.Parent is Border bd)
                {
                    var logo = LogoImage(64);
                    if (logo != null)
                    {
                        bd.Background = System.Windows.Media.Brushes.Transparent;
                        // Setting Border.Child drops the TextBlock. A frame picked for 64 px is
                        // shown at 40×40, which is why high-quality downscaling is set on it.
                        bd.Child = new Image
                        {
                            Source = logo,
                            Width = 40,
                            Height = 40,
                            Stretch = System.Windows.Media.Stretch.Uniform,
                            ToolTip = AppTitle
                        };
                        System.Windows.Media.RenderOptions.SetBitmapScalingMode(
                            bd.Child, System.Windows.Media.BitmapScalingMode.HighQuality);
                    }
                }
            }
            catch { }
        }

        // Logo lấy từ resources/icon.ico: chọn khung có cỡ gần cỡ yêu cầu nhất.
        internal static ImageSource LogoImage(int size)
        {
            try
            {
                var asm = typeof(JaldalixShellWindow).Assembly;
                // WPF compiles resources into the "<assembly>.g" resource set under lower-case
                // relative paths, which is the key looked up here.
                var rm = new System.Resources.ResourceManager(asm.GetName().Name + ".g", asm);
                using (var sm = rm.GetStream("resources/icon.ico"))
                {
                    if (sm == null) return null;
                    // The icon is decoded from an in-memory copy with OnLoad, so the pixels are
                    // read at once and do not depend on the resource stream that the using block
                    // disposes.
                    var ms = new MemoryStream();
                    sm.CopyTo(ms);
                    ms.Position = 0;
                    var dec = new IconBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);
                    // The frame closest in width wins, and on a tie the larger one wins. Example:
                    // frames 16, 32, 48 and 256 with size 40 give distances 24, 8, 8 and 216, so
                    // 48 is chosen. With no frames the result is null.
                    var frame = dec.Frames.OrderBy(x => Math.Abs(x.PixelWidth - size))
                        .ThenByDescending(x => x.PixelWidth).FirstOrDefault();
                    // Freezing makes the bitmap immutable, so the same instance can be handed to
                    // Icon and to Image.Source.
                    frame?.Freeze();
                    return frame;
                }
            }
            catch { return null; }
        }

        // Lưu ngôn ngữ, giao diện và trang vào registry
        protected override bool LoadVietnamese() => Get("ShellLanguage", "VIE") != "ENG";
        /// <summary>
        /// The language reads as Vietnamese unless the stored value is exactly "ENG", so a missing
        /// value or a failed read (default "VIE") keeps Vietnamese.
        /// </summary>
        protected override void SaveVietnamese(bool vie) => Set("ShellLanguage", vie ? "VIE" : "ENG");
        /// <summary>
        /// The theme follows the same rule: anything other than exactly "Light" means dark.
        /// </summary>
        protected override bool LoadDark() => Get("ShellTheme", "Dark") != "Light";
        protected override void SaveDark(bool dark) => Set("ShellTheme", dark ? "Dark" : "Light");
        /// <summary>
        /// The key argument is ignored and only name becomes the registry value name, so pages that
        /// share a name share one stored value. The default is "0".
        /// </summary>
        protected override string LoadPage(string key, string name) => Get(name, "0");
        protected override void SavePage(string key, string name, string value) => Set(name, value);

        // Hiện phiên bản theo ngày build
        protected override string VersionText => "v" + Build.Date.ToString("yyyy.MM.dd");

        /// <summary>
        /// Every setting lives under the same registry path. Any exception from lorlaVik.Regs
        /// returns the caller's default.
        /// </summary>
        private static string Get(string name, string def)
        {
            try { return lorlaVik.Regs.Get<string>("MIVELIA\\Road\\JALDALIX", name, def, lorlaVik.RegTFType.YesNo); }
            catch { return def; }
        }
        /// <summary>
        /// Write errors are swallowed, so the UI continues even when a value cannot be stored.
        /// </summary>
        private static void Set(string name, string value)
        {
            try { lorlaVik.Regs.Set<string>("MIVELIA\\Road\\JALDALIX", name, value, lorlaVik.RegTFType.YesNo); }
            catch { }
        }

        internal static ShellPage Page(string title, string titleEn, string sub, string subEn,
            string glyph, UIElement content, bool scroll = false)
        {
            return new ShellPage
            {
                Title = title,
                TitleEn = titleEn,
                Subtitle = sub,
                SubtitleEn = subEn,
                Glyph = glyph,
                Scroll = scroll,
                Content = content
            };
        }
        /// <summary>
        /// The style is set through a resource reference, so it is re-resolved when the resource
        /// dictionaries change. The English caption is attached with Loc.SetEn next to the
        /// Vietnamese content.
        /// </summary>
        internal static Button Btn(string vi, string en, RoutedEventHandler click, bool primary = false)
        {
            var b = new Button { Content = vi };
            b.SetResourceReference(FrameworkElement.StyleProperty,
                primary ? "ShPrimaryButton" : "ShButton");
            Loc.SetEn(b, en);
            b.Click += click;
            return b;
        }
    }
}
