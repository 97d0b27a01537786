/*
 * Turns AutoCAD curves into Path2 geometry in the XY plane, dropping Z. FromCurve converts lines,
 * flat arcs and flat simple polylines exactly, carrying bulges per segment. Any case it declines,
 * and any AutoCAD exception, falls through to Sampled, which walks the curve in equal chords.
 * FromId wraps FromCurve in its own open-close transaction for callers that have none, since the
 * old-style polyline cases need one to read their vertices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using MIVELIA.Road;

namespace JALDALIX
{
    /// <summary>Converts a drawing curve into the pure-geometry <see cref="Path2"/> consumed by the roadway core. Bulges are carried over segment-for-segment.</summary>
    internal static class CadPath
    {
        public static V2 XY(this Point3d p) { return new V2(p.X, p.Y); }
        public static Point3d P3(this V2 p, double z = 0) { return new Point3d(p.X, p.Y, z); }

        /// <summary>Exact conversion covering AutoCAD polylines, lines and arcs. Any other curve is sampled into equal chords.</summary>
        public static Path2 FromCurve(Curve c, Transaction tr = null, double chordTol = 0.01)
        {
            if (c == null) return null;
            try
            {
                switch (c)
                {
                    case Line ln:
                        return Path2.Line(XY(ln.StartPoint), XY(ln.EndPoint));
                    case Arc ac:
                        // The span is wrapped into (0, 2π], so an arc from 350° to 10° gives 20°
                        // rather than -340°. The bulge is tan(span/4), so a half circle gives 1.
                        double span = ac.EndAngle - ac.StartAngle; if (span <= 0) span += 2 * Math.PI;
                        // An arc whose normal points down runs clockwise when seen from above, so
                        // its bulge sign is flipped.
                        double s = ac.Normal.Z < 0 ? -1 : 1;
                        // Arcs not lying in a plane parallel to XY leave the switch and are
                        // sampled instead.
                        if (Math.Abs(ac.Normal.Z) < 0.999999999) break;
                        return new Path2(new[] { new Seg(XY(ac.StartPoint), XY(ac.EndPoint), s * Math.Tan(span / 4.0)) });
                    case Polyline pl:
                    {
                        if (Math.Abs(pl.Normal.Z) < 0.999999999) break;   // tilted plane
                        double b = pl.Normal.Z < 0 ? -1 : 1;
                        var segs = new List<Seg>();
                        // A closed polyline adds the wrapping segment, so four vertices give four
                        // segments, the last from vertex 3 back to vertex 0. An open one gives
                        // three.
                        int n = pl.NumberOfVertices; int m = pl.Closed ? n : n - 1;
                        for (int k = 0; k < m; k++)
                            segs.Add(new Seg(XY(pl.GetPoint3dAt(k)), XY(pl.GetPoint3dAt((k + 1) % n)), b * pl.GetBulgeAt(k)));
                        return new Path2(segs);
                    }
                    case Polyline2d p2:
                        // Non-simple (fitted) polylines, and calls without a transaction, are
                        // sampled, because these vertices are separate objects that need a
                        // transaction to open.
                        if (p2.PolyType != Poly2dType.SimplePoly || tr == null) break;
                        if (p2.ObjectId.IsNull || Math.Abs(p2.Normal.Z) < 0.999999999) break;
                        double b2 = p2.Normal.Z < 0 ? -1 : 1;
                        var pts = new List<V2>(); var bt = new List<double>();
                        foreach (ObjectId vid in p2)
                        {
                            var v = tr.GetObject(vid, OpenMode.ForRead) as Vertex2d; if (v == null) continue;
                            pts.Add(XY(p2.VertexPosition(v))); bt.Add(b2 * v.Bulge);
                        }
                        // Closed is passed only when there are at least two points.
                        return p2.Closed && pts.Count > 1 ? Path2.FromVertices(pts, bt, true) : Path2.FromVertices(pts, bt, false);
                    case Polyline3d p3:
                        if (p3.PolyType != Poly3dType.SimplePoly || tr == null) break;
                        if (p3.ObjectId.IsNull) break;
                        var q = new List<V2>();
                        foreach (ObjectId vid in p3)
                        {
                            var v = tr.GetObject(vid, OpenMode.ForRead) as PolylineVertex3d; if (v != null) q.Add(XY(v.Position));
                        }
                        // 3D vertices keep only X and Y and carry no bulges.
                        return Path2.FromVertices(q, null, p3.Closed);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
            // Reached on every break above, for any other curve type, and after a swallowed
            // AutoCAD exception.
            return Sampled(c, chordTol);
        }

        public static Path2 Sampled(Curve c, double chordTol = 0.01)
        {
            double len = c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam);
            // Zero-length curves yield null, which the dimension command filters out of its edge
            // list.
            if (len <= 1e-9) return null;
            // The step is sqrt(8·chordTol), with chordTol floored at 1e-4, then clamped to at most
            // len/16 and at least len/20000. For len 100 and chordTol 0.01 that is about 0.283,
            // giving n = 354 chords.
            double h = Math.Max(len / 20000.0, Math.Min(len / 16.0, Math.Sqrt(8.0 * Math.Max(chordTol, 1e-4))));
            int n = Math.Max(2, (int)Math.Ceiling(len / h));
            var pts = new List<V2>(n + 1);
            double d0 = c.GetDistanceAtParameter(c.StartParam);
            // Min keeps the last distance from overshooting the curve end through rounding.
            for (int k = 0; k <= n; k++) pts.Add(XY(c.GetPointAtDist(Math.Min(d0 + len * k / n, d0 + len))));
            return Path2.FromVertices(pts, null, false);
        }

        /// <summary>Convenience: opens a short read transaction for called code that has no transaction of its own.</summary>
        public static Path2 FromId(ObjectId id, double chordTol = 0.01)
        {
            // The transaction is only read from. An id that is not a curve makes FromCurve return
            // null.
            using (var tr = id.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var p = FromCurve(tr.GetObject(id, OpenMode.ForRead) as Curve, tr, chordTol);
                tr.Commit();
                return p;
            }
        }
    }
}
