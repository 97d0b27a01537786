/*
 * Decides whether JALDALIX is licensed, first through the unified verification call and then
 * through each .ajslic file beside the assembly. The first valid result fills the shared static
 * fields for customer, expiry and license type. A valid result is cached for five minutes so that
 * repeated calls skip verification, and Reset clears that cache and the one-time warning.
 */
using MIVELIA.License.Client.ManagedWrapper;
using lorlaVik;
using lorlaVik.AutoCad;
using System;
using System.IO;
using System.Reflection;

namespace JALDALIX
{
    /// <summary>
    /// JALDALIX license check.
    /// VerifyUnified -> offline .ajslic file.
    /// </summary>
    internal static class Lics
    {
        public static MIVELIA.License.Client.ManagedWrapper.VerificationResult LastResult = null;
        private static DateTime _lastValidUtc = DateTime.MinValue;
        private static readonly TimeSpan CacheWindow = TimeSpan.FromMinutes(5);
        private static bool _warned = false;

        public static string UserName = "";
        public static DateTime EXP = Build.Date;
        public static string Licstype = "None";

        public static bool CheckAll()
        {
            // Cache hit: a valid result confirmed less than five minutes ago returns true without
            // calling the license proxy.
            if (LastResult != null && LastResult.IsValid && (DateTime.UtcNow - _lastValidUtc) < CacheWindow)
                return true;

            // 1) Unified verification.
            try
            {
                var r = MIVELIA.License.Client.ManagedWrapper.MiveliaLicenseProxy.VerifyUnified("JALDALIX");
                // Exceptions are swallowed, so a failing call falls through to the offline files.
                if (Apply(r, null)) return true;
            }
            catch (Exception)
            {
            }

            // 2) Offline .ajslic next to the dll.
            try
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    // Files are tried in the order the directory returns them, and the first valid
                    // one returns at once, leaving later files unactivated.
                    foreach (var file in Directory.GetFiles(dir, "*.ajslic"))
                    {
                        var ro = MIVELIA.License.Client.ManagedWrapper.MiveliaLicenseProxy.ActivateOfflineFile(file);
                        if (Apply(ro, "Offline (.ajslic)")) return true;
                    }
                }
            }
            catch { }

            LastResult = null;
            // The warning prints once and then stays silent until Reset.
            if (!_warned)
            {
                _warned = true;
                EDs.Princ("\n[MIVELIA JALDALIX] Chưa có bản quyền hợp lệ. Gõ LTTREGISTER để đăng ký hoặc LTTACTIVATE để nhập mã kích hoạt.");
            }
            return false;
        }

        private static bool Apply(VerificationResult result, string typeOverride)
        {
            if (result == null || !result.IsValid)
                return false;

            LastResult = result;
            _lastValidUtc = DateTime.UtcNow;
            UserName = !string.IsNullOrEmpty(result.CustomerName)
                ? result.CustomerName
                : (!string.IsNullOrEmpty(result.LicenseKey) ? result.LicenseKey : "MIVELIA JALDALIX User");
            // A result with no expiry gets a fixed far-future date.
            EXP = result.ExpiresAtUtc ?? new DateTime(2099, 12, 31);
            // An explicit override wins, which is the offline case. Otherwise the result's own
            // type is used unless it is empty or "None", and in that case the mode is wrapped as
            // "Native (mode)".
            Licstype = typeOverride
                ?? ((!string.IsNullOrEmpty(result.LicenseType) && result.LicenseType != "None")
                    ? result.LicenseType
                    : ("Native (" + result.LicenseMode + ")"));
            return true;
        }

        internal static void Reset()
        {
            LastResult = null;
            _lastValidUtc = DateTime.MinValue;
            _warned = false;
        }

        public static bool CheckOffline()
        {
            return CheckAll();
        }
    }
}
