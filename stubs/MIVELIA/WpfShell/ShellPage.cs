// Stand-in for the maker's MIVELIA.Wpf.Shell library: one page of a shell window.
using System.Windows;

namespace MIVELIA.Wpf.Shell
{
    public class ShellPage
    {
        public string Title { get; set; }
        public string TitleEn { get; set; }
        public string Subtitle { get; set; }
        public string SubtitleEn { get; set; }
        /// <summary>A Segoe MDL2 Assets character shown before the title in the page list, or "".</summary>
        public string Glyph { get; set; }
        /// <summary>Whether the page scrolls vertically inside the window.</summary>
        public bool Scroll { get; set; }
        public UIElement Content { get; set; }
    }
}
