// Stand-in for Autodesk.AutoCAD.EditorInput.Editor (AutoCAD .NET API) on a text command line: each
// prompt writes its message and reads the next input line (see stubs/AcadHost): a point "x,y[,z]", a
// keyword (name or unique prefix, "_" + global name), a number, a string, a file name; an entity pick is
// a point (the nearest entity within 1 unit); a selection is ALL, "W x1,y1 x2,y2" or picked points ended
// by an empty line. An empty line is Enter, ESC or the end of input is Cancel; anything else that does
// not fit is answered with a message and the prompt is repeated. Not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        const double PickBox = 1.0;   // drawing units
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        readonly Document document;
        // No display: the view is only its numbers; a new drawing shows the default 12 x 9 limits.
        ViewTableRecord view = new ViewTableRecord { CenterPoint = new Point2d(6, 4.5), Height = 9, Width = 12 };

        internal Editor(Document document) { this.document = document; }

        static DocumentCollection Docs => ApplicationServices.Core.Application.DocumentManager;

        /// <summary>UCS to WCS. The host never changes the UCS, so this is the world system.</summary>
        public Matrix3d CurrentUserCoordinateSystem { get; } = Matrix3d.Identity;

        public void WriteMessage(string message, params object[] parameter) =>
            Docs.Output.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));

        public ViewTableRecord GetCurrentView() => Copy(view);

        public void SetCurrentView(ViewTableRecord value) { view = Copy(value); }

        static ViewTableRecord Copy(ViewTableRecord v) => new ViewTableRecord
        {
            CenterPoint = v.CenterPoint, Height = v.Height, Width = v.Width,
            Target = v.Target, ViewDirection = v.ViewDirection, ViewTwist = v.ViewTwist,
        };

        /// <summary>Nothing is displayed, so there is nothing to regenerate.</summary>
        public void Regen() { }

        /// <summary>Lets the user pick in the drawing while the modal window hwnd is open (AutoCAD hides
        /// it until the result is disposed). The host shows no windows, so there is nothing to hide.</summary>
        public EditorUserInteraction StartUserInteraction(IntPtr hwnd) => new EditorUserInteraction();

        // ---- prompts ----

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options) => PointPrompt(options, options.AllowNone);

        internal PromptPointResult PointPrompt(PromptOptions o, bool allowNone) =>
            Ask(o, null, (st, s) => new PromptPointResult(st, s), (string line, ref string error) =>
            {
                if (line.Length == 0) return allowNone ? new PromptPointResult(PromptStatus.None, "") : null;
                return TryPoint(line, out var p) ? new PromptPointResult(PromptStatus.OK, "", p) : null;
            }, "Point or option keyword required.");

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            var def = options.Keywords.Match(options.Keywords.Default);
            return Ask(options, def?.DisplayName, (st, s) => new PromptResult(st, s), (string line, ref string error) =>
            {
                var kw = line.Length == 0 ? def : options.Keywords.Match(line);
                return kw == null ? null : new PromptResult(PromptStatus.OK, kw.GlobalName);
            }, "Invalid option keyword.");
        }

        public PromptResult GetString(PromptStringOptions options) =>
            Ask(options, options.UseDefaultValue && !string.IsNullOrEmpty(options.DefaultValue) ? options.DefaultValue : null,
                (st, s) => new PromptResult(st, s), (string line, ref string error) =>
            {
                var s = options.AllowSpaces ? line : line.Split(' ')[0];
                return new PromptResult(PromptStatus.OK, s.Length == 0 && options.UseDefaultValue ? options.DefaultValue : s);
            }, null);

        public PromptDoubleResult GetDouble(PromptDoubleOptions options) =>
            Real(options, options.UseDefaultValue ? options.DefaultValue : (double?)null,
                 s => TryNumber(s, out var v) ? v : (double?)null, "Requires numeric value.");

        /// <summary>A number, or a point: its distance from BasePoint, or from it to a second point asked for.</summary>
        public PromptDoubleResult GetDistance(PromptDistanceOptions options) =>
            Real(options, options.UseDefaultValue ? options.DefaultValue : (double?)null, s =>
            {
                if (TryNumber(s, out var v)) return v;
                if (!TryPoint(s, out var p)) return null;
                if (options.UseBasePoint) return options.BasePoint.DistanceTo(p);
                var r = PointPrompt(new PromptPointOptions("\nSpecify second point") { BasePoint = p, UseBasePoint = true }, false);
                return r.Status == PromptStatus.OK ? p.DistanceTo(r.Value) : double.NaN;
            }, "Requires numeric distance or two points.");

        public PromptIntegerResult GetInteger(PromptIntegerOptions options) =>
            Ask(options, options.UseDefaultValue ? options.DefaultValue.ToString(Inv) : null,
                (st, s) => new PromptIntegerResult(st, s), (string line, ref string error) =>
            {
                if (line.Length == 0)
                    return options.UseDefaultValue ? new PromptIntegerResult(PromptStatus.OK, "", options.DefaultValue)
                         : options.AllowNone ? new PromptIntegerResult(PromptStatus.None, "") : null;
                if (!int.TryParse(line, NumberStyles.Integer, Inv, out var v)) return null;
                error = Check(options, v) ?? (v < options.LowerLimit || v > options.UpperLimit
                    ? "Value must be between " + options.LowerLimit + " and " + options.UpperLimit + "." : null);
                return error == null ? new PromptIntegerResult(PromptStatus.OK, "", v) : null;
            }, "Requires an integer value.");

        PromptDoubleResult Real(PromptNumericalOptions o, double? def, Func<string, double?> parse, string invalid) =>
            Ask(o, def?.ToString(Inv), (st, s) => new PromptDoubleResult(st, s), (string line, ref string error) =>
            {
                if (line.Length == 0)
                    return def != null ? new PromptDoubleResult(PromptStatus.OK, "", def.Value)
                         : o.AllowNone ? new PromptDoubleResult(PromptStatus.None, "") : null;
                var v = parse(line);
                if (v == null) return null;
                if (double.IsNaN(v.Value)) return new PromptDoubleResult(PromptStatus.Cancel, "");
                error = Check(o, v.Value);
                return error == null ? new PromptDoubleResult(PromptStatus.OK, "", v.Value) : null;
            }, invalid);

        static string Check(PromptNumericalOptions o, double v) =>
            !o.AllowNegative && v < 0 ? "Value must be positive." : !o.AllowZero && v == 0 ? "Value must be nonzero." : null;

        /// <summary>A point: the nearest entity of the current space within 1 unit that the options allow.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options) =>
            Ask(options, null, (st, s) => new PromptEntityResult(st, s), (string line, ref string error) =>
            {
                if (!TryPoint(line, out var p)) return null;
                var w = p.TransformBy(CurrentUserCoordinateSystem);
                var near = Entities(document.Database.CurrentSpaceId).Where(e => e.DistanceTo(w) <= PickBox).ToList();
                var pick = Nearest(near.Where(options.IsAllowed), w);
                if (pick != null) return new PromptEntityResult(PromptStatus.OK, "", pick.ObjectId);
                error = near.Count > 0 ? (options.RejectMessage ?? "Object is not allowed.").TrimStart('\n') : "Nothing selected.";
                return null;
            }, "Select an object by a point x,y.");

        public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options) => FileName(options, true);

        public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions options) => FileName(options, false);

        // Enter takes InitialFileName (None without one); the result is a full path. On save a name
        // without extension gets the filter's first one; on open the file must exist.
        PromptFileNameResult FileName(PromptFileOptions o, bool open) =>
            Ask(o, string.IsNullOrEmpty(o.InitialFileName) ? null : o.InitialFileName,
                (st, s) => new PromptFileNameResult(st, s), (string line, ref string error) =>
            {
                var s = line.Trim('"');
                if (s.Length == 0) s = o.InitialFileName ?? "";
                if (s.Length == 0) return new PromptFileNameResult(PromptStatus.None, "");
                try
                {
                    if (!open && Path.GetExtension(s) == "") s += FirstExtension(o.Filter);
                    s = Path.GetFullPath(s);
                }
                catch (System.Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
                {
                    error = "Invalid file name."; return null;
                }
                if (open && !File.Exists(s)) { error = "Can't find file \"" + s + "\"."; return null; }
                return new PromptFileNameResult(PromptStatus.OK, s);
            }, "Invalid file name.");

        static string FirstExtension(string filter)
        {
            var parts = (filter ?? "").Split('|');
            var ext = parts.Length > 1 ? parts[1].Split(';')[0].Trim() : "";
            return ext.StartsWith("*.") && ext.IndexOfAny(new[] { '*', '?' }, 2) < 0 ? ext.Substring(1) : "";
        }

        // ---- selection ----

        /// <summary>Every entity of model and paper space that passes the filter; Error when none does.</summary>
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var db = document.Database;
            var ids = new List<ObjectId>();
            if (db.Find(db.BlockTableId.Value) is BlockTable bt)
                foreach (ObjectId id in bt)
                    if (db.Find(id.Value) is BlockTableRecord btr
                        && (btr.Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || btr.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase)))
                        ids.AddRange(Entities(id).Where(e => filter == null || filter.Matches(e)).Select(e => e.ObjectId));
            return Selected(ids);
        }

        public PromptSelectionResult GetSelection() => GetSelection(null);

        /// <summary>
        /// "Select objects": ALL or "W x1,y1 x2,y2" (entities inside the window) ends the selection;
        /// points pick the nearest entity within 1 unit, one per line, until an empty line.
        /// Only entities of the current space that pass the filter count. Error when nothing is selected.
        /// </summary>
        public PromptSelectionResult GetSelection(SelectionFilter filter)
        {
            var ids = new List<ObjectId>();
            var all = Entities(document.Database.CurrentSpaceId).Where(e => filter == null || filter.Matches(e)).ToList();
            var ucs = CurrentUserCoordinateSystem;
            while (true)
            {
                var line = Read("\nSelect objects: ");
                if (line == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                if (line.Length == 0) return Selected(ids);
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                List<Entity> found;
                bool ends = true;
                if (line.Equals("ALL", StringComparison.OrdinalIgnoreCase)) found = all;
                else if (words.Length == 3 && words[0].Equals("W", StringComparison.OrdinalIgnoreCase)
                         && TryPoint(words[1], out var a) && TryPoint(words[2], out var b))
                {
                    a = a.TransformBy(ucs); b = b.TransformBy(ucs);
                    double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X), y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
                    found = all.Where(e =>
                    {
                        var ext = e.Bounds;
                        return ext != null && ext.Value.MinPoint.X >= x0 && ext.Value.MaxPoint.X <= x1
                            && ext.Value.MinPoint.Y >= y0 && ext.Value.MaxPoint.Y <= y1;
                    }).ToList();
                }
                else if (TryPoint(line, out var p))
                {
                    var w = p.TransformBy(ucs);
                    var e = Nearest(all.Where(x => x.DistanceTo(w) <= PickBox), w);
                    found = e == null ? new List<Entity>() : new List<Entity> { e };
                    ends = false;
                }
                else
                {
                    Docs.Output.Write("\n*Invalid selection*\nExpects a point, ALL or W x1,y1 x2,y2");
                    continue;
                }
                int before = ids.Count;
                foreach (var e in found) if (!ids.Contains(e.ObjectId)) ids.Add(e.ObjectId);
                int duplicates = found.Count - (ids.Count - before);
                Docs.Output.Write("\n" + found.Count + " found" + (duplicates > 0 ? " (" + duplicates + " duplicate)" : "") + ", total " + ids.Count);
                if (ends) return Selected(ids);
            }
        }

        static PromptSelectionResult Selected(List<ObjectId> ids) =>
            ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));

        static Entity Nearest(IEnumerable<Entity> entities, Point3d p) =>
            entities.OrderBy(e => e.DistanceTo(p)).FirstOrDefault();

        /// <summary>The entities of a block (model or paper space) that are not erased.</summary>
        static IEnumerable<Entity> Entities(ObjectId space)
        {
            if (!(space.Database?.Find(space.Value) is BlockTableRecord btr)) yield break;
            foreach (ObjectId id in btr)
                if (id.Database.Find(id.Value) is Entity e) yield return e;
        }

        // ---- jigs ----

        /// <summary>
        /// One sample: the jig's Sampler acquires the answer (a point is taken as the final click).
        /// Returns that answer's status (OK, Keyword with its global name, None, Cancel).
        /// </summary>
        public PromptResult Drag(Jig jig)
        {
            var prompts = new JigPrompts(this);
            var sampled = jig.Sample(prompts);
            var r = prompts.Last ?? throw new Runtime.Exception(ErrorStatus.NotApplicable, "The jig's Sampler acquired no input");
            return new PromptResult(r.Status == PromptStatus.OK && sampled == SamplerStatus.Cancel ? PromptStatus.Cancel : r.Status, r.StringResult);
        }

        // ---- the command line ----

        delegate T Interpret<T>(string line, ref string error);

        /// <summary>
        /// Prompts until an answer fits: interpret gets the trimmed line and returns the result, or null
        /// (then a keyword of the options is tried, else the error it set or invalid is written).
        /// </summary>
        T Ask<T>(PromptOptions o, string def, Func<PromptStatus, string, T> make, Interpret<T> interpret, string invalid) where T : class
        {
            var text = PromptText(o, def);
            while (true)
            {
                var line = Read(text);
                if (line == null) return make(PromptStatus.Cancel, "");
                string error = null;
                var r = interpret(line, ref error);
                if (r != null) return r;
                var kw = error == null ? o.Keywords.Match(line) : null;
                if (kw != null) return make(PromptStatus.Keyword, kw.GlobalName);
                Docs.Output.Write("\n" + (error ?? invalid));
            }
        }

        static string PromptText(PromptOptions o, string def)
        {
            var m = (o.Message ?? "").TrimEnd();
            if (!m.StartsWith("\n")) m = "\n" + m;   // every prompt on a line of its own
            if (m.EndsWith(":")) m = m.Substring(0, m.Length - 1).TrimEnd();
            if (o.AppendKeywordsToMessage && o.Keywords.Count > 0) m += " " + o.Keywords.Display();
            if (def != null) m += " <" + def + ">";
            return m + ": ";
        }

        /// <summary>Writes the prompt and reads a line (trimmed); null for ESC or the end of input.</summary>
        static string Read(string prompt)
        {
            var docs = Docs;
            docs.Output.Write(prompt);
            var line = docs.Input();
            if (line != null && docs.Echo) docs.Output.Write(line);
            line = line?.Trim();
            if (line != null && !line.Equals("ESC", StringComparison.OrdinalIgnoreCase)) return line;
            docs.Output.Write("\n*Cancel*");
            return null;
        }

        internal static bool TryNumber(string s, out double value) => double.TryParse(s, NumberStyles.Float, Inv, out value);

        /// <summary>"x,y" or "x,y,z".</summary>
        internal static bool TryPoint(string s, out Point3d point)
        {
            point = default;
            var parts = s.Split(',');
            var v = new double[3];
            if (parts.Length < 2 || parts.Length > 3) return false;
            for (int i = 0; i < parts.Length; i++)
                if (!TryNumber(parts[i].Trim(), out v[i])) return false;
            point = new Point3d(v[0], v[1], v[2]);
            return true;
        }
    }

    /// <summary>An interaction begun by Editor.StartUserInteraction; disposing it ends it.</summary>
    public sealed class EditorUserInteraction : IDisposable
    {
        internal EditorUserInteraction() { }
        public void Dispose() { }
    }
}
