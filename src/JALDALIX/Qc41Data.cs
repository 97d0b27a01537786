/*
 * Supplies the QC 41 code catalog and sign art, and keeps the drawing and checking options between
 * sessions. The Catalog getter loads lazily: a user qc41.json in the roaming AppData folder is
 * used when present, with gaps filled from the copy embedded in the DLL. If that file is missing
 * or fails to read, the embedded copy alone is used. Source and LastError report which copy was
 * used and any failure. Qc41Settings reads and writes every option as a named value under one
 * registry key.
 */
using JALDALIX.Core.Qc41;

namespace JALDALIX
{
    /// <summary>Nạp bộ mã &amp; Vẽ biển. Mặc định nhúng trong DLL, có thể thay bằng
    /// file JSON do người dùng chỉnh ở %AppData%\MIVELIA\JALDALIX\qc41.json.</summary>
    internal static class Qc41Data
    {
        /// <summary>
        /// Null means not loaded yet; the Catalog getter fills it and Reload clears it.
        /// </summary>
        private static Qc41Catalog cat;
        /// <summary>
        /// Set by Load to the user file path, with a count of added entries, or to a note that the
        /// embedded copy is in use.
        /// </summary>
        public static string Source { get; private set; } = "";
        public static string LastError { get; private set; }

        public static string UserPath => System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "MIVELIA", "JALDALIX", "qc41.json");

        public static Qc41Catalog Catalog
        {
            get
            {
                // The sign art loads after the catalog, whose Load clears LastError, and only once,
                // because Reload resets only the catalog.
                if (cat == null) cat = Load();
                if (SignArtSet.Current == null) SignArtSet.Current = LoadArt();
                return cat;
            }
        }

        private static SignArtSet LoadArt()
        {
            try { return SignArtSet.FromJson(Resource("signart.json")); }
            catch (System.Exception ex) { LastError = "Không đọc được signart.json: " + ex.Message; return new SignArtSet(); }
        }

        /// <summary>
        /// Only the catalog is dropped; the next Catalog access rereads the files, but the sign art
        /// already in SignArtSet.Current is kept.
        /// </summary>
        public static void Reload() { cat = null; }

        private static Qc41Catalog Load()
        {
            // Cleared first so an earlier read failure is not still reported after a later load
            // succeeds.
            LastError = null;
            try
            {
                if (System.IO.File.Exists(UserPath))
                {
                    var user = Qc41Catalog.Load(UserPath);
                    // FillMissing returns how many entries it took from the embedded defaults; a
                    // result of 3 adds "(+3 mục bổ sung…)" to Source.
                    int filled = user.FillMissing(Qc41Catalog.FromJson(DefaultJson()));
                    Source = UserPath + (filled > 0 ? $" (+{filled} mục bổ sung từ bản mặc định)" : "");
                    return user;
                }
            }
            catch (System.Exception ex) { LastError = "Không đọc được " + UserPath + ": " + ex.Message + " – dùng catalog mặc định."; }
            // Reached both when no user file exists, leaving LastError null, and when reading it
            // threw, leaving the message set.
            Source = "mặc định (nhúng trong JALDALIX.dll)";
            return Qc41Catalog.FromJson(DefaultJson());
        }

        public static string DefaultJson() => Resource("qc41.json");

