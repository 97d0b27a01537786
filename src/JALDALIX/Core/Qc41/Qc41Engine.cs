using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MIVELIA.Road;

namespace JALDALIX.Core.Qc41
{
    /// <summary>One positioned traffic object (a sign pole, a marking segment, a cọc tiêu post).</summary>
    public sealed class Qc41Object
    {
        public Qc41Kind Kind;
        public string Code;
        public double Station, Station2;   // marking spans Station..Station2
        public double Offset;               // signed lateral offset (+left of the calc direction)
        public double Size;
        public double Height;
        public string Note;
        public int Dir = 1;                 // sign travel direction the offset was placed for
        public double Length => Math.Abs(Station2 - Station);
        public override string ToString() =>
            Kind + " " + Code + " " + Alignment.FormatKm(Station, "0.00") + (Kind == Qc41Kind.Marking ? "→" + Alignment.FormatKm(Station2, "0.00") : "")
            + " o=" + Offset.ToString("0.##", CultureInfo.InvariantCulture) + (Dir < 0 ? " (ngược)" : "");
    }

    public sealed class Qc41Options
    {
        public double Speed = 60;
        public double HalfWidth = 3.5;      // half of the carriageway to mark (each direction)
        public double Shoulder = 1.0;
        public int LanesPerDir = 1;
        public bool BothDirections = true;
        public double From = double.NegativeInfinity, To = double.PositiveInfinity;
        public string Road = "ordinary";    // or "expressway"
        public bool Urban;                   // urban vs rural sign height
        public bool Mountain;                // wider curve-warning zone
        public bool EdgeLines = true;
        public double MinDeflection = 10 * Math.PI / 180; // minimum angle-break deflection (rad)
        public string CenterCode = "1.1", EdgeCode = "3.1a", LaneCode = "2.1", CenterSolidCode = "1.2";
        /// <summary>Cọc tiêu placed only on required curves.</summary>
        public bool DelineatorOnlyRequired = true;
        /// <summary>Work-zone speed limit (km/h).</summary>
        public double WorkSpeedLimit;
        /// <summary>Solid (no-overtaking) center line where a horizontal curve R ≤ this (0 = unused).</summary>
        public double CenterSolidRMax;
    }

    public static class Qc41Plan
    {
        /// <summary>Curves of the alignment: each run of same-center arcs, plus every angle-break
        /// vertex between two straights deflecting at least <paramref name="minDeflection"/> (Radius==0).</summary>
        public static List<Qc41Curve> Curves(Alignment al, double minDeflection)
        {
            var res = new List<Qc41Curve>();
            var segs = al.Path.Segs;
            for (int i = 0; i < segs.Count; i++)
            {
                var a = segs[i];
                if (a.IsArc)
                {
                    // Consecutive arcs that turn the same way about the same centre and radius are
                    // merged into one curve, with their sweeps summed. The tolerance is
                    // 1e-6·max(1,R), so 0.0005 m at R=500. Otherwise a curve split at a vertex
                    // would be warned and marked twice.
                    int j = i; double defl = a.Sweep;
                    while (j + 1 < segs.Count && segs[j + 1].IsArc
                        && Math.Sign(segs[j + 1].Bulge) == Math.Sign(a.Bulge)
                        && segs[j + 1].Center.DistTo(a.Center) < 1e-6 * Math.Max(1, a.Radius)
                        && Math.Abs(segs[j + 1].Radius - a.Radius) < 1e-6 * Math.Max(1, a.Radius))
                    { j++; defl += segs[j].Sweep; }   // same-center run = one single R
                    res.Add(new Qc41Curve { S0 = al.StartStation + al.Path.SegStart(i), S1 = al.StartStation + al.Path.SegEnd(j),
                        Radius = a.Radius, Left = a.Bulge > 0, Deflection = Math.Abs(defl) });
                    // Skips the merged arcs. The angle-break test below is then a no-op, because
                    // segs[j] is an arc.
                    i = j;
                }
                // An angle break is counted only between two straights. NormPi brings the turn
                // into ±π, so its sign gives the bend side, with positive meaning left. Radius 0
                // and S0 equal to S1 mark it as a point curve.
                if (i + 1 < segs.Count && !segs[i].IsArc && !segs[i + 1].IsArc)
                {
                    double br = Geo.NormPi(segs[i + 1].Tangent(0).Angle - segs[i].Tangent(1).Angle);
                    if (Math.Abs(br) >= minDeflection)
                    { double s = al.StartStation + al.Path.SegEnd(i); res.Add(new Qc41Curve { S0 = s, S1 = s, Radius = 0, Left = br > 0, Deflection = Math.Abs(br) }); }
                }
            }
            return res;
        }

