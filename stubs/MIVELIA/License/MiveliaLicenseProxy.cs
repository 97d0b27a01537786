// Stand-in for the maker's licence client (MIVELIA.License.Client.ManagedWrapper). There is no
// licence server, so it always refuses: no key, file, login or registration ever verifies.
using System;
using System.Security.Cryptography;
using System.Text;

namespace MIVELIA.License.Client.ManagedWrapper
{
    public class VerificationResult
    {
        public bool IsValid { get; set; }
        public string CustomerName { get; set; }
        public string LicenseKey { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }
        public string LicenseType { get; set; } = "None";
        public string LicenseMode { get; set; } = "None";
        public string Message { get; set; }
    }

    public class RegistrationResult
    {
        public bool Success { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }
        public string RequestId { get; set; }
        public string QrPaymentUrl { get; set; }
        public string Message { get; set; }
    }

    public class LoginResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
    }

    public static class MiveliaLicenseProxy
    {
        internal const string NoServer = "Không có máy chủ bản quyền (no licence server): không mã, tệp hay tài khoản nào được xác nhận.";

        static VerificationResult Refused(string key) => new VerificationResult { IsValid = false, LicenseKey = key, Message = NoServer };

        public static void Initialize(string appCode, object options) { }

        public static VerificationResult VerifyUnified(string appCode) => Refused(null);

        public static VerificationResult ActivateOfflineFile(string path) => Refused(null);

        public static VerificationResult ActivateOfflineKey(string key) => Refused(key);

        public static LoginResult Login(string licenseKey) => new LoginResult { IsValid = false, Message = NoServer };

        public static RegistrationResult Register(string name, string phone, string email, string source, string product, string plan, string referral)
            => new RegistrationResult { Success = false, Message = NoServer };

        public static void AccountLogout(string appCode) { }

        /// <summary>This machine's id: SHA-256 of machine name, user name and OS, as 4 groups of 4 hex digits.</summary>
        public static string GetHardwareId()
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.Platform));
                string hex = BitConverter.ToString(h, 0, 8).Replace("-", "");
                return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
            }
        }
    }
}