        private static string Resource(string file)
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Takes the first resource name that ends with the file name, ignoring case, so the
            // namespace prefix on the resource name does not matter.
            var res = System.Linq.Enumerable.FirstOrDefault(asm.GetManifestResourceNames(),
                n => n.EndsWith(file, System.StringComparison.OrdinalIgnoreCase));
            // A missing resource gives an empty JSON object rather than an exception.
            if (res == null) return "{}";
            using var s = asm.GetManifestResourceStream(res);
            using var r = new System.IO.StreamReader(s, System.Text.Encoding.UTF8);
            return r.ReadToEnd();
        }

        /// <summary>Tạo file người dùng (nếu chưa có) từ bản mặc định để chỉnh sửa.</summary>
        public static string EnsureUserCopy()
        {
            // An existing user file is never overwritten, and the cached catalog is not reset
            // here, so Reload is needed before edits take effect.
            if (!System.IO.File.Exists(UserPath))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(UserPath));
                // UTF8Encoding(false) writes the file without a byte-order mark.
                System.IO.File.WriteAllText(UserPath, DefaultJson(), new System.Text.UTF8Encoding(false));
            }
            return UserPath;
        }
    }

    /// <summary>Thông số vẽ &amp; kiểm (tổng hợp QC 41:2024/BGTVT). Lưu gần nhất trong Registry.</summary>
    internal static class Qc41Settings
    {
        private const string Reg = "MIVELIA\\Road\\JALDALIX";
        /// <summary>
        /// Load and Save must use the same key names and the same BoolFormat, or a saved value is not read
        /// back.
        /// </summary>
        private const lorlaVik.RegTFType BoolFormat = lorlaVik.RegTFType.YesNo;

        /// <summary>
        /// Each value falls back to the default shown when it is not stored; LanesPerDir is raised
        /// to at least 1, so a stored 0 reads as 1.
        /// </summary>
        public static Qc41Options Load() => new Qc41Options
        {
            Speed = lorlaVik.Regs.Get<double>(Reg, "Qc41Speed", 60.0, BoolFormat),
            HalfWidth = lorlaVik.Regs.Get<double>(Reg, "Qc41HalfWidth", 3.5, BoolFormat),
            Shoulder = lorlaVik.Regs.Get<double>(Reg, "Qc41Shoulder", 1.0, BoolFormat),
            LanesPerDir = System.Math.Max(1, lorlaVik.Regs.Get<int>(Reg, "Qc41Lanes", 1, BoolFormat)),
            BothDirections = lorlaVik.Regs.Get<bool>(Reg, "Qc41TwoWay", true, BoolFormat),
            Urban = lorlaVik.Regs.Get<bool>(Reg, "Qc41Urban", false, BoolFormat),
            CenterSolidRMax = lorlaVik.Regs.Get<double>(Reg, "Qc41SolidR", 0.0, BoolFormat),
            DelineatorOnlyRequired = lorlaVik.Regs.Get<bool>(Reg, "Qc41DeliRequired", true, BoolFormat),
            Road = lorlaVik.Regs.Get<string>(Reg, "Qc41Road", "ordinary", BoolFormat),
            Mountain = lorlaVik.Regs.Get<bool>(Reg, "Qc41Mountain", false, BoolFormat),
            EdgeLines = lorlaVik.Regs.Get<bool>(Reg, "Qc41EdgeLines", true, BoolFormat),
            WorkSpeedLimit = lorlaVik.Regs.Get<double>(Reg, "Qc41WorkLimit", 0.0, BoolFormat),
        };

        public static void Save(Qc41Options o)
        {
            lorlaVik.Regs.Set(Reg, "Qc41Speed", o.Speed, BoolFormat);
            lorlaVik.Regs.Set(Reg, "Qc41HalfWidth", o.HalfWidth, BoolFormat);
            lorlaVik.Regs.Set(Reg, "Qc41Shoulder", o.Shoulder, BoolFormat);
            lorlaVik.Regs.Set(Reg, "Qc41Lanes", o.LanesPerDir, BoolFormat);
            lorlaVik.Regs.Set(Reg, "Qc41TwoWay", o.BothDirections, BoolFormat);
            lorlaVik.Regs.Set(Reg, "Qc41Urban", o.Urban, BoolFormat);
            lorlaVik.Regs.Set(Reg, "Qc41SolidR", o.CenterSolidRMax, BoolFormat);
            lorlaVik.Regs.Set(Reg, "Qc41DeliRequired", o.DelineatorOnlyRequired, BoolFormat);
            // A null Road is stored as "ordinary", the same value Load uses as its default.
            lorlaVik.Regs.Set(Reg, "Qc41Road", o.Road ?? "ordinary", BoolFormat);
            lorlaVik.Regs.Set(Reg, "Qc41Mountain", o.Mountain, BoolFormat);
            lorlaVik.Regs.Set(Reg, "Qc41EdgeLines", o.EdgeLines, BoolFormat);
            lorlaVik.Regs.Set(Reg, "Qc41WorkLimit", o.WorkSpeedLimit, BoolFormat);
        }

        /// <summary>Cỡ cơ sở của biển khi vẽ (m).</summary>
        public static double Symbol
        {
            // This is the base sign size that Refresh passes to Qc41Cad.Draw; the 0.1 m floor
            // means a stored 0 or negative value reads as 0.1.
            get => System.Math.Max(0.1, lorlaVik.Regs.Get<double>(Reg, "Qc41Symbol", 3.0, BoolFormat));
            set => lorlaVik.Regs.Set(Reg, "Qc41Symbol", value, BoolFormat);
        }

        /// <summary>Bề rộng áp hệ số làn khi vẽ biển công trường.</summary>
        public static double WorkWidth
        {
            // Same 0.1 floor as Symbol: with the 3.5 default a missing value reads 3.5, and a
            // stored 0 reads 0.1.
            get => System.Math.Max(0.1, lorlaVik.Regs.Get<double>(Reg, "Qc41WorkWidth", 3.5, BoolFormat));
            set => lorlaVik.Regs.Set(Reg, "Qc41WorkWidth", value, BoolFormat);
        }
    }
}
