// Stand-in for the maker's MIVELIA.Updater library. There is no update server: the check says so.
using System;
using System.Reflection;

namespace MIVELIA.Updater
{
    public static class MiveliaUpdater
    {
        internal const string NoServer = "no update server";

        /// <summary>The background update check at start-up: with no server it only says so.</summary>
        public static void Start(string appCode, object options, Assembly plugin)
        {
            Console.WriteLine("[" + appCode + "] " + NoServer + ".");
        }

        /// <summary>The installed version of the plug-in (its assembly version); other is the file version.</summary>
        public static string ReadInstalledVersion(Assembly plugin, out string other)
        {
            other = plugin.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "";
            return plugin.GetName().Version.ToString();
        }

        /// <summary>The manual "check for updates" action.</summary>
        public static void RunCheckCommand(string appCode)
        {
            Console.WriteLine("[" + appCode + "] " + NoServer + ": the installed version stays.");
        }
    }
}
