// Stand-in for the jig types of Autodesk.AutoCAD.EditorInput (AutoCAD .NET API): Jig, DrawJig,
// JigPrompts, JigPromptPointOptions and their enums. Editor.Drag reads one answer per sample and, with
// no display, never calls WorldDraw. Not Autodesk's code.
using System;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum SamplerStatus { OK = 0, Cancel = 2 }

    public enum CursorType { RubberBand = 2 }

    [Flags]
    public enum UserInputControls { NullResponseAccepted = 2, Accept3dCoordinates = 128 }

    public abstract class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        internal SamplerStatus Sample(JigPrompts prompts) => Sampler(prompts);
    }

    public abstract class DrawJig : Jig
    {
        protected abstract bool WorldDraw(WorldDraw draw);
    }

    public sealed class JigPromptPointOptions : PromptOptions
    {
        public JigPromptPointOptions(string message) : base(message) { }
        public UserInputControls UserInputControls { get; set; }
        public CursorType Cursor { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public sealed class JigPrompts
    {
        readonly Editor editor;
        internal JigPrompts(Editor editor) { this.editor = editor; }

        /// <summary>The last answer acquired in this drag.</summary>
        internal PromptPointResult Last { get; private set; }

        /// <summary>
        /// Reads a point (Enter gives None only with NullResponseAccepted; without Accept3dCoordinates
        /// the point is put on the UCS XY plane), a keyword or Esc.
        /// </summary>
        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            var r = editor.PointPrompt(options, (options.UserInputControls & UserInputControls.NullResponseAccepted) != 0);
            if (r.Status == PromptStatus.OK && (options.UserInputControls & UserInputControls.Accept3dCoordinates) == 0)
                r = new PromptPointResult(PromptStatus.OK, r.StringResult, new Point3d(r.Value.X, r.Value.Y, 0));
            return Last = r;
        }
    }
}
