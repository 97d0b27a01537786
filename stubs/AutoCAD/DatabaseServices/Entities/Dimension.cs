// Stand-in for Autodesk.AutoCAD.DatabaseServices.Dimension, RotatedDimension, AlignedDimension and
// RadialDimension (AutoCAD .NET API). The Dim* overrides start at AutoCAD's STANDARD style values;
// Measurement is computed from the definition points: a rotated dimension measures the two
// extension-line points along its direction, an aligned one their distance, a radial one the
// radius. Not Autodesk's code.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public abstract class Dimension : Entity
    {
        /// <summary>
        /// These two are internal fields here, whereas AutoCAD exposes DimensionText and
        /// DimensionStyle as public settable properties.
        /// </summary>
        internal string DimensionText;
        internal ObjectId DimensionStyle;
        /// <summary>
        /// These values are stored per dimension and never read from DimensionStyle, whereas in
        /// AutoCAD the getters give the style's value unless overridden.
        /// </summary>
        double dimasz = 0.18, dimexe = 0.18, dimexo = 0.0625, dimgap = 0.09, dimscale = 1, dimtxt = 0.18;
        int dimdec = 4, dimtad;
        bool dimtih = true, dimtix, dimtoh = true;

        internal Dimension(string dimensionText, ObjectId dimensionStyle) { DimensionText = dimensionText ?? ""; DimensionStyle = dimensionStyle; }

        public double Dimasz { get => dimasz; set { AssertWriteEnabled(); dimasz = value; } }
        public int Dimdec { get => dimdec; set { AssertWriteEnabled(); dimdec = value; } }
        public double Dimexe { get => dimexe; set { AssertWriteEnabled(); dimexe = value; } }
        public double Dimexo { get => dimexo; set { AssertWriteEnabled(); dimexo = value; } }
        public double Dimgap { get => dimgap; set { AssertWriteEnabled(); dimgap = value; } }
        public double Dimscale { get => dimscale; set { AssertWriteEnabled(); dimscale = value; } }
        public int Dimtad { get => dimtad; set { AssertWriteEnabled(); dimtad = value; } }
        public bool Dimtih { get => dimtih; set { AssertWriteEnabled(); dimtih = value; } }
        public bool Dimtix { get => dimtix; set { AssertWriteEnabled(); dimtix = value; } }
        public bool Dimtoh { get => dimtoh; set { AssertWriteEnabled(); dimtoh = value; } }
        public double Dimtxt { get => dimtxt; set { AssertWriteEnabled(); dimtxt = value; } }

        public abstract double Measurement { get; }

        // The current dimension style.
        internal override void SubSetDatabaseDefaults(Database db) { DimensionStyle = db.Dimstyle; }

        // The drawn lines (extension lines and dimension line), as pieces.
        internal abstract CurveSegment[] Lines();

        // The text shown: the override, with <> standing for the measurement.
        internal string Shown
        {
            get
            {
                string m = Measurement.ToString("F" + Math.Max(0, Math.Min(8, dimdec)), System.Globalization.CultureInfo.InvariantCulture);
                return DimensionText.Length == 0 ? m : DimensionText.Replace("<>", m);
            }
        }

        /// <summary>
        /// Only the extension and dimension lines count here; AutoCAD's extents also take in
        /// arrowheads and the text.
        /// </summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                var e = Extents3d.Empty;
                foreach (var s in Lines()) s.AddTo(ref e);
                return e;
            }
        }

        internal override double DistanceTo(Point3d point)
        {
            double d = double.MaxValue;
            foreach (var s in Lines()) d = Math.Min(d, s.At(s.Closest(point, false, false)).DistanceTo(point));
            return d;
        }

        internal override string Describe() => "measurement " + Shown + " " + Geometry();
        internal abstract string Geometry();
    }

    [Serializable]
    public class RotatedDimension : Dimension
    {
        Point3d x1, x2, dimLine;
        double rotation;

        public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle)
        {
            this.rotation = rotation; x1 = line1Point; x2 = line2Point; dimLine = dimensionLinePoint;
        }

        /// <summary>
        /// AutoCAD's RotatedDimension also exposes XLine2Point and Rotation, which this stub keeps
        /// private.
        /// </summary>
        public Point3d XLine1Point { get => x1; set { AssertWriteEnabled(); x1 = value; } }
        public Point3d DimLinePoint { get => dimLine; set { AssertWriteEnabled(); dimLine = value; } }

        Vector3d Dir => new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0);
        public override double Measurement => Math.Abs((x2 - x1).DotProduct(Dir));

        Point3d Foot(Point3d p) => dimLine + Dir * (p - dimLine).DotProduct(Dir);

        internal override CurveSegment[] Lines() => new[]
        {
            CurveSegment.Line(x1, Foot(x1)), CurveSegment.Line(x2, Foot(x2)), CurveSegment.Line(Foot(x1), Foot(x2))
        };

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            var d = Dir.TransformBy(transform);
            x1 = x1.TransformBy(transform); x2 = x2.TransformBy(transform); dimLine = dimLine.TransformBy(transform);
            rotation = EntityMath.Norm(Math.Atan2(d.Y, d.X));
        }

        internal override string DxfName => "DIMENSION";
        internal override string Geometry() => "rotated " + EntityMath.Deg(rotation) + " from " + EntityMath.F(x1) + " to " + EntityMath.F(x2) + " line at " + EntityMath.F(dimLine);
    }

    [Serializable]
    public class AlignedDimension : Dimension
    {
        Point3d x1, x2, dimLine;

        public AlignedDimension(Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle)
        {
            x1 = line1Point; x2 = line2Point; dimLine = dimensionLinePoint;
        }

        /// <summary>
        /// AutoCAD's AlignedDimension exposes XLine1Point, XLine2Point and DimLinePoint, none of
        /// which this stub makes public.
        /// </summary>
        public override double Measurement => x1.DistanceTo(x2);

        // The dimension line is parallel to x1→x2 through the dimension-line point.
        internal override CurveSegment[] Lines()
        {
            var d = (x2 - x1).GetNormal();
            var v = dimLine - x1;
            var off = v - d * v.DotProduct(d);
            return new[] { CurveSegment.Line(x1, x1 + off), CurveSegment.Line(x2, x2 + off), CurveSegment.Line(x1 + off, x2 + off) };
        }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            x1 = x1.TransformBy(transform); x2 = x2.TransformBy(transform); dimLine = dimLine.TransformBy(transform);
        }

        internal override string DxfName => "DIMENSION";
        internal override string Geometry() => "aligned from " + EntityMath.F(x1) + " to " + EntityMath.F(x2) + " line at " + EntityMath.F(dimLine);
    }

    [Serializable]
    public class RadialDimension : Dimension
    {
        Point3d center, chord;
        double leaderLength;

        public RadialDimension(Point3d center, Point3d chordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
            : base(dimensionText, dimensionStyle)
        {
            this.center = center; chord = chordPoint; this.leaderLength = leaderLength;
        }

        /// <summary>
        /// AutoCAD's RadialDimension exposes Center, ChordPoint and LeaderLength as properties;
        /// this stub keeps them private.
        /// </summary>
        public override double Measurement => center.DistanceTo(chord);

        // From the centre to the chord point, then the leader beyond it.
        internal override CurveSegment[] Lines()
        {
            var d = (chord - center).GetNormal();
            return new[] { CurveSegment.Line(center, chord + d * leaderLength) };
        }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            leaderLength *= EntityMath.PlaneScale(transform, Vector3d.ZAxis);
            center = center.TransformBy(transform); chord = chord.TransformBy(transform);
        }

        internal override string DxfName => "DIMENSION";
        internal override string Geometry() => "radial center " + EntityMath.F(center) + " chord point " + EntityMath.F(chord);
    }
}
