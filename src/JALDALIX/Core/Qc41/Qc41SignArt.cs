using System;
using System.Collections.Generic;
using System.Linq;
using MIVELIA.Road;

namespace JALDALIX.Core.Qc41
{
    /// <summary>Places sign art (coordinates about the panel centre) into panel space.</summary>
    public static class Qc41SignArt
    {
        /// <summary>Art scaled by <paramref name="size"/> about its origin and moved to <paramref name="center"/>,
        /// on <paramref name="layer"/>; prims without their own colour take <paramref name="symbolColor"/>.
        /// Fill outlines with bulges are flattened, since fills are drawn from their points.</summary>
        public static List<TPrim> Prims(SignArt art, double size, V2 center, string symbolColor, string layer)
        {
            var o = new List<TPrim>();
            if (art?.Prims == null) return o;
            foreach (var p in art.Prims)
            {
                var q = p.Move(center, size);
                if (q.Kind == TpKind.Fill && q.B != null) { q.Pts = q.Flat(); q.B = null; }
                q.Color = string.IsNullOrEmpty(p.Color) ? symbolColor : p.Color;
                q.Layer = layer;
                o.Add(q);
            }
            return o;
        }

        /// <summary>Scale that fits the art, kept centred on its origin, inside the panel extent (width, height).</summary>
        public static double Fit(SignArt art, V2 panelExtent)
        {
            double hx = 0, hy = 0;
            void Add(V2 v, double r) { hx = Math.Max(hx, Math.Abs(v.X) + r); hy = Math.Max(hy, Math.Abs(v.Y) + r); }
            foreach (var p in art?.Prims ?? new List<TPrim>())
            {
                if (p.Pts != null) foreach (var v in p.Flat() ?? p.Pts) Add(v, 0);
                if (p.Holes != null) foreach (var h in p.Holes) foreach (var v in h) Add(v, 0);
                if (p.Pts == null) Add(p.C, p.Kind == TpKind.Text ? p.H / 2 : p.R);
            }
            double kx = hx > 1e-12 ? panelExtent.X / 2 / hx : double.PositiveInfinity;
            double ky = hy > 1e-12 ? panelExtent.Y / 2 / hy : double.PositiveInfinity;
            double k = Math.Min(kx, ky);
            // Art without extent keeps the partial-art convention: one unit = the panel width.
            return double.IsInfinity(k) ? panelExtent.X : k;
        }
    }
}
