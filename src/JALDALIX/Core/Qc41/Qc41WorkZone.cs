using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MIVELIA.Road;

namespace JALDALIX.Core.Qc41
{
    public sealed class WorkZoneInput
    {
        public double S0, S1;      // khoảng bị chiếm (m theo tim tuyến)
        public int Side = -1;      // -1: lấn làn phải; +1: lấn làn trái
        public double Width = 3.5; // bề rộng phần đường bị chiếm
        public bool Opposing = true;
    }

    public sealed class WorkZoneResult
    {
        public double TaperStart, TaperEnd, EndTaper, Taper, Buffer;
        public List<Qc41Object> Objects = new List<Qc41Object>();
        public List<string> Warnings = new List<string>();
    }

    /// <summary>
    /// Phương án ĐBGT thi công (QCVN 41):
    ///  – Côn chuyển làn: dài V²·B/155 m khi V ≤ 60 km/h; 0,625·V·B khi V > 60
    ///    (B = bề rộng bị lấn tính bằng m, V km/h), hoặc lấy theo catalog. Nón/cọc cách 5 m (mặc định).
    ///  – Đoạn đệm theo catalog; nón cách 10 m (mặc định) trong đoạn đệm và vùng thi công.
    ///  – Côn kết thúc 30 m (mặc định).
    ///  – Khi phần xe chạy còn lại hẹp, cảnh báo xét điều tiết luân phiên
    ///    (người cầm cờ / đèn tín hiệu).
    /// </summary>
    public static class Qc41WorkZone
    {
        /// <summary>
        /// V = 50 km/h, B = 3.5 m gives 2500·3.5/155 ≈ 56.5 m; V = 80 gives 0.625·80·3.5 = 175 m.
        /// </summary>
        public static double TaperLength(double speed, double width)
        {
            return speed <= 60 ? speed * speed * width / 155.0 : 0.625 * speed * width;
        }

