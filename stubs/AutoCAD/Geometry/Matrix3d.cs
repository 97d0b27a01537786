// Stand-in for Autodesk.AutoCAD.Geometry.Matrix3d, Scale3d and CoordinateSystem3d (AutoCAD .NET
// API). Matrix3d is a 4x4 affine matrix acting on column vectors: (A * B) applies B first.
// Not Autodesk's code.
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public struct Matrix3d
    {
        // Row-major 4x4 elements; null (a default-constructed matrix) is the identity.
        readonly double[] m;

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);
            m = (double[])data.Clone();
        }

        public static Matrix3d Identity => new Matrix3d();

        public double this[int row, int column] => m == null ? (row == column ? 1 : 0) : m[row * 4 + column];

        public double[] ToArray()
        {
            var a = new double[16];
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) a[r * 4 + c] = this[r, c];
            return a;
        }

        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(
            new Point3d(this[0, 3], this[1, 3], this[2, 3]),
            new Vector3d(this[0, 0], this[1, 0], this[2, 0]),
            new Vector3d(this[0, 1], this[1, 1], this[2, 1]),
            new Vector3d(this[0, 2], this[1, 2], this[2, 2]));

        internal Point3d Apply(Point3d p) => new Point3d(
            this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3],
            this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3],
            this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);

        internal Vector3d Apply(Vector3d v) => new Vector3d(
            this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
            this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
            this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }

        // Gauss-Jordan elimination with partial pivoting.
        public Matrix3d Inverse()
        {
            var a = ToArray();
            var inv = Identity.ToArray();
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (Math.Abs(a[p * 4 + c]) < 1e-300) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.DegenerateGeometry, "Matrix3d is singular");
                if (p != c)
                    for (int k = 0; k < 4; k++)
                    {
                        (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]);
                        (inv[c * 4 + k], inv[p * 4 + k]) = (inv[p * 4 + k], inv[c * 4 + k]);
                    }
                double d = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r * 4 + c];
                    if (f == 0) continue;
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
                }
            }
            return new Matrix3d(inv);
        }

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        // Right-handed rotation by angle (radians) about the axis through center (Rodrigues).
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            double l = axis.Length;
            if (l == 0) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.DegenerateGeometry, "Zero rotation axis");
            double x = axis.X / l, y = axis.Y / l, z = axis.Z / l;
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double r00 = t * x * x + c, r01 = t * x * y - s * z, r02 = t * x * z + s * y;
            double r10 = t * x * y + s * z, r11 = t * y * y + c, r12 = t * y * z - s * x;
            double r20 = t * x * z - s * y, r21 = t * y * z + s * x, r22 = t * z * z + c;
            return new Matrix3d(new double[] {
                r00, r01, r02, center.X - (r00 * center.X + r01 * center.Y + r02 * center.Z),
                r10, r11, r12, center.Y - (r10 * center.X + r11 * center.Y + r12 * center.Z),
                r20, r21, r22, center.Z - (r20 * center.X + r21 * center.Y + r22 * center.Z),
                0, 0, 0, 1 });
        }

        // Maps coordinates in the plane through the origin with this normal (axes by AutoCAD's
        // arbitrary-axis rule) to world coordinates.
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var cs = new Plane(Point3d.Origin, normal).GetCoordinateSystem();
            return FromAxes(cs.Origin, cs.Xaxis, cs.Yaxis, cs.Zaxis);
        }

        // Maps the "from" system onto the "to" system: fromOrigin goes to toOrigin, fromXAxis to toXAxis, ...
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
            Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis) =>
            FromAxes(toOrigin, toXAxis, toYAxis, toZAxis) * FromAxes(fromOrigin, fromXAxis, fromYAxis, fromZAxis).Inverse();

        static Matrix3d FromAxes(Point3d o, Vector3d x, Vector3d y, Vector3d z) =>
            new Matrix3d(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });
    }

    [Serializable]
    public struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    [Serializable]
    public struct CoordinateSystem3d
    {
        internal CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
        {
            Origin = origin; Xaxis = xAxis; Yaxis = yAxis; Zaxis = zAxis;
        }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }
    }
}
