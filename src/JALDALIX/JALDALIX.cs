using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using lorlaVik.AutoCad;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Security.Cryptography;

namespace JALDALIX
{
    /// <summary>
    /// Tiện ích thêm autocad
    /// </summary>
    internal static class Adverts
    {
        #region Draw AR

        /// <summary>
        /// The text is built but never added to a database, so the caller must append the returned
        /// entity. The collection always holds exactly one DBText.
        /// </summary>
        public static DBObjectCollection Draw_AR_Channel(this Point3d pt, double height = 1, string str = Defs.defstr)
        {
            DBObjectCollection dbcol = new DBObjectCollection();
            // When the style name is rejected, AddTextStyle returns Null and the text keeps its
            // default style.
            var txtstyle = AddTextStyle("MIVELIA.VDN.ST", "calibri.ttf");
            DBText txt = new DBText();
            txt.SetDatabaseDefaults();
            txt.Height = height;
            txt.TextString = string.IsNullOrEmpty(str) ? Defs.defstr : str;
            if (txtstyle != ObjectId.Null)
                txt.TextStyleId = txtstyle;
            txt.SetLayer(Defs.AdLayer);
            txt.ColorIndex = 1;
            txt.HorizontalMode = TextHorizontalMode.TextLeft;
            txt.VerticalMode = TextVerticalMode.TextTop;
            // The top-left alignment point sits 1.5 times the height below pt. With height 2, it
            // is 3 units lower.
            txt.AlignmentPoint = new Point3d(pt.X, pt.Y - 1.5 * height, 0);
            // With non-default justification, Position is derived from AlignmentPoint only by this
            // call. Without it, the text can land at the wrong place.
            txt.AdjustAlignment(HostApplicationServices.WorkingDatabase);
            dbcol.Add(txt);
            return dbcol;
        }

        /// <summary>
        /// This uses the active document. It returns the existing id when the name is already
        /// present, Null when the name fails validation, or else the id of a new style using the
        /// given font file.
        /// </summary>
        public static ObjectId AddTextStyle(string textstylename,
        string font = "Arial.ttf",
        bool cmdecho = false)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
              Autodesk.AutoCAD.ApplicationServices.Core.Application.
                DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
            Autodesk.AutoCAD.EditorInput.Editor ed = doc.Editor;
            // Get the current document and database
            Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction();
            using (tr) // StartTransaction returns Transaction      
            {
                Autodesk.AutoCAD.DatabaseServices.TextStyleTable labtextstyle =
                (Autodesk.AutoCAD.DatabaseServices.TextStyleTable)tr.GetObject(
                                      db.TextStyleTableId,
                                      Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

                try
                {
                    // Validate the provided symbol table name      
                    Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices
                                         .ValidateSymbolName(textstylename, false);

                    if (labtextstyle.Has(textstylename)) // Only add a new textstyle if it doesn't exist
                    {
                        if (cmdecho)
                            ed.WriteMessage("\nTextsyle \"{0}\" already exists.", textstylename);
                        // This returns inside the using, so the read-only transaction is disposed
                        // without a commit.
                        return labtextstyle[textstylename];
                    }
                }
                catch
                {   // If an exception occurs, the name wasn't valid
                    if (cmdecho)
                        ed.WriteMessage("\nInvalid layer name.");
                    return Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
                }
                Autodesk.AutoCAD.DatabaseServices.TextStyleTableRecord newtextstyle = new Autodesk.AutoCAD.DatabaseServices.TextStyleTableRecord();
                newtextstyle.Name = textstylename;
                newtextstyle.FileName = font;
                // Upgrade the Symbol Table for write      
                labtextstyle.UpgradeOpen();
                //
                // Add the new Symbol Table record and add it to the transaction      
                Autodesk.AutoCAD.DatabaseServices.ObjectId newtextstyId =
                                         labtextstyle.Add(newtextstyle);
                // This must follow Add so that the transaction owns the new record. Without the
                // commit below, the record is discarded.
                tr.AddNewlyCreatedDBObject(newtextstyle, true);
                if (cmdecho)
                    ed.WriteMessage("\nTextsyle \"{0}\" added.", textstylename);
                // Commit and dispose the transaction      
                tr.Commit();
                return newtextstyId;
            }
        }

        #endregion
    }

    /// <summary>
    /// Defs
    /// </summary>
    internal static class Defs
    {
        /// <summary>
        /// Tên tắt cho lệnh MIVELIA trên Command Line - ngắn nhất
        /// </summary>
        public const string ShortCut = "JALDALIX";

        /// <summary>
        /// Đường dẫn cho trong tài liệu Documents - để đặt file mô tả help
        /// </summary>
        public const string kpath = @"MIVELIA\Road\JALDALIX";

        /// <summary>
        /// Tên môn lệnh
        /// </summary>
        public const string Caption = "Lý trình tuyến - MIVELIA";

        /// <summary>
        /// Danh mục đăng ký ứng dụng
        /// </summary>
        internal const string appname = "MIVELIA.JALDALIX";

        /// <summary>
        /// Danh mục text hình học
        /// </summary>
        internal const string txt = "MIVELIA.JALDALIX.TXT";

        public const string AdLayer = "MIVELIA.JALDALIX.AD";
        public const string TxtLayer = "MIVELIA.JALDALIX.TEXT";
        public const string DimLayer = "MIVELIA.JALDALIX.DIM";
        public const string LineLayer = "MIVELIA.JALDALIX.LINE";
        public const string CocLayer = "MIVELIA.JALDALIX.COC";
        public const string DuoiLayer = "MIVELIA.JALDALIX.DUOI";

        internal const string defstr = "Tạo bởi AutoLISP thật là đơn giản - www.tools-site.example";
        internal const string defstr2 = "CAD Tips Channel - http://yt.tools-site.example";

        /// <summary>
        /// This list is a mutable static shared by all callers, holding both caption strings.
        /// </summary>
        public static List<string> AdStrings = new List<string> {
            defstr,
            defstr2
        };

        internal static bool vie = true;

        /// <summary>
        /// Tên ứng dụng xuất hiện trên hộp thoại hoặc text
        /// </summary>
        public static string AppName { get; internal set; } = "Lý trình tuyến";
    }
}
