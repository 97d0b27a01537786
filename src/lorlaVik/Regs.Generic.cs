namespace lorlaVik
{
    using System;
    using System.Globalization;

    /// <summary>
    /// How Regs.Set stores a bool. YesNo writes the text "Yes" or "No"; Regs.Get reads any text
    /// that IsTrue accepts, or a non-zero DWORD, as true.
    /// </summary>
    public enum RegTFType
    {
        YesNo,
    }

    public static partial class Regs
    {
        /// <summary>
        /// Reads the value kname under path (relative to the ModifyRegistry root) as T: int, double,
        /// bool or string. A DWORD comes back as int and anything else as text, which is converted
        /// with the invariant culture. A missing value, or one that does not convert to T, gives def.
        /// </summary>
        public static T Get<T>(string path, string kname, T def, RegTFType tf = RegTFType.YesNo)
        {
            object v = new ModifyRegistry(path).Readobject(kname);
            if (v == null)
            {
                return def;
            }
            if (typeof(T) == typeof(bool))
            {
                object b = v is int i ? i != 0 : v.ToString().IsTrue();
                return (T)b;
            }
            try
            {
                return (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return def;
            }
        }

        /// <summary>
        /// Writes value as kname under path: int as DWORD, bool as text by tf, double and anything
        /// else as invariant-culture text (doubles in round-trip form), string as it is. A null
        /// value writes nothing (ModifyRegistry.Write refuses it).
        /// </summary>
        public static void Set<T>(string path, string kname, T value, RegTFType tf = RegTFType.YesNo)
        {
            object v = value;
            if (value is bool b)
            {
                v = b ? "Yes" : "No";
            }
            else if (value is double d)
            {
                v = d.ToString("R", CultureInfo.InvariantCulture);
            }
            else if (value != null && !(value is int) && !(value is string))
            {
                v = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            new ModifyRegistry(path).Write(kname, v);
        }
    }
}
