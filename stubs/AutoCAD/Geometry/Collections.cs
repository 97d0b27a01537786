// Stand-in for the Autodesk.AutoCAD.Geometry collections (AutoCAD .NET API): Point2dCollection,
// Point3dCollection and DoubleCollection, lists with the real API's member names. Point3dCollection
// enumerates typed Point3d. Not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// Unlike AutoCAD's Point2dCollection, this one does not implement IEnumerable, so a foreach
    /// over it does not compile.
    /// </summary>
    [Serializable]
    public class Point2dCollection
    {
        readonly List<Point2d> items = new List<Point2d>();
        public int Count => items.Count;
        public Point2d this[int index] { get => items[index]; set => items[index] = value; }
        public int Add(Point2d value) { items.Add(value); return items.Count - 1; }
        public void RemoveAt(int index) => items.RemoveAt(index);
    }

    [Serializable]
    public class Point3dCollection : IEnumerable
    {
        readonly List<Point3d> items = new List<Point3d>();
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) { items.AddRange(points); }
        public int Count => items.Count;
        public Point3d this[int index] { get => items[index]; set => items[index] = value; }
        public int Add(Point3d value) { items.Add(value); return items.Count - 1; }
        // Exact comparison of coordinates.
        public bool Contains(Point3d value) => items.Contains(value);
        public List<Point3d>.Enumerator GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>
    /// Likewise not enumerable here, unlike AutoCAD's DoubleCollection.
    /// </summary>
    [Serializable]
    public class DoubleCollection
    {
        readonly List<double> items = new List<double>();
        public int Count => items.Count;
        public double this[int index] { get => items[index]; set => items[index] = value; }
        public int Add(double value) { items.Add(value); return items.Count - 1; }
        public void Insert(int index, double value) => items.Insert(index, value);
        public void RemoveAt(int index) => items.RemoveAt(index);
        // Exact comparison.
        public bool Contains(double value) => items.Contains(value);
    }
}