        /// <summary>R of the curve (straight → +Infinity).</summary>
        public static double RadiusAt(IList<Qc41Curve> curves, double s)
        {
            // The first curve containing s wins. An angle break's zero radius is reported as
            // infinite, so it gets straight spacing.
            foreach (var c in curves) if (s >= c.S0 - 1e-9 && s <= c.S1 + 1e-9) return c.Radius > 0 ? c.Radius : double.PositiveInfinity;
            return double.PositiveInfinity;
        }

        /// <summary>Lateral offset of a sign pole: half width plus the edge clearance (at least EdgeMin,
        /// up to EdgeMax as far as the shoulder allows) plus half the sign size.</summary>
        public static double SignOffset(Qc41Catalog c, Qc41Options o, double size, int side)
        {
            double min = c.SignPlacement.EdgeMin > 0 ? c.SignPlacement.EdgeMin : 0.5;
            // EdgeMax is used only when it exceeds the minimum, otherwise 1.7 m. The clearance is
            // capped by the shoulder but never goes below the minimum. With EdgeMin 0.5, EdgeMax
            // 2, shoulder 1, half width 3.5 and a 0.7 sign, the offset is 3.5+1+0.35=4.85.
            double edge = Math.Min(c.SignPlacement.EdgeMax > min ? c.SignPlacement.EdgeMax : Math.Max(min, 1.7), Math.Max(min, o.Shoulder));
            return side * (o.HalfWidth + edge + size / 2);
        }

        public static Qc41Object Sign(Qc41Catalog c, Qc41Options o, string code, double station, int dir, string note = null)
        {
            var d = c.Sign(code);
            double size = c.SignSizeFor(d?.Shape ?? "circle", o.Road);
            // The offset side is -dir, so a +dir sign sits at negative offset, right of the
            // calculation direction. An unknown code is sized as a circle.
            return new Qc41Object { Kind = Qc41Kind.Sign, Code = code, Station = station, Station2 = station, Dir = dir, Size = size,
                Offset = SignOffset(c, o, size, -dir),
                Height = o.Urban ? c.SignPlacement.HeightUrban : c.SignPlacement.HeightRural, Note = note ?? d?.Name };
        }

        /// <summary>Curve warning signs: each horizontal/angle-break curve with R within the warning zone
        /// gets the curve-direction sign on its approach, in both travel directions.</summary>
        public static List<Qc41Object> CurveSigns(Alignment al, Qc41Catalog c, Qc41Options o)
        {
            var res = new List<Qc41Object>();
            // Without a left-sign code no curve signs are produced at all.
            var rule = c.CurveWarning; if (rule == null || string.IsNullOrEmpty(rule.SignLeft)) return res;
            // 100 m is used when the catalogue has no warning-distance rows.
            double approach = Qc41Catalog.BySpeed(c.WarningDistance, o.Speed, 100);
            double from = Math.Max(al.StartStation, o.From), to = Math.Min(al.EndStation, o.To);
            foreach (var cv in Curves(al, o.MinDeflection))
            {
                double maxR = o.Mountain && rule.RMaxMountain > 0 ? rule.RMaxMountain : rule.RMax;
                // Angle breaks have Radius 0, so they skip the radius test and only the deflection
                // threshold applies to them.
                if (cv.Radius > 0 && cv.Radius > maxR + 1e-9) continue;
                if (rule.MinDeflectionDeg > 0 && (cv.Deflection * 180 / Math.PI) < rule.MinDeflectionDeg - 1e-9) continue;
                // Curves that merely touch the From..To window are kept. Sign stations are checked
                // only against the alignment ends.
                if (cv.S1 < from || cv.S0 > to) continue;
                bool left = cv.Left; // bend direction in the +dir travel; reversed for the opposite direction
                string what = cv.Radius > 0 ? "R=" + cv.Radius.ToString("0.#", CultureInfo.InvariantCulture) : "góc gãy";
                // With S0=1200 and a 150 m approach, the +dir sign goes at 1050. The -dir sign
                // goes at S1+150, with left and right swapped because the bend turns the other way
                // when travelled back.
                double pre = cv.S0 - approach;
                if (pre >= al.StartStation - 1e-6)
                    res.Add(Sign(c, o, left ? rule.SignLeft : rule.SignRight, pre, 1, "Trước " + Alignment.FormatKm(cv.S0, "0.00") + " " + what));
                if (o.BothDirections)
                {
                    double post = cv.S1 + approach;
                    if (post <= al.EndStation + 1e-6)
                        res.Add(Sign(c, o, left ? rule.SignRight : rule.SignLeft, post, -1, "Trước " + Alignment.FormatKm(cv.S1, "0.00") + " " + what));
                }
            }
            return res;
        }

