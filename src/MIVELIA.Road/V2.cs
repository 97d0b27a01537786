// Road core of MIVELIA.Road: plan vectors and small geometry helpers. Units are metres and radians.
using System;

namespace MIVELIA.Road
{
    /// <summary>Plan point or vector.</summary>
    public struct V2
    {
        public V2(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }

        public double Length => Math.Sqrt(X * X + Y * Y);
        /// <summary>Unit vector; the zero vector stays zero.</summary>
        public V2 Unit { get { double l = Length; return l > 0 ? new V2(X / l, Y / l) : new V2(); } }
        /// <summary>Left normal (−Y, X).</summary>
        public V2 Perp => new V2(-Y, X);
        public double Angle => Math.Atan2(Y, X);
        public double Dot(V2 o) => X * o.X + Y * o.Y;
        public double Cross(V2 o) => X * o.Y - Y * o.X;
        public double DistTo(V2 o) => (o - this).Length;
        public static V2 Polar(double angle, double r = 1) => new V2(r * Math.Cos(angle), r * Math.Sin(angle));

        public static V2 operator +(V2 a, V2 b) => new V2(a.X + b.X, a.Y + b.Y);
        public static V2 operator -(V2 a, V2 b) => new V2(a.X - b.X, a.Y - b.Y);
        public static V2 operator -(V2 a) => new V2(-a.X, -a.Y);
        public static V2 operator *(V2 a, double k) => new V2(a.X * k, a.Y * k);
    }

    public static class Geo
    {
        /// <summary>Angle brought into (−π, π].</summary>
        public static double NormPi(double a)
        {
            a = Math.IEEERemainder(a, 2 * Math.PI);
            return a <= -Math.PI ? a + 2 * Math.PI : a;
        }

        /// <summary>Intersection of the lines p0 + d0·a and p1 + d1·b; false when parallel.</summary>
        public static bool LineLine(V2 p0, V2 d0, V2 p1, V2 d1, out double a, out double b)
        {
            double den = d0.Cross(d1);
            a = b = 0;
            if (Math.Abs(den) <= 1e-12 * d0.Length * d1.Length) return false;
            V2 w = p1 - p0;
            a = w.Cross(d1) / den;
            b = w.Cross(d0) / den;
            return true;
        }
    }
}
