// Stand-in for the prompt options and results of Autodesk.AutoCAD.EditorInput (AutoCAD .NET API):
// PromptStatus, keywords, Prompt*Options and Prompt*Result. Editor.cs does the prompting. Not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// AutoCAD's PromptStatus also has Modeless and Other, which this enum lacks.
    /// </summary>
    public enum PromptStatus { OK = 5100, None = 5000, Error = -5001, Cancel = -5002, Keyword = -5005 }

    public sealed class Keyword
    {
        internal Keyword(string globalName, string localName, string displayName)
        {
            GlobalName = globalName; LocalName = localName; DisplayName = displayName;
        }
        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
    }

    public sealed class KeywordCollection : IEnumerable
    {
        readonly List<Keyword> items = new List<Keyword>();

        internal KeywordCollection() { }

        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName, string displayName) => items.Add(new Keyword(globalName, localName, displayName));
        public void Clear() => items.Clear();
        public int Count => items.Count;
        /// <summary>Global name of the keyword that Enter gives in GetKeywords.</summary>
        public string Default { get; set; }
        public IEnumerator GetEnumerator() => items.GetEnumerator();

        /// <summary>
        /// The keyword typed: its local or global name (a leading "_" picks a global name), case-insensitive,
        /// or a prefix of exactly one local name; null otherwise.
        /// </summary>
        internal Keyword Match(string input)
        {
            if (string.IsNullOrEmpty(input)) return null;
            if (input.Length > 1 && input[0] == '_')
                return items.Find(k => string.Equals(k.GlobalName, input.Substring(1), StringComparison.OrdinalIgnoreCase));
            var exact = items.Find(k => string.Equals(k.LocalName, input, StringComparison.OrdinalIgnoreCase))
                     ?? items.Find(k => string.Equals(k.GlobalName, input, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            var prefixed = items.FindAll(k => k.LocalName.StartsWith(input, StringComparison.OrdinalIgnoreCase));
            return prefixed.Count == 1 ? prefixed[0] : null;
        }

        internal string Display() => "[" + string.Join("/", items.ConvertAll(k => k.DisplayName)) + "]";
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        internal readonly List<KeyValuePair<Type, bool>> Allowed = new List<KeyValuePair<Type, bool>>();
        internal string RejectMessage;

        public PromptEntityOptions(string message) : base(message) { }
        /// <summary>
        /// AddAllowedClass here accepts calls in any order, but AutoCAD's throws unless
        /// SetRejectMessage was called before it.
        /// </summary>
        public void SetRejectMessage(string message) { RejectMessage = message; }
        /// <summary>Limits the pick to type (exactMatch) or type and its subclasses.</summary>
        public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add(new KeyValuePair<Type, bool>(type, exactMatch));

        internal bool IsAllowed(Entity e) =>
            Allowed.Count == 0 || Allowed.Exists(a => a.Value ? e.GetType() == a.Key : a.Key.IsInstanceOfType(e));
    }

    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
    }

    public sealed class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        /// <summary>When false, a space ends the string (only the first word is taken).</summary>
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }

    public abstract class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool UseDefaultValue { get; set; }
    }

    public sealed class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
    }

    public sealed class PromptDistanceOptions : PromptNumericalOptions
    {
        public PromptDistanceOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public sealed class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = short.MinValue;
        public int UpperLimit { get; set; } = short.MaxValue;
    }

    /// <summary>File-name prompts: the host has no dialog (FILEDIA 0), the name is typed.</summary>
    public abstract class PromptFileOptions : PromptOptions
    {
        protected PromptFileOptions(string message) : base(message) { }
        /// <summary>Dialog filter "Description|*.a;*.b|..."; on save the first extension is added to a name without one.</summary>
        public string Filter { get; set; }
        /// <summary>Given by Enter.</summary>
        public string InitialFileName { get; set; }
    }

    public sealed class PromptOpenFileOptions : PromptFileOptions
    {
        public PromptOpenFileOptions(string message) : base(message) { }
    }

    public sealed class PromptSaveFileOptions : PromptFileOptions
    {
        public PromptSaveFileOptions(string message) : base(message) { }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult ?? ""; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string s, Point3d value = default) : base(status, s) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        /// <summary>
        /// Unlike AutoCAD's PromptEntityResult, this one has no PickedPoint giving where the entity
        /// was picked.
        /// </summary>
        internal PromptEntityResult(PromptStatus status, string s, ObjectId id = default) : base(status, s) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public sealed class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string s, double value = 0) : base(status, s) { Value = value; }
        public double Value { get; }
    }

    public sealed class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, string s, int value = 0) : base(status, s) { Value = value; }
        public int Value { get; }
    }

    public sealed class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus status, string s) : base(status, s) { }
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        /// <summary>The selection; null unless Status is OK.</summary>
        public SelectionSet Value { get; }
    }
}