        /// <summary>Dash pattern of period dash + gap starting at <paramref name="phase"/>, clipped to
        /// [s0, s1]. A non-positive dash or gap gives one solid span.</summary>
        public static List<KeyValuePair<double, double>> Dashes(double s0, double s1, double dash, double gap, double phase = 0)
        {
            var res = new List<KeyValuePair<double, double>>();
            if (s1 <= s0) return res;
            if (dash <= 0 || gap <= 0) { res.Add(new KeyValuePair<double, double>(s0, s1)); return res; }
            double period = dash + gap;
            // Dashes are anchored to phase, not to s0, so adjoining spans keep one continuous
            // rhythm. With dash 3, gap 9 and s0=20, k=1 starts at 12. The [12,15] dash is clipped
            // away and the first dash is [24,27].
            double k = Math.Floor((s0 - phase) / period);
            for (double beg = phase + k * period; beg < s1 - 1e-9; beg += period)
            {
                double a = Math.Max(beg, s0), b = Math.Min(beg + dash, s1);
                // Slivers of 1e-6 m or less are dropped.
                if (b - a > 1e-6) res.Add(new KeyValuePair<double, double>(a, b));
            }
            return res;
        }

        public static IEnumerable<Qc41Object> Line(MarkingDef m, double s0, double s1, double offset, string note)
        {
            // A double line puts two copies DoubleSpacing apart, centred on offset, and each copy
            // is dashed.
            var offs = m.DoubleSpacing > 0 ? new[] { offset - m.DoubleSpacing / 2, offset + m.DoubleSpacing / 2 } : new[] { offset };
            foreach (double off in offs)
                foreach (var d in Dashes(s0, s1, m.Dash, m.Gap, 0))
                    yield return new Qc41Object { Kind = Qc41Kind.Marking, Code = m.Code, Station = d.Key, Station2 = d.Value, Offset = off, Size = m.Width, Note = note };
        }

        /// <summary>Marking plan: center line (solid no-overtaking line on curves with R ≤ CenterSolidRMax),
        /// lane dividers and edge lines.</summary>
        public static List<Qc41Object> Markings(Alignment al, Qc41Catalog c, Qc41Options o)
        {
            var res = new List<Qc41Object>();
            double s0 = Math.Max(al.StartStation, o.From), s1 = Math.Min(al.EndStation, o.To);
            if (s1 <= s0) return res;
            var curves = Curves(al, o.MinDeflection);
            { // center / no-overtaking divider
                var dm = c.Marking(o.CenterCode, o.Speed);
                // The centre line is drawn only when both directions are marked.
                if (dm != null && o.BothDirections)
                {
                    var solid = o.CenterSolidRMax > 0 ? c.Marking(o.CenterSolidCode, o.Speed) : null;
                    var spans = new List<KeyValuePair<double, double>>();
                    if (solid != null)
                        foreach (var cv in curves)
                            if (cv.Radius > 0 && cv.Radius <= o.CenterSolidRMax)
                                spans.Add(new KeyValuePair<double, double>(Math.Max(s0, cv.S0), Math.Min(s1, cv.S1)));
                    double at = s0;
                    foreach (var sp in spans.Where(x => x.Value > x.Key).OrderBy(x => x.Key))
                    {
                        // Where at already equals the span start, Dashes returns nothing, so
                        // back-to-back solid spans leave no gap pieces.
                        res.AddRange(Line(dm, at, sp.Key, 0, "Vạch tim"));
                        res.AddRange(Line(solid, sp.Key, sp.Value, 0, "Vạch tim – cấm vượt"));
                        at = sp.Value;
                    }
                    res.AddRange(Line(dm, at, s1, 0, "Vạch tim"));
                }
            }
            { // interior lane dividers 2.1
                // With HalfWidth 7 and 2 lanes, wL=3.5 and a divider is drawn at ±3.5. With one
                // direction only the -1 side is marked.
                double wL = o.HalfWidth / Math.Max(1, o.LanesPerDir);
                var lm = c.Marking(o.LaneCode, o.Speed);
                if (lm != null)
                    for (int i = 1; i < o.LanesPerDir; i++)
                        foreach (int side in o.BothDirections ? new[] { -1, 1 } : new[] { -1 })
                            res.AddRange(Line(lm, s0, s1, side * i * wL, "Vạch phân làn"));
            }
            { // edge lines 3.1a
                var em = o.EdgeLines ? c.Marking(o.EdgeCode, o.Speed) : null;
                if (em != null)
                    foreach (int side in new[] { -1, 1 })
                        res.AddRange(Line(em, s0, s1, side * (o.HalfWidth - em.Inset - em.Width / 2), "Vạch mép"));
            }
            return res;
        }

