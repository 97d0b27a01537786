using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using MIVELIA.Road;

namespace JALDALIX.Core.Qc41
{
    /// <summary>Artwork of one sign (signart.json). Coordinates are relative to the panel centre:
    /// partial art in units of the panel width, full art in any unit (Qc41SignArt.Fit scales it).</summary>
    public sealed class SignArt
    {
        /// <summary>The art replaces the whole panel (border and fill included).</summary>
        public bool Full;
        /// <summary>Height/width of a full-art rectangle, e.g. 0.5 for 480×240.</summary>
        public double Aspect;
        /// <summary>Bar of a partial-art sign, used when style and definition set none.</summary>
        public string Bar;
        public List<TPrim> Prims = new List<TPrim>();
    }

    /// <summary>All sign art, by code (case-insensitive).</summary>
    public sealed class SignArtSet
    {
        public static SignArtSet Current { get; set; }

        readonly Dictionary<string, SignArt> arts = new Dictionary<string, SignArt>(StringComparer.OrdinalIgnoreCase);

        public SignArt Get(string code) => code != null && arts.TryGetValue(code, out var a) ? a : null;

        /// <summary>Reads { "signs": [ { "code", "full", "aspect", "bar", "prims": [ … ] } ] }; "{}" gives an empty set.
        /// A prim: "kind" (a TpKind name), "pts" [[x,y],…], "holes" [[[x,y],…],…], "b" (bulges), "closed",
        /// "c" [x,y], "r", "h", "rot", "w", "wf" (default 1), "center" (default true), "text", "color".</summary>
        public static SignArtSet FromJson(string json)
        {
            var ser = new DataContractJsonSerializer(typeof(ArtFile));
            ArtFile f;
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json ?? "{}"))) f = (ArtFile)ser.ReadObject(ms);
            var set = new SignArtSet();
            foreach (var s in f?.Signs ?? new List<ArtDto>())
            {
                if (string.IsNullOrEmpty(s?.Code)) continue;
                set.arts[s.Code] = new SignArt { Full = s.Full, Aspect = s.Aspect, Bar = s.Bar,
                    Prims = (s.Prims ?? new List<PrimDto>()).Select(ToPrim).ToList() };
            }
            return set;
        }

        static TPrim ToPrim(PrimDto d)
        {
            if (!Enum.TryParse(d.Kind, true, out TpKind k) || !Enum.IsDefined(typeof(TpKind), k))
                throw new FormatException("signart.json: kind \"" + d.Kind + "\" không hợp lệ");
            return new TPrim
            {
                Kind = k, Pts = Pts(d.Pts), Holes = d.Holes?.Select(Pts).ToList(), Closed = d.Closed, B = d.B,
                C = d.C != null && d.C.Length >= 2 ? new V2(d.C[0], d.C[1]) : new V2(),
                R = d.R, H = d.H, Rot = d.Rot, W = d.W, Wf = d.Wf ?? 1, Center = d.Center ?? true, Text = d.Text, Color = d.Color,
            };
        }

        static List<V2> Pts(List<double[]> l) => l?.Select(p => new V2(p[0], p[1])).ToList();

        [DataContract] sealed class ArtFile { [DataMember(Name = "signs")] public List<ArtDto> Signs; }

        [DataContract]
        sealed class ArtDto
        {
            [DataMember(Name = "code")] public string Code;
            [DataMember(Name = "full")] public bool Full;
            [DataMember(Name = "aspect")] public double Aspect;
            [DataMember(Name = "bar")] public string Bar;
            [DataMember(Name = "prims")] public List<PrimDto> Prims;
        }

        [DataContract]
        sealed class PrimDto
        {
            [DataMember(Name = "kind")] public string Kind;
            [DataMember(Name = "pts")] public List<double[]> Pts;
            [DataMember(Name = "holes")] public List<List<double[]>> Holes;
            [DataMember(Name = "b")] public List<double> B;
            [DataMember(Name = "closed")] public bool Closed;
            [DataMember(Name = "c")] public double[] C;
            [DataMember(Name = "r")] public double R;
            [DataMember(Name = "h")] public double H;
            [DataMember(Name = "rot")] public double Rot;
            [DataMember(Name = "w")] public double W;
            [DataMember(Name = "wf")] public double? Wf;
            [DataMember(Name = "center")] public bool? Center;
            [DataMember(Name = "text")] public string Text;
            [DataMember(Name = "color")] public string Color;
        }
    }
}
