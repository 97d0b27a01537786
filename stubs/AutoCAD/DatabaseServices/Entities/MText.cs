// Stand-in for Autodesk.AutoCAD.DatabaseServices.MText (AutoCAD .NET API): multiline text attached
// at its top-left corner (Location), turned by Rotation. Without fonts, each line is 0.8 × the text
// height per character wide and lines are 5/3 of the height apart. Text is Contents with the
// formatting codes taken out. Not Autodesk's code.
using System;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Serializable]
    public class MText : Entity
    {
        const double LineSpacing = 5.0 / 3;

        Point3d location;
        double rotation, textHeight = 0.2;
        string contents = "";

        public MText() { }

        public Point3d Location { get => location; set { AssertWriteEnabled(); location = value; } }
        public double Rotation { get => rotation; set { AssertWriteEnabled(); rotation = EntityMath.Norm(value); } }
        public string Contents { get => contents; set { AssertWriteEnabled(); contents = value ?? ""; } }
        public string Text => Plain(contents);

        // Height of the text's box: its lines at the line spacing.
        public double Height { get { int n = Lines.Length; return n == 0 ? 0 : textHeight * (1 + (n - 1) * LineSpacing); } }

        string[] Lines { get { var t = Text; return t.Length == 0 ? new string[0] : t.Replace("\r\n", "\n").Split('\n'); } }

        // Removes MText codes: \P is a paragraph break, \~ a hard space, \\ \{ \} literal characters,
        // braces group, \X...; codes with an argument end at ';', the other letter codes stand alone.
        static string Plain(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{' || c == '}') continue;
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char k = s[++i];
                switch (k)
                {
                    case 'P': sb.Append("\r\n"); break;
                    case '~': sb.Append(' '); break;
                    case '\\': case '{': case '}': sb.Append(k); break;
                    case 'L': case 'l': case 'O': case 'o': case 'K': case 'k': break;
                    case 'S':
                        int e = s.IndexOf(';', i);
                        if (e < 0) e = s.Length;
                        sb.Append(s.Substring(i + 1, e - i - 1).Replace('^', '/').Replace('#', '/'));
                        i = e;
                        break;
                    default:
                        int j = s.IndexOf(';', i);
                        i = j < 0 ? s.Length : j;
                        break;
                }
            }
            return sb.ToString();
        }

        Vector3d XDir => new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0);
        Vector3d YDir => new Vector3d(-Math.Sin(rotation), Math.Cos(rotation), 0);
        double Width { get { int w = 0; foreach (var l in Lines) w = Math.Max(w, l.Length); return w * textHeight * DBText.CharWidth; } }

        public override Extents3d GeometricExtents
        {
            get
            {
                if (Lines.Length == 0) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidExtents, "Empty MText has no extents");
                Vector3d x = XDir * Width, y = -YDir * Height;
                var e = Extents3d.Empty;
                foreach (var p in new[] { location, location + x, location + x + y, location + y }) e.AddPoint(p);
                return e;
            }
        }

        internal override double DistanceTo(Point3d point)
        {
            var v = point - location;
            double x = Math.Max(0, Math.Min(Width, v.DotProduct(XDir))), y = Math.Max(0, Math.Min(Height, -v.DotProduct(YDir)));
            var q = location + XDir * x - YDir * y;
            return Math.Sqrt((q.X - point.X) * (q.X - point.X) + (q.Y - point.Y) * (q.Y - point.Y));
        }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            Vector3d x = XDir.TransformBy(transform), y = YDir.TransformBy(transform);
            location = location.TransformBy(transform);
            if (y.Length > 0) textHeight *= y.Length;
            rotation = EntityMath.Norm(Math.Atan2(x.Y, x.X));
        }

        internal override string DxfName => "MTEXT";
        internal override string Describe() =>
            "at " + EntityMath.F(location) + " height " + EntityMath.F(textHeight) + " rotation " + EntityMath.Deg(rotation) + " \"" + Text.Replace("\r\n", "\\P") + "\"";
    }
}
