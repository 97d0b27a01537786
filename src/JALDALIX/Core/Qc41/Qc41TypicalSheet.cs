/*
 * Holds the data for a typical sign sheet. TypicalRequest lists sign codes, sizes and counts with
 * drawing options, SignLook describes one sign's appearance, TPrim holds each drawn shape, and
 * TypicalQty is a quantity row of counts, post, steel, concrete and sheet totals. TPrim.Move makes
 * scaled and shifted copies, and Flat turns bulged polyline segments into straight pieces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MIVELIA.Road;

namespace JALDALIX.Core.Qc41
{
    public enum TpKind { Poly, Path, Circle, Text, Fill, Dim }

    /// <summary>
    /// Một nét/hình của hình chiếu bảng.
    /// Flat(): đổi các đoạn cong (bulge) thành polyline gấp khúc.
    /// </summary>
    public sealed class TPrim
    {
        public TpKind Kind;
        public List<V2> Pts;
        public List<List<V2>> Holes;
        public bool Closed;
        public V2 C;
        public double R, H, Rot, W;
        public double Wf = 1;
        public bool Center = true;
        public string Text;
        public string Color, Layer;
        public List<double> B;

        /// <summary>
        /// Each bulge b gives an arc of angle θ = 4·atan(b) from its vertex to the next, replaced
        /// by k−1 interior points where k = max(2, ceil(|θ|/step)). For example, bulge 1 gives θ =
        /// π, a radius of half the chord and a centre on the chord midpoint; at the default 10°
        /// step, k = 18 adds 17 points.
        /// </summary>
        public List<V2> Flat(double step = Math.PI / 18)
        {
            // Without any nonzero bulge, the same Pts list is returned, not a copy.
            if (Pts == null || B == null || !B.Any(b => Math.Abs(b) > 1e-9)) return Pts;
            var o = new List<V2>();
            int n = Pts.Count;
            // An open polyline's last vertex has no outgoing segment, so its bulge is ignored;
            // missing bulge entries count as 0.
            int segs = Closed ? n : n - 1;
            for (int i = 0; i < n; i++)
            {
                o.Add(Pts[i]);
                double b = i < B.Count ? B[i] : 0;
                if (i >= segs || Math.Abs(b) < 1e-9) continue;
                V2 P = Pts[i], Q = Pts[(i + 1) % n];
                double d = (Q - P).Length;
                if (d < 1e-12) continue;
                // R is the signed radius and sg the signed distance from the chord midpoint to the
                // centre along the left normal; a negative bulge flips both and sweeps clockwise.
                double th = 4 * Math.Atan(b), R = d / (2 * Math.Sin(th / 2)), sg = R * Math.Cos(th / 2);
                V2 m = (P + Q) * 0.5;
                V2 perp = new V2(-(Q.Y - P.Y) / d, (Q.X - P.X) / d);
                V2 C = m + perp * sg;
                double a0 = Math.Atan2(P.Y - C.Y, P.X - C.X);
                double rr = Math.Abs(R);
                int k = Math.Max(2, (int)Math.Ceiling(Math.Abs(th) / step));
                // Endpoints are not repeated: Q is added by the next vertex's pass, or on a closed
                // shape it is the first point.
                for (int j = 1; j < k; j++)
                {
                    double a = a0 + th * j / k;
                    o.Add(C + new V2(rr * Math.Cos(a), rr * Math.Sin(a)));
                }
            }
            return o;
        }

        /// <summary>
        /// Returns a new primitive scaled by k about the origin and then shifted by d. Point lists
        /// and bulges are new lists, and rotation, Wf and bulge values are unchanged because they
        /// do not depend on scale.
        /// </summary>
        public TPrim Move(V2 d, double k = 1)
        {
            return new TPrim
            {
                Kind = Kind,
                Pts = Pts == null ? null : Pts.Select(p => p * k + d).ToList(),
                Holes = Holes == null ? null : Holes.Select(h => h.Select(p => p * k + d).ToList()).ToList(),
                Closed = Closed, C = C * k + d, R = R * k, H = H * k, Rot = Rot, W = W * k,
                Wf = Wf,
                Text = Text, Color = Color, Layer = Layer, Center = Center,
                B = B == null ? null : B.ToList()
            };
        }
    }

    /// <summary>Giao diện của MỘT biển trong hình chiếu.</summary>
    public sealed class SignLook
    {
        public string Inner;
        public bool Verified;
        public SignArt Art;

        public string Shape = "circle";
        public string Fill = "white", Border = "red", Symbol = "black", Bar = "none";
        /// <summary>Viền: tỷ lệ bề rộng trên Ø.</summary>
        public double BorderRatio = 0.08;
        public double Aspect = 0.7;
    }

    public sealed class TypicalItem
    {
        public string Code;
        public double Size;
        public int Count = 1;
    }

    public sealed class TypicalRequest
    {
        public bool Urban;
        public List<TypicalItem> Items = new List<TypicalItem>();
        public string Road = "ordinary";
        public string PostId = "";
        public bool Delineator = true;
        public bool Cone = true;
        public bool Table = true;
        public int PerRow = 4;
        public double TextH = 0.07;
    }

    public sealed class TypicalQty
    {
        public string Code;
        public string Name;
        public string Panel;
        public string Post;
        public int Count;
        public int Posts;
        public double PostLength;
        public double SteelKg;
        public double Concrete;
        public double Ballast;
        public double Excavation;
        public double SheetArea;
        public bool Verified;
    }
}
