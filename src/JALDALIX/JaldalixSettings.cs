/*
 * Maps the command options to registry values under one key and back. Current loads them lazily on
 * first access and caches the object. Save normalizes and writes every field, then makes the saved
 * object the cache, and Reload rereads the registry. Load and Save must list the same value names,
 * since a field that is read but never written would never keep a change.
 */
using System;
using JALDALIX.Core;
using lorlaVik;

namespace JALDALIX
{
    /// <summary>Reads the JALDALIX.dll command dialog settings from the registry into the pure-core <see cref="JaldalixOptions"/> object used by every command, and writes them back.</summary>
    internal static class JaldalixSettings
    {
        /// <summary>
        /// Null until first read through Current, or until Save or Reload sets it. Every caller of
        /// Current shares this one instance, so edits to it are seen everywhere even before any
        /// Save.
        /// </summary>
        private static JaldalixOptions current;
        public static JaldalixOptions Current
        {
            get { return current ?? (current = Load()); }
        }

        public static JaldalixOptions Load()
        {
            // Value names differ from property names in places: UseLayer is stored as Clayer and
            // FeatureName as TENDIAVAT. Renaming a property must therefore not rename its value.
            String keyDir = "MIVELIA\\Road\\JALDALIX";
            // The third argument of each Get is its fallback, for example text height 1, arrow
            // scale 10, two decimals, and 30 for both UnfoldLeft and UnfoldRight.
            var o = new JaldalixOptions
            {
                TextHeight  = Regs.Get<Double>(keyDir, "Height", 1.0, RegTFType.YesNo),
                ArrowScale  = Regs.Get<Double>(keyDir, "Arrow", 10.0, RegTFType.YesNo),
                Offset      = Regs.Get<Double>(keyDir, "Offset", 0.0, RegTFType.YesNo),
                Decimals    = Regs.Get<Int32>(keyDir, "Decimal", 2, RegTFType.YesNo),
                UseLayer    = Regs.Get<Boolean>(keyDir, "Clayer", true, RegTFType.YesNo),
                ArrowLeader = Regs.Get<Boolean>(keyDir, "ArrowStyle", true, RegTFType.YesNo),
                FeatureName = Regs.Get<String>(keyDir, "TENDIAVAT", "", RegTFType.YesNo),
                DetailStep  = Regs.Get<Double>(keyDir, "DetailStep", 20.0, RegTFType.YesNo),
                MarkKm      = Regs.Get<Boolean>(keyDir, "MarkKm", true, RegTFType.YesNo),
                MarkH       = Regs.Get<Boolean>(keyDir, "MarkH", true, RegTFType.YesNo),
                MarkCurve   = Regs.Get<Boolean>(keyDir, "MarkCurve", true, RegTFType.YesNo),
                MarkVertex  = Regs.Get<Boolean>(keyDir, "MarkVertex", true, RegTFType.YesNo),
                TickHalf    = Regs.Get<Double>(keyDir, "TickHalf", 2.0, RegTFType.YesNo),
                UnfoldLeft  = Regs.Get<Double>(keyDir, "UnfoldLeft", 30.0, RegTFType.YesNo),
                UnfoldRight = Regs.Get<Double>(keyDir, "UnfoldRight", 30.0, RegTFType.YesNo),
                UnfoldKS    = Regs.Get<Double>(keyDir, "UnfoldKS", 1.0, RegTFType.YesNo),
                UnfoldKO    = Regs.Get<Double>(keyDir, "UnfoldKO", 1.0, RegTFType.YesNo),
                UnfoldStep  = Regs.Get<Double>(keyDir, "UnfoldStep", 1.0, RegTFType.YesNo),
                UnfoldVertical = Regs.Get<Boolean>(keyDir, "UnfoldVertical", false, RegTFType.YesNo)
            };
            // The object Normalize returns, not o itself, is what Load hands back.
            return o.Normalize();
        }

        public static void Save(JaldalixOptions o)
        {
            // The return value of Normalize is discarded here, so the values written are those of
            // o after the call.
            o.Normalize();
            Regs.Set<Double>("MIVELIA\\Road\\JALDALIX", "Height", o.TextHeight, RegTFType.YesNo);
            Regs.Set<Double>("MIVELIA\\Road\\JALDALIX", "Arrow", o.ArrowScale, RegTFType.YesNo);
            Regs.Set<Double>("MIVELIA\\Road\\JALDALIX", "Offset", o.Offset, RegTFType.YesNo);
            Regs.Set<Int32>("MIVELIA\\Road\\JALDALIX", "Decimal", o.Decimals, RegTFType.YesNo);
            Regs.Set<Boolean>("MIVELIA\\Road\\JALDALIX", "Clayer", o.UseLayer, RegTFType.YesNo);
            Regs.Set<Boolean>("MIVELIA\\Road\\JALDALIX", "ArrowStyle", o.ArrowLeader, RegTFType.YesNo);
            // A null FeatureName is stored as an empty string, matching the Load fallback.
            Regs.Set<String>("MIVELIA\\Road\\JALDALIX", "TENDIAVAT", o.FeatureName ?? "", RegTFType.YesNo);
            String keyDir = "MIVELIA\\Road\\JALDALIX";
            Regs.Set<Double>(keyDir, "DetailStep", o.DetailStep, RegTFType.YesNo);
            Regs.Set<Boolean>(keyDir, "MarkKm", o.MarkKm, RegTFType.YesNo);
            Regs.Set<Boolean>(keyDir, "MarkH", o.MarkH, RegTFType.YesNo);
            Regs.Set<Boolean>(keyDir, "MarkCurve", o.MarkCurve, RegTFType.YesNo);
            Regs.Set<Boolean>(keyDir, "MarkVertex", o.MarkVertex, RegTFType.YesNo);
            Regs.Set<Double>(keyDir, "TickHalf", o.TickHalf, RegTFType.YesNo);
            Regs.Set<Double>(keyDir, "UnfoldLeft", o.UnfoldLeft, RegTFType.YesNo);
            Regs.Set<Double>(keyDir, "UnfoldRight", o.UnfoldRight, RegTFType.YesNo);
            Regs.Set<Double>(keyDir, "UnfoldKS", o.UnfoldKS, RegTFType.YesNo);
            Regs.Set<Double>(keyDir, "UnfoldKO", o.UnfoldKO, RegTFType.YesNo);
            Regs.Set<Double>(keyDir, "UnfoldStep", o.UnfoldStep, RegTFType.YesNo);
            Regs.Set<Boolean>(keyDir, "UnfoldVertical", o.UnfoldVertical, RegTFType.YesNo);
            // Caching the caller's instance means Current afterwards returns this same object
            // without rereading the registry.
            current = o;
        }

        /// <summary>
        /// Replaces the cache with a fresh registry read, dropping any unsaved edits made to the
        /// previous Current.
        /// </summary>
        public static void Reload() { current = Load(); }
    }
}
