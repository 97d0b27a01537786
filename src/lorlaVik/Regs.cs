/*
 * Saves and loads points, point collections, date-times, string lists and whole keys in the
 * current-user registry, always through a fresh ModifyRegistry built from the given path, which
 * places any path not containing "SOFTWARE\" under its own fixed software key. Composite values
 * are split across several value names: a point becomes three values named with X, Y and Z
 * suffixes, a collection adds a count plus indexed points, and a date-time becomes six integers in
 * a child key. Read helpers return empty results or defaults when a key is missing, because
 * ModifyRegistry reports failures as null, false or zero instead of throwing. Small string
 * extensions parse text and match it loosely.
 */
namespace lorlaVik
{
    using Autodesk.AutoCAD.Geometry;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    public static partial class Regs
    {
        /// <summary>
        /// 根据注册表，获取点
        /// </summary>
        /// <param name="path">注册表路径</param>
        /// <param name="kname">注册表项目名</param>
        /// <returns></returns>
        public static Point3d Get(string path, string kname)
        {
            // Missing coordinates are first created as 0 so that later reads find a value.
            Point3d point = new Point3d(0,0,0);
            ModifyRegistry regedit = new ModifyRegistry(path);
            if (regedit.Readobject(kname + "X") == null)
            {
                regedit.Write(kname + "X", point.X);
            }
            if (regedit.Readobject(kname + "Y") == null)
            {
                regedit.Write(kname + "Y", point.Y);
            }
            if (regedit.Readobject(kname + "Z") == null)
            {
                regedit.Write(kname + "Z", point.Z);
            }
            return new Point3d(Convert.ToDouble(regedit.Readobject(kname + "X")), Convert.ToDouble(regedit.Readobject(kname + "Y")), Convert.ToDouble(regedit.Readobject(kname + "Z")));
        }

        /// <summary>
        /// 从注册表获取点集
        /// </summary>
        /// <param name="path"></param>
        /// <param name="kname"></param>
        /// <returns></returns>
        public static Point3dCollection GetPTS(string path, string kname)
        {
            Point3dCollection pts = new Point3dCollection();

            // The count value written by the collection overload of Set is read with -1 as its
            // default, so a missing count and a count of zero both give an empty collection.
            int rst = Regs.Get<int>(path, kname, -1, RegTFType.YesNo);
            if (rst < 1)
            {
                return pts;
            }

            for (int i = 0; i < rst; i++)
            {
                // Point i is stored under kname plus i, so kname "Pts" with a count of 2 reads
                // PTS0X through PTS1Z; Get also creates zero coordinates for any index that is
                // missing.
                pts.Add(Regs.Get(path, kname + i.ToString()));
            }
            return pts;
        }

        /// <summary>
        /// 保存一个点到注册表
        /// </summary>
        /// <param name="path">Registry_Path</param>
        /// <param name="kname">名字</param>
        /// <param name="value">点</param>
        public static void Set(string path, string kname, Point3d value)
        {
            ModifyRegistry regedit = new ModifyRegistry(path);
            regedit.Write(kname + "X", value.X);
            regedit.Write(kname + "Y", value.Y);
            regedit.Write(kname + "Z", value.Z);
        }

        /// <summary>
        /// 保存点集到注册表
        /// </summary>
        /// <param name="path"></param>
        /// <param name="kname"></param>
        /// <param name="pts"></param>
        public static void Set(string path, string kname, Point3dCollection pts)
        {
            ModifyRegistry regedit = new ModifyRegistry(path);
            int j = 0;
            // The count is what GetPTS loops over, so points with higher indexes left by a longer
            // earlier collection remain in the key but are no longer read.
            regedit.Write(kname, pts.Count);
            foreach (Point3d p in pts)
            {
                regedit.Write(kname + j.ToString() + "X", p.X);
                regedit.Write(kname + j.ToString() + "Y", p.Y);
                regedit.Write(kname + j.ToString() + "Z", p.Z);
                j++;
            }
        }

        /// <summary>
        /// 字符匹配
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsTrue(this string str)
        {
            // Matching is by case-insensitive containment, not equality: "Yes" matches through
            // "yes", and "10" matches through "1".
            return str.Any("true", "yes", "y", "1");
        }

        public static Boolean Cons(this string source, string toCheck)
        {
            // Null on either side gives false, and a shorter source cannot contain the other
            // string, so no uppercasing is done in those cases.
            if (source == null || toCheck == null || source.Length < toCheck.Length)
                return false;
            else
                return source.ToUpper().Contains(toCheck.ToUpper());
        }

        public static Boolean Any(this string txt, params object[] strs)
        {
            foreach (var str in strs)
            {
                // Each argument is turned into text, so numbers such as 1 can be passed as well as
                // strings.
                if (txt.Cons(str.ToString()))
                    return true;
            }
            return false;
        }

        public static double ToDouble(this string str, double def = 0)
        {
            double num = def;
            try
            {
                // TryParse sets num to 0 when it fails, so the default is put back.
                if (!double.TryParse(str, out num)) num = def;
            }
            catch
            {
            }
            return num;
        }

        public static int ToInt(this string str, int def = 0)
        {
            int val = def;
            if (!int.TryParse(str, out val)) val = def;
            return val;
        }

        /// <summary>
        /// 获取当前保存定制组件的日期
        /// </summary>
        /// <param name="path"></param>
        /// <param name="kname"></param>
        public static DateTime GetDateTime(string path, string kname)
        {
            // The six parts live in a child key named after kname, which SetDateTime fills; any
            // part that is missing reads as 1.
            string path2 = path + "\\" + kname;
            int year = Regs.Get<int>(path2, "Year", 1, RegTFType.YesNo);
            int mon = Regs.Get<int>(path2, "Month", 1, RegTFType.YesNo);
            int day = Regs.Get<int>(path2, "Day", 1, RegTFType.YesNo);
            int hour = Regs.Get<int>(path2, "Hour", 1, RegTFType.YesNo);
            int min = Regs.Get<int>(path2, "Minute", 1, RegTFType.YesNo);
            int sec = Regs.Get<int>(path2, "Second", 1, RegTFType.YesNo);
            // The DateTime constructor throws when a stored part is out of range, such as month
            // 13, and this method does not catch it.
            return new DateTime(year, mon, day, hour, min, sec);
        }

        public static String GetNotNull(string path, string kname, string value)
        {
            ModifyRegistry regedit = new ModifyRegistry(path);
            // A missing value is first written with the given default, so the default is persisted
            // on first use.
            if (regedit.Readobject(kname) == null)
            {
                regedit.Write(kname, value);
            }
            string rst = regedit.Readobject(kname).ToString();
            // An empty stored text returns the default without writing it back, so the registry
            // keeps the empty text.
            if (rst == "")
            {
                rst = value;
            }
            return rst;
        }

        /// <summary>
        /// 设置一个路径的时间，并记录
        /// </summary>
        /// <param name="path"></param>
        public static DateTime SetDateTime(string path, string kname)
        {
            // The value kname in key path holds a file or folder path, with "C:\" as default,
            // while the timestamp parts go into the child key path\kname, so the same name is used
            // for both a value and a subkey.
            string savepath = Regs.Get<string>(path, kname, "C:\\", RegTFType.YesNo);

            DateTime dt = System.IO.File.GetLastWriteTime(savepath);

            string path2 = path + "\\" + kname;
            Regs.Set<int>(path2, "Year", dt.Year, RegTFType.YesNo);
            Regs.Set<int>(path2, "Month", dt.Month, RegTFType.YesNo);
            Regs.Set<int>(path2, "Day", dt.Day, RegTFType.YesNo);
            Regs.Set<int>(path2, "Hour", dt.Hour, RegTFType.YesNo);
            Regs.Set<int>(path2, "Minute", dt.Minute, RegTFType.YesNo);
            Regs.Set<int>(path2, "Second", dt.Second, RegTFType.YesNo);
            return dt;
        }

        public static void SetDateTime(string path, string kname, DateTime dt)
        {
            string path2 = path + "\\" + kname;
            Regs.Set<int>(path2, "Year", dt.Year, RegTFType.YesNo);
            Regs.Set<int>(path2, "Month", dt.Month, RegTFType.YesNo);
            Regs.Set<int>(path2, "Day", dt.Day, RegTFType.YesNo);
            Regs.Set<int>(path2, "Hour", dt.Hour, RegTFType.YesNo);
            Regs.Set<int>(path2, "Minute", dt.Minute, RegTFType.YesNo);
            Regs.Set<int>(path2, "Second", dt.Second, RegTFType.YesNo);
        }

        /// <summary>
        /// Returns the value names of the key, or an empty list when the key is missing and
        /// Subvalues gives null.
        /// </summary>
        public static List<String> GetNames(String path)
        {
            List<string> names = new List<string>();
            try
            {
                ModifyRegistry regedit = new ModifyRegistry(path);
                String[] names2 = regedit.Subvalues();
                names = names2 == null || names2.Length == 0 ? new List<string>() : names2.ToList();
            }
            catch (Exception)
            {
            }
            return names;
        }

        public static List<String> GetStrings(String path)
        {
            // GetValues can hold nulls for values that could not be read, which the loop below
            // skips.
            List<object> objs = GetValues(path);
            List<String> names = new List<string>();
            if (objs.Count > 0)
            {
                foreach (Object item in objs)
                {
                    // Keeps the first occurrence of each text in the original order. For example,
                    // values "a", "b", "a" give ["a", "b"]. Null entries, from failed reads, are
                    // skipped.
                    if (item != null && !names.Contains(item.ToString()))
                    {
                        names.Add(item.ToString());
                    }
                }
            }
            return names;
        }

        public static List<String> GetSubkeys(String path)
        {
            List<string> names = new List<string>();
            try
            {
                ModifyRegistry regedit = new ModifyRegistry(path);
                // Subkeys returns null for a missing key, so ToList throws and the catch leaves
                // the empty list in place.
                names = regedit.Subkeys().ToList();
            }
            catch (Exception)
            {
            }
            return names;
        }

        /// <summary>
        /// Builds one dictionary of value names and values per direct child key of kpath; children
        /// with no readable values are left out.
        /// </summary>
        public static List<Dictionary<string, object>> GetRegistryProperties(string kpath)
        {
            List<Dictionary<string, object>> rsts = new List<Dictionary<string, object>>();
            try
            {
                List<String> names = GetSubkeys(kpath);
                foreach (string item in names)
                {
                    Dictionary<string, object> tmpDic = new Dictionary<string, object>();
                    ModifyRegistry regedit = new ModifyRegistry(kpath + "\\" + item);
                    // Any exception inside the loop stops the scan, but dictionaries already added
                    // are still returned.
                    foreach (string name in regedit.Subvalues())
                    {
                        object value = regedit.Readobject(name);
                        if (value != null)
                        {
                            tmpDic.Add(name, value);
                        }
                    }
                    if (tmpDic.Count > 0)
                    {
                        rsts.Add(tmpDic);
                    }
                }
            }
            catch (Exception)
            {
            }
            return rsts;
        }

        /// <summary>
        /// Same as the other overload, but it scans the children of kpath\kname.
        /// </summary>
        public static List<Dictionary<string, object>> GetRegistryProperties(string kpath, string kname)
        {
            List<Dictionary<string, object>> rsts = new List<Dictionary<string, object>>();
            try
            {
                List<String> names = GetSubkeys(kpath + "\\" + kname);
                foreach (string item in names)
                {
                    Dictionary<string, object> tmpDic = new Dictionary<string, object>();
                    ModifyRegistry regedit = new ModifyRegistry(kpath + "\\" + kname + "\\" + item);
                    foreach (string name in regedit.Subvalues())
                    {
                        object value = regedit.Readobject(name);
                        if (value != null)
                        {
                            tmpDic.Add(name, value);
                        }
                    }
                    if (tmpDic.Count > 0)
                    {
                        rsts.Add(tmpDic);
                    }
                }
            }
            catch (Exception)
            {
            }
            return rsts;
        }

        /// <summary>
        /// Writes every public property whose value is not null as a value of the same name,
        /// uppercased by Write, so a later GetRegistry on the same path reads the properties back
        /// as a dictionary.
        /// </summary>
        public static void SetRegistryProperties(this Object Pt, String sub)
        {
            ModifyRegistry mr = new ModifyRegistry(sub);
            PropertyInfo[] pis = Pt.GetType().GetProperties();
            foreach (PropertyInfo item in pis)
            {
                if (item.GetValue(Pt, null) != null)
                {
                    mr.Write(item.Name, item.GetValue(Pt, null));
                }
            }
        }

        public static void SetStrings(String path, List<String> values, int number = 10)
        {
            // The whole key is deleted first, so entries from an earlier, longer list cannot
            // remain; an empty list leaves the key deleted.
            DeletePath(path);
            if (values.Count == 0)
            {
                return;
            }
            // At most number entries are written, named with two digits, so 12 values with the
            // default of 10 give names "00" to "09"; an index of 100 or more would give three
            // digits.
            for (int i = 0; i < Math.Min(values.Count, number); i++)
            {
                Set<String>(path, i.ToString("00"), values[i], RegTFType.YesNo);
            }
        }

        public static void DeletePath(String path)
        {
            ModifyRegistry regedit = new ModifyRegistry(path);
            // DeleteSubKeyTree removes the key and all its children, and does nothing when the key
            // does not exist.
            regedit.DeleteSubKeyTree();
        }

        public static List<Object> GetValues(String path)
        {
            List<Object> rst = new List<object>();
            ModifyRegistry regedit = new ModifyRegistry(path);
            List<String> names = GetNames(path);
            if (names.Count > 0)
            {
                foreach (string item in names)
                {
                    try
                    {
                        // Values are read in the order GetValueNames lists them, and a failed read
                        // adds null instead of skipping the entry.
                        rst.Add(regedit.Readobject(item));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return rst;
        }

        /// <summary>
        /// 获取路径下的所有属性
        /// </summary>
        /// <param name="kpath">路径</param>
        /// <returns></returns>
        public static Dictionary<string, object> GetRegistry(string kpath)
        {
            Dictionary<String, Object> dicValues = new Dictionary<string, object>();
            ModifyRegistry regedit = new ModifyRegistry(kpath);
            // Subvalues gives null for a missing key, which returns an empty dictionary.
            string[] names = regedit.Subvalues();
            if (names != null && names.Length > 0)
            {
                foreach (string item in names)
                {
                    object obj = regedit.Readobject(item);
                    if (obj != null)
                    {
                        dicValues.Add(item, obj);
                    }
                }
            }

            return dicValues;
        }
    }
}
