// Stand-in for SelectionFilter and SelectionSet of Autodesk.AutoCAD.EditorInput (AutoCAD .NET API).
// The filter understands DXF 0 (entity type), 8 (layer), both as comma lists with * and ? wildcards,
// and -3 followed by 1001 app names (the entity has XDATA of every app named). Not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class SelectionFilter
    {
        readonly TypedValue[] values;

        public SelectionFilter(TypedValue[] value) { values = (TypedValue[])(value ?? new TypedValue[0]).Clone(); }

        internal bool Matches(Entity e)
        {
            for (int i = 0; i < values.Length; i++)
            {
                var tv = values[i];
                switch (tv.TypeCode)
                {
                    case 0: if (!Wildcard(e.DxfName, tv.Value as string)) return false; break;
                    case 8: if (!Wildcard(e.Layer, tv.Value as string)) return false; break;
                    case -3:
                        var apps = Apps(e);
                        if (apps.Count == 0) return false;
                        for (; i + 1 < values.Length && values[i + 1].TypeCode == 1001; i++)
                            if (!apps.Exists(a => Wildcard(a, values[i + 1].Value as string))) return false;
                        break;
                    // Codes other than 0, 8 and -3 throw here, whereas AutoCAD's filters also
                    // accept others, such as -4 operators and 62 for color.
                    default:
                        throw new Runtime.Exception(ErrorStatus.NotApplicable, "SelectionFilter group code " + tv.TypeCode + " is not supported");
                }
            }
            return true;
        }

        static List<string> Apps(Entity e)
        {
            var apps = new List<string>();
            var xd = e.XData;
            if (xd != null)
                foreach (var tv in xd.AsArray())
                    if (tv.TypeCode == 1001) apps.Add(tv.Value as string);
            return apps;
        }

        // AutoCAD wcmatch, the part used: comma-separated patterns with * and ?, case-insensitive.
        internal static bool Wildcard(string text, string patterns)
        {
            if (text == null || patterns == null) return false;
            foreach (var p in patterns.Split(','))
            {
                // Only * and ? are wildcards here, whereas AutoCAD's matching also treats #, @, ~
                // and brackets as special.
                var rx = "^" + Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (Regex.IsMatch(text, rx, RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }
    }

    public sealed class SelectionSet
    {
        readonly ObjectId[] ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { this.ids = new List<ObjectId>(ids).ToArray(); }
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }
}
