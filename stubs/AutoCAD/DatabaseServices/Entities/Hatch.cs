// Stand-in for Autodesk.AutoCAD.DatabaseServices.Hatch, HatchLoop, BulgeVertex, BulgeVertexCollection
// and the hatch enums (AutoCAD .NET API). A hatch keeps its boundary loops in the world XY plane:
// polyline loops (vertices with bulges) or loops of 2D edges. No pattern lines are generated; the
// filled area follows the hatch style (Normal: nested loops alternate, Outer: outermost loops less
// their holes, Ignore: outermost loops only). Not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Only two flags here. AutoCAD's HatchLoopTypes also has Default, Outermost, Derived, Textbox
    /// and others, so code that sets or tests those flags does not compile against this stub.
    /// </summary>
    [Flags]
    public enum HatchLoopTypes { External = 1, Polyline = 2 }

    /// <summary>
    /// AutoCAD's enum also has UserDefined, with the value 0; this stub has no member for a
    /// user-defined pattern.
    /// </summary>
    public enum HatchPatternType { PreDefined = 1, CustomDefined = 2 }

    /// <summary>
    /// This stub has no Ignore member, unlike AutoCAD's HatchStyle, which has Normal, Outer and
    /// Ignore. Area therefore never takes the outermost loops alone.
    /// </summary>
    public enum HatchStyle { Normal = 0, Outer = 1 }

    [Serializable]
    public class BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge) { Vertex = vertex; Bulge = bulge; }
        public Point2d Vertex { get; }
        public double Bulge { get; }
    }

    [Serializable]
    public class BulgeVertexCollection : IEnumerable
    {
        readonly List<BulgeVertex> items;
        internal BulgeVertexCollection(IEnumerable<BulgeVertex> vertices) { items = new List<BulgeVertex>(vertices); }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    [Serializable]
    public class HatchLoop
    {
        internal readonly HatchLoopTypes Type;
        internal readonly List<BulgeVertex> Vertices;   // polyline loop
        internal readonly List<Curve2d> Edges;          // loop of edges

        internal HatchLoop(HatchLoopTypes type, List<BulgeVertex> vertices, List<Curve2d> edges) { Type = type; Vertices = vertices; Edges = edges; }

        public bool IsPolyline => Vertices != null;
        public BulgeVertexCollection Polyline => new BulgeVertexCollection(Vertices ?? new List<BulgeVertex>());

        public Curve2dCollection Curves
        {
            get
            {
                var c = new Curve2dCollection();
                if (Edges != null) foreach (var e in Edges) c.Add(e);
                return c;
            }
        }

        static Point3d P(Point2d p) => new Point3d(p.X, p.Y, 0);

        // The loop as pieces in the XY plane (a polyline loop closes back to its first vertex).
        internal List<CurveSegment> Segments()
        {
            var s = new List<CurveSegment>();
            if (Vertices != null)
            {
                int n = Vertices.Count;
                for (int i = 0; i < n; i++)
                {
                    var a = Vertices[i].Vertex; var b = Vertices[(i + 1) % n].Vertex;
                    if (a.GetDistanceTo(b) > 1e-12) s.Add(CurveSegment.Bulged(P(a), P(b), Vertices[i].Bulge, Vector3d.ZAxis));
                }
                return s;
            }
            foreach (var e in Edges)
            {
                if (e is HatchArc2d arc) { s.Add(arc.Segment); continue; }
                if (e is LineSegment2d ln) { s.Add(CurveSegment.Line(P(ln.StartPoint), P(ln.EndPoint))); continue; }
                var iv = e.GetInterval();
                const int k = 32;
                for (int i = 0; i < k; i++)
                    s.Add(CurveSegment.Line(P(e.EvaluatePoint(iv.LowerBound + (iv.UpperBound - iv.LowerBound) * i / k)),
                                            P(e.EvaluatePoint(iv.LowerBound + (iv.UpperBound - iv.LowerBound) * (i + 1) / k))));
            }
            return s;
        }

        // Enclosed area (unsigned).
        internal double Area()
        {
            double a = 0;
            foreach (var s in Segments())
            {
                a += (s.A.X * s.B.Y - s.B.X * s.A.Y) / 2;
                if (s.IsArc) { double sw = s.N.Z < 0 ? -s.Sw : s.Sw, r = s.Radius; a += r * r / 2 * (sw - Math.Sin(sw)); }
            }
            return Math.Abs(a);
        }

        // Even-odd test of a point against the loop, with arcs taken as fine chords.
        internal bool Contains(Point3d p)
        {
            var poly = new List<Point3d>();
            foreach (var s in Segments())
            {
                int k = s.IsArc ? Math.Max(2, (int)Math.Ceiling(Math.Abs(s.Sw) / 0.02)) : 1;
                for (int i = 0; i < k; i++) poly.Add(s.At((double)i / k));
            }
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }

        internal HatchLoop TransformBy(Matrix3d m)
        {
            Point2d T(Point2d p) { var q = P(p).TransformBy(m); return new Point2d(q.X, q.Y); }
            if (Vertices != null)
            {
                double h = EntityMath.Handedness(m);
                var v = new List<BulgeVertex>();
                foreach (var b in Vertices) v.Add(new BulgeVertex(T(b.Vertex), b.Bulge * h));
                return new HatchLoop(Type, v, null);
            }
            var e = new List<Curve2d>();
            foreach (var c in Edges)
            {
                if (c is HatchArc2d arc) e.Add(new HatchArc2d(arc.Segment.TransformBy(m)));
                else if (c is LineSegment2d ln) e.Add(new LineSegment2d(T(ln.StartPoint), T(ln.EndPoint)));
                else throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "The stand-in cannot transform this hatch edge");
            }
            return new HatchLoop(Type, null, e);
        }
    }

    // A circular edge of a hatch loop; parameter 0 to |sweep| along the arc.
    [Serializable]
    internal sealed class HatchArc2d : Curve2d
    {
        internal readonly CurveSegment Segment;
        internal HatchArc2d(CurveSegment arc) { Segment = arc; }
        public override Interval GetInterval() => new Interval(0, Math.Abs(Segment.Sw), 1e-10);
        public override Point2d EvaluatePoint(double param)
        {
            var p = Segment.At(param / Math.Abs(Segment.Sw));
            return new Point2d(p.X, p.Y);
        }
    }

    [Serializable]
    public class Hatch : Entity
    {
        List<HatchLoop> loops = new List<HatchLoop>();
        HatchPatternType patternType = HatchPatternType.PreDefined;
        string patternName = "";
        double patternScale = 1, patternAngle;
        HatchStyle hatchStyle = HatchStyle.Normal;
        bool associative;

        public Hatch() { }

        public HatchPatternType PatternType => patternType;
        public string PatternName => patternName;
        public bool IsSolidFill => string.Equals(patternName, "SOLID", StringComparison.OrdinalIgnoreCase);
        // Gradients are made by SetGradient, which the stand-in does not have.
        public bool IsGradient => false;
        public double PatternScale { get => patternScale; set { AssertWriteEnabled(); patternScale = value; } }
        public double PatternAngle { get => patternAngle; set { AssertWriteEnabled(); patternAngle = value; } }
        public HatchStyle HatchStyle { get => hatchStyle; set { AssertWriteEnabled(); hatchStyle = value; } }
        /// <summary>
        /// The flag is only stored here, and nothing ties the loops to their boundary objects. In
        /// AutoCAD, setting it before AppendLoop with object ids makes the hatch follow later edits
        /// of the boundary.
        /// </summary>
        public bool Associative { get => associative; set { AssertWriteEnabled(); associative = value; } }
        public int NumberOfLoops => loops.Count;

        public void SetHatchPattern(HatchPatternType patType, string patName)
        {
            AssertWriteEnabled();
            patternType = patType; patternName = patName ?? "";
        }

        public HatchLoop GetLoopAt(int loopIndex)
        {
            if (loopIndex < 0 || loopIndex >= loops.Count) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidIndex, "Loop index out of range");
            return loops[loopIndex];
        }

        // A polyline loop: one bulge per vertex.
        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
        {
            if (vertices.Count < 2) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "A hatch loop needs vertices");
            AssertWriteEnabled();
            var v = new List<BulgeVertex>();
            for (int i = 0; i < vertices.Count; i++) v.Add(new BulgeVertex(vertices[i], i < bulges.Count ? bulges[i] : 0));
            loops.Add(new HatchLoop(loopType | HatchLoopTypes.Polyline, v, null));
        }

        // A loop from boundary curves in the drawing: a closed polyline or a circle gives a polyline
        // loop, other curves (lines, arcs, open polylines joined end to end) a loop of edges.
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            var curves = new List<Curve>();
            for (int i = 0; i < dbObjIds.Count; i++)
            {
                var id = dbObjIds[i];
                var c = id.IsNull ? null : id.Database.Find(id.Value) as Curve;
                if (c == null) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.WrongObjectType, "A hatch boundary must be a curve");
                curves.Add(c);
            }
            if (curves.Count == 0) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "No boundary objects");
            AssertWriteEnabled();
            Point2d Q(Point3d p) => new Point2d(p.X, p.Y);
            if (curves.Count == 1 && curves[0].IsClosedCurve && (curves[0] is Polyline || curves[0] is Circle))
            {
                var v = new List<BulgeVertex>();
                foreach (var s in curves[0].Segments)
                {
                    if (s.IsArc && s.A.DistanceTo(s.B) < 1e-12)
                    {
                        var half = s.Part(0, 0.5);
                        double b = Math.Tan(half.Sw / 4) * (s.N.Z < 0 ? -1 : 1);
                        v.Add(new BulgeVertex(Q(half.A), b));
                        v.Add(new BulgeVertex(Q(half.B), b));
                    }
                    else v.Add(new BulgeVertex(Q(s.A), s.IsArc ? Math.Tan(s.Sw / 4) * (s.N.Z < 0 ? -1 : 1) : 0));
                }
                loops.Add(new HatchLoop(loopType | HatchLoopTypes.Polyline, v, null));
                return;
            }
            var edges = new List<Curve2d>();
            foreach (var c in curves)
                foreach (var s in c.Segments)
                {
                    if (s.Length < 1e-12) continue;
                    if (s.IsArc) edges.Add(new HatchArc2d(s));
                    else edges.Add(new LineSegment2d(Q(s.A), Q(s.B)));
                }
            loops.Add(new HatchLoop(loopType & ~HatchLoopTypes.Polyline, null, edges));
        }

        // The stand-in draws no pattern lines, so there is nothing to compute: loops and area are
        // always current.
        public void EvaluateHatch(bool underEstimateNumLines) { }

        // Depth of loop i: how many other loops contain it.
        int Depth(int i)
        {
            var segs = loops[i].Segments();
            if (segs.Count == 0) return 0;
            var p = segs[0].At(0.5);
            int d = 0;
            for (int j = 0; j < loops.Count; j++) if (j != i && loops[j].Contains(p)) d++;
            return d;
        }

        // Filled area: outer loops less their holes, by the hatch style.
        public double Area
        {
            get
            {
                double a = 0;
                for (int i = 0; i < loops.Count; i++)
                {
                    int d = Depth(i);
                    if (hatchStyle == HatchStyle.Outer && d > 1) continue;
                    a += d % 2 == 0 ? loops[i].Area() : -loops[i].Area();
                }
                return a;
            }
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                var e = Extents3d.Empty;
                bool any = false;
                foreach (var l in loops) foreach (var s in l.Segments()) { s.AddTo(ref e); any = true; }
                if (!any) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidExtents, "A hatch without loops has no extents");
                return e;
            }
        }

        // 0 inside the filled area, else the distance to the nearest boundary.
        internal override double DistanceTo(Point3d point)
        {
            var flat = new Point3d(point.X, point.Y, 0);
            int inside = 0;
            foreach (var l in loops) if (l.Contains(flat)) inside++;
            if (inside % 2 == 1) return 0;
            double d = double.MaxValue;
            foreach (var l in loops) foreach (var s in l.Segments()) d = Math.Min(d, s.At(s.Closest(flat, false, false)).DistanceTo(flat));
            return d;
        }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            for (int i = 0; i < loops.Count; i++) loops[i] = loops[i].TransformBy(transform);
            var x = Vector3d.XAxis.TransformBy(transform);
            patternScale *= x.Length;
            patternAngle = EntityMath.Norm(patternAngle + Math.Atan2(x.Y, x.X));
        }

        internal override string DxfName => "HATCH";
        internal override string Describe() =>
            "pattern " + (patternName.Length == 0 ? "(none)" : patternName) + " scale " + EntityMath.F(patternScale) + " angle " + EntityMath.Deg(patternAngle) +
            " " + loops.Count + " loops area " + EntityMath.F(Area);
    }
}
