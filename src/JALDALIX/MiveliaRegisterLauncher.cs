/*
 * Starts an external registration executable with the app and referral codes, and falls back to
 * opening a licence web page when that is not possible. FindRegisterExe checks a fixed, ordered
 * list of candidate paths and returns the first file that exists. The list covers the folder of
 * the executing assembly, per-user local and roaming application data, and then Program Files.
 * Launch returns true once either process starts, and returns false only when the web fallback
 * also throws.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace JALDALIX
{
    public static class MiveliaRegisterLauncher
    {
        /// <summary>
        /// Tries the executable first. Any exception from starting it is swallowed and control
        /// falls through to the web fallback, so a broken executable never makes this return false
        /// on its own.
        /// </summary>
        public static bool Launch(string appCode = "JALDALIX", string referralCode = "HERE")
        {
            string exePath = FindRegisterExe();
            // FindRegisterExe already tests existence, and the file is tested again here just
            // before it is started.
            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
            {
                try
                {
                    // The working directory is set to the executable's own folder, so relative
                    // paths the executable uses resolve beside it rather than beside the host
                    // process.
                    Process.Start(
                        new ProcessStartInfo
                        {
                            FileName = exePath,
                            Arguments = "--app " + appCode + " --referral " + referralCode,
                            UseShellExecute = true,
                            WorkingDirectory = Path.GetDirectoryName(exePath)
                        });
                    return true;
                }
                catch (Exception)
                {
                }
            }

            // With UseShellExecute, a URL given as FileName is opened by the shell's default
            // handler. Only the app code goes into the query; the referral code is not passed.
            try
            {
                Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = "https://license.example/license?app=" + appCode,
                        UseShellExecute = true
                    });
                return true;
            }
            catch (Exception)
            {
                // This is reached only when both the executable path and the web fallback have
                // failed to start.
                return false;
            }
        }

        /// <summary>
        /// Returns the first existing candidate in list order, so earlier entries take precedence,
        /// or null when none exists. Entries from GetRelativeAssemblyPath can be null and are
        /// skipped by the IsNullOrEmpty check.
        /// </summary>
        public static string FindRegisterExe()
        {
            string[] candidates =
            {
                GetRelativeAssemblyPath("MIVELIA.Register.exe"),
                GetRelativeAssemblyPath("MIVELIA Register.exe"),
                GetRelativeAssemblyPath(@"Native\MIVELIA.Register.exe"),
                GetRelativeAssemblyPath(@"Native\MIVELIA Register.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"MIVELIA\Register\MIVELIA.Register.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"MIVELIA\Register\MIVELIA Register.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"MIVELIA\Native\MIVELIA.Register.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"MIVELIA\Native\MIVELIA Register.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Autodesk\ApplicationPlugins\MIVELIA.bundle\Contents\Windows\MIVELIA.Register.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Autodesk\ApplicationPlugins\Ly trinh tuyen by MIVELIA.bundle\Contents\Windows\MIVELIA.Register.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"MIVELIA\MIVELIA Register\MIVELIA Register.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"MIVELIA\MIVELIA Register\MIVELIA Register.exe")
            };

            foreach (string candidate in candidates)
            {
                if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when the assembly Location is empty or when any exception is thrown, which
        /// leaves a null entry in the candidate list.
        /// </summary>
        private static string GetRelativeAssemblyPath(string relativePath)
        {
            try
            {
                string assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(assemblyPath))
                {
                    return Path.Combine(Path.GetDirectoryName(assemblyPath), relativePath);
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
