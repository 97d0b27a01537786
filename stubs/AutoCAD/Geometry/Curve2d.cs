// Stand-in for Autodesk.AutoCAD.Geometry.Curve2d, LineSegment2d, Curve2dCollection and Interval
// (AutoCAD .NET API): the 2D edges of non-polyline hatch loops. Not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    [Serializable]
    public class Interval
    {
        public Interval(double lowerBound, double upperBound, double tolerance)
        {
            LowerBound = lowerBound; UpperBound = upperBound; Tolerance = tolerance;
        }
        public double LowerBound { get; }
        public double UpperBound { get; }
        public double Tolerance { get; }
    }

    /// <summary>
    /// Curve2d here has only its interval, point evaluation and end points, whereas AutoCAD's class
    /// has many more queries, such as GetClosestPointTo.
    /// </summary>
    [Serializable]
    public abstract class Curve2d
    {
        public abstract Interval GetInterval();
        public abstract Point2d EvaluatePoint(double param);
        public Point2d StartPoint => EvaluatePoint(GetInterval().LowerBound);
        public Point2d EndPoint => EvaluatePoint(GetInterval().UpperBound);
    }

    // Parameter 0 at the start point, 1 at the end point.
    [Serializable]
    public class LineSegment2d : Curve2d
    {
        readonly Point2d start, end;
        public LineSegment2d(Point2d startPoint, Point2d endPoint) { start = startPoint; end = endPoint; }
        public override Interval GetInterval() => new Interval(0, 1, 1e-10);
        public override Point2d EvaluatePoint(double param) => start + (end - start) * param;
    }

    [Serializable]
    public class Curve2dCollection : IEnumerable
    {
        readonly List<Curve2d> items = new List<Curve2d>();
        public int Add(Curve2d value) { items.Add(value); return items.Count - 1; }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
