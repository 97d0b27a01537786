// Stand-in for Autodesk.AutoCAD.GraphicsInterface (AutoCAD .NET API). The console host has no
// display, so WorldGeometry only keeps the model-transform stack and accepts what is drawn.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    [System.Serializable]
    public abstract class Drawable { }

    public class WorldGeometry
    {
        readonly Stack<Matrix3d> transforms = new Stack<Matrix3d>();
        public bool Draw(Drawable value) => value != null;
        public bool PushModelTransform(Matrix3d matrix) { transforms.Push(matrix); return true; }
        public bool PopModelTransform() { if (transforms.Count == 0) return false; transforms.Pop(); return true; }
    }

    public class WorldDraw
    {
        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }
}
