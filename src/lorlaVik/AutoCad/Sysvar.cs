using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;

namespace lorlaVik.AutoCad;

/// <summary>
/// System Variables
/// </summary>
public static class Sysvar
{
    #region Of AutoCAD

    /// <summary>
    /// Trung tâm khung nhìn
    /// </summary>
    public static Point3d VIEWCTR => Point3d("VIEWCTR");

    /// <summary>
    /// Kích thước vùng nhìn thấy theo rộng hoặc theo cao (lấy với giá trị lớn hơn)
    /// </summary>
    public static double VIEWSIZE
    {
        get => Double("VIEWSIZE");
        set => Set("VIEWSIZE", value);
    }
    /// <summary>
    /// qua osmode
    /// </summary>
    /// <returns></returns>
    public static bool OsnapOff()
    {
        // Returns true only when this call set the snap-off bit (16384). Pass the result to
        // OsnapOn to restore the earlier state.
        var os = Int("OSMODE");
        var preos = os < 16384;
        if (os < 16384)
        {
            os += 16384;
            Set("OSMODE", os);
        }
        return preos;
    }

    public static bool OsnapOn(bool on)
    {
        var os = Int("OSMODE");
        // The bit is cleared only when on is true. For example, OSMODE 16391 becomes 7, and on is
        // returned unchanged.
        if (on && os >= 16384)
        {
            os -= 16384;
            Set("OSMODE", os);
        }
        return on;
    }
    #endregion Of AutoCAD

    #region General interpreter

    /// <summary>
    /// Lấy từ giá trị của biến, đọc kiểu double
    /// </summary>
    /// <param name="sysvar"></param>
    /// <returns></returns>
    public static double Double(string sysvar) => Convert.ToDouble(Application.GetSystemVariable(sysvar));

    /// <summary>
    /// Lấy từ giá trị của biến, đọc dạng int
    /// </summary>
    /// <param name="sysvar"> giá trị của biến hệ thống </param>
    /// <returns></returns>
    public static int Int(string sysvar) => Maths.CInt(Application.GetSystemVariable(sysvar));

    /// <summary>
    /// Lấy từ giá trị của biến, ở dạng chuỗi
    /// </summary>
    /// <param name="sysvar"></param>
    /// <returns></returns>
    public static string String(string sysvar) => Convert.ToString(Application.GetSystemVariable(sysvar));

    /// <summary>
    /// Lấy từ giá trị của biến, ở dạng điểm Point3d
    /// </summary>
    /// <param name="sysvar"></param>
    /// <returns></returns>
    public static Point3d Point3d(string sysvar) => (Point3d)Application.GetSystemVariable(sysvar);

    /// <summary>
    /// Gán giá trị cho biến hệ thống
    /// </summary>
    /// <param name="sysvar"></param>
    /// <param name="value"></param>
    public static void Set(string sysvar, object value) => Application.SetSystemVariable(sysvar, value);

    /// <summary>
    /// Làm tròn số thực theo một giá trị từ Biến hệ thống LUPREC
    /// </summary>
    /// <param name="value"></param>
    /// <param name="min">Nếu >=0: LUPREC = max(min,LUPREC), rồi mới tính làm tròn</param>
    /// <returns></returns>
    public static string Luprec(this double value, int min = -1)
    {
        // Max returns LUPREC unless LUPREC is lower than min, so a negative min leaves LUPREC. For
        // example, 12.3456 with LUPREC 2 gives "12.35", and with min 3 it gives "12.346".
        var luprec = Math.Max(min, Sysvar.Int("LUPREC"));
        return value.ToString("F" + luprec);
    }
    #endregion General interpreter

}