        /// <summary>Spacing (m) of cọc tiêu for radius <paramref name="r"/>; straight (or expressway) spacing on tangents.</summary>
        public static double DelineatorStep(DelineatorRule rule, Qc41Options o, double r)
        {
            double straight = string.Equals(o.Road, "expressway", StringComparison.OrdinalIgnoreCase)
                && rule.ExpresswaySpacing > 0 ? rule.ExpresswaySpacing : rule.StraightSpacing;
            // The 0.5 m floor stops a zero or negative catalogue spacing from looping forever
            // below.
            return Math.Max(0.5, Qc41Catalog.ByRadius(rule.Curve, r, straight));
        }

        /// <summary>Cọc tiêu posts. With DelineatorOnlyRequired only curves up to the required radius get
        /// a row on the outside of the bend (at least MinPerRow posts, spread around the curve); otherwise
        /// posts on both sides along the whole run, spaced by the radius at each post.</summary>
        public static List<Qc41Object> Delineators(Alignment al, Qc41Catalog c, Qc41Options o)
        {
            var res = new List<Qc41Object>();
            var dr = c.Delineators;
            if (dr == null || dr.StraightSpacing <= 0) return res;
            double s0 = Math.Max(al.StartStation, o.From), s1 = Math.Min(al.EndStation, o.To);
            if (s1 <= s0) return res;
            var curves = Curves(al, o.MinDeflection);
            double margin = o.HalfWidth + Math.Max(dr.EdgeOffset, o.Shoulder);
            Qc41Object Post(double at, int side, string note) =>
                new Qc41Object { Kind = Qc41Kind.Delineator, Code = "CT", Station = at, Station2 = at, Offset = side * margin, Note = note };

            if (o.DelineatorOnlyRequired) // curves above the required radius need none
            {
                // RequiredRadius 0 admits every arc. Angle breaks never get posts in this mode.
                foreach (var cv in curves) if (cv.Radius > 0 && !(dr.RequiredRadius > 0 && cv.Radius > dr.RequiredRadius + 1e-9))
                {
                    double step = DelineatorStep(dr, o, cv.Radius);
                    double xs = cv.S0, xe = cv.S1;
                    int n0 = (int)Math.Ceiling((xe - xs) / step - 1e-9);
                    int need = Math.Max(2, dr.MinPerRow);
                    // A 30 m curve at step 10 gives 4 posts. If 6 are needed, the row is extended
                    // by 10 m on each side, and an odd extra step goes before the curve.
                    if (n0 + 1 < need)
                    {
                        int add = need - (n0 + 1);
                        xs -= step * Math.Ceiling(add / 2.0);
                        xe += step * Math.Floor(add / 2.0);
                    }
                    // The row is clipped to the window after extending, so rows at the window edge
                    // can end with fewer than MinPerRow posts.
                    xs = Math.Max(xs, s0); xe = Math.Min(xe, s1);
                    if (xe <= xs) continue;
                    // The row goes on the outside of the bend, so a left bend gets the right-hand
                    // (-1) side.
                    int side = cv.Left ? -1 : 1;
                    int n = Math.Max(1, (int)Math.Ceiling((xe - xs) / step - 1e-9));
                    // Posts are spread evenly and include both ends, so the actual spacing never
                    // exceeds step.
                    double sp = (xe - xs) / n;
                    string note = "Cọc tiêu lưng cong R=" + cv.Radius.ToString("0.#", CultureInfo.InvariantCulture);
                    for (int p = 0; p <= n; p++) res.Add(Post(xs + p * sp, side, note));
                }
                return res;
            }
            double s = s0;
            while (s <= s1 + 1e-6)
            {
                res.Add(Post(s, -1, "Cọc tiêu"));
                res.Add(Post(s, 1, "Cọc tiêu"));
                double step = DelineatorStep(dr, o, RadiusAt(curves, s));
                // stop at a curve start so the curve's own spacing applies from there
                foreach (var cv in curves)
                    if (cv.Radius > 0 && cv.S0 > s + 1e-6 && cv.S0 < s + step) { step = cv.S0 - s; break; }
                // The last post lands exactly on s1. After it, s moves past s1 and the loop ends.
                if (s < s1 - 1e-6 && s + step > s1 + 1e-6) s = s1; // last post at the end of the run
                else s += step;
            }
            return res;
        }

        public static List<Qc41Object> All(Alignment al, Qc41Catalog c, Qc41Options o, bool signs = true, bool markings = true, bool delineators = true)
        {
            var res = new List<Qc41Object>();
            if (signs) res.AddRange(CurveSigns(al, c, o));
            if (markings) res.AddRange(Markings(al, c, o));
            if (delineators) res.AddRange(Delineators(al, c, o));
            return res;
        }
    }
}
