using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MIVELIA.Road;

namespace JALDALIX.Core.Qc41
{
    /// <summary>
    /// Kiểm tra phương án ĐBGT theo QCVN 41: biển hết hạn chế, khoảng cách giữa các biển,
    /// đối tượng ngoài phạm vi tim tuyến – và cảnh báo phần nào của phương án là
    /// số giả định do người dùng xác nhận (Unverified trong catalog).
    /// </summary>
    public static class Qc41Check
    {
        public static List<string> Run(IList<Qc41Object> objs, Qc41Catalog c,
            double? alFrom = null, double? alTo = null)
        {
            var issues = new List<string>();
            double minSpacing = c.SignPlacement?.MinSpacing ?? 0;
            // dir runs +1 then -1. Sorting by dir·Station puts each direction's signs in travel
            // order, so "after" means downstream.
            for (int dir = 1; dir >= -1; dir -= 2)
            {
                var signs = objs.Where(x => x.Kind == Qc41Kind.Sign && x.Dir == dir)
                    .OrderBy(x => dir * x.Station).ToList();
                // Without SignPlacement, minSpacing is 0 and the spacing test is skipped.
                if (minSpacing > 0)
                    for (int i = 1; i < signs.Count; i++)
                    {
                        double d = Math.Abs(signs[i].Station - signs[i - 1].Station);
                        // Gaps under 0.5 m are not flagged.
                        if (d >= 0.5 && d < minSpacing - 1e-6)
                            issues.Add("Biển " + signs[i - 1].Code + " (" + Alignment.FormatKm(signs[i - 1].Station) +
                                ") và " + signs[i].Code + " (" + Alignment.FormatKm(signs[i].Station) +
                                ") cách nhau " + d.ToString("0.#", CultureInfo.InvariantCulture) +
                                " m < " + minSpacing.ToString("0.#", CultureInfo.InvariantCulture) + " m" +
                                (dir < 0 ? " (chiều ngược)" : "") + ".");
                    }
                for (int i = 0; i < signs.Count; i++)
                {
                    var def = c.Sign(signs[i].Code);
                    if (def == null || string.IsNullOrEmpty(def.EndCode)) continue;
                    // An end sign only counts if it comes later in the same direction, and the
                    // code match ignores case.
                    if (!signs.Skip(i + 1).Any(x => string.Equals(x.Code, def.EndCode,
                            StringComparison.OrdinalIgnoreCase)))
                        issues.Add("Biển " + def.Code + " tại " + Alignment.FormatKm(signs[i].Station) +
                            (dir < 0 ? " (chiều ngược)" : "") + " chưa có biển hết hạn chế " + def.EndCode + " phía sau.");
                }
            }
            // Unknown codes are reported once per object, so repeated placements repeat the
            // message.
            foreach (var o in objs.Where(x => x.Kind == Qc41Kind.Sign))
                if (c.Sign(o.Code) == null) issues.Add("Mã biển " + o.Code + " không có trong catalog.");
            // This runs only when both bounds are given. Linear objects are tested by both ends,
            // and only the first offender is reported.
            if (alFrom.HasValue && alTo.HasValue)
                foreach (var o in objs)
                    if (Math.Min(o.Station, o.Station2) < alFrom.Value - 1e-6 ||
                        Math.Max(o.Station, o.Station2) > alTo.Value + 1e-6)
                    {
                        issues.Add("Có đối tượng nằm ngoài phạm vi tim tuyến (" + Alignment.FormatKm(o.Station) + ").");
                        break;
                    }
            // Catalog còn mục chưa đối chiếu: phương án KHÔNG sạch dù hết lỗi – đây là
            // việc của người dùng, không phải của phần mềm.
            var unverified = c.Unverified();
            // At most six items are listed, with an ellipsis for the rest.
            if (unverified.Count > 0)
                issues.Add("Catalog còn " + unverified.Count + " mục chưa đối chiếu văn bản QCVN 41:2024: " +
                    string.Join("; ", unverified.Take(6)) + (unverified.Count > 6 ? "…" : ""));
            return issues;
        }
    }
}
