// Stand-in for the maker's MIVELIA.CadHost library: the ribbon panel. The console host has no
// ribbon, so a panel is kept in a list (Panels) instead of being shown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MIVELIA.CadHost
{
    /// <summary>One ribbon button; Command is a macro such as "_LTTCOC ".</summary>
    public class RibbonCommand
    {
        public string Text { get; set; }
        public string Command { get; set; }
        public string ToolTip { get; set; }
        public bool Large { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public static class CadRibbon
    {
        internal sealed class Panel
        {
            public string Title, Id, HelpFile;
            public bool Flag;
            public RibbonCommand[] Buttons;
        }

        /// <summary>The panels added so far, in order; a panel with the same id replaces the old one.</summary>
        internal static readonly List<Panel> Panels = new List<Panel>();

        /// <summary>The embedded resource whose manifest name ends with name (".png" images), or null.</summary>
        public static ImageSource LoadImage(Assembly asm, string name)
        {
            string res = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(name, StringComparison.OrdinalIgnoreCase));
            if (res == null) return null;
            using (Stream s = asm.GetManifestResourceStream(res))
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = s;
                img.EndInit();
                img.Freeze();
                return img;
            }
        }

        /// <summary>The last argument's meaning is unknown (the plug-in passes true); it is kept with the panel.</summary>
        public static void AddPanel(string title, RibbonCommand[] buttons, string id, string helpFile, bool flag)
        {
            Panels.RemoveAll(p => p.Id == id);
            Panels.Add(new Panel { Title = title, Buttons = buttons, Id = id, HelpFile = helpFile, Flag = flag });
        }

        /// <summary>The path of fileName in the .bundle folder that holds the plug-in (the nearest
        /// folder up whose name ends with ".bundle"), or beside the plug-in when it is not in a bundle.</summary>
        public static string BundleFile(Assembly asm, string fileName)
        {
            string dir = Path.GetDirectoryName(asm.Location);
            for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
                if (d.Name.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase)) return Path.Combine(d.FullName, fileName);
            return Path.Combine(dir, fileName);
        }
    }
}
