// Stand-in for the maker's MIVELIA.CadHost library: WPF pages on an AutoCAD palette set.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Autodesk.AutoCAD.Windows;

namespace MIVELIA.CadHost
{
    public static class CadPalette
    {
        /// <summary>The style flags named; a name the host does not know is left out.</summary>
        public static PaletteSetStyles Styles(string[] names)
        {
            PaletteSetStyles s = 0;
            foreach (string n in names)
                if (Enum.TryParse(n, out PaletteSetStyles f)) s |= f;
            return s;
        }

        /// <summary>Adds page as the next tab, titled title.</summary>
        public static void Add(PaletteSet ps, string title, UserControl page)
        {
            ps.Pages.Add(new KeyValuePair<string, object>(title, page));
        }

        /// <summary>Called once after the pages are added: the first tab becomes the active one.</summary>
        public static void Realize(PaletteSet ps)
        {
            if (ps.Pages.Count > 0 && ps.Active < 0) ps.Active = 0;
        }
    }
}
