// Stand-in for the maker's MIVELIA.CadHost library: host checks and dependency loading.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MIVELIA.CadHost
{
    public static class CadHost
    {
        /// <summary>The host is AutoCAD (here its stand-in), never one of the look-alike CADs.</summary>
        public static bool IsVinaCAD => false;
        public static bool IsGstarcad => false;
        public static bool IsZwcad => false;

        /// <summary>Loads every DLL beside the plug-in that is not loaded yet; a file that fails to
        /// load is skipped.</summary>
        public static void EnsureDependencies(Assembly plugin)
        {
            string dir = Path.GetDirectoryName(plugin.Location);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name)
                .ToDictionary(n => n, n => true, StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.GetFiles(dir, "*.dll"))
            {
                if (loaded.ContainsKey(Path.GetFileNameWithoutExtension(file))) continue;
                try { Assembly.LoadFrom(file); } catch { }
            }
        }
    }
}
