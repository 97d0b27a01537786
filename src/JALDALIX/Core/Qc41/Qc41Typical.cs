/*
 * Turns catalog sign definitions into drawing primitives and quantities for typical sign detail
 * sheets. Look settles each sign's shape and colours: the group style or the built-in defaults
 * come first, then the sign's own overrides, then its sign art. Outline, Inset and Panel turn that
 * look into filled polygons, bars and labels, in metres, around a centre point. Assembly places
 * one panel on one or two posts with footing, dimensions and notes, and Quantity computes the
 * steel, concrete, ballast, excavation and sheet amounts. Sheet lays one Assembly block per
 * requested item, plus optional delineator and cone details, on a grid, then adds the quantity
 * table and numbered notes below, working downward from y = 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using MIVELIA.Road;

namespace JALDALIX.Core.Qc41
{
    // Hình vẽ mẫu biển & bản vẽ tổng hợp.
    public static class Qc41Typical
    {
        public const double SteelDensity = 7850; // kg/m3
        /// <summary>
        /// Formats numbers with a dot decimal separator whatever the machine culture, so texts such
        /// as "3.05" stay the same on every machine.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        // Diễn giải biển thành hình học & tô màu. Ưu tiên: định nghĩa biển (fill/border/symbol)
        // → kiểu theo nhóm (catalog.style[group]) → mặc định.
        public static SignLook Look(Qc41Catalog cat, SignDef def)
        {
            // A null catalog or null definition gives no style, so the group defaults below apply;
            // a null group then falls through to DefaultLook's last case.
            SignStyle st = cat?.Style(def?.Group);
            // Shape is lower-cased once here, so every later Shape comparison in this class is
            // against lower-case names; a missing shape draws as a circle.
            var l = new SignLook { Shape = (def?.Shape ?? "circle").ToLowerInvariant() };
            if (st != null)
            {
                l.Fill = st.Fill ?? l.Fill;
                l.Border = st.Border ?? l.Border;
                l.Symbol = st.Symbol ?? l.Symbol;
                // A style ratio of zero or less keeps whatever ratio SignLook starts with.
                l.BorderRatio = st.BorderRatio > 0 ? st.BorderRatio : l.BorderRatio;
                // When a style is present, a missing bar becomes "none", which the art step at the
                // end treats as an empty bar slot.
                l.Bar = st.Bar ?? "none";
                l.Verified = st.Verified;
            }
            else
            {
                DefaultLook(def?.Group, l);
            }

            // định nghĩa biển ghi đè (Rect 09-3 Phụ lục D: trắng/đen)
            if (def != null)
            {
                // Definition fields override only when they are non-empty, so a blank value in the
                // definition never erases the group colour.
                if (!string.IsNullOrEmpty(def.Fill)) l.Fill = def.Fill;
                if (!string.IsNullOrEmpty(def.Border)) l.Border = def.Border;
                if (!string.IsNullOrEmpty(def.Symbol)) l.Symbol = def.Symbol;
                if (!string.IsNullOrEmpty(def.Bar)) l.Bar = def.Bar;
                if (!string.IsNullOrEmpty(def.Inner)) l.Inner = def.Inner;
                if (def.Aspect > 0) l.Aspect = def.Aspect;
            }

            // Hình vẽ mẫu: signart.json soạn theo Phụ lục D QCVN 41:2024 – thay toàn bộ
            // biểu tượng/mũi tên một màu.
            if (l.Shape == "rect") l.Shape = "rectangle";
            // Art is looked up by sign code in the current art set; with no current set or no
            // entry, Art stays null and the panel is drawn from the generic shapes.
            l.Art = SignArtSet.Current?.Get(def?.Code);
            // A full-art rectangle takes its frame proportion from the art, unless the definition
            // gave its own aspect, which then wins.
            if (l.Art != null && l.Art.Full && l.Shape == "rectangle" && !(def?.Aspect > 0))
            {
                // Tỉ lệ khung lấy từ art — vd. S.7a/b/c đều 480×240 (Rect 09-8b).
                if (l.Art.Aspect > 0) l.Aspect = l.Art.Aspect;
            }
            // Partial art may supply the bar, but only when neither the style nor the definition
            // set one (null or "none", in any letter case).
            if (l.Art != null && !l.Art.Full && !string.IsNullOrEmpty(l.Art.Bar) &&
                string.Equals(l.Bar ?? "none", "none", StringComparison.OrdinalIgnoreCase))
                l.Bar = l.Art.Bar;
            return l;
        }

        /// <summary>
        /// Built-in colours per group, used only when the catalog has no style for that group; the
        /// match ignores case, so "w" and "W" both get a yellow panel with a red border 7% of size.
        /// </summary>
        static void DefaultLook(string group, SignLook l)
        {
            switch ((group ?? "").ToUpperInvariant())
            {
                case "W":  l.Fill = "yellow"; l.Border = "red"; l.BorderRatio = 0.07; break;
                case "DP": l.Fill = "white"; l.Border = "black"; l.BorderRatio = 0.015; l.Bar = "black"; break;
                case "R":  l.Fill = "blue"; l.Border = "white"; l.Symbol = "white"; l.BorderRatio = 0.02; break;
                case "I": case "IE":
                    l.Fill = "blue"; l.Border = "white"; l.Symbol = "white"; l.BorderRatio = 0.01; break;
                case "S":  l.Fill = "white"; l.Border = "black"; l.BorderRatio = 0.02; break;
                default:   l.Fill = "white"; l.Border = "red"; l.BorderRatio = 0.1; break;
            }
        }

        // ---------- hình học thảm/biển (đơn vị bản vẽ = mét) ----------
        public static V2 PanelExtent(SignLook l, double size) => l.Shape switch
        {
            "triangle" or "triangle-inverted" => new V2(size, size * Math.Sqrt(3) / 2),
            "diamond" => new V2(size * Math.Sqrt(2), size * Math.Sqrt(2)),
            "rectangle" => new V2(size, size * l.Aspect),
            _ => new V2(size, size),
        };

        /// <summary>
        /// Area of one panel face in m², with size meaning the diameter for circles, the side for
        /// triangles, squares and diamonds, the width across flats for octagons and the width for
        /// rectangles. Example: an octagon of size 0.7 gives 2 × 0.4142 × 0.49 ≈ 0.406 m².
        /// </summary>
        public static double PanelArea(SignLook l, double size) => l.Shape switch
        {
            "circle" => Math.PI * size * size / 4,
            "triangle" or "triangle-inverted" => Math.Sqrt(3) / 4 * size * size,
            "octagon" => 2 * (Math.Sqrt(2) - 1) * size * size,
            "square" or "diamond" => size * size,
            "rectangle" => size * size * l.Aspect,
            _ => size * size,
        };

        public static List<V2> Outline(SignLook l, double size)
        {
            // The extent is the bounding box. A triangle of side 0.7 is 0.7 wide and 0.7·√3/2 ≈
            // 0.606 high, a diamond of side 0.7 spans its diagonal of 0.99 each way, and a
            // rectangle is size wide by size·Aspect high.
            V2 e = PanelExtent(l, size);
            double W = e.X / 2, H = e.Y / 2;
            switch (l.Shape)
            {
                // A null outline is how Panel recognises a circle and draws discs instead of
                // polygons.
                case "circle": return null;
                // The explicit vertex lists here are centred on the origin and run
                // counterclockwise in a y-up frame, so Inset offsets each of them toward the same
                // side; the triangle has its base at −H and its apex at +H.
                case "triangle": return new List<V2> { new(-W, -H), new(W, -H), new(0, H) };
                case "triangle-inverted": return new List<V2> { new(0, -H), new(W, H), new(-W, H) };
                case "diamond": return new List<V2> { new(0, -H), new(W, 0), new(0, H), new(-W, 0) };
                case "octagon":
                    // This circumradius puts the flats at size/2 from the centre. Starting at
                    // −3π/8 and stepping π/4 gives eight vertex angles at odd multiples of π/8,
                    // which places the flats on the axes.
                    double r = size / 2 / Math.Cos(Math.PI / 8);
                    return Enumerable.Range(0, 8).Select(k => V2.Polar(-Math.PI * 3 / 8 + k * Math.PI / 4, r)).ToList();
                default: return new List<V2> { new(-W, -H), new(W, -H), new(W, H), new(-W, H) };
            }
        }

        // Inset đa giác: giao đường hai cạnh dịch vào trong d.
        public static List<V2> Inset(IList<V2> poly, double d)
        {
            // Each inset vertex is where the previous edge and the next edge meet after both are
            // shifted by d along their Perp direction. Every edge therefore moves by exactly d and
            // the corner angles are kept; the side of the shift follows Perp and the polygon's
            // winding.
            int n = poly.Count;
            var res = new List<V2>(n);
            for (int i = 0; i < n; i++)
            {
                V2 prev = poly[(i - 1 + n) % n], cur = poly[i], next = poly[(i + 1) % n];
                V2 d0 = (cur - prev).Unit, d1 = (next - cur).Unit;
                V2 p0 = prev + d0.Perp * d, p1 = cur + d1.Perp * d;
                // The new vertex is p0 + d0·a, so a is the distance along the unit direction d0 to
                // the crossing. When the two edges are parallel there is no crossing, and the
                // vertex is simply shifted by d.
                if (Geo.LineLine(p0, d0, p1, d1, out double a, out _))
                    res.Add(p0 + d0 * a);
                else
                    res.Add(cur + d0.Perp * d);
            }
            return res;
        }

        public static V2 TextCenter(SignLook l, double size)
        {
            V2 e = PanelExtent(l, size);
            // Labels on triangles sit at the triangle's centroid, one third of the height from the
            // base. For size 0.7 the height is 0.606, so the centre is 0.101 below the box centre,
            // or 0.101 above it for the inverted triangle.
            if (l.Shape == "triangle") return new V2(0, -e.Y / 6);
            if (l.Shape == "triangle-inverted") return new V2(0, e.Y / 6);
            return new V2(0, 0);
        }

        // Primitive của tấm biển tại tâm c (đơn vị bản vẽ = mét).
        public static List<TPrim> Panel(SignLook l, double size, V2 c, string label, string layer = "panel")
        {
            // Primitives are added in draw order: border colour, fill colour, outline, then symbol
            // or inner ring, bars and finally the label. When the list is drawn in order, each
            // later fill lies over the earlier ones.
            var o = new List<TPrim>();
            // Full art with primitives replaces the whole panel: border, bars and label are not
            // drawn, and the art is fitted to the panel's bounding box.
            if (l.Art != null && l.Art.Full && l.Art.Prims != null && l.Art.Prims.Count > 0)
                return Qc41SignArt.Prims(l.Art, Qc41SignArt.Fit(l.Art, PanelExtent(l, size)), c,
                    l.Symbol, layer);
            // The border width has a floor of 0.4% of size, so a zero ratio still shows an edge.
            // Example: size 0.7 with ratio 0.1 gives 0.07; ratio 0 gives 0.0028.
            double bw = Math.Max(size * l.BorderRatio, size * 0.004);
            var outline = Outline(l, size);
            // r is the radius inside the border. For polygons it is replaced below by the inradius
            // of the inset polygon. It sets the length of every bar and the size of the inner
            // ring.
            double r = size / 2 - bw;
            List<V2> inner = null;
            if (outline == null)
            {
                // The circle is a full border-coloured disc with a smaller fill-coloured disc over
                // it, which leaves a ring of width bw.
                o.Add(new TPrim { Kind = TpKind.Fill, C = c, R = size / 2, Color = l.Border, Layer = layer });
                o.Add(new TPrim { Kind = TpKind.Fill, C = c, R = r, Color = l.Fill, Layer = layer });
                o.Add(new TPrim { Kind = TpKind.Circle, C = c, R = size / 2, Layer = layer + "-outline" });
            }
            else
            {
                inner = Inset(outline, bw);
                o.Add(new TPrim { Kind = TpKind.Fill, Pts = outline.Select(p => p + c).ToList(), Color = l.Border, Layer = layer });
                o.Add(new TPrim { Kind = TpKind.Fill, Pts = inner.Select(p => p + c).ToList(), Color = l.Fill, Layer = layer });
                o.Add(new TPrim { Kind = TpKind.Poly, Pts = outline.Select(p => p + c).ToList(), Closed = true, Layer = layer + "-outline" });
                // Example: a square of size 0.7 with ratio 0.02 has bw 0.014, so r = 0.35 − 0.014
                // = 0.336.
                r = InRadius(inner);
            }

            // Biển có art → biểu tượng lấy từ art,
            // không vẽ ký hiệu tổng quát. Không có art → ký hiệu một màu.
            bool artSym = l.Art != null && l.Art.Prims != null && l.Art.Prims.Count > 0;
            // Partial art is scaled to the panel width and drawn over the generic border and fill,
            // in the symbol colour.
            if (artSym)
                o.AddRange(Qc41SignArt.Prims(l.Art, PanelExtent(l, size).X, c, l.Symbol, layer));

            // vòng trong (vàng 14-5 W.244c, xanh 09-3 R.303b/R.306)
            if (!artSym && !string.IsNullOrEmpty(l.Inner))
            {
                var basePoly = inner ?? outline;      // không có chỉ viền vẫn vẽ được
                if (basePoly != null)
                {
                    // The ring is the base polygon shrunk to 55% about its vertex average; a
                    // circle gets a disc of radius 0.55·r instead.
                    V2 tc = Centroid(basePoly);
                    o.Add(new TPrim
                    {
                        Kind = TpKind.Fill,
                        Pts = basePoly.Select(p => tc + (p - tc) * 0.55 + c).ToList(),
                        Color = l.Inner,
                        Layer = layer,
                    });
                }
                else o.Add(new TPrim { Kind = TpKind.Fill, C = c, R = r * 0.55, Color = l.Inner, Layer = layer });
            }

            V2 mc = c + TextCenter(l, size);
            // Bar names match in any case, and unknown names draw no bar. Bars are centred on the
            // label centre, so on triangles they sit on the centroid.
            switch ((l.Bar ?? "none").ToLowerInvariant())
            {
                case "red":                    // Cấm – thanh chéo đỏ 09-3 R.121
                    // A half-length of r makes the stripe span the inner disc at 135°, with a
                    // width of 8% of size.
                    o.Add(Bar(mc, r, Math.PI * 3 / 4, size * 0.08, "red", layer));
                    break;
                case "x-red":                  // 09-3 R.122/R.123: gạch chéo đỏ
                    o.Add(Bar(mc, r, Math.PI * 3 / 4, size * 0.08, "red", layer));
                    o.Add(Bar(mc, r, Math.PI / 4, size * 0.08, "red", layer));
                    break;
                case "h-white":                // thanh trắng ngang
                    double hw = r * 0.8, h = size * 0.10;
                    o.Add(new TPrim { Kind = TpKind.Fill, Pts = Rect(mc, hw, h), Color = "white", Layer = layer });
                    break;
                case "black":                  // 5 vạch đen chéo
                    for (int k = -2; k <= 2; k++)
                        o.Add(Bar(mc + V2.Polar(Math.PI * 3 / 4, k * size * 0.045), Math.Sqrt(Math.Max(0, r * r - Math.Pow(k * size * 0.045, 2))) * (outline == null ? 1 : 0.8), Math.PI / 4, size * 0.012, "black", layer));
                    break;
            }

            // ký hiệu một màu vẽ từ art → bỏ chữ tổng quát (đã có ký hiệu thật)
            if (!artSym && !string.IsNullOrEmpty(label))
            {
                // Example on a 0.7 panel: "R.123" (5 characters) gets text 0.119 high, while
                // "W.201a" (6 characters) gets 0.091.
                double th = size * (label.Length > 5 ? 0.13 : 0.17);   // mã dài thì chữ nhỏ hơn
                if (l.Shape == "triangle" || l.Shape == "triangle-inverted") th *= 0.8;
                // On a white horizontal bar the label takes the panel fill colour, so it stands
                // out against the bar.
                string col = string.Equals(l.Bar, "h-white", StringComparison.OrdinalIgnoreCase)
                    ? l.Fill : l.Symbol;
                o.Add(new TPrim { Kind = TpKind.Text, C = mc, H = th, Text = label, Color = col, Layer = layer });
            }
            return o;
        }

        // Thanh ngang/chéo: hình chữ nhật quay quanh c.
        static TPrim Bar(V2 c, double half, double ang, double w, string color, string layer)
        {
            // u is the unit direction of the stripe and n is half its width across it. The four
            // corners trace both long sides, giving a rectangle 2·half long and w wide, centred on
            // c.
            V2 u = V2.Polar(ang, 1), n = u.Perp * (w / 2);
            V2 a = c - u * half, b = c + u * half;
            return new TPrim { Kind = TpKind.Fill, Pts = new List<V2> { a - n, b - n, b + n, a + n }, Color = color, Layer = layer };
        }

        // Chữ nhật hiệu lực trong biển vuông: tâm c, nửa rộng ngang hw, cao h.
        static List<V2> Rect(V2 c, double hw, double h) => new()
        {
            c + new V2(-hw, -h / 2), c + new V2(hw, -h / 2), c + new V2(hw, h / 2), c + new V2(-hw, h / 2),
        };

        // Hình chữ nhật chỉnh dòng (ký hiệu vẽ bằng đa giác).
        static List<V2> Box(double x0, double y0, double x1, double y1) => new()
        {
            new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1),
        };

        /// <summary>
        /// This is the average of the vertices, not the area centroid; for the regular and
        /// symmetric outlines drawn here the two coincide.
        /// </summary>
        static V2 Centroid(IList<V2> p) => new(p.Average(q => q.X), p.Average(q => q.Y));

        // bán kính vòng trong lớn nhất của đa giác lồi (gần đúng = khoảng cách tới cạnh)
        static double InRadius(IList<V2> p)
        {
            // Returns the smallest distance from the vertex average to any edge line, using the
            // cross product with the unit edge direction; a 0.7 × 0.35 rectangle gives 0.175.
            V2 c = Centroid(p);
            double r = double.MaxValue;
            for (int i = 0; i < p.Count; i++)
            {
                V2 a = p[i], d = (p[(i + 1) % p.Count] - a).Unit;
                r = Math.Min(r, Math.Abs((c - a).Cross(d)));
            }
            return r;
        }

        // ------------------------------------------------------------------
        // Bản vẽ mẫu cọc: chi tiết cột (biển + cột + band + móng)
        // ------------------------------------------------------------------

        public static PostDef ChoosePost(Qc41Catalog cat, string postId, double panelWidth)
        {
            // A catalog without a typical rule uses an empty TypicalRule, so the lookups below
            // still run.
            TypicalRule rule = cat.Typical ?? new TypicalRule();
            PostDef p = string.IsNullOrEmpty(postId) ? null : rule.Post(postId);
            // An explicit id that is not found falls through to the width rule. Panels at least
            // TwoPostWidth wide (with a 1e-9 tolerance against rounding) get the rule's double
            // post or the first post with two or more posts; if neither exists, the single-post
            // search below runs.
            if (p == null) p = panelWidth >= rule.TwoPostWidth - 1e-9
                ? (rule.Post(rule.Double) ?? rule.Posts.FirstOrDefault(x => x.Posts >= 2)) : null;
            // The built-in post is the last resort, so the result is never null.
            if (p == null) p = rule.Post(rule.Single) ?? rule.Posts.FirstOrDefault(x => x.Posts <= 1);
            return p ?? DefaultPost();
        }

        /// <summary>
        /// Built-in post in metres: a Φ80 tube 2.5 mm thick, embedded 0.45, with its top 0.1 below
        /// the panel top (negative Top) and red-white bands 0.25 long, on a 0.6 × 0.6 × 0.5 footing
        /// over 0.1 of ballast.
        /// </summary>
        public static PostDef DefaultPost() => new PostDef
        {
            Id = "single", Name = "Cột 1 trụ Φ80", Posts = 1, Material = "Ống thép mạ kẽm Φ80",
            Diameter = 0.080, Thickness = 0.0025, Embed = 0.450, Top = -0.100, Band = 0.250,
            Footing = new FootingDef { Width = 0.6, Length = 0.6, Depth = 0.5, Ballast = 0.1, Concrete = "BTXM B10" },
        };

        public static double ClearHeight(Qc41Catalog cat, PostDef p, bool urban)
        {
            // The post's own clear height wins; otherwise the catalog's urban or rural value is
            // used, and 2.0 m when that is zero or less. cat.SignPlacement must exist whenever the
            // post gives no clear height.
            if (p.ClearHeight > 0) return p.ClearHeight;
            double h = urban ? cat.SignPlacement.HeightUrban : cat.SignPlacement.HeightRural;
            return h > 0 ? h : 2.0;
        }

        /// <summary>
        /// Single posts have no spacing. Two posts use their own spacing, or else the larger of
        /// footing width + 0.2 (leaving 0.2 between footings) and 60% of the panel width. Example:
        /// a 0.6 footing under a 1.2 panel gives max(0.8, 0.72) = 0.8.
        /// </summary>
        public static double Spacing(PostDef p, double panelWidth)
            => p.Posts >= 2 ? (p.Spacing > 0 ? p.Spacing : Math.Max((p.Footing ?? new FootingDef()).Width + 0.2, 0.6 * panelWidth)) : 0;

        public static TypicalQty Quantity(Qc41Catalog cat, SignDef def, SignLook l, double size, PostDef p, bool urban)
        {
            V2 ext = PanelExtent(l, size);
            double h = ClearHeight(cat, p, urban);
            // The length of one post runs from its buried foot to its top: embed + clear height +
            // panel height + Top. Example with the built-in post, a clear height of 2.0 and a 0.7
            // circle: 0.45 + 2.0 + 0.7 − 0.1 = 3.05 m.
            double len = p.Embed + h + ext.Y + p.Top;
            int n = Math.Max(1, p.Posts);
            double th = p.Thickness > 0 ? p.Thickness : 0.0025;
            // Steel mass per metre of tube, from its mean diameter times wall thickness: π ×
            // 0.0775 × 0.0025 × 7850 ≈ 4.78 kg/m for Φ80×2.5, so a 3.05 m post weighs about 14.6
            // kg.
            double steel = Math.PI * (p.Diameter - th) * th * SteelDensity;
            var fd = p.Footing ?? new FootingDef();
            // The post volume is subtracted from the concrete only over the depth where post and
            // footing overlap.
            double d = Math.Min(p.Embed, fd.Depth);
            // Steel, concrete, ballast and excavation are per set of posts (times n); PostLength
            // is per post and SheetArea is per panel, and the table applies Count later. With the
            // built-in footing: concrete 0.18 − 0.00503 × 0.45 ≈ 0.178 m³, ballast 0.036 m³,
            // excavation 0.6 × 0.6 × 0.6 = 0.216 m³. The result is verified only when both post
            // and look are verified.
            return new TypicalQty
            {
                Code = def?.Code, Name = def?.Name, Posts = n, PostLength = len,
                Panel = PanelText(l, size), Post = p.Name ?? p.Id,
                SteelKg = steel * len * n,
                Concrete = Math.Max(0, fd.Width * fd.Length * fd.Depth - Math.PI * p.Diameter * p.Diameter / 4 * d) * n,
                Ballast = fd.Width * fd.Length * fd.Ballast * n,
                Excavation = fd.Width * fd.Length * (fd.Depth + fd.Ballast) * n,
                SheetArea = PanelArea(l, size),
                Verified = p.Verified && l.Verified,
            };
        }

        public static string PanelText(SignLook l, double size)
        {
            // Converts metres to whole millimetres. Examples: a 0.7 circle reads "D700"; a 0.9
            // rectangle with Aspect 0.5 reads "900×450".
            string mm(double v) => Math.Round(v * 1000).ToString("0", IC);
            return l.Shape switch
            {
                "circle" => "D" + mm(size),
                "triangle" or "triangle-inverted" => "A" + mm(size),
                "octagon" => "Bát giác " + mm(size),
                "diamond" => "Thoi " + mm(size) + "×" + mm(size),
                "rectangle" => mm(size) + "×" + mm(size * l.Aspect),
                _ => mm(size) + "×" + mm(size),
            };
        }

        // Chi tiết HẠ–LẮP: tấm biển + cột + band đỏ-trắng + móng BTXM + đệm đá dăm.
        // Hai móng dời ±spacing/2.
        public static List<TPrim> Assembly(Qc41Catalog cat, SignDef def, double size, PostDef p, bool urban,
            double th, out double[] box, out TypicalQty qty)
        {
            // The drawing frame has x = 0 on the panel centre line and y = 0 at ground level, with
            // y up, in metres. The same look and panel width feed the quantity, the post spacing
            // and the drawing, so the sheet's dimensions agree with its table.
            SignLook l = Look(cat, def);
            V2 ext = PanelExtent(l, size);
            qty = Quantity(cat, def, l, size, p, urban);
            var o = new List<TPrim>();
            double high = ClearHeight(cat, p, urban);            // mép dưới → mặt đường
            double yTop = high + ext.Y + p.Top;                  // đỉnh cột
            var fd = p.Footing ?? new FootingDef();
            int n = Math.Max(1, p.Posts);
            double sp = Spacing(p, ext.X);
            // One post on the centre line, otherwise two at ±spacing/2.
            double[] cx = n == 1 ? new[] { 0.0 } : new[] { -sp / 2, sp / 2 };
            double pr = p.Diameter / 2;

            foreach (double x in cx)
            {
                // móng + đệm + đá dăm cữ
                o.Add(new TPrim { Kind = TpKind.Poly, Pts = Box(x - fd.Width / 2, -fd.Depth, x + fd.Width / 2, 0), Closed = true, Layer = "concrete" });
                // The ballast is drawn under the footing and 0.05 wider on each side.
                if (fd.Ballast > 0)
                    o.Add(new TPrim { Kind = TpKind.Poly, Pts = Box(x - fd.Width / 2 - 0.05, -fd.Depth - fd.Ballast, x + fd.Width / 2 + 0.05, -fd.Depth), Closed = true, Layer = "hidden" });
                // chôn trong đất (ngầm)
                o.Add(new TPrim { Kind = TpKind.Poly, Pts = Box(x - pr, -p.Embed, x + pr, 0), Closed = true, Layer = "hidden" });
                // cột thép + band đỏ-trắng
                o.Add(new TPrim { Kind = TpKind.Poly, Pts = Box(x - pr, 0, x + pr, yTop), Closed = true, Layer = "post" });
                if (p.Band > 0)
                {
                    // Red bands start at the panel's lower edge and step down: Band of red, then a
                    // gap of Band. The last band is cut off at ground level. Example: clear height
                    // 2.0 with Band 0.25 gives red at 1.75–2.0, 1.25–1.5, 0.75–1.0 and 0.25–0.5.
                    double yy = high;
                    while (yy > 1e-6)
                    {
                        double y0 = Math.Max(0, yy - p.Band);
                        // Skips slivers thinner than 1e-6 that floating-point rounding can leave
                        // at ground level.
                        if (yy - y0 > 1e-6)
                            o.Add(new TPrim { Kind = TpKind.Fill, Pts = Box(x - pr, y0, x + pr, yy), Color = "red", Layer = "post" });
                        yy -= 2 * p.Band;
                    }
                }
            }
            // liên kết tấm – cột (kẹp U, chưa duyệt)
            foreach (double f in new[] { 0.25, 0.75 })
            {
                // Clamp plates sit at one quarter and three quarters of the panel height and are
                // 0.04 high. With two posts their half-width covers both posts; otherwise it is
                // the larger of the post width and min(35% of panel width, 0.3). Example: a single
                // Φ80 post under a 0.7 panel gives max(0.08, 0.245) = 0.245.
                double yk = high + ext.Y * f, bw = Math.Max(sp / 2 + pr * 2, Math.Min(ext.X * 0.35, 0.3));
                o.Add(new TPrim { Kind = TpKind.Poly, Pts = Box(-bw, yk - 0.02, bw, yk + 0.02), Closed = true, Layer = "hidden" });
            }

            // tấm biển
            V2 mid = new(0, high + ext.Y / 2);
            // A missing definition labels the panel "?".
            o.AddRange(Panel(l, size, mid, def?.Code ?? "?", "panel"));

            // The ground line reaches 0.5 beyond whichever is wider, the panel or the outer
            // footing.
            double xR = Math.Max(ext.X / 2, cx.Last() + fd.Width / 2) + 0.5;
            // mặt đất
            o.Add(new TPrim { Kind = TpKind.Poly, Pts = new List<V2> { new(-xR, 0), new(xR, 0) }, Layer = "ground" });
            // Hatch ticks are spaced 0.15 apart, each 0.1 long at 45° below ground. A tick is left
            // out when either of its ends falls within 0.02 of a footing, so the footing outlines
            // stay clear.
            for (double xg = -xR; xg < xR - 0.05; xg += 0.15)
                if (cx.All(c => Math.Abs(xg - c) > fd.Width / 2 + 0.02 && Math.Abs(xg + 0.1 - c) > fd.Width / 2 + 0.02))
                    o.Add(new TPrim { Kind = TpKind.Poly, Pts = new List<V2> { new(xg, 0), new(xg + 0.1, -0.1) }, Layer = "ground" });

            // ---- kích thước ----
            double xd = -Math.Max(ext.X / 2, cx.Last() + fd.Width / 2) - 0.25;
            // The lowest drawn point, the bottom of the ballast; the dimensions under the footing
            // are placed relative to it.
            double yBot = -fd.Depth - fd.Ballast;
            // Dimensions on the left at xd are measured at the first post: clear height, panel
            // height, footing depth and ballast depth. The footing width and post spacing go
            // below, and the panel width goes above.
            o.Add(Dim(new V2(cx[0], 0), new V2(cx[0], high), new V2(xd, 0), th));           // H xuất phát
            o.Add(Dim(new V2(0, high), new V2(0, high + ext.Y), new V2(xd, 0), th));        // tấm
            o.Add(Dim(new V2(cx[0] - fd.Width / 2, -fd.Depth), new V2(cx[0] - fd.Width / 2, 0), new V2(xd, 0), th)); // móng
            if (fd.Ballast > 0)
                o.Add(Dim(new V2(cx[0] - fd.Width / 2, yBot), new V2(cx[0] - fd.Width / 2, -fd.Depth), new V2(xd, 0), th));
            o.Add(Dim(new V2(cx[0] - fd.Width / 2, -fd.Depth), new V2(cx[0] + fd.Width / 2, -fd.Depth), new V2(0, yBot - 0.25), th));
            o.Add(Dim(new V2(-ext.X / 2, high + ext.Y), new V2(ext.X / 2, high + ext.Y), new V2(0, high + ext.Y + 0.2), th));
            if (n > 1) o.Add(Dim(new V2(cx[0], -fd.Depth), new V2(cx[1], -fd.Depth), new V2(0, yBot - 0.45), th));

            double xs = Math.Max(ext.X / 2, cx.Last() + fd.Width / 2) + 0.25;
            // The embedment is dimensioned on the right side of the last post.
            o.Add(Dim(new V2(cx.Last() + pr, -p.Embed), new V2(cx.Last() + pr, 0), new V2(xs, 0), th)); // chôn ngầm

            // The notes column starts 0.25 to the right of the embedment dimension; each note is
            // placed at the height of the part it describes.
            double xt = xs + 0.25, y = high + ext.Y * 0.5;
            var texts = new List<Tuple<double, string>>
            {
                Tuple.Create(y, $"Tấm biển {PanelText(l, size)} – tôn mạ kẽm, màng phản quang"),
                Tuple.Create(high * 0.6, $"{p.Material ?? "Ống thép"}{(n > 1 ? " (2 trụ)" : "")}, L={Fmt(qty.PostLength * 1000, 0)}"),
                Tuple.Create(high * 0.3, $"Sơn đỏ – trắng xen kẽ {Fmt(p.Band * 1000, 0)}"),
                Tuple.Create(-fd.Depth * 0.5, $"Móng {fd.Concrete ?? "BT"} {Fmt(fd.Width * 1000, 0)}×{Fmt(fd.Length * 1000, 0)}×{Fmt(fd.Depth * 1000, 0)}"),
            };
            if (fd.Ballast > 0) texts.Add(Tuple.Create(-fd.Depth - fd.Ballast / 2 - th, $"Đệm đá dăm dày {Fmt(fd.Ballast * 1000, 0)}"));
            if (!string.IsNullOrEmpty(p.Connection)) texts.Add(Tuple.Create(high + ext.Y * 0.25 - th * 1.5, $"Liên kết: {p.Connection}"));
            foreach (var t in texts)
                o.Add(new TPrim { Kind = TpKind.Text, C = new V2(xt, t.Item1), H = th * 0.8, Text = t.Item2, Center = false, Layer = "text" });

            // Estimates the text width as longest note × text height (0.8·th) × 0.6 per character.
            // Example: 60 characters at th 0.07 give about 2.02.
            double tx = texts.Max(t => t.Item2.Length) * th * 0.8 * 0.6;
            // box holds {xmin, ymin, xmax, ymax} for the block, including room for dimension text;
            // Sheet sizes its grid cells from it.
            box = new[] { xd - th * 2.5, yBot - 0.45 - th * 2, xt + tx, high + ext.Y + 0.2 + th * 2 };
            return o;
        }

        /// <summary>
        /// at gives the position of the dimension line: the calls here pass the offset x for
        /// vertical dimensions and the offset y for horizontal ones. The text height is 0.8·th, the
        /// same as the notes.
        /// </summary>
        static TPrim Dim(V2 a, V2 b, V2 at, double th) => new TPrim
        {
            Kind = TpKind.Dim, Pts = new List<V2> { a, b }, C = at, H = th * 0.8, Layer = "dim",
        };

        /// <summary>
        /// Fixed decimals in invariant culture: Fmt(450, 0) gives "450" and Fmt(3.05, 2) gives
        /// "3.05".
        /// </summary>
        public static string Fmt(double v, int dec) => v.ToString(dec == 0 ? "0" : "0." + new string('0', dec), IC);

        // Chi tiết coc tieu (W.211..W.213) – net cat ngang qua truc cot, quy uoc ban ve.
        public static List<TPrim> DelineatorDetail(DelineatorPostDef d, double th, out double[] box)
        {
            // Draws the elevation and cross-section of a square delineator post, with y = 0 at
            // ground level. The body is white with a red top band RedTop long, and the yellow
            // reflector sits 0.03 below that band. The section is drawn to the right at x = 0.9,
            // and box uses a fixed right edge of 1.3.
            var o = new List<TPrim>();
            double pr = d.Section / 2;
            // chon gia (mat cat)
            o.Add(new TPrim { Kind = TpKind.Poly, Pts = Box(-pr, -d.Embed, pr, 0), Closed = true, Layer = "hidden" });
            // than cot: trang, dai do o dinh
            o.Add(new TPrim { Kind = TpKind.Fill, Pts = Box(-pr, 0, pr, d.Height), Color = "white", Layer = "post" });
            // The red fill comes after the white body, so it covers the body's top.
            o.Add(new TPrim { Kind = TpKind.Fill, Pts = Box(-pr, d.Height - d.RedTop, pr, d.Height), Color = "red", Layer = "post" });
            // mieng phan quang vang
            if (d.ReflectorHeight > 0)
            {
                // Example: Height 1.2, RedTop 0.1 and ReflectorHeight 0.18 put the reflector from
                // 0.89 to 1.07.
                double ry1 = d.Height - d.RedTop - 0.03, ry0 = ry1 - d.ReflectorHeight;
                o.Add(new TPrim { Kind = TpKind.Fill, Pts = Box(-d.ReflectorWidth / 2, ry0, d.ReflectorWidth / 2, ry1), Color = "yellow", Layer = "post" });
            }
            // The outline is added after the fills so the fills do not cover the edge.
            o.Add(new TPrim { Kind = TpKind.Poly, Pts = Box(-pr, 0, pr, d.Height), Closed = true, Layer = "post" });
            o.Add(new TPrim { Kind = TpKind.Poly, Pts = new List<V2> { new(-0.6, 0), new(0.6, 0) }, Layer = "ground" });
            // kich thuoc
            o.Add(Dim(new V2(-pr, 0), new V2(-pr, d.Height), new V2(-pr - 0.25, 0), th));
            o.Add(Dim(new V2(-pr, -d.Embed), new V2(-pr, 0), new V2(-pr - 0.25, 0), th));
            o.Add(Dim(new V2(-pr, d.Height), new V2(pr, d.Height), new V2(0, d.Height + 0.15), th));
            o.Add(Dim(new V2(pr, d.Height - d.RedTop), new V2(pr, d.Height), new V2(pr + 0.2, 0), th));
            // mat cat ngang
            var c = new V2(0.9, d.Height * 0.5);
            o.Add(new TPrim { Kind = TpKind.Poly, Pts = Box(c.X - pr, c.Y - pr, c.X + pr, c.Y + pr), Closed = true, Layer = "post" });
            o.Add(new TPrim { Kind = TpKind.Text, C = c + new V2(0, -pr - th * 1.2), H = th * 0.8,
                Text = $"Mặt cắt {Fmt(d.Section * 1000, 0)}×{Fmt(d.Section * 1000, 0)}", Layer = "text" });
            // ghi chu
            double x0 = pr + 0.5;
            o.Add(new TPrim { Kind = TpKind.Text, C = new V2(-0.6, -d.Embed - th * 2.2), H = th * 0.8, Text = d.Material ?? "", Center = false, Layer = "text" });
            o.Add(new TPrim { Kind = TpKind.Text, C = new V2(x0, d.Height - d.RedTop / 2), H = th * 0.7, Text = "Sơn đỏ", Center = false, Layer = "text" });
            // box holds {xmin, ymin, xmax, ymax}: the left edge leaves room for the dimension text
            // and the bottom for the material note.
            box = new[] { -pr - 0.25 - th * 2.5, -d.Embed - th * 3.5, 1.3, d.Height + 0.15 + th * 2 };
            return o;
        }

        // Chop non (W.214) – mat cat doc.
        public static List<TPrim> ConeDetail(ConeDef c, double th, out double[] box)
        {
            // Draws a vertical section of a cone: a black base plate 0.03 thick and Base wide, an
            // orange trapezoid from Bottom width at the plate to Top width at Height, and two
            // white bands centred at 72% and 42% of Height.
            var o = new List<TPrim>();
            double b = c.Base / 2, b0 = c.Bottom / 2, t0 = c.Top / 2, plate = 0.03;
            // At gives the body edge at height y by linear interpolation between the plate and
            // Height; the 1e-6 floor keeps the division defined when Height equals the plate
            // thickness. Example: Height 0.7, Bottom 0.3, Top 0.05 and y 0.504 give t ≈ 0.707 and
            // a half-width of about 0.062.
            V2 At(double y) { double t = (y - plate) / Math.Max(1e-6, c.Height - plate); return new V2(b0 + (t0 - b0) * t, y); }
            void Band(double y0, double y1)
            {
                var a = At(y0); var d = At(y1);
                // Each band traces the body sides between y0 and y1, so it follows the taper.
                o.Add(new TPrim { Kind = TpKind.Fill, Pts = new List<V2> { new(-a.X, y0), new(a.X, y0), new(d.X, y1), new(-d.X, y1) }, Color = "white", Layer = "post" });
            }
            o.Add(new TPrim { Kind = TpKind.Fill, Pts = Box(-b, 0, b, plate), Color = "black", Layer = "post" });   // dia den
            var body = new List<V2> { new(-b0, plate), new(b0, plate), new(t0, c.Height), new(-t0, c.Height) };
            o.Add(new TPrim { Kind = TpKind.Fill, Pts = body, Color = "orange", Layer = "post" });
            double yt = c.Height * 0.72, yb = c.Height * 0.42;
            if (c.BandTop > 0) Band(yt - c.BandTop / 2, yt + c.BandTop / 2);
            if (c.BandBottom > 0) Band(yb - c.BandBottom / 2, yb + c.BandBottom / 2);
            o.Add(new TPrim { Kind = TpKind.Poly, Pts = body, Closed = true, Layer = "post" });
            o.Add(new TPrim { Kind = TpKind.Poly, Pts = new List<V2> { new(-0.5, 0), new(0.5, 0) }, Layer = "ground" });
            // kich thuoc
            o.Add(Dim(new V2(-b, 0), new V2(-b, c.Height), new V2(-b - 0.2, 0), th));
            o.Add(Dim(new V2(-b, 0), new V2(b, 0), new V2(0, -0.2), th));
            o.Add(Dim(new V2(-t0, c.Height), new V2(t0, c.Height), new V2(0, c.Height + 0.12), th));
            o.Add(new TPrim { Kind = TpKind.Text, C = new V2(b + 0.1, yt), H = th * 0.7, Text = "Dải phản quang trắng", Center = false, Layer = "text" });
            // The right edge allows about 12 characters of the 0.7·th note text.
            box = new[] { -b - 0.2 - th * 2.5, -0.2 - th * 2, b + 0.1 + th * 0.7 * 12, c.Height + 0.12 + th * 2 };
            return o;
        }

        // ------------------------------------------------------------------
        // Bản vẽ tổng hợp khối lượng
        // ------------------------------------------------------------------
        public static List<TypicalItem> FromObjects(IEnumerable<Qc41Object> objs)
            => (from o in objs
                where o.Kind == Qc41Kind.Sign && !string.IsNullOrEmpty(o.Code)
                group o by o.Code.ToUpperInvariant() + "|" + Math.Round(o.Size, 3).ToString(IC) into g
                let f = g.First()
                select new TypicalItem { Code = f.Code, Size = f.Size, Count = g.Count() })
               .OrderBy(i => GroupOrder(i.Code)).ThenBy(i => i.Code, StringComparer.OrdinalIgnoreCase)
               .ThenBy(i => i.Size).ToList();

        /// <summary>
        /// Sort key for FromObjects, taken from the code prefix before the first dot: P, DP, W, R,
        /// I/IE, S, with unknown prefixes last. FromObjects merges signs whose codes match ignoring
        /// case and whose sizes match to three decimals (0.7 and 0.7004 count together), keeping
        /// the first object's code and size.
        /// </summary>
        static int GroupOrder(string code) => (code ?? "").Split('.')[0].ToUpperInvariant() switch
        {
            "P" => 0, "DP" => 1, "W" => 2, "R" => 3, "I" or "IE" => 4, "S" => 5, _ => 9,
        };

        public static TypicalSheet Sheet(Qc41Catalog cat, TypicalRequest req)
        {
            var sh = new TypicalSheet();
            // Text height defaults to 0.07 m when the request gives none.
            double th = req.TextH > 0 ? req.TextH : 0.07;

            // dựng từng khối
            var blocks = new List<Tuple<string, List<TPrim>, double[]>>();
            foreach (var it in req.Items)
            {
                // Codes missing from the catalog still get a block, drawn as a generic circle with
                // a placeholder name.
                SignDef def = cat.Sign(it.Code) ?? new SignDef { Code = it.Code, Name = "(chưa có trong catalog)", Group = "", Shape = "circle" };
                SignLook l = Look(cat, def);
                // The item's size wins; otherwise the catalog size for this shape and road type is
                // used.
                double size = it.Size > 0 ? it.Size : cat.SignSizeFor(l.Shape, req.Road);
                V2 ext = PanelExtent(l, size);
                // Post choice uses the panel's bounding width, so wide rectangles and diamonds can
                // move to two posts.
                PostDef p = ChoosePost(cat, req.PostId, ext.X);
                var prims = Assembly(cat, def, size, p, req.Urban, th, out double[] box, out TypicalQty q);
                // Count is at least 1, so zero or negative item counts still give one set in the
                // table.
                q.Count = Math.Max(1, it.Count);
                sh.Rows.Add(q);
                blocks.Add(Tuple.Create($"BIỂN {def.Code} – {def.Name} ({q.Panel})", prims, box));
            }
            // coc tieu + chop non (cat.Typical) – ban ve D.1.2.4 QC41
            var rule = cat.Typical ?? new TypicalRule();
            // Delineator and cone blocks need the request flag, a definition and a positive
            // height.
            if (req.Delineator && rule.Delineator != null && rule.Delineator.Height > 0)
            {
                var prims = DelineatorDetail(rule.Delineator, th, out double[] box);
                blocks.Add(Tuple.Create("CỌC TIÊU – " + rule.Delineator.Name, prims, box));
            }
            if (req.Cone && rule.Cone != null && rule.Cone.Height > 0)
            {
                var prims = ConeDetail(rule.Cone, th, out double[] box);
                blocks.Add(Tuple.Create("CHÓP NÓN – " + rule.Cone.Name, prims, box));
            }

            // bố trí lưới
            int per = Math.Max(1, req.PerRow);
            // Every cell gets the widest block's width plus 0.4 and the tallest block's height
            // plus title room, so the grid is regular. With no blocks, a 3 × 3 cell is assumed.
            double cw = blocks.Count == 0 ? 3 : blocks.Max(b => b.Item3[2] - b.Item3[0]) + 0.4;
            double ch = blocks.Count == 0 ? 3 : blocks.Max(b => b.Item3[3] - b.Item3[1]) + th * 4 + 0.3;
            // Ceiling division: 5 blocks at 3 per row give 2 rows.
            int rows = (blocks.Count + per - 1) / per;
            double y = 0;
            for (int k = 0; k < blocks.Count; k++)
            {
                int row = k / per;
                double x0 = (k % per) * cw, y0 = y - row * ch;
                var b = blocks[k];
                var box = b.Item3;
                // d moves the block so its box is centred across the cell and its top sits th·3.5
                // + 0.15 below the cell top, under the title drawn th·1.8 below that top.
                V2 d = new(x0 + (cw - (box[2] - box[0])) / 2 - box[0], y0 - th * 3.5 - 0.15 - box[3]);
                sh.Prims.Add(new TPrim { Kind = TpKind.Poly, Pts = Box(x0, y0 - ch, x0 + cw, y0), Closed = true, Layer = "frame" });
                // The title is clipped to the number of characters that fit the cell width at 0.62
                // of text height per character. Example: cw 4.0 and th 0.07 allow 83 characters.
                sh.Prims.Add(new TPrim { Kind = TpKind.Text, C = new V2(x0 + cw / 2, y0 - th * 1.8), H = th * 1.1, Text = Clip(b.Item1, (int)(cw / (th * 1.1 * 0.62))), Layer = "title" });
                foreach (var q in b.Item2) sh.Prims.Add(q.Move(d, 1));
            }
            // Bottom of the grid; y stays at 0, so rows run downward from the sheet top.
            double gridBottom = y - rows * ch;

            // bảng khối lượng
            double tableTop = gridBottom - th * 3;
            // The sheet width covers only the filled columns and is never less than one cell.
            double sheetWidth = Math.Max(1, Math.Min(per, blocks.Count)) * cw;
            // Table returns the y below itself, so the notes follow the table; without a table
            // they start 3·th under the grid.
            if (req.Table && sh.Rows.Count > 0) tableTop = Table(sh, th, tableTop, sheetWidth);

            // ghi chú
            var unver = sh.Rows.Any(q => !q.Verified) ? "thông số cột / móng / màu viền biển" : null;
            var warn = new List<string>();
            if (unver != null) warn.Add(unver);
            if (req.Delineator && rule.Delineator != null && !rule.Delineator.Verified) warn.Add("cọc tiêu");
            if (req.Cone && rule.Cone != null && !rule.Cone.Verified) warn.Add("chóp nón");
            sh.Notes.Add($"Kích thước ghi trên bản vẽ là mm. Kích thước tấm biển theo {cat.Standard} Điều 12 (loại đường: {RoadName(req.Road)}).");
            sh.Notes.Add($"Hình vẽ trên mặt biển xem Phụ lục {cat.Standard}; biển sơn hoặc dán màng phản quang (TCVN 7887).");
            // The clear-height note uses the post chosen for width 0. That is the single-post
            // choice unless PostId names a post or TwoPostWidth is not above zero.
            sh.Notes.Add($"Mép dưới biển cách mặt đường {Fmt(ClearHeight(cat, ChoosePost(cat, req.PostId, 0), req.Urban) * 1000, 0)} mm ({(req.Urban ? "trong" : "ngoài")} khu đông dân cư).");
            // The warning line lists what is unverified: any sign row, plus the delineator or cone
            // when requested.
            if (warn.Count > 0) sh.Notes.Add($"⚠ Chưa đối chiếu QCVN (verified=false trong qc41.json): {string.Join(", ", warn)} – kiểm tra trước khi phát hành.");
            // vị trí ghi chú phải follow bảng khối lượng (tableTop) chứ không bao giờ xếp chồng lên.
            double notesY = tableTop - th * 2;
            sh.Prims.Add(new TPrim { Kind = TpKind.Text, C = new V2(0, notesY), H = th * 1.1, Text = "GHI CHÚ:", Center = false, Layer = "title" });
            for (int k = 0; k < sh.Notes.Count; k++)
                sh.Prims.Add(new TPrim
                {
                    Kind = TpKind.Text, C = new V2(0, notesY - (k + 1) * th * 1.8), H = th * 0.9,
                    Text = $"{k + 1}. {sh.Notes[k]}", Center = false, Layer = "text",
                });

            sh.Width = sheetWidth;
            // Height is the positive distance from y = 0 to one line spacing below the last note.
            sh.Height = -(notesY - (sh.Notes.Count + 1) * th * 1.8);
            return sh;
        }

        /// <summary>
        /// Clips only when at least 8 characters fit, cutting to n − 1 characters plus an ellipsis;
        /// for example, 30 characters into a limit of 20 give 19 plus "…". Tighter limits leave the
        /// text whole.
        /// </summary>
        static string Clip(string s, int n) => s.Length > n && n >= 8 ? s.Substring(0, n - 1) + "…" : s;

        // Bảng khối lượng A3: 11 cột.
        static double Table(TypicalSheet sh, double th, double yTop, double width)
        {
            // Header cells, widths and row cells are matched by index, so hdr, rel and each row
            // array must keep 11 entries in the same order.
            string[] hdr = { "STT", "Mã biển", "Tấm biển", "Cột", "SL (bộ)", "L cột (m)", "Thép ống (kg)", "BT móng (m³)", "Đệm (m³)", "Đào (m³)", "Tôn (m²)" };
            double[] rel = { 0.5, 1.0, 1.1, 2.6, 0.7, 0.8, 1.0, 1.0, 0.8, 0.8, 0.8 };
            // Column widths are the relative weights times 10·th, stretched to the sheet width
            // when that is wider. The weights sum to 11.1, so with th 0.07 the table is at least
            // 7.77 wide.
            double scale = Math.Max(1.0, width / (rel.Sum() * th * 10)) * th * 10;
            double[] w = rel.Select(r => r * scale).ToArray();
            double rowH = th * 2;

            var rows = new List<string[]>();
            int i = 0;
            foreach (var q in sh.Rows)
            {
                // Per-item cells multiply the per-set amounts by Count, while the post-length
                // column stays per post.
                i++;
                rows.Add(new[]
                {
                    i.ToString(IC), q.Code,
                    q.Panel, Clip(q.Post ?? "", (int)(w[3] / (th * 0.8 * 0.6))),
                    q.Count.ToString(IC), Fmt(q.PostLength, 2),
                    Fmt(q.SteelKg * q.Count, 1), Fmt(q.Concrete * q.Count, 3), Fmt(q.Ballast * q.Count, 3),
                    Fmt(q.Excavation * q.Count, 3), Fmt(q.SheetArea * q.Count, 3),
                });
            }
            // In the total row, post length counts every post (PostLength × Posts × Count); the
            // other columns sum the same per-item values shown in the rows above.
            rows.Add(new[]
            {
                "", "Tổng", "", "",
                sh.Rows.Sum(q => q.Count).ToString(IC),
                Fmt(sh.Rows.Sum(q => q.PostLength * q.Posts * q.Count), 2),
                Fmt(sh.Rows.Sum(q => q.SteelKg * q.Count), 1),
                Fmt(sh.Rows.Sum(q => q.Concrete * q.Count), 3),
                Fmt(sh.Rows.Sum(q => q.Ballast * q.Count), 3),
                Fmt(sh.Rows.Sum(q => q.Excavation * q.Count), 3),
                Fmt(sh.Rows.Sum(q => q.SheetArea * q.Count), 3),
            });

            double totalW = w.Sum();
            sh.Prims.Add(new TPrim { Kind = TpKind.Text, C = new V2(0, yTop), H = th * 1.1, Text = "BẢNG KHỐI LƯỢNG BIỂN BÁO, CỘT VÀ MÓNG", Center = false, Layer = "title" });
            double top = yTop - th * 1.2;
            // Draws rows.Count + 2 horizontal rules: the top one, one under the header and one
            // under each data row and the total row.
            for (int r = 0; r <= rows.Count + 1; r++)
                sh.Prims.Add(new TPrim { Kind = TpKind.Poly, Pts = new List<V2> { new(0, top - r * rowH), new(totalW, top - r * rowH) }, Layer = "frame" });
            double x = 0;
            for (int c = 0; c <= w.Length; c++)
            {
                sh.Prims.Add(new TPrim { Kind = TpKind.Poly, Pts = new List<V2> { new(x, top), new(x, top - (rows.Count + 1) * rowH) }, Layer = "frame" });
                if (c < w.Length)
                {
                    sh.Prims.Add(new TPrim { Kind = TpKind.Text, C = new V2(x + w[c] / 2, top - rowH / 2), H = th * 0.8, Text = hdr[c], Layer = "title" });
                    for (int r = 0; r < rows.Count; r++)
                        sh.Prims.Add(new TPrim { Kind = TpKind.Text, C = new V2(x + w[c] / 2, top - (r + 1.5) * rowH), H = th * 0.8, Text = rows[r][c], Layer = "text" });
                    x += w[c];
                }
            }
            // Returns the y one text height below the last rule, where Sheet places the notes.
            return top - (rows.Count + 1) * rowH - th;
        }

        /// <summary>
        /// Maps a road type key to the name printed in the notes; unknown keys read as an ordinary
        /// road.
        /// </summary>
        public static string RoadName(string r) => r switch
        {
            "expressway" => "cao tốc", "dualRural" => "đường đôi ngoài đô thị", "urban" => "đô thị", _ => "đường thông thường",
        };
    }
}
