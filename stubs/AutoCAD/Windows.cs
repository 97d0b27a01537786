// Stand-in for Autodesk.AutoCAD.Windows (acmgd.dll): the palette set the plug-in builds. There is no
// screen in the console host, so a palette set only keeps its state and the pages added to it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;

// MIVELIA.CadHost.CadPalette adds the WPF pages through the internal list below.
[assembly: InternalsVisibleTo("MIVELIA")]

namespace Autodesk.AutoCAD.Windows
{
    public enum DockSides { None = 0, Left = 0x1000 }

    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8 }

    public class PaletteSet
    {
        public PaletteSet(string name, string cmd, Guid toolID) { Name = name; Command = cmd; Id = toolID; }

        internal string Name { get; }
        internal string Command { get; }
        internal Guid Id { get; }
        /// <summary>The pages in tab order: title and control (a WPF UserControl, kept as object so
        /// that this assembly needs no WPF).</summary>
        internal readonly List<KeyValuePair<string, object>> Pages = new List<KeyValuePair<string, object>>();
        /// <summary>The active page, -1 before any page is shown.</summary>
        internal int Active = -1;

        public DockSides Dock { get; set; }
        public Icon Icon { get; set; }
        public Size MinimumSize { get; set; }
        public Size Size { get; set; }
        public PaletteSetStyles Style { get; set; }
        public bool Visible { get; set; }
    }
}
