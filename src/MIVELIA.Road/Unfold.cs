// Road core of MIVELIA.Road: straightening ("duỗi thẳng") of plan geometry along an alignment.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVELIA.Road
{
    /// <summary>Station S and signed offset O (left positive).</summary>
    public struct SO
    {
        public SO(double s, double o) { S = s; O = o; }
        public double S;
        public double O;
    }

    /// <summary>Maps (station, offset) into the straightened drawing: Base + u·KS·(s − S0) + u.Perp·KO·o,
    /// with the axis u along +X, or along +Y when Vertical.</summary>
    public sealed class StraightMap
    {
        public V2 Base;
        public double S0;
        public double KS = 1;
        public double KO = 1;
        public bool Vertical;

        public double AxisAngle => Vertical ? Math.PI / 2 : 0;
        public V2 ToXY(SO p) => ToXY(p.S, p.O);
        public V2 ToXY(double station, double offset)
        {
            V2 u = Vertical ? new V2(0, 1) : new V2(1, 0);
            return Base + u * (KS * (station - S0)) + u.Perp * (KO * offset);
        }
    }

    /// <summary>Text of the straightened drawing; Align &lt; 0 right, &gt; 0 left, 0 centred.</summary>
    public sealed class UnfoldLabel
    {
        public V2 At;
        public double Rotation;
        public string Text;
        public int Align;
    }

    public static class Unfold
    {
        /// <summary>Maps a polyline (closed: with its closing edge) to station/offset chains. Edges are
        /// split into pieces of at most step; a piece whose station change is over jump × its plan
        /// length ends the chain and the next one starts.</summary>
        public static IEnumerable<List<SO>> Polyline(Alignment al, IList<V2> pts, bool closed, double step, double jump)
        {
            var d = Dense(pts, closed, step);
            var res = new List<List<SO>>();
            var cur = new List<SO>();
            for (int i = 0; i < d.Count; i++)
            {
                SO so = Map(al, d[i]);
                if (i > 0 && Jumps(cur[cur.Count - 1], so, d[i - 1].DistTo(d[i]), jump))
                {
                    if (cur.Count > 1) res.Add(cur);
                    cur = new List<SO>();
                }
                cur.Add(so);
            }
            if (cur.Count > 1) res.Add(cur);
            return res;
        }

        /// <summary>Pieces of a chain inside sMin..sMax × oMin..oMax, cut linearly in (S, O).</summary>
        public static IEnumerable<List<SO>> ClipPolyline(IList<SO> chain, double sMin, double sMax, double oMin, double oMax)
        {
            var res = new List<List<SO>>();
            List<SO> cur = null;
            for (int i = 1; i < chain.Count; i++)
            {
                SO a = chain[i - 1], b = chain[i];
                double t0 = 0, t1 = 1, ds = b.S - a.S, dO = b.O - a.O;
                if (!Clip(-ds, a.S - sMin, ref t0, ref t1) || !Clip(ds, sMax - a.S, ref t0, ref t1)
                    || !Clip(-dO, a.O - oMin, ref t0, ref t1) || !Clip(dO, oMax - a.O, ref t0, ref t1) || t1 - t0 < 1e-12) { cur = null; continue; }
                if (cur == null || t0 > 0) { cur = new List<SO> { Lerp(a, b, t0) }; res.Add(cur); }
                cur.Add(Lerp(a, b, t1));
                if (t1 < 1) cur = null;
            }
            return res;
        }

        /// <summary>Maps a closed ring (given without its repeated end) to one open station/offset loop;
        /// jumps counts the pieces whose station change is over jump × their plan length.</summary>
        public static List<SO> Ring(Alignment al, IList<V2> ring, double step, out int jumps, double jump)
        {
            var d = Dense(ring, true, step);
            if (d.Count > 1) d.RemoveAt(d.Count - 1);
            var res = d.Select(p => Map(al, p)).ToList();
            jumps = 0;
            for (int i = 0; i < res.Count && res.Count > 1; i++)
            {
                int k = (i + 1) % res.Count;
                if (Jumps(res[i], res[k], d[i].DistTo(d[k]), jump)) jumps++;
            }
            return res;
        }

        /// <summary>Sutherland–Hodgman clip of a polygon to sMin..sMax × oMin..oMax.</summary>
        public static List<SO> ClipPolygon(IList<SO> poly, double sMin, double sMax, double oMin, double oMax)
        {
            var r = poly.ToList();
            r = Cut(r, p => p.S - sMin); r = Cut(r, p => sMax - p.S);
            r = Cut(r, p => p.O - oMin); r = Cut(r, p => oMax - p.O);
            return r;
        }

        /// <summary>Signed area in (S, O).</summary>
        public static double Area(IList<SO> poly)
        {
            double a = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                SO p = poly[i], q = poly[(i + 1) % poly.Count];
                a += p.S * q.O - q.S * p.O;
            }
            return a / 2;
        }

        /// <summary>Station and offset of p; far when its foot falls beyond an end of the alignment.</summary>
        public static SO Point(Alignment al, V2 p, out bool far)
        {
            var h = al.Path.Project(p, true);
            far = h.S < -1e-9 || h.S > al.Path.Length + 1e-9;
            return new SO(h.S + al.StartStation, h.Offset);
        }

        /// <summary>Rotation in the straightened drawing of an object at planAngle on the plan: its angle
        /// to the road is kept, scaled by KS along and KO across.</summary>
        public static double Rotation(Alignment al, double station, double planAngle, StraightMap map)
        {
            double d = planAngle - al.DirectionAt(station);
            return map.AxisAngle + Math.Atan2(map.KO * Math.Sin(d), map.KS * Math.Cos(d));
        }

        static SO Map(Alignment al, V2 p)
        {
            var h = al.Path.Project(p, true);
            return new SO(h.S + al.StartStation, h.Offset);
        }

        static bool Jumps(SO a, SO b, double plan, double jump) => Math.Abs(b.S - a.S) > jump * plan + 1e-9;

        /// <summary>The points with every edge split into equal pieces of at most step.</summary>
        static List<V2> Dense(IList<V2> pts, bool closed, double step)
        {
            var res = new List<V2>();
            int n = pts.Count;
            if (n == 0) return res;
            res.Add(pts[0]);
            for (int i = 0; i < (closed ? n : n - 1); i++)
            {
                V2 a = pts[i], b = pts[(i + 1) % n];
                int c = Math.Max(1, (int)Math.Ceiling(a.DistTo(b) / step));
                for (int k = 1; k < c; k++) res.Add(a + (b - a) * ((double)k / c));
                res.Add(b);
            }
            return res;
        }

        static bool Clip(double p, double q, ref double t0, ref double t1)
        {
            if (p == 0) return q >= 0;
            double r = q / p;
            if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
            return true;
        }

        static SO Lerp(SO a, SO b, double t) => t <= 0 ? a : t >= 1 ? b : new SO(a.S + (b.S - a.S) * t, a.O + (b.O - a.O) * t);

        static List<SO> Cut(List<SO> pts, Func<SO, double> f)
        {
            var res = new List<SO>();
            for (int i = 0; i < pts.Count; i++)
            {
                SO a = pts[i], b = pts[(i + 1) % pts.Count];
                double fa = f(a), fb = f(b);
                if (fa >= 0) res.Add(a);
                if (fa * fb < 0) res.Add(Lerp(a, b, fa / (fa - fb)));
            }
            return res;
        }
    }
}
