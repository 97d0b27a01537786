// Road core of MIVELIA.Road: the stakes laid out along an alignment.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVELIA.Road
{
    /// <summary>Stake kinds; the integers are stored in drawings, keep the order.</summary>
    public enum StationKind { Start, End, Km, H, CurveStart, CurveMid, CurveEnd, Vertex, Detail }

    public sealed class StationMark
    {
        public double Station;
        public StationKind Kind;
        public string Name;
        /// <summary>Curve radius (m), 0 = none.</summary>
        public double Radius;
        /// <summary>Turn angle (radians, left positive), 0 = none.</summary>
        public double Deflection;
    }

    public sealed class StationLayoutOptions
    {
        public bool Km, H, CurvePoints, Vertices;
        /// <summary>Detail stake spacing (m), 0 = none.</summary>
        public double Detail;
    }

    public static class StationLayout
    {
        /// <summary>Start and End at the alignment ends; Km at multiples of 1000 (Km1), H at the other
        /// multiples of 100 (H3); TĐn/Pn/TCn per run of same-centre arcs; Đn at breaks between two
        /// straights (curves and breaks share the number n); detail stakes C1, C2, … at multiples of
        /// Detail where no other mark stands. Only marks within [from, to] are returned, by station.</summary>
        public static List<StationMark> Generate(Alignment al, StationLayoutOptions opt, double? from = null, double? to = null)
        {
            double s0 = al.StartStation, s1 = al.EndStation;
            var all = new List<StationMark>();
            void Add(double s, StationKind k, string name, double r = 0, double defl = 0) =>
                all.Add(new StationMark { Station = s, Kind = k, Name = name, Radius = r, Deflection = defl });
            bool Taken(double s) => all.Any(m => Math.Abs(m.Station - s) < 1e-6);

            Add(s0, StationKind.Start, "");
            Add(s1, StationKind.End, "");
            if (opt.Km || opt.H)
                for (long k = (long)Math.Ceiling(s0 / 100 - 1e-9); k * 100.0 <= s1 + 1e-6; k++)
                {
                    double s = k * 100.0;
                    if (Math.Abs(s - s0) < 1e-6 || Math.Abs(s - s1) < 1e-6) continue;
                    if (k % 10 == 0) { if (opt.Km) Add(s, StationKind.Km, "Km" + Math.Abs(k / 10)); }
                    else if (opt.H) Add(s, StationKind.H, "H" + Math.Abs(k % 10));
                }

            var p = al.Path; var segs = p.Segs;
            int n = 0, prev = -1;
            for (int i = 0; i < segs.Count; i++)
            {
                var a = segs[i];
                if (a.Length <= 0) continue;
                if (a.IsArc)
                {
                    int j = i; double defl = a.Sweep, tol = 1e-6 * Math.Max(1, a.Radius);
                    for (int q = i + 1; q < segs.Count; q++)
                    {
                        var b = segs[q];
                        if (b.Length <= 0) continue;
                        if (!b.IsArc || Math.Sign(b.Bulge) != Math.Sign(a.Bulge) || b.Center.DistTo(a.Center) >= tol || Math.Abs(b.Radius - a.Radius) >= tol) break;
                        j = q; defl += b.Sweep;
                    }
                    n++;
                    if (opt.CurvePoints)
                    {
                        double c0 = s0 + p.SegStart(i), c1 = s0 + p.SegEnd(j);
                        Add(c0, StationKind.CurveStart, "TĐ" + n, a.Radius, defl);
                        Add((c0 + c1) / 2, StationKind.CurveMid, "P" + n, a.Radius, defl);
                        Add(c1, StationKind.CurveEnd, "TC" + n, a.Radius, defl);
                    }
                    prev = i = j;
                    continue;
                }
                if (prev >= 0 && !segs[prev].IsArc)
                {
                    double br = Geo.NormPi(a.Tangent(0).Angle - segs[prev].Tangent(1).Angle);
                    if (Math.Abs(br) > 1e-6) { n++; if (opt.Vertices) Add(s0 + p.SegStart(i), StationKind.Vertex, "Đ" + n, 0, br); }
                }
                prev = i;
            }

            if (opt.Detail > 0)
            {
                int c = 0;
                for (long k = (long)Math.Ceiling(s0 / opt.Detail - 1e-9); k * opt.Detail <= s1 + 1e-6; k++)
                    if (!Taken(k * opt.Detail)) Add(k * opt.Detail, StationKind.Detail, "C" + ++c);
            }

            double lo = from ?? s0, hi = to ?? s1;
            if (hi < lo) { double t = lo; lo = hi; hi = t; }
            return all.Where(m => m.Station >= lo - 1e-9 && m.Station <= hi + 1e-9).OrderBy(m => m.Station).ToList();
        }
    }
}