        public static WorkZoneResult Plan(Alignment al, Qc41Catalog c, Qc41Options o, WorkZoneInput z)
        {
            var r = new WorkZoneResult();
            var w = c.WorkZone ?? new WorkZoneRule();
            double s0 = Math.Min(z.S0, z.S1), s1 = Math.Max(z.S0, z.S1);
            // Side < 0 gives dir = +1, which means travel toward increasing chainage; any other
            // Side gives -1.
            int dir = z.Side < 0 ? 1 : -1; // +1: đi tăng chainage
            int near = z.Side < 0 ? -1 : 1; // phía tim tuyến (offset lấn)

            // Bề rộng thực tế bị lấn tối đa, không vượt o.HalfWidth.
            double width = Math.Max(0, Math.Min(z.Width, o.HalfWidth));
            r.Taper = w.TaperFormula ? TaperLength(o.Speed, width) : Qc41Catalog.BySpeed(w.Taper, o.Speed, 60);
            r.Buffer = Qc41Catalog.BySpeed(w.Buffer, o.Speed, 0);
            double stepT = w.ConeSpacingTaper > 0 ? w.ConeSpacingTaper : 5;
            double stepB = w.ConeSpacing > 0 ? w.ConeSpacing : 10;
            double endLen = w.EndLength > 0 ? w.EndLength : 30;

            double x0 = dir > 0 ? s0 : s1;      // đầu phía trước theo hướng đi
            double x1 = dir > 0 ? s1 : s0;
            double lOff = near * o.HalfWidth;    // offset làn phía tim tuyến
            double rOff = near * (o.HalfWidth - width); // sát dải phân cách / mép lấn
            double L = Math.Abs(x1 - x0);

            // Tọa độ (proper station) theo u = khoảng cách so với x0 trên hướng tăng chainage.
            double Sta(double u) => x0 + dir * u;
            double uEnd = L + endLen;

            // Negative u lies upstream of the zone. For example, dir = +1, S0 = 100, Buffer 20 and
            // Taper 56.5 give TaperEnd 80 and TaperStart 23.5.
            r.TaperEnd = Sta(-r.Buffer);
            r.TaperStart = Sta(-r.Buffer - r.Taper);
            r.EndTaper = Sta(uEnd);

            // Côn chuyển làn: côn đều, nón cách 5 m.
            int nT = Math.Max(1, (int)Math.Ceiling(r.Taper / stepT - 1e-9));
            // The -1e-9 stops an exact multiple from adding a cone, so Taper 50 with step 5 gives
            // 11 cones. The real spacing is Taper/nT, which is never above stepT.
            for (int i = 0; i <= nT; i++)
            {
                double u = (double)i / nT;
                r.Objects.Add(Cone(Sta(-r.Buffer - r.Taper + u * r.Taper), lOff + (rOff - lOff) * u, dir,
                    "Côn chuyển làn"));
            }
            // Đoạn đệm + vùng thi công: nón cách 10 m trên làn (phía rOff).
            double bufferEnd = r.Buffer + L;
            int nB = Math.Max(1, (int)Math.Ceiling(bufferEnd / stepB - 1e-9));
            // The loop starts at i = 1 because the last taper cone already stands at Sta(-Buffer)
            // on rOff. One spacing covers both the buffer and the work area, so the label switches
            // once the distance passes Buffer.
            for (int i = 1; i <= nB; i++)
                r.Objects.Add(Cone(Sta(-r.Buffer + bufferEnd * i / nB), rOff, dir,
                    bufferEnd * i / nB <= r.Buffer + 1e-6 ? "Đoạn đệm" : "Vùng thi công"));
            // Côn kết thúc: côn đều, nón cách 5 m.
            int nZ = Math.Max(1, (int)Math.Ceiling(endLen / stepT - 1e-9));
            // The loop starts at i = 1 because the last work-area cone already stands at Sta(L).
            for (int i = 1; i <= nZ; i++)
            {
                double u = (double)i / nZ;
                r.Objects.Add(Cone(Sta(L + u * endLen), rOff + (lOff - rOff) * u, dir,
                    "Côn kết thúc"));
            }

            bool limit = o.WorkSpeedLimit > 0 && !string.IsNullOrEmpty(w.SignSpeed);
            void AddSigns(int d, Func<double, double> at, double uStart, double uSection, double uAfter,
                string who)
            {
                foreach (var sg in w.Advance)
                {
                    // && binds before ||, so a sign is skipped when its code is empty, or when it
                    // is speed-limit-only and no limit applies.
                    if (string.IsNullOrEmpty(sg.Code) || sg.SpeedLimitOnly && !limit) continue;
                    var sign = Qc41Plan.Sign(c, o, sg.Code, at(uStart - sg.Distance), d,
                        "ĐBGT – báo trước " + sg.Distance.ToString("0.#", CultureInfo.InvariantCulture) + " m" + who);
                    if (sg.Code == w.SignSpeed)
                        sign.Note = $"{sign.Note} – {o.WorkSpeedLimit.ToString("0", CultureInfo.InvariantCulture)} km/h";
                    r.Objects.Add(sign);
                }
                if (!string.IsNullOrEmpty(w.SectionSign))
                    r.Objects.Add(Qc41Plan.Sign(c, o, w.SectionSign, at(uSection), d,
                        "ĐBGT – đầu đoạn thi công" + who));
                if (limit && !string.IsNullOrEmpty(w.SignEnd))
                    r.Objects.Add(Qc41Plan.Sign(c, o, w.SignEnd, at(uAfter), d,
                        "ĐBGT – hết hạn chế" + who));
            }
            // For the own direction, advance signs are measured back from the taper start, the
            // section sign stands at the zone start, and the end sign stands one stepT past the
            // end taper.
            AddSigns(dir, Sta, -r.Buffer - r.Taper, 0, uEnd + stepT, "");
            // Opposing traffic meets the end taper first, so u = 0 maps there. Its section sign
            // falls at Sta(L) and its end sign one stepT beyond the taper start.
            if (z.Opposing && o.BothDirections)
                AddSigns(-dir, u => Sta(uEnd - u), 0, uEnd - L, uEnd - (-r.Buffer - r.Taper) + stepT,
                    " (chiều đối diện)");

            foreach (var obj in r.Objects)
                if (obj.Station < al.StartStation - 1e-6 || obj.Station > al.EndStation + 1e-6)
                {
                    r.Warnings.Add("Phương án ĐBGT vượt ra ngoài tim tuyến (" + Alignment.FormatKm(obj.Station) +
                        ") – kéo dài tim hoặc dời vùng thi công.");
                    break;
                }
            double remain = 2 * o.HalfWidth - width;
            // The test uses only the encroached side, HalfWidth - width, but the message shows
            // both sides. HalfWidth 3.5 and width 1 trigger it and report 6 m.
            if (o.BothDirections && o.HalfWidth - width < 2.75)
                r.Warnings.Add("Phần xe chạy còn lại " + remain.ToString("0.##", CultureInfo.InvariantCulture) +
                               " m cho hai chiều – cân nhắc điều tiết một chiều luân phiên (người cầm cờ/đèn), " +
                               "QCVN 41 Điều 77.5 yêu cầu cảnh báo từ xa.");
            // --- cảnh báo: phần nào của phương án là giả định, do người dùng xác nhận ---
            if (w.TaperFormula && !w.TaperFormulaItem.Verified)
                r.Warnings.Add($"Côn {r.Taper.ToString("0.#", CultureInfo.InvariantCulture)} m tính theo công thức " +
                               "đoạn chuyển tiếp thu hẹp (QCVN 41 Phụ lục G1.3 e) – vận dụng, QCVN 41 không " +
                               "quy định côn công trường.");
            if (r.Buffer > 0 && w.Buffer.Any(x => !x.Verified))
                r.Warnings.Add("Đoạn đệm / bước chóp nón là số thiết kế trong catalog, không có trong " +
                               "QCVN 41 – đối chiếu quy định thi công trên đường đang khai thác.");
            return r;
        }

        static Qc41Object Cone(double s, double off, int dir, string note)
        {
            return new Qc41Object
            {
                Kind = Qc41Kind.Cone, Code = "CONE", Station = s, Station2 = s,
                Offset = off, Dir = dir, Note = note,
            };
        }
    }
}
