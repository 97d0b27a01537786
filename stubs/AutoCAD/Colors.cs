// Stand-in for Autodesk.AutoCAD.Colors (AutoCAD .NET API): Color and ColorMethod. An index colour
// (ACI) reports the RGB of AutoCAD's standard 256-colour palette. Not Autodesk's code.
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// AutoCAD's ColorMethod also has ByPen, Foreground, LayerOff, LayerFrozen and None; this stub
    /// has only these four, so no Color can carry those methods.
    /// </summary>
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195 }

    [Serializable]
    public sealed class Color
    {
        readonly short index;
        readonly byte red, green, blue;

        Color(ColorMethod method, short index, byte red, byte green, byte blue)
        {
            ColorMethod = method; this.index = index; this.red = red; this.green = green; this.blue = blue;
        }

        public ColorMethod ColorMethod { get; }
        public byte Red => ColorMethod == ColorMethod.ByColor ? red : Aci(index, 0);
        public byte Green => ColorMethod == ColorMethod.ByColor ? green : Aci(index, 1);
        public byte Blue => ColorMethod == ColorMethod.ByColor ? blue : Aci(index, 2);

        // 0 ByBlock, 256 ByLayer, 1..255 ACI; a true colour gives its nearest ACI.
        public short ColorIndex
        {
            get
            {
                if (ColorMethod != ColorMethod.ByColor) return index;
                short best = 1; int bestD = int.MaxValue;
                for (short i = 1; i < 256; i++)
                {
                    int dr = Aci(i, 0) - red, dg = Aci(i, 1) - green, db = Aci(i, 2) - blue;
                    int d = dr * dr + dg * dg + db * db;
                    if (d < bestD) { bestD = d; best = i; }
                }
                return best;
            }
        }

        // ByAci with 0 is ByBlock and with 256 ByLayer, as in AutoCAD.
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            switch (colorMethod)
            {
                case ColorMethod.ByLayer: return new Color(ColorMethod.ByLayer, 256, 0, 0, 0);
                case ColorMethod.ByBlock: return new Color(ColorMethod.ByBlock, 0, 0, 0, 0);
                case ColorMethod.ByAci:
                    if (colorIndex == 0) return new Color(ColorMethod.ByBlock, 0, 0, 0, 0);
                    if (colorIndex == 256) return new Color(ColorMethod.ByLayer, 256, 0, 0, 0);
                    if (colorIndex > 0 && colorIndex < 256) return new Color(ColorMethod.ByAci, colorIndex, 0, 0, 0);
                    break;
            }
            throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "Bad colour index " + colorIndex + " for " + colorMethod);
        }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 0, red, green, blue);

        public override string ToString()
        {
            switch (ColorMethod)
            {
                case ColorMethod.ByLayer: return "BYLAYER";
                case ColorMethod.ByBlock: return "BYBLOCK";
                case ColorMethod.ByColor: return red + "," + green + "," + blue;
                default: return index.ToString();
            }
        }

        // Component c (0 red, 1 green, 2 blue) of ACI colour i; 0 for ByBlock/ByLayer.
        static byte Aci(int i, int c)
        {
            if (i < 1 || i > 255) return 0;
            switch (i)
            {
                case 1: return new byte[] { 255, 0, 0 }[c];
                case 2: return new byte[] { 255, 255, 0 }[c];
                case 3: return new byte[] { 0, 255, 0 }[c];
                case 4: return new byte[] { 0, 255, 255 }[c];
                case 5: return new byte[] { 0, 0, 255 }[c];
                case 6: return new byte[] { 255, 0, 255 }[c];
                case 7: return 255;
                case 8: return 128;
                case 9: return 192;
            }
            if (i >= 250) return new byte[] { 51, 91, 132, 173, 214, 255 }[i - 250];
            // 10..249: 24 hues 15° apart; the last digit picks the brightness (pairs 255, 165, 127,
            // 76, 38), odd digits halfway to that brightness's grey.
            int hue = i / 10 - 1, shade = i % 10;
            double v = new double[] { 255, 165, 127, 76, 38 }[shade / 2];
            // Hue as an HSV sector: fraction of v for each component.
            double h = hue / 4.0;
            int sector = (int)h; double x = h - sector;
            double[] rgb;
            switch (sector)
            {
                case 0: rgb = new[] { 1, x, 0 }; break;
                case 1: rgb = new[] { 1 - x, 1, 0 }; break;
                case 2: rgb = new[] { 0, 1, x }; break;
                case 3: rgb = new[] { 0, 1 - x, 1 }; break;
                case 4: rgb = new[] { x, 0, 1 }; break;
                default: rgb = new[] { 1, 0, 1 - x }; break;
            }
            double f = rgb[c];
            if (shade % 2 == 1) f += (1 - f) / 2;
            return (byte)(v * f);
        }
    }
}
