// Stand-in for Autodesk.AutoCAD.DatabaseServices.DBText, AttributeDefinition, AttributeReference and
// the text enums (AutoCAD .NET API). There are no fonts: a text occupies a box of its Height by
// 0.8 × Height × WidthFactor per character, from its baseline up, turned by Rotation about the
// insertion point. Position is the insertion point; for any justification other than BaseLeft the
// AlignmentPoint is the anchor and AdjustAlignment derives Position from it. A new text has
// AutoCAD's default TEXTSIZE, 0.2. Not Autodesk's code.
using System;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Models single-line text: the justification enums, DBText's box, anchor and transform
    /// arithmetic, and two attribute subclasses that only add a tag. The Insertion property turns
    /// the AlignmentPoint into an insertion point, and Box, GeometricExtents, DistanceTo and
    /// AdjustAlignment all build on it. TextHorizontalMode here stops at TextRight, whereas
    /// AutoCAD's also has TextAlign, TextMid and TextFit.
    /// </summary>
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2 }

    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12
    }

    [Serializable]
    public class DBText : Entity
    {
        // Character advance and descender depth, as fractions of the height.
        internal const double CharWidth = 0.8, Descent = 1.0 / 3;

        Point3d position, alignmentPoint;
        /// <summary>
        /// AutoCAD's DBText exposes Normal, Oblique and IsMirroredInX; this stub has none of them
        /// publicly, so the normal and mirroring change only through TransformBy.
        /// </summary>
        Vector3d normal = Vector3d.ZAxis;
        double height = 0.2, widthFactor = 1, rotation;
        bool mirrored;
        string textString = "";
        TextHorizontalMode horizontalMode;
        TextVerticalMode verticalMode;
        ObjectId textStyleId;

        public DBText() { }

        public Point3d Position { get => position; set { AssertWriteEnabled(); position = value; } }
        public Point3d AlignmentPoint { get => alignmentPoint; set { AssertWriteEnabled(); alignmentPoint = value; } }
        public double Rotation { get => rotation; set { AssertWriteEnabled(); rotation = EntityMath.Norm(value); } }
        public string TextString { get => textString; set { AssertWriteEnabled(); textString = value ?? ""; } }
        public TextHorizontalMode HorizontalMode { get => horizontalMode; set { AssertWriteEnabled(); horizontalMode = value; } }
        public TextVerticalMode VerticalMode { get => verticalMode; set { AssertWriteEnabled(); verticalMode = value; } }
        public ObjectId TextStyleId { get => textStyleId; set { AssertWriteEnabled(); textStyleId = value; } }

        public double Height
        {
            get => height;
            set
            {
                if (!(value > 0)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "Text height must be positive");
                AssertWriteEnabled(); height = value;
            }
        }

        public double WidthFactor
        {
            get => widthFactor;
            set
            {
                if (!(value > 0)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "Width factor must be positive");
                AssertWriteEnabled(); widthFactor = value;
            }
        }

        /// <summary>
        /// Read-only in this stub, unlike AutoCAD, where setting Justify also sets both modes; here
        /// it is derived from them, e.g. TextCenter (1) with TextVerticalMid gives 4 + 1,
        /// MiddleCenter.
        /// </summary>
        public AttachmentPoint Justify
        {
            get
            {
                int h = (int)horizontalMode;
                switch (verticalMode)
                {
                    case TextVerticalMode.TextTop: return (AttachmentPoint)(1 + h);
                    case TextVerticalMode.TextVerticalMid: return (AttachmentPoint)(4 + h);
                    case TextVerticalMode.TextBottom: return (AttachmentPoint)(7 + h);
                    default: return (AttachmentPoint)(10 + h);
                }
            }
        }

        bool LeftBase => horizontalMode == TextHorizontalMode.TextLeft && verticalMode == TextVerticalMode.TextBase;
        internal double BoxWidth => textString.Length * height * widthFactor * CharWidth;

        CoordinateSystem3d Ocs => new Plane(Point3d.Origin, normal).GetCoordinateSystem();
        Vector3d XDir { get { var cs = Ocs; return (cs.Xaxis * Math.Cos(rotation) + cs.Yaxis * Math.Sin(rotation)) * (mirrored ? -1 : 1); } }
        Vector3d YDir { get { var cs = Ocs; return cs.Yaxis * Math.Cos(rotation) - cs.Xaxis * Math.Sin(rotation); } }

        // Offset of the anchor from the insertion point, along the text and up.
        void AnchorOffset(out double dx, out double dy)
        {
            dx = horizontalMode == TextHorizontalMode.TextCenter ? BoxWidth / 2 : horizontalMode == TextHorizontalMode.TextRight ? BoxWidth : 0;
            dy = verticalMode == TextVerticalMode.TextTop ? height : verticalMode == TextVerticalMode.TextVerticalMid ? height / 2
               : verticalMode == TextVerticalMode.TextBottom ? -height * Descent : 0;
        }

        // The insertion point implied by the anchor.
        Point3d Insertion
        {
            get
            {
                if (LeftBase) return position;
                AnchorOffset(out double dx, out double dy);
                return alignmentPoint - XDir * dx - YDir * dy;
            }
        }

        // Moves Position to where the justification puts it, from the AlignmentPoint.
        public void AdjustAlignment(Database alignmentDb)
        {
            // alignmentDb is ignored here, whereas AutoCAD uses that database's text style to
            // place the text; this stub works from its fixed character box instead.
            if (LeftBase) return;
            AssertWriteEnabled();
            position = Insertion;
        }

        // The four corners of the text box.
        Point3d[] Box()
        {
            var o = Insertion;
            Vector3d x = XDir * BoxWidth, y = YDir * height;
            return new[] { o, o + x, o + x + y, o + y };
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                if (textString.Length == 0) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidExtents, "Empty text has no extents");
                var e = Extents3d.Empty;
                foreach (var p in Box()) e.AddPoint(p);
                return e;
            }
        }

        internal override double DistanceTo(Point3d point)
        {
            var o = Insertion;
            var v = point - o;
            Vector3d xd = XDir, yd = YDir;
            double x = v.DotProduct(xd), y = v.DotProduct(yd);
            double cx = Math.Max(0, Math.Min(BoxWidth, x)), cy = Math.Max(0, Math.Min(height, y));
            var q = o + xd * cx + yd * cy;
            return Math.Sqrt((q.X - point.X) * (q.X - point.X) + (q.Y - point.Y) * (q.Y - point.Y));
        }

        // Moves both points; the rotation follows the text's direction, the height its upward scale
        // and the width factor the ratio of the two scales. A mirror leaves the text mirrored.
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            Vector3d x = XDir.TransformBy(transform), y = YDir.TransformBy(transform);
            var n = normal.TransformBy(transform).GetNormal();
            bool flip = EntityMath.Handedness(transform) < 0;
            position = position.TransformBy(transform);
            alignmentPoint = alignmentPoint.TransformBy(transform);
            double hs = y.Length, ws = x.Length;
            if (hs > 0) { height *= hs; widthFactor *= ws / hs; }
            normal = n;
            if (flip) mirrored = !mirrored;
            var cs = Ocs;
            var xr = mirrored ? -x : x;
            rotation = EntityMath.Norm(Math.Atan2(xr.DotProduct(cs.Yaxis), xr.DotProduct(cs.Xaxis)));
        }

        // The current text style.
        internal override void SubSetDatabaseDefaults(Database db) { textStyleId = db.Textstyle; }

        internal override string DxfName => "TEXT";
        internal override string Describe() =>
            "at " + EntityMath.F(LeftBase ? position : alignmentPoint) + (LeftBase ? "" : " justify " + Justify) +
            " height " + EntityMath.F(height) + (widthFactor != 1 ? " width " + EntityMath.F(widthFactor) : "") +
            " rotation " + EntityMath.Deg(rotation) + " \"" + textString + "\"";
    }

    [Serializable]
    public class AttributeDefinition : DBText
    {
        string tag = "";
        public string Tag { get => tag; set { AssertWriteEnabled(); tag = value ?? ""; } }
        internal override string DxfName => "ATTDEF";
        internal override string Describe() => "tag " + tag + " " + base.Describe();
    }

    [Serializable]
    public class AttributeReference : DBText
    {
        string tag = "";
        public string Tag { get => tag; set { AssertWriteEnabled(); tag = value ?? ""; } }
        internal override string DxfName => "ATTRIB";
        internal override string Describe() => "tag " + tag + " " + base.Describe();
    }
}
