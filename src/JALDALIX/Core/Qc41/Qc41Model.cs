/*
 * Data-contract records for normalised QC41 specification data: sign definitions and styles, sign
 * posts with footings, delineator posts, traffic cones, sign sizes and placement, lane markings,
 * delineator spacing and work-zone rules. Every record except FootingDef derives from Qc41Item, so
 * it carries a source reference and a verified flag. The types nest into one tree: TypicalRule
 * holds posts, a delineator and a cone, and WorkZoneRule holds speed/distance tables, advance
 * signs and notes. The DataContractSerializer builds objects without running constructors or field
 * initializers, so classes with defaults restore them in an OnDeserializing hook before member
 * values are read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace JALDALIX.Core.Qc41
{
    /// <summary>Một mục dữ liệu chuẩn hoá từ QC41; Source giữ tham chiếu bảng để kiểm tra chéo.</summary>
    [DataContract]
    public abstract class Qc41Item
    {
        /// <summary>
        /// With EmitDefaultValue off, a null Source is left out of the written output instead of
        /// being written as null.
        /// </summary>
        [DataMember(Name = "source", EmitDefaultValue = false)] public string Source;
        /// <summary>
        /// Verified has no EmitDefaultValue setting, so it is always written, including when false.
        /// </summary>
        [DataMember(Name = "verified")] public bool Verified;
    }

    [DataContract]
    public sealed class SignDef : Qc41Item
    {
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "group")] public string Group;
        [DataMember(Name = "shape")] public string Shape;
        [DataMember(Name = "endCode", EmitDefaultValue = false)] public string EndCode;
        [DataMember(Name = "fill", EmitDefaultValue = false)] public string Fill;
        [DataMember(Name = "border", EmitDefaultValue = false)] public string Border;
        [DataMember(Name = "symbol", EmitDefaultValue = false)] public string Symbol;
        [DataMember(Name = "bar", EmitDefaultValue = false)] public string Bar;
        [DataMember(Name = "inner", EmitDefaultValue = false)] public string Inner;
        /// <summary>
        /// Aspect is left out of the output when it is 0.0, and a reader that finds it missing gets
        /// 0 back, so zero here means no value was given.
        /// </summary>
        [DataMember(Name = "aspect", EmitDefaultValue = false)] public double Aspect;
    }

    [DataContract]
    public sealed class SignStyle : Qc41Item
    {
        [DataMember(Name = "group")] public string Group;
        [DataMember(Name = "fill")] public string Fill;
        [DataMember(Name = "border")] public string Border;
        [DataMember(Name = "symbol")] public string Symbol;
        [DataMember(Name = "borderRatio")] public double BorderRatio;
        [DataMember(Name = "bar", EmitDefaultValue = false)] public string Bar;
    }

    /// <summary>
    /// FootingDef does not derive from Qc41Item, so a footing has no source or verified flag of its
    /// own and relies on the PostDef that owns it.
    /// </summary>
    [DataContract]
    public sealed class FootingDef
    {
        [DataMember(Name = "width")] public double Width;
        [DataMember(Name = "length")] public double Length;
        [DataMember(Name = "depth")] public double Depth;
        /// <summary>
        /// Ballast is written only when nonzero, so a footing with no ballast round-trips as 0.
        /// </summary>
        [DataMember(Name = "ballast", EmitDefaultValue = false)] public double Ballast;
        [DataMember(Name = "concrete")] public string Concrete;
    }

    [DataContract]
    public sealed class PostDef : Qc41Item
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "material")] public string Material;
        [DataMember(Name = "diameter")] public double Diameter;
        [DataMember(Name = "thickness")] public double Thickness;
        [DataMember(Name = "embed")] public double Embed;
        /// <summary>
        /// Posts is 1 for a new object, and the hook below restores 1 during deserialization, so a
        /// record without "posts" reads as one post, not zero.
        /// </summary>
        [DataMember(Name = "posts")] public int Posts = 1;
        [DataMember(Name = "top")] public double Top;
        [DataMember(Name = "clearHeight", EmitDefaultValue = false)] public double ClearHeight;
        [DataMember(Name = "spacing", EmitDefaultValue = false)] public double Spacing;
        [DataMember(Name = "band")] public double Band;
        [DataMember(Name = "connection", EmitDefaultValue = false)] public string Connection;
        /// <summary>
        /// Footing starts non-null, and the deserialization hook recreates it, so a post read
        /// without a "footing" member still has an empty FootingDef.
        /// </summary>
        [DataMember(Name = "footing")] public FootingDef Footing = new FootingDef();
        /// <summary>
        /// The hook runs before member values are read, so any values present in the input
        /// overwrite these defaults.
        /// </summary>
        [OnDeserializing] void Init(StreamingContext c) { Posts = 1; Footing = new FootingDef(); }
    }

    [DataContract]
    public sealed class DelineatorPostDef : Qc41Item
    {
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "material")] public string Material;
        [DataMember(Name = "section")] public double Section;
        [DataMember(Name = "height")] public double Height;
        [DataMember(Name = "embed")] public double Embed;
        [DataMember(Name = "redTop")] public double RedTop;
        [DataMember(Name = "reflectorHeight")] public double ReflectorHeight;
        [DataMember(Name = "reflectorWidth")] public double ReflectorWidth;
    }

    [DataContract]
    public sealed class ConeDef : Qc41Item
    {
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "height")] public double Height;
        [DataMember(Name = "base")] public double Base;
        [DataMember(Name = "bottom")] public double Bottom;
        [DataMember(Name = "top")] public double Top;
        [DataMember(Name = "bandTop")] public double BandTop;
        [DataMember(Name = "bandBottom")] public double BandBottom;
    }

    [DataContract]
    public sealed class TypicalRule : Qc41Item
    {
        /// <summary>
        /// Posts starts as an empty list rather than null, so Post(id) can search it even when the
        /// input has no "posts" member.
        /// </summary>
        [DataMember(Name = "posts")] public List<PostDef> Posts = new List<PostDef>();
        [DataMember(Name = "single")] public string Single = "single";
        [DataMember(Name = "double")] public string Double = "double";
        /// <summary>
        /// The default two-post width is 1.2, and the hook below reinstates it when the input omits
        /// "twoPostWidth".
        /// </summary>
        [DataMember(Name = "twoPostWidth")] public double TwoPostWidth = 1.2;
        [DataMember(Name = "delineator")] public DelineatorPostDef Delineator = new DelineatorPostDef();
        [DataMember(Name = "cone")] public ConeDef Cone = new ConeDef();
        /// <summary>
        /// This reset repeats every field initializer of TypicalRule. A default changed in only one
        /// of the two places would give different values for constructed and deserialized objects.
        /// </summary>
        [OnDeserializing] void Init(StreamingContext c)
        {
            Posts = new List<PostDef>(); Single = "single"; Double = "double"; TwoPostWidth = 1.2;
            Delineator = new DelineatorPostDef(); Cone = new ConeDef();
        }
        /// <summary>
        /// The lookup ignores case and returns the first match, or null when none matches. For
        /// example, Post("p1") finds a post whose Id is "P1", and with duplicate ids the earlier
        /// entry wins.
        /// </summary>
        public PostDef Post(string id) => Posts.FirstOrDefault(p => string.Equals(p.Id, id,
            System.StringComparison.OrdinalIgnoreCase));
    }

    [DataContract]
    public sealed class SignSize : Qc41Item
    {
        [DataMember(Name = "shape")] public string Shape;
        [DataMember(Name = "road")] public string Road;
        [DataMember(Name = "size")] public double Size;
    }

    [DataContract]
    public sealed class SignPlacementRule : Qc41Item
    {
        [DataMember(Name = "heightRural")] public double HeightRural;
        [DataMember(Name = "heightUrban")] public double HeightUrban;
        [DataMember(Name = "edgeMin")] public double EdgeMin;
        [DataMember(Name = "edgeMax")] public double EdgeMax;
        [DataMember(Name = "minSpacing")] public double MinSpacing;
    }

    [DataContract]
    public sealed class SpeedDistance : Qc41Item
    {
        [DataMember(Name = "speedMax")] public double SpeedMax;
        [DataMember(Name = "distance")] public double Distance;
    }

    [DataContract]
    public sealed class MarkingDef : Qc41Item
    {
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "color")] public string Color;
        [DataMember(Name = "width")] public double Width;
        [DataMember(Name = "dash")] public double Dash;
        [DataMember(Name = "gap")] public double Gap;
        /// <summary>
        /// The JSON name "double" maps to DoubleSpacing, and it is written only when nonzero.
        /// </summary>
        [DataMember(Name = "double", EmitDefaultValue = false)] public double DoubleSpacing;
        [DataMember(Name = "inset", EmitDefaultValue = false)] public double Inset;
        [DataMember(Name = "speedMin")] public double SpeedMin;
        /// <summary>
        /// SpeedMax defaults to 999, and the hook restores that value, so a marking without
        /// "speedMax" has no practical upper speed bound, while SpeedMin defaults to 0.
        /// </summary>
        [DataMember(Name = "speedMax")] public double SpeedMax = 999;
        [OnDeserializing] void Init(StreamingContext c) { SpeedMax = 999; }
        /// <summary>
        /// A marking counts as solid if either dash or gap is zero or negative. For example, Dash 3
        /// with Gap 0 is solid, and Dash 3 with Gap 6 is dashed.
        /// </summary>
        public bool Solid => Dash <= 0 || Gap <= 0;
    }

    [DataContract]
    public sealed class RadiusSpacing : Qc41Item
    {
        [DataMember(Name = "rMax")] public double RMax;
        [DataMember(Name = "spacing")] public double Spacing;
    }

    [DataContract]
    public sealed class DelineatorRule : Qc41Item
    {
        [DataMember(Name = "straightSpacing")] public double StraightSpacing;
        [DataMember(Name = "expresswaySpacing", EmitDefaultValue = false)] public double ExpresswaySpacing;
        [DataMember(Name = "minPerRow", EmitDefaultValue = false)] public int MinPerRow;
        [DataMember(Name = "edgeOffset")] public double EdgeOffset;
        /// <summary>
        /// Curve is kept non-null here and in the hook, so code can iterate it even when the input
        /// has no curve table.
        /// </summary>
        [DataMember(Name = "curve")] public List<RadiusSpacing> Curve = new List<RadiusSpacing>();
        [DataMember(Name = "requiredRadius", EmitDefaultValue = false)] public double RequiredRadius;
        [OnDeserializing] void Init(StreamingContext c) { Curve = new List<RadiusSpacing>(); }
    }

    [DataContract]
    public sealed class AdvanceSign : Qc41Item
    {
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "distance")] public double Distance;
        [DataMember(Name = "speedLimitOnly", EmitDefaultValue = false)] public bool SpeedLimitOnly;
    }

    [DataContract]
    public sealed class WorkZoneRule : Qc41Item
    {
        [DataMember(Name = "sectionSign")] public string SectionSign;
        /// <summary>
        /// TaperFormula is true unless the input sets it to false, because the hook reinstates true
        /// before members are read.
        /// </summary>
        [DataMember(Name = "taperFormula")] public bool TaperFormula = true;
        /// <summary>
        /// TaperFormulaItem and EndItem are Qc41Note records, which carry only a source reference
        /// and a verified flag.
        /// </summary>
        [DataMember(Name = "taperFormulaItem")] public Qc41Note TaperFormulaItem = new Qc41Note();
        /// <summary>
        /// Taper and Buffer are lists of SpeedDistance pairs, each giving a distance together with
        /// the top speed it applies to.
        /// </summary>
        [DataMember(Name = "taper")] public List<SpeedDistance> Taper = new List<SpeedDistance>();
        [DataMember(Name = "buffer")] public List<SpeedDistance> Buffer = new List<SpeedDistance>();
        [DataMember(Name = "coneSpacingTaper")] public double ConeSpacingTaper;
        [DataMember(Name = "coneSpacing")] public double ConeSpacing;
        [DataMember(Name = "advance")] public List<AdvanceSign> Advance = new List<AdvanceSign>();
        [DataMember(Name = "endLength")] public double EndLength;
        [DataMember(Name = "endItem")] public Qc41Note EndItem = new Qc41Note();
        [DataMember(Name = "signSpeed")] public string SignSpeed;
        [DataMember(Name = "signEnd")] public string SignEnd;
        /// <summary>
        /// The hook rebuilds every list and note, so none of them is null after reading input that
        /// omits them, and it sets TaperFormula back to its default of true.
        /// </summary>
        [OnDeserializing] void Init(StreamingContext c)
        {
            TaperFormula = true;
            TaperFormulaItem = new Qc41Note();
            EndItem = new Qc41Note();
            Taper = new List<SpeedDistance>();
            Buffer = new List<SpeedDistance>();
            Advance = new List<AdvanceSign>();
        }
    }

    /// <summary>Dòng chú thích đặc tả, cần được giữ nhưng chưa là giá trị chọn tự động.</summary>
    [DataContract]
    public sealed class Qc41Note : Qc41Item { }
}
