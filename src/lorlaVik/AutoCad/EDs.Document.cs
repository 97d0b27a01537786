/*
 * Gives static access to the active document, the working database and the active editor, and
 * prints values to the command line. Princ and ClassPrinc print only when the Developed flag read
 * through Regs.Get is set, while WriteLine always prints. Princ and WriteLine both turn the value
 * into text with PrincToString and append that text to Messages before sending it to the editor.
 * ClassPrinc does its own flag check and then goes through WriteLine.
 */
using lorlaVik;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using lorlaVik.AutoCad;

namespace lorlaVik.AutoCad
{
    public static partial class EDs
    {
        #region Document Database Editor

        #region document environment
        public static Document Document
        {
            get { return Application.DocumentManager.MdiActiveDocument; }
        }
        /// <summary>
        /// Return the ACTIVE document
        /// </summary>
        /// <returns></returns>
        public static Document DOC()
        {
            return Document; 
        }
        #endregion
        #region database environment
        public static Database Database
        {
            // The working database is usually the active document's database, but it can differ
            // when code switches the working database, so Database and Document.Database are not
            // interchangeable.
            get { return HostApplicationServices.WorkingDatabase; }
        }
        /// <summary>
        /// Return the ACTIVE document.database
        /// </summary>
        /// <returns></returns>
        public static Database DB()
        {
            return Database;
        }
        #endregion

        #region Editor environment
        public static Editor Editor
        {
            // Null when no drawing is open, so Princ and WriteLine then show nothing.
            get { return Document?.Editor; }
        }
        #endregion
        #endregion

        #region Messages and Prints
        /// <summary>
        /// Shared static log that holds the text of each message Princ and WriteLine produced, in
        /// the order it was produced.
        /// </summary>
        public static List<string> Messages = new List<string>();

        #region Control
        /// <summary>
        /// Both properties read the flag again on each access, with false passed as the default, so
        /// a change takes effect on the next print.
        /// </summary>
        public static bool notdevelop => !Regs.Get<bool>("", "Developed", false, RegTFType.YesNo);
        public static bool isDeveloper => Regs.Get<bool>("", "Developed", false, RegTFType.YesNo);

        #endregion


        #region Member of All
        public static void ClassPrinc(this object o, string name = "", bool full = true)
        {
            // Prints nothing unless the developer flag is set. full does not change the output.
            if (notdevelop || o == null) return;
            // The header goes through WriteLine, which adds its own leading newline, so name "A"
            // is written as "\n\nA: ". The value then starts on a new line because its text also
            // begins with a newline.
            if (name != "")
                ("\n" + name + ": ").WriteLine();
            o.ToString().WriteLine();
        }
        /// <summary>
        /// Tüm objeleri alarak Command penceresine ekrana bastırır.
        /// </summary>
        /// <param name="o"></param>
        /// <param name="name"></param>
        public static void Princ(this object o, string name = "")
        {
            if (notdevelop || o == null) return;
            string msg = o.PrincToString(name);
            if (msg != "")
            {
                // The message is logged before the editor check, so it is kept in Messages even
                // when no drawing is open.
                Messages.Add(msg);
                Editor?.WriteMessage(msg);
            }
        }
        public static void WriteLine(this object o,string name = "")
        {
            // There is no developer check here, so WriteLine prints whatever the flag says.
            if (o == null ) return;
            string msg = o.PrincToString(name);
            if (msg != "")
            {
                Messages.Add(msg);
                Editor?.WriteMessage(msg);
            }
        }
        /// <summary>
        /// Returns "" for an empty Point3dCollection or List&lt;Point3d&gt;, which makes Princ and
        /// WriteLine print nothing. o must not be null, because o.GetType() is called first; both
        /// callers return early on null.
        /// </summary>
        public static string PrincToString(this object o, string name = "")
        {
            string Str = "";
            // Types are matched exactly with GetType, except List<Point3d>, which uses a pattern.
            // Any other type, such as long, float or Point2d, goes to the last branch.
            if (o.GetType() == typeof(Point3d))
            {
                Point3d oPoint = (Point3d)o;
                // Each coordinate is formatted by Sysvar.Luprec with -1. A point named "P" becomes
                // a new line with "P: " followed by the three formatted values separated by
                // commas.
                Str = "\n" + (name != "" ? name + ": " : "") + Sysvar.Luprec(oPoint.X, -1) + "," + Sysvar.Luprec(oPoint.Y, -1) + "," + Sysvar.Luprec(oPoint.Z, -1);
            }
            else if (o.GetType() == typeof(Point3dCollection))
            {
                Point3dCollection pts = (Point3dCollection)o;
                if (pts != null)
                {
                    foreach (Point3d oPoint in pts)
                    {
                        // Each point gets its own line, and the name prefix is repeated on every
                        // line.
                        Str += "\n" + (name != "" ? name + ": " : "") + Sysvar.Luprec(oPoint.X, -1) + "," + Sysvar.Luprec(oPoint.Y, -1) + "," + Sysvar.Luprec(oPoint.Z, -1);
                    }
                }
            }
            else if (o is List<Point3d> lstpt)
            {
                foreach (Point3d oPoint in lstpt)
                {
                    Str += "\n" + (name != "" ? name + ": " : "") + Sysvar.Luprec(oPoint.X, -1) + "," + Sysvar.Luprec(oPoint.Y, -1) + "," + Sysvar.Luprec(oPoint.Z, -1);
                }
            }
            else if (o.GetType() == typeof(bool))
            {
                bool boolean = (bool)o;
                Str = "\n" + (name != "" ? name + ": " : "") + boolean.ToString();
            }
            else if (o.GetType() == typeof(int))
            {
                int vale = (int)o;
                // Example: the value 5 with name "n" gives "\nn: 5".
                Str = "\n" + (name != "" ? name + ": " : "") + vale;
            }
            else if (o.GetType() == typeof(double))
            {
                double dub = (double)o;
                Str = "\n" + (name != "" ? name + ": " : "") + Sysvar.Luprec(dub, -1);
            }
            else if (o.GetType() == typeof(string))
            {
                string sstr = (string)o;
                Str = "\n" + (name != "" ? name + ": " : "") + sstr;
            }
            else if (o.GetType() == typeof(ResultBuffer))
            {
                Str = "\n" + (name != "" ? name + ": " : "") + "ResultBuffer";
                foreach (TypedValue item in (o as ResultBuffer).AsArray())
                {
                    // TypeCode is printed as a number, so a value with code 1 and text "abc" adds
                    // the line "Type:1 - Value:abc".
                    Str += "\nType:" + item.TypeCode.ToString() + " - Value:" + item.Value;
                }
            }
            else
            {
                // Other types fall back to ToString and are tagged " (UnKnown Type)".
                Str = "\n" + (name != "" ? name + ": " : "") + o.ToString() + " (UnKnown Type)";
            }
            return Str;
        }
        #endregion
        #endregion
    }

}
