// Stand-in for the maker's MIVELIA.Wpf.Shell library: the window frame of the plug-in's dialogs.
// A header (badge, title, language and theme switches), a list of pages, the current page, and a
// footer with a status line and the command bar. Language, theme and the last page are kept through
// the protected hooks, which a window overrides to store them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MIVELIA.Wpf.Shell
{
    public class ShellWindow : Window
    {
        public string AppTitle { get; set; }
        public string AppTitleEn { get; set; }
        /// <summary>Text of the badge at the top left.</summary>
        public string Badge { get; set; }
        /// <summary>What the window is about, shown before the page title.</summary>
        public string BadgeLabel { get; set; }
        public string BadgeLabelEn { get; set; }
        /// <summary>The window's key for the stored page (LoadPage / SavePage).</summary>
        public string RegistryKey { get; set; }
        public bool CloseOnEscape { get; set; } = true;
        /// <summary>The pages, shown by index (ShowPage); the page list is hidden for a single page.</summary>
        public ObservableCollection<ShellPage> Pages { get; } = new ObservableCollection<ShellPage>();

        UIElement commandBar;
        /// <summary>The buttons at the bottom right.</summary>
        public UIElement CommandBar
        {
            get => commandBar;
            set { commandBar = value; if (bar != null) { bar.Content = value; Loc.Apply(value); } }
        }

        TextBlock badge, title, subtitle, status, version;
        ListBox nav;
        ContentControl bar;
        Button lang, theme;
        bool dark = true, started, warn;
        int current = -1;
        string statusVi = "", statusEn = "";
        readonly Dictionary<ShellPage, UIElement> views = new Dictionary<ShellPage, UIElement>();

        public ShellWindow()
        {
            Template = Frame();
            Width = 900; Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SetResourceReference(BackgroundProperty, "Sh.Background");
            SetResourceReference(ForegroundProperty, "Sh.Text");
            Pages.CollectionChanged += (s, e) => { FillNav(); if (current < 0 && Pages.Count > 0 && started) ShowPage(0); };
            PreviewKeyDown += (s, e) => { if (CloseOnEscape && e.Key == Key.Escape) { e.Handled = true; Close(); } };
        }

        // === hooks: where a window keeps its language, theme and page ===
        protected virtual bool LoadVietnamese() => true;
        protected virtual void SaveVietnamese(bool vietnamese) { }
        protected virtual bool LoadDark() => true;
        protected virtual void SaveDark(bool dark) { }
        protected virtual string LoadPage(string key, string name) => null;
        protected virtual void SavePage(string key, string name, string value) { }
        protected virtual string VersionText => "v" + GetType().Assembly.GetName().Version;

        string PageName => RegistryKey + ".Page";

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            badge = GetTemplateChild("PART_Badge") as TextBlock;
            title = GetTemplateChild("PART_Title") as TextBlock;
            subtitle = GetTemplateChild("PART_Subtitle") as TextBlock;
            status = GetTemplateChild("PART_Status") as TextBlock;
            version = GetTemplateChild("PART_Version") as TextBlock;
            nav = GetTemplateChild("PART_Nav") as ListBox;
            bar = GetTemplateChild("PART_Bar") as ContentControl;
            lang = GetTemplateChild("PART_Lang") as Button;
            theme = GetTemplateChild("PART_Theme") as Button;
            if (!started)
            {
                // First time: the stored language, theme and page.
                started = true;
                Loc.Vietnamese = LoadVietnamese();
                dark = LoadDark();
                Theme();
                int.TryParse(RegistryKey == null ? null : LoadPage(RegistryKey, PageName), out int page);
                if (current < 0) current = page >= 0 && page < Pages.Count ? page : 0;
            }
            nav.SelectionChanged += (s, e) => { if (nav.SelectedIndex >= 0) ShowPage(nav.SelectedIndex); };
            lang.Click += (s, e) => { Loc.Vietnamese = !Loc.Vietnamese; SaveVietnamese(Loc.Vietnamese); ApplyLanguage(); };
            theme.Click += (s, e) => { dark = !dark; SaveDark(dark); Theme(); };
            version.Text = VersionText;
            bar.Content = commandBar;
            FillNav();
            if (current >= 0 && current < Pages.Count) ShowPage(current);
            ApplyLanguage();
        }

        /// <summary>Shows page index; an index outside the pages is ignored.</summary>
        public void ShowPage(int index)
        {
            if (index < 0 || index >= Pages.Count) return;
            current = index;
            ShellPage p = Pages[index];
            if (!views.TryGetValue(p, out UIElement view))
            {
                view = p.Scroll ? new ScrollViewer { Content = p.Content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } : p.Content;
                views.Add(p, view);
            }
            Content = view;
            Loc.Apply(view);
            if (nav != null && nav.SelectedIndex != index) nav.SelectedIndex = index;
            Texts();
            if (RegistryKey != null && started) SavePage(RegistryKey, PageName, index.ToString());
        }

        /// <summary>The status line in both languages; warn shows it in orange.</summary>
        public void SetStatus(string vi, string en, bool warn = false)
        {
            statusVi = vi; statusEn = en; this.warn = warn;
            Texts();
        }

        static string Pick(string vi, string en) => Loc.Vietnamese || en == null ? vi : en;

        void Texts()
        {
            Title = Pick(AppTitle, AppTitleEn);
            if (badge == null) return;
            badge.Text = Badge;
            ShellPage p = current >= 0 && current < Pages.Count ? Pages[current] : null;
            string label = Pick(BadgeLabel, BadgeLabelEn);
            title.Text = (string.IsNullOrEmpty(label) ? "" : label + " – ") + (p == null ? Title : Pick(p.Title, p.TitleEn));
            subtitle.Text = p == null ? "" : Pick(p.Subtitle, p.SubtitleEn);
            status.Text = Pick(statusVi, statusEn);
            if (warn) status.Foreground = Brushes.Orange;
            else status.SetResourceReference(TextBlock.ForegroundProperty, "Sh.TextSecondary");
            lang.Content = Loc.Vietnamese ? "EN" : "VI";
            lang.ToolTip = Loc.Vietnamese ? "English" : "Tiếng Việt";
            theme.Content = dark ? "☀" : "☾";
        }

        void FillNav()
        {
            if (nav == null) return;
            nav.Items.Clear();
            foreach (ShellPage p in Pages)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 6, 4, 6) };
                if (!string.IsNullOrEmpty(p.Glyph))
                    row.Children.Add(new TextBlock { Text = p.Glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), Width = 24, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(new TextBlock { Text = Pick(p.Title, p.TitleEn), VerticalAlignment = VerticalAlignment.Center });
                nav.Items.Add(row);
            }
            nav.Visibility = Pages.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            if (current >= 0 && current < Pages.Count) nav.SelectedIndex = current;
        }

        /// <summary>Shows every text of the window in the language chosen.</summary>
        void ApplyLanguage()
        {
            foreach (UIElement v in views.Values) Loc.Apply(v);
            foreach (ShellPage p in Pages) Loc.Apply(p.Content);
            Loc.Apply(commandBar);
            FillNav();
            Texts();
        }

        // === theme: the resource keys that the window's pages name ===
        void Theme()
        {
            Color bg = dark ? Rgb(0x1E1F22) : Rgb(0xF5F6F8), surface = dark ? Rgb(0x2B2D31) : Rgb(0xFFFFFF),
                  text = dark ? Rgb(0xF2F3F5) : Rgb(0x1F2328), text2 = dark ? Rgb(0xB5BAC1) : Rgb(0x57606A),
                  text3 = dark ? Rgb(0x80848E) : Rgb(0x8C959F), border = dark ? Rgb(0x3F4147) : Rgb(0xD0D7DE),
                  accent = dark ? Rgb(0x2F6FEB) : Rgb(0x0969DA);
            Resources["Sh.Background"] = new SolidColorBrush(bg);
            Resources["Sh.Surface"] = new SolidColorBrush(surface);
            Resources["Sh.Text"] = new SolidColorBrush(text);
            Resources["Sh.TextSecondary"] = new SolidColorBrush(text2);
            Resources["Sh.TextTertiary"] = new SolidColorBrush(text3);
            Resources["Sh.Border"] = new SolidColorBrush(border);
            Resources["Sh.Accent"] = new SolidColorBrush(accent);
            Resources["ShButton"] = Styled(typeof(Button), surface, text, border, new Thickness(12, 5, 12, 5), new Thickness(6, 0, 0, 0));
            Resources["ShPrimaryButton"] = Styled(typeof(Button), accent, Colors.White, accent, new Thickness(12, 5, 12, 5), new Thickness(6, 0, 0, 0));
            var card = Styled(typeof(Border), surface, text, border, new Thickness(12), new Thickness(0));
            card.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
            card.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(6)));
            Resources["Card"] = card;
            // The plain controls on the pages follow the theme too.
            Resources[typeof(TextBox)] = Styled(typeof(TextBox), surface, text, border, new Thickness(4, 3, 4, 3), new Thickness(0));
            Resources[typeof(ListBox)] = Styled(typeof(ListBox), surface, text, border, new Thickness(0), new Thickness(0));
            var grid = Styled(typeof(DataGrid), surface, text, border, new Thickness(0), new Thickness(0));
            grid.Setters.Add(new Setter(DataGrid.RowBackgroundProperty, new SolidColorBrush(surface)));
            grid.Setters.Add(new Setter(DataGrid.HorizontalGridLinesBrushProperty, new SolidColorBrush(border)));
            grid.Setters.Add(new Setter(DataGrid.VerticalGridLinesBrushProperty, new SolidColorBrush(border)));
            Resources[typeof(DataGrid)] = grid;
            Resources[typeof(DataGridColumnHeader)] = Styled(typeof(DataGridColumnHeader), bg, text2, border, new Thickness(6, 4, 6, 4), new Thickness(0));
        }

        static Color Rgb(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

        static Style Styled(Type type, Color back, Color fore, Color border, Thickness padding, Thickness margin)
        {
            var s = new Style(type);
            bool control = typeof(Control).IsAssignableFrom(type);
            s.Setters.Add(new Setter(control ? Control.BackgroundProperty : Border.BackgroundProperty, new SolidColorBrush(back)));
            s.Setters.Add(new Setter(control ? Control.BorderBrushProperty : Border.BorderBrushProperty, new SolidColorBrush(border)));
            s.Setters.Add(new Setter(control ? Control.PaddingProperty : Border.PaddingProperty, padding));
            if (control) s.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(fore)));
            s.Setters.Add(new Setter(FrameworkElement.MarginProperty, margin));
            return s;
        }

        // === the frame: header, page list, page, footer ===
        static ControlTemplate Frame()
        {
            FrameworkElementFactory F(Type type, string name = null, Dock? dock = null)
            {
                var f = new FrameworkElementFactory(type, name);
                if (dock != null) f.SetValue(DockPanel.DockProperty, dock.Value);
                return f;
            }
            var root = F(typeof(Border));
            root.SetResourceReference(Border.BackgroundProperty, "Sh.Background");
            var dockPanel = F(typeof(DockPanel));
            root.AppendChild(dockPanel);

            var head = F(typeof(DockPanel), null, Dock.Top);
            head.SetValue(FrameworkElement.MarginProperty, new Thickness(16, 12, 16, 10));
            dockPanel.AppendChild(head);
            var badgeBox = F(typeof(Border), null, Dock.Left);
            badgeBox.SetValue(FrameworkElement.WidthProperty, 48.0);
            badgeBox.SetValue(FrameworkElement.HeightProperty, 48.0);
            badgeBox.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            badgeBox.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
            badgeBox.SetResourceReference(Border.BackgroundProperty, "Sh.Accent");
            head.AppendChild(badgeBox);
            var badge = F(typeof(TextBlock), "PART_Badge");
            badge.SetValue(TextBlock.ForegroundProperty, Brushes.White);
            badge.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            badge.SetValue(TextBlock.FontSizeProperty, 9.0);
            badge.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            badge.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            badgeBox.AppendChild(badge);
            var tools = F(typeof(StackPanel), null, Dock.Right);
            tools.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            tools.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            head.AppendChild(tools);
            var version = F(typeof(TextBlock), "PART_Version");
            version.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            version.SetResourceReference(TextBlock.ForegroundProperty, "Sh.TextTertiary");
            tools.AppendChild(version);
            foreach (string name in new[] { "PART_Lang", "PART_Theme" })
            {
                var b = F(typeof(Button), name);
                b.SetResourceReference(FrameworkElement.StyleProperty, "ShButton");
                tools.AppendChild(b);
            }
            var titles = F(typeof(StackPanel));
            titles.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            head.AppendChild(titles);
            var title = F(typeof(TextBlock), "PART_Title");
            title.SetValue(TextBlock.FontSizeProperty, 18.0);
            title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            title.SetResourceReference(TextBlock.ForegroundProperty, "Sh.Text");
            titles.AppendChild(title);
            var subtitle = F(typeof(TextBlock), "PART_Subtitle");
            subtitle.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            subtitle.SetResourceReference(TextBlock.ForegroundProperty, "Sh.TextSecondary");
            titles.AppendChild(subtitle);

            var foot = F(typeof(DockPanel), null, Dock.Bottom);
            foot.SetValue(FrameworkElement.MarginProperty, new Thickness(16, 10, 16, 12));
            dockPanel.AppendChild(foot);
            foot.AppendChild(F(typeof(ContentControl), "PART_Bar", Dock.Right));
            var status = F(typeof(TextBlock), "PART_Status");
            status.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            status.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            foot.AppendChild(status);

            var nav = F(typeof(ListBox), "PART_Nav", Dock.Left);
            nav.SetValue(FrameworkElement.WidthProperty, 200.0);
            nav.SetValue(FrameworkElement.MarginProperty, new Thickness(16, 0, 0, 0));
            nav.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            dockPanel.AppendChild(nav);

            var page = F(typeof(AdornerDecorator));
            page.SetValue(FrameworkElement.MarginProperty, new Thickness(16, 0, 16, 0));
            page.AppendChild(F(typeof(ContentPresenter)));
            dockPanel.AppendChild(page);

            return new ControlTemplate(typeof(Window)) { VisualTree = root };
        }
    }
}
