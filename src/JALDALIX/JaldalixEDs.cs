/*
 * Gives the plugin the active drawing's command-line editor and a message printer that only works
 * for developers, with both developer flags read from the same registry value.
 */
using Autodesk.AutoCAD.Windows;
using lorlaVik;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using lorlaVik.AutoCad;

namespace JALDALIX
{
    /// <summary>
    /// Editors
    /// </summary>
    internal static class JaldalixEDs
    {
        #region Autocad

        /// <summary>
        /// Both flags are re-read from the registry on every access, and notdevelop is always the
        /// negation of isDeveloper.
        /// </summary>
        public static bool notdevelop => !lorlaVik.Regs.Get(string.Empty, "Developed", false, RegTFType.YesNo);
        public static bool isDeveloper => lorlaVik.Regs.Get(string.Empty, "Developed", false, RegTFType.YesNo);

        public static Editor Editor
        {
            get
            {
                // Returns null when no drawing is open, so callers must use a null check.
                if (Application.DocumentManager.MdiActiveDocument is not null)
                {
                    return Application.DocumentManager.MdiActiveDocument.Editor;
                }
                return null;
            }
        }

        /// <summary>
        /// Đưa ra lệnh
        /// </summary>
        /// <param name="o"></param>
        public static void Princ(this object o, string name = "")
        {
            // Messages print only when the Developed flag is set. Otherwise the call returns at
            // once, and a null or empty text is dropped silently.
            if (notdevelop)
                return;
            if (o != null)
            {
                var m = (o ?? "").ToString();
                if (m != "") Editor?.WriteMessage(m);
            }
        }
        #endregion Autocad
    }
}
