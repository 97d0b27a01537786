/*
 * AutoCAD commands for registering, activating and inspecting the licence through
 * MiveliaLicenseProxy. Registration collects the user's name, phone, optional email and plan, and
 * sends them with the hardware ID. Activation chooses a licence file, an offline key or an online
 * login based on the shape of the input. The info command prints the hardware ID and status. Every
 * command calls Lics.Reset before it finishes, and activation and info then read the result
 * through Lics.CheckAll.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using MIVELIA.License.Client.ManagedWrapper;
using Acap = Autodesk.AutoCAD.ApplicationServices.Application;

// TEAM.LICENSE.HOOK v1: 3 lệnh bản quyền (đăng ký, kích hoạt, xem thông tin)
namespace JALDALIX
{
    public class cmdLicense
    {
        [CommandMethod("LTTREGISTER")]
        public void cmd_Register()
        {
            var ed = Acap.DocumentManager.MdiActiveDocument.Editor;
            string hwid = MiveliaLicenseProxy.GetHardwareId();
            // The hardware ID is copied so it can be pasted. A null ID becomes empty text, and
            // clipboard errors are ignored so they cannot abort the command.
            try { Clipboard.SetText(hwid ?? ""); } catch { }
            ed.WriteMessage("\n=== ĐĂNG KÝ BẢN QUYỀN JALDALIX ===");
            ed.WriteMessage("\nMã phần cứng (HWID): " + hwid + " (đã sao chép vào Clipboard)");

            // Prompt for details
            string name = Ask(ed, "\nNhập Họ và Tên: ", true);
            // The name prompt allows spaces, but the phone prompt does not, so a space ends the
            // phone input. An empty or cancelled name or phone stops the registration.
            if (string.IsNullOrEmpty(name)) { ed.WriteMessage("\nĐã hủy đăng ký.\n"); return; }
            string phone = Ask(ed, "\nNhập Số điện thoại / Zalo: ", false);
            if (string.IsNullOrEmpty(phone)) { ed.WriteMessage("\nĐã hủy đăng ký.\n"); return; }
            // Email is optional: a blank or cancelled answer gives null from Ask, which becomes an
            // empty string.
            string email = Ask(ed, "\nNhập Email (Enter để bỏ qua): ", false) ?? "";

            var opts = new PromptKeywordOptions("\nChọn gói đăng ký [Trial/1Month/1Year/Lifetime]: ");
            foreach (string kw in new[] { "Trial", "1Month", "1Year", "Lifetime" }) opts.Keywords.Add(kw);
            opts.Keywords.Default = "Trial";
            var kin = ed.GetKeywords(opts);
            // Any non-OK keyword result falls back to "Trial", which is the same as the default
            // keyword.
            string plan = kin.Status == PromptStatus.OK ? kin.StringResult : "Trial";

            ed.WriteMessage("\nĐang gửi thông tin đăng ký tới license.example...");
            var r = MiveliaLicenseProxy.Register(name, phone, email, "AutoCAD Command", "Lý trình tuyến - MIVELIA", plan, "HERE");
            // A successful result has two forms. An expiry date means the licence is active
            // immediately; without one, the request is pending, and a payment URL, if one is
            // returned, is printed and opened through the shell.
            if (r != null && r.Success)
            {
                if (r.ExpiresAtUtc.HasValue)
                {
                    ed.WriteMessage($"\n[MIVELIA JALDALIX] Đã kích hoạt! Hạn dùng: {r.ExpiresAtUtc.Value.ToLocalTime():dd/MM/yyyy}");
                }
                else
                {
                    ed.WriteMessage($"\n[MIVELIA JALDALIX] Đã gửi yêu cầu đăng ký #{r.RequestId}. Admin sẽ duyệt và gửi mã qua Zalo: +84 000.00.00.00.");
                    if (!string.IsNullOrEmpty(r.QrPaymentUrl))
                    {
                        ed.WriteMessage("\n[MIVELIA JALDALIX] Thanh toán: " + r.QrPaymentUrl);
                        try { Process.Start(new ProcessStartInfo(r.QrPaymentUrl) { UseShellExecute = true }); } catch { }
                    }
                }
            }
            else
            {
                ed.WriteMessage("\n[MIVELIA JALDALIX] Đăng ký chưa thành công: " + (r?.Message ?? "Không thể kết nối máy chủ"));
                ed.WriteMessage("\n[MIVELIA] Gửi HWID cho Admin qua Zalo: +84 000.00.00.00 để nhận mã kích hoạt, rồi gõ LTTACTIVATE.");
            }
            ed.WriteMessage("\n");
            // Lics is reset whether or not registration succeeded.
            Lics.Reset();
        }

        /// <summary>
        /// Returns the trimmed text, or null when the prompt is cancelled or the answer is blank.
        /// </summary>
        private static string Ask(Editor ed, string message, bool allowSpaces)
        {
            var res = ed.GetString(new PromptStringOptions(message) { AllowSpaces = allowSpaces });
            if (res.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(res.StringResult)) return null;
            return res.StringResult.Trim();
        }


        [CommandMethod("LTTACTIVATE")]
        public void cmd_Activate()
        {
            var ed = Acap.DocumentManager.MdiActiveDocument.Editor;
            var opts = new PromptStringOptions("\nNhập mã kích hoạt (MIVELIA1-OFF-... / License Key) hoặc đường dẫn tệp .ajslic: ") { AllowSpaces = true };
            var res = ed.GetString(opts);
            if (res.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(res.StringResult)) return;
            // Surrounding double quotes are trimmed so a pasted quoted file path still matches.
            string input = res.StringResult.Trim().Trim('"');
            VerificationResult v;
            // Dispatch order: an existing file ending in .ajslic is checked first. Next, input
            // with the offline-key prefix or containing '#' is treated as an offline key. Anything
            // else is used as an online licence key. A .ajslic path that does not exist therefore
            // falls through to the key branches.
            if (input.EndsWith(".ajslic", StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(input))
                v = MiveliaLicenseProxy.ActivateOfflineFile(input);
            else if (input.StartsWith("MIVELIA1-OFF-", StringComparison.OrdinalIgnoreCase) || input.Contains("#"))
                v = MiveliaLicenseProxy.ActivateOfflineKey(input);
            else
            {
                var login = MiveliaLicenseProxy.Login(input);
                // VerifyUnified is called only after a valid login; otherwise v stays null and the
                // login message is printed.
                v = (login != null && login.IsValid) ? MiveliaLicenseProxy.VerifyUnified("JALDALIX") : null;
                if (v == null) ed.WriteMessage("\n[MIVELIA JALDALIX] " + (login?.Message ?? "Không thể kết nối máy chủ"));
            }
            Lics.Reset();
            // Success requires both a valid proxy result and a passing Lics.CheckAll after the
            // reset.
            if (v != null && v.IsValid && Lics.CheckAll())
                ed.WriteMessage($"\n[MIVELIA JALDALIX] Kích hoạt thành công! Người dùng: {Lics.UserName}. Hạn dùng: {Lics.EXP:dd/MM/yyyy}\n");
            else
                ed.WriteMessage("\n[MIVELIA JALDALIX] Kích hoạt thất bại: " + (v?.Message ?? "Mã không hợp lệ") + "\n");
        }

        [CommandMethod("LTTLICS")]
        public void cmd_LicenseInfo()
        {
            var ed = Acap.DocumentManager.MdiActiveDocument.Editor;
            // Reset is called before CheckAll, as in the activation command.
            Lics.Reset();
            bool ok = Lics.CheckAll();
            ed.WriteMessage("\n[MIVELIA JALDALIX] HWID: " + MiveliaLicenseProxy.GetHardwareId());
            ed.WriteMessage($"\n[MIVELIA JALDALIX] Trạng thái: {(ok ? "Đã kích hoạt" : "Chưa có bản quyền")} | Người dùng: {Lics.UserName} | Loại: {Lics.Licstype} | Hạn dùng: {Lics.EXP:dd/MM/yyyy}\n");
        }
    }
}
