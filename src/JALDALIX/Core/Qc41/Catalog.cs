/*
 * Holds the rule-parameter tables for sign, marking, delineator and work-zone planning,
 * round-tripped through JSON with DataContractJsonSerializer. Deserialization first resets every
 * table to an empty default, then repairs two tables that the JSON set to null. FillMissing merges
 * a bundled default catalogue into a user catalogue without overriding user choices. The lookup
 * helpers match codes, shapes and groups case-insensitively and pick speed or radius bands with a
 * 1e-9 tolerance. Unverified walks the same tables to list every item whose Verified flag is still
 * false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace JALDALIX.Core.Qc41
{
    /// <summary>QCVN 41 constant-curvature row: R ≤ Rmax → warning sign (left/right of deflection).</summary>
    [DataContract]
    public sealed class CurveWarningRule : Qc41Item
    {
        /// <summary>
        /// Qc41Plan.CurveSigns skips curves whose radius exceeds this (or RMaxMountain when the
        /// Mountain option is set and it is positive); angle breaks have radius 0 and are never
        /// skipped on radius.
        /// </summary>
        [DataMember(Name = "rMax")] public double RMax;
        /// <summary>Wider warning radius on mountainous roads (optional).</summary>
        [DataMember(Name = "rMaxMountain", EmitDefaultValue = false)] public double RMaxMountain;
        /// <summary>
        /// In degrees; 0 (left out of the JSON) turns the deflection check off.
        /// </summary>
        [DataMember(Name = "minDeflectionDeg", EmitDefaultValue = false)] public double MinDeflectionDeg;
        /// <summary>
        /// An empty SignLeft makes CurveSigns return no signs at all; the opposite travel direction
        /// gets the mirrored sign.
        /// </summary>
        [DataMember(Name = "signLeft")] public string SignLeft;
        [DataMember(Name = "signRight")] public string SignRight;
    }

    /// <summary>
    /// Rule-parameter catalogue for QCVN 41:2024/BGTVT. Every dimension lives here — nothing is a
    /// drawing constant. Unverified items are badged so the audit can list them.
    /// </summary>
    [DataContract]
    public sealed class Qc41Catalog
    {
        [DataMember(Name = "standard")] public string Standard = "QCVN 41:2024/BGTVT";
        [DataMember(Name = "signs")] public List<SignDef> Signs = new List<SignDef>();
        [DataMember(Name = "signSizes")] public List<SignSize> SignSizes = new List<SignSize>();
        [DataMember(Name = "signPlacement")] public SignPlacementRule SignPlacement = new SignPlacementRule();
        [DataMember(Name = "warningDistance")] public List<SpeedDistance> WarningDistance = new List<SpeedDistance>();
        [DataMember(Name = "curveWarning")] public CurveWarningRule CurveWarning = new CurveWarningRule();
        [DataMember(Name = "markings")] public List<MarkingDef> Markings = new List<MarkingDef>();
        [DataMember(Name = "delineators")] public DelineatorRule Delineators = new DelineatorRule();
        [DataMember(Name = "workZone")] public WorkZoneRule WorkZone = new WorkZoneRule();
        [DataMember(Name = "signStyles")] public List<SignStyle> SignStyles = new List<SignStyle>();
        [DataMember(Name = "typical")] public TypicalRule Typical = new TypicalRule();
        [DataMember(Name = "note", EmitDefaultValue = false)] public string Note;

        /// <summary>Default empty tables before deserializing, so a catalogue missing a table still loads.</summary>
        [OnDeserializing]
        private void Init(StreamingContext c)
        {
            // DataContractJsonSerializer builds objects without running constructors or field
            // initializers, so without this every table absent from the JSON would be null.
            Standard = "QCVN 41:2024/BGTVT";
            Signs = new List<SignDef>();
            SignSizes = new List<SignSize>();
            SignPlacement = new SignPlacementRule();
            WarningDistance = new List<SpeedDistance>();
            CurveWarning = new CurveWarningRule();
            Markings = new List<MarkingDef>();
            Delineators = new DelineatorRule();
            WorkZone = new WorkZoneRule();
            SignStyles = new List<SignStyle>();
            Typical = new TypicalRule();
        }

        /// <summary>Replace tables written as null by empty ones.</summary>
        [OnDeserialized]
        private void Done(StreamingContext c)
        {
            // An explicit null in the JSON overwrites the defaults from Init; only these two
            // tables are restored, so any other table written as null stays null.
            if (SignStyles == null) SignStyles = new List<SignStyle>();
            if (Typical == null) Typical = new TypicalRule();
        }

        /// <summary>Hoist new bundled default tables into a user catalogue that predates them.
        /// Only missing, user-orderable pieces are added — never overwrites an existing choice.</summary>
        public int FillMissing(Qc41Catalog def)
        {
            // No defaults means nothing is added.
            if (def == null) return 0;
            int added = 0;
            // The default styles are copied as a whole only into an empty list, and this counts as
            // one addition; the list then holds the same SignStyle objects as def.
            if (SignStyles.Count == 0 && def.SignStyles.Count > 0) { SignStyles.AddRange(def.SignStyles); added++; }
            if (Typical == null || Typical.Posts.Count == 0)
                if (def.Typical != null && def.Typical.Posts.Count > 0) { Typical = def.Typical; added++; }
            // Rows are keyed by shape plus road. For example, a user with circle/ordinary and
            // defaults with circle/ordinary and circle/expressway gains only circle/expressway,
            // adding 1.
            foreach (SignSize s in def.SignSizes)
                if (!SignSizes.Any(x => string.Equals(x.Shape, s.Shape, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Road, s.Road, StringComparison.OrdinalIgnoreCase)))
                { SignSizes.Add(s); added++; }
            // signs keep the user's order but absorb missing appearance properties from the defaults
            // (e.g. square → diamond). User-custom codes are untouched.
            foreach (SignDef s in Signs)
            {
                // A user-custom code has no default row, so it is skipped.
                SignDef d = def.Sign(s.Code);
                if (d == null) continue;
                // Only a sign with all five appearance properties unset is filled; setting any one
                // of them keeps the default appearance out entirely.
                bool missing = s.Fill == null && s.Border == null && s.Symbol == null && s.Bar == null
                    && s.Inner == null;
                bool hasDef = d.Fill != null || d.Border != null || d.Symbol != null || d.Bar != null
                    || d.Inner != null;
                if (missing && hasDef)
                {
                    s.Fill = d.Fill; s.Border = d.Border; s.Symbol = d.Symbol; s.Bar = d.Bar;
                    s.Inner = d.Inner;
                    // The default aspect is used only when the user's aspect is zero or negative.
                    if (s.Aspect <= 0) s.Aspect = d.Aspect;
                    if (string.Equals(d.Shape, "diamond", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(s.Shape, "square", StringComparison.OrdinalIgnoreCase))
                        s.Shape = d.Shape;          // diamond sign misclassified as square
                    added++;
                }
            }
            // The number of pieces hoisted; 0 means the catalogue is unchanged.
            return added;
        }

        public SignStyle Style(string group)
        {
            // Upper-casing makes the alias check case-insensitive, so "ie" also maps to "I".
            string g = (group ?? "").ToUpperInvariant();
            if (g == "IE") g = "I"; // legacy alias
            return SignStyles.FirstOrDefault(s => string.Equals(s.Group, g, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Returns the first matching row, or null when the code is absent.
        /// </summary>
        public SignDef Sign(string code) => Signs.FirstOrDefault(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase));
        public MarkingDef Marking(string code) => Markings.FirstOrDefault(m => string.Equals(m.Code, code, StringComparison.OrdinalIgnoreCase));
        public MarkingDef Marking(string code, double speed)
        {
            // Among rows with this code whose speed band contains the speed, the one with the
            // lowest SpeedMax wins. For example, with bands 0–60 and 0–120 at speed 50 both match
            // and 0–60 is chosen; at speed 130 neither matches and the fallback applies.
            var cand = Markings.Where(m => string.Equals(m.Code, code, StringComparison.OrdinalIgnoreCase)
                                            && speed >= m.SpeedMin - 1e-9 && speed <= m.SpeedMax + 1e-9).OrderBy(m => m.SpeedMax).FirstOrDefault();
            return cand ?? Marking(code); // fall back to the first row with this code
        }
        /// <summary>
        /// Looks for an exact shape and road match first, then the "ordinary" row of the same
        /// shape.
        /// </summary>
        public SignSize SignSizeRow(string shape, string road) =>
            SignSizes.FirstOrDefault(x => string.Equals(x.Shape, shape, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Road, road, StringComparison.OrdinalIgnoreCase))
            ?? SignSizes.FirstOrDefault(x => string.Equals(x.Shape, shape, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Road, "ordinary", StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// 0.7 is used when neither row exists.
        /// </summary>
        public double SignSizeFor(string shape, string road) => SignSizeRow(shape, road)?.Size ?? 0.7;

        /// <summary>Warning distance (m) for the smallest speed band covering <paramref name="speed"/>, else the highest band.</summary>
        public static double BySpeed(IList<SpeedDistance> table, double speed, double fallback)
        {
            if (table == null || table.Count == 0) return fallback;
            // With bands capped at 60, 80 and 100, speed 70 selects the 80 row; speed 130 matches
            // none and falls to the 100 row. The fallback argument applies only to an empty table.
            var row = table.Where(x => speed <= x.SpeedMax + 1e-9).OrderBy(x => x.SpeedMax).FirstOrDefault()
                      ?? table.OrderByDescending(x => x.SpeedMax).First();
            return row.Distance;
        }

        /// <summary>Max cọc tiêu spacing (m) for a curve radius; infinite R → straight spacing.</summary>
        public static double ByRadius(IList<RadiusSpacing> table, double r, double straight)
        {
            // Picks the smallest RMax at or above r. With rows 50 and 100, r = 75 uses the 100
            // row, while r = 200 matches none and gets straight spacing.
            if (double.IsInfinity(r) || table == null || table.Count == 0) return straight;
            var row = table.Where(x => r <= x.RMax + 1e-9).OrderBy(x => x.RMax).FirstOrDefault();
            return row != null ? row.Spacing : straight;
        }

        /// <summary>Every catalogue value that is still Verified=false — drives the badges + audit.</summary>
        public List<string> Unverified()
        {
            var l = new List<string>();
            Add(SignPlacement, "vị trí đặt biển"); Add(CurveWarning, "biển cảnh báo đường cong");
            Add(Delineators, "cọc tiêu"); Add(WorkZone, "vùng thi công");
            // Unverified sizes are reported once per distinct shape, in one combined entry.
            var nv = SignSizes.Where(x => !x.Verified).Select(x => x.Shape).Distinct().ToList();
            if (nv.Count > 0) l.Add("kích thước biển " + string.Join(", ", nv) + " (giá trị ký hiệu)");
            if (WorkZone != null)
            {
                // The formula taper item is checked only while the formula taper is enabled.
                Add(WorkZone.TaperFormula ? WorkZone.TaperFormulaItem : null, "côn công trường theo công thức");
                foreach (var b in WorkZone.Buffer) Add(b, "đoạn đệm công trường ≤" + b.SpeedMax + " km/h");
                Add(WorkZone.EndItem, "côn kết thúc / bước chóp nón");
                foreach (var a in WorkZone.Advance) Add(a, "biển báo trước " + a.Code + " " + a.Distance + " m");
            }
            if (SignStyles.Any(s => !s.Verified))
                l.Add("màu / bề rộng viền biển nhóm " + string.Join(", ", SignStyles.Where(s => !s.Verified).Select(s => s.Group)));
            if (Typical != null)
            {
                foreach (var p in Typical.Posts) Add(p, "cột biển " + p.Id);
                // The delineator and cone details are audited only when they have a positive
                // height.
                if (Typical.Delineator != null && Typical.Delineator.Height > 0) Add(Typical.Delineator, "cấu tạo cọc tiêu");
                if (Typical.Cone != null && Typical.Cone.Height > 0) Add(Typical.Cone, "cấu tạo chóp nón");
            }
            foreach (var w in WarningDistance) Add(w, "khoảng cách cảnh báo ≤" + w.SpeedMax + " km/h");
            foreach (var m in Markings) Add(m, "vạch " + m.Code);
            return l;

            // Skips null items and appends the item's Source in parentheses when it has one.
            void Add(Qc41Item i, string what) { if (i != null && !i.Verified) l.Add(what + (string.IsNullOrEmpty(i.Source) ? "" : " (" + i.Source + ")")); }
        }

        public static Qc41Catalog FromJson(string json)
        {
            var s = new DataContractJsonSerializer(typeof(Qc41Catalog));
            // The text is decoded as UTF-8, and serializer errors propagate to the caller.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) return (Qc41Catalog)s.ReadObject(ms);
        }
        public string ToJson()
        {
            var s = new DataContractJsonSerializer(typeof(Qc41Catalog));
            // Members marked EmitDefaultValue = false are omitted while they hold their default
            // value.
            using (var ms = new MemoryStream()) { s.WriteObject(ms, this); return Encoding.UTF8.GetString(ms.ToArray()); }
        }
        /// <summary>
        /// Reads the whole file as UTF-8 and goes through FromJson, so the same deserialization
        /// defaults apply.
        /// </summary>
        public static Qc41Catalog Load(string path) => FromJson(File.ReadAllText(path, Encoding.UTF8));
    }
}
