/*
 * A view model for one editable sign-table row keeps every field as text, so bad input stays
 * visible instead of being rejected. From formats a SignRow into that text, and TryGet parses it
 * back, stopping at the first field that fails. Error and Status rerun TryGet on each read, and
 * every setter notifies them. The static Catalog, Label, S0 and S1 are shared by all rows and are
 * read at the moment From or TryGet runs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JALDALIX.Core.Qc41;

namespace JALDALIX.UI
{
    // Dòng biển trong bảng: toàn chuỗi để sửa tại chỗ, trạng thái hiện lỗi tại chỗ.
    internal sealed class SignRowVm : INotifyPropertyChanged
    {
        /// <summary>
        /// While Catalog is null, TryGet skips the catalog check and SignName falls back to Name.
        /// </summary>
        public static Qc41Catalog Catalog;
        public static System.Func<double, string> Label = s => MIVELIA.Road.Alignment.FormatKm(s, "0.00");
        /// <summary>
        /// Station bounds passed to Qc41SignList.Check; by default both are infinite.
        /// </summary>
        public static double S0 = double.NegativeInfinity, S1 = double.PositiveInfinity;
        private string station = "", side = "Phải", dir = "Tự động", code = "", offset = "", size = "", height = "", note = "";
        public string Name = "";

        public event PropertyChangedEventHandler PropertyChanged;

        public string Station { get => station; set => SetV(ref station, value); }
        public string Side { get => side; set => SetV(ref side, value); }
        public string Dir { get => dir; set => SetV(ref dir, value); }
        public string Code { get => code; set => SetV(ref code, (value ?? "").Trim()); }   // xoá khoảng trắng để kiểm tra chính xác
        public string Offset { get => offset; set => SetV(ref offset, value); }
        public string Size { get => size; set => SetV(ref size, value); }
        public string Height { get => height; set => SetV(ref height, value); }
        public string Note { get => note; set => SetV(ref note, value); }
        // Tên biển lấy theo mã, không có trong catalog thì dùng Name
        public string SignName => Catalog?.Sign(code)?.Name ?? Name;
        public string Status => Error == null ? "✔" : "⚠";
        public string Error { get { TryGet(out _, out string e); return e; } }

        /// <summary>
        /// Every field change also notifies SignName, Status and Error, because any field can
        /// change whether the row validates.
        /// </summary>
        private void SetV(ref string f, string v, [CallerMemberName] string p = null)
        {
            if (f == v) return;
            f = v ?? ""; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SignName")); // mã đổi ⇒ tên đổi
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Status"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Error"));
        }

        /// <summary>
        /// Backing fields are written directly, so building a row raises no change events.
        /// </summary>
        public static SignRowVm From(SignRow r) => new SignRowVm {
            station = Label(r.Station), side = Qc41SignList.SideText(Qc41SignList.ResolveSide(r)),
            dir = Qc41SignList.DirText(r.Dir),
            code = r.Code ?? "", offset = Qc41SignList.Num(r.Offset), size = Qc41SignList.Num(r.Size),
            height = Qc41SignList.Num(r.Height), note = r.Note ?? "", Name = r.Name ?? ""
        };

        public bool TryGet(out SignRow r, out string error)
        {
            // r.Station is filled even when a later field fails, and a failed field leaves the
            // fields after it unparsed.
            r = new SignRow { Code = code, Name = Name, Note = note }; error = null;
            if (!MIVELIA.Road.Alignment.TryParseKm(station, out r.Station)) error = "Lý trình không đọc được (vd Km1+250 hoặc 1250)";
            else if (!Qc41SignList.TryParseSide(side, out r.Side)) error = "Bên: Trái / Phải";
            else if (!Qc41SignList.TryParseDir(dir, out r.Dir)) error = "Chiều xe: Tăng LT / Giảm LT / Tự động";
            else if (!Qc41SignList.TryParseOpt(offset, out r.Offset)) error = "Cách tim phải là số ≥ 0 (trống = tự tính)";
            else if (!Qc41SignList.TryParseOpt(size, out r.Size)) error = "Kích thước phải là số ≥ 0 (trống = tự tính)";
            else if (!Qc41SignList.TryParseOpt(height, out r.Height)) error = "Chiều cao phải là số ≥ 0 (trống = tự tính)";
            else if (Catalog != null) error = Qc41SignList.Check(r, Catalog, S0, S1);
            // Mã lạ hoặc ngoài phạm vi vẫn cho nạp, nhưng dòng hiện ⚠
            return error == null || (code.Length > 0 && MIVELIA.Road.Alignment.TryParseKm(station, out _)
                && (error.IndexOf("catalog", System.StringComparison.Ordinal) >= 0
                    || error.IndexOf("phạm vi", System.StringComparison.Ordinal) >= 0));
        }
    }
}
