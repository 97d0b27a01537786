// Road core of MIVELIA.Road: the stationed centreline, station labels and number parsing.
using System;
using System.Globalization;

namespace MIVELIA.Road
{
    /// <summary>Centreline with stations: station = distance along the path + StartStation.
    /// Offsets are left positive.</summary>
    public sealed class Alignment
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        public Alignment(Path2 path, double startStation) { Path = path; StartStation = startStation; }

        public Path2 Path { get; }
        public double StartStation { get; }
        public double EndStation => StartStation + Path.Length;

        /// <summary>Point at a station and offset; beyond the ends along the end tangents.</summary>
        public V2 PointAt(double station, double offset)
        {
            double s = station - StartStation;
            return Path.PointAt(s) + Path.NormalAt(s) * offset;
        }

        /// <summary>Tangent angle (radians, counter-clockwise from +X).</summary>
        public double DirectionAt(double station) => Path.TangentAt(station - StartStation).Angle;

        /// <summary>Label Km1+234.50: metres with the .NET format precision, padded to three digits;
        /// a negative station is written -Km0+050.00.</summary>
        public static string FormatKm(double station, string precision = "0.00")
        {
            double a = double.Parse(Math.Abs(station).ToString(precision, IC), IC);   // rounded first, so 1999.996 → Km2+000.00
            decimal m = (decimal)a, km = Math.Floor(m / 1000);
            m -= km * 1000;
            string ms = m.ToString(precision, IC);
            int dot = ms.IndexOf('.');
            ms = new string('0', Math.Max(0, 3 - (dot < 0 ? ms.Length : dot))) + ms;
            return (station < 0 && a > 0 ? "-" : "") + "Km" + km.ToString(IC) + "+" + ms;
        }

        /// <summary>Reads Km1+234.5, K1+234, 1+234 (optionally with a leading -) or a plain number of metres;
        /// ',' may be the decimal separator. "Km1" without '+' and ordinary text are rejected.</summary>
        public static bool TryParseKm(string text, out double station)
        {
            station = 0;
            if (text == null) return false;
            string t = text.Trim();
            bool neg = t.StartsWith("-");
            string u = neg ? t.Substring(1).TrimStart() : t;
            bool k = u.StartsWith("K", StringComparison.OrdinalIgnoreCase);
            if (k) u = u.Substring(u.StartsWith("Km", StringComparison.OrdinalIgnoreCase) ? 2 : 1);
            int plus = u.IndexOf('+');
            if (plus < 0) return !k && RoadNum.TryParse(t, out station);
            string kp = u.Substring(0, plus).Trim(), mp = u.Substring(plus + 1).Trim();
            if (!int.TryParse(kp, NumberStyles.None, IC, out int km) || mp.Length == 0 || !char.IsDigit(mp[0])
                || !RoadNum.TryParse(mp, out double m)) return false;
            station = (neg ? -1 : 1) * (km * 1000.0 + m);
            return true;
        }

        /// <summary>Format for n decimals: 0 → "0", 2 → "0.00".</summary>
        public static string PrecisionOf(int decimals) => decimals <= 0 ? "0" : "0." + new string('0', decimals);

        /// <summary>Start station that gives refPoint's foot on the path the station refStation.</summary>
        public static double StartFromReference(Path2 path, V2 refPoint, double refStation) => refStation - path.Project(refPoint, false).S;
    }

    /// <summary>Numbers in the invariant culture; input may use ',' as the decimal separator.</summary>
    public static class RoadNum
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        public static bool TryParse(string s, out double v)
        {
            v = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            if (!double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, IC, out double r) || double.IsNaN(r) || double.IsInfinity(r)) return false;
            v = r;
            return true;
        }

        /// <summary>The parsed value, or fallback when blank or invalid.</summary>
        public static double Parse(string s, double fallback) => TryParse(s, out double v) ? v : fallback;

        /// <summary>Invariant formatting; a rounded "-0" comes out as "0".</summary>
        public static string Fmt(double v, string format)
        {
            string r = v.ToString(format, IC);
            return r.StartsWith("-") && r.Trim('-', '0', '.') == "" ? r.Substring(1) : r;
        }
    }
}
