/*
 * Gathers tagged single-line texts into a sorted five-column table of stations, and draws a credit
 * text in a text style it creates when needed. Tong_hop_Ly_trinh reads each selected text plus up
 * to three numbers from its xdata, orders the rows by the first number, and sends the
 * tab-separated result to the command line, the clipboard and cmd2ACAD.GetTablePointWithTitle.
 * Draw_AR_Channel calls AddTextStyle, which runs its own transaction on the active document.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace JALDALIX
{
    static class CountExts
    {
        /// <summary>
        /// Returns early when Lics.CheckAll returns false or the selection is cancelled; otherwise
        /// builds one row per text with a non-empty string.
        /// </summary>
        public static void Tong_hop_Ly_trinh(this Editor ed)
        {
            ed.WriteMessage("\nChương trình Tổng hợp Lý trình tuyến - Nhóm Công Cụ Tuyến.");
            ed.WriteMessage("\nNgày xuất bản: " + Build.Date.ToString());
            if (!Lics.CheckAll())
            {
                ed.WriteMessage("\nVui lòng liên hệ 0123.456.789");
                return;
            }
            // The filter takes only single-line TEXT entities that carry xdata under the
            // MIVELIA.JALDALIX.TEXT application; the -3 code starts the xdata part of the filter.
            var psr1 = ed.GetSelection(new SelectionFilter(new TypedValue[]
            {
                new TypedValue(0, "TEXT"),
                new TypedValue((int)DxfCode.XDataStart),
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, "MIVELIA.JALDALIX.TEXT")
            }));
            if (psr1.Status != PromptStatus.OK)
            {
                return;
            }
            else
            {
                List<ObjectId> ids = psr1.Value.GetObjectIds().ToList();
                var rows = new List<(double x, List<string> cells)>();
                var inv = CultureInfo.InvariantCulture;
                using (var tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                {
                    foreach (var id in ids)
                    {
                        // Passing true for the last argument opens entities that sit on locked
                        // layers too, so those texts still make rows.
                        var ent = tr.GetObject(id, OpenMode.ForRead, false, true) as Entity;
                        if (ent == null) continue;
                        string txt = "";
                        if (ent is DBText dbt) txt = dbt.TextString;
                        if (ent is MText mt) txt = mt.Text;
                        if (string.IsNullOrEmpty(txt)) continue;
                        var row = new List<string> { txt };
                        // Rows whose first number is missing or unreadable keep double.MaxValue
                        // and so sort after all numbered rows.
                        double firstNum = double.MaxValue;
                        var rb = ent.GetXDataForApplication("MIVELIA.JALDALIX.TEXT");
                        if (rb != null)
                        {
                            var arr = rb.AsArray();
                            // Xdata entries 3 to 5 become the three numeric cells. Entry 0 of the
                            // returned buffer is the application name. A missing or non-numeric
                            // entry adds an empty cell, so later values stay in their columns. For
                            // example 12.5, "7" and a short 2 give "12.50", "7.00", "2.00", and
                            // the row sorts by 12.5.
                            for (int i = 3; i <= 5; i++)
                            {
                                if (arr.Length > i && TryNumber(arr[i].Value, out var v))
                                {
                                    row.Add(v.ToString("0.00", inv));
                                    if (i == 3) firstNum = v;
                                }
                                else row.Add("");
                            }
                        }
                        while (row.Count < 5) row.Add("");
                        // Padding gives every row five cells, matching the five titles passed for
                        // the table header, even when the text has no xdata.
                        rows.Add((firstNum, row));
                    }
                    tr.Commit();
                }
                if (rows.Count == 0) return;
                // OrderBy is stable, so rows with equal first numbers keep their selection order.
                var sorted = rows.OrderBy(x => x.x).Select(x => x.cells).ToList();

                // Any exception from the command-line write or from setting the clipboard is
                // dropped, so the table step below still runs.
                try
                {
                    string res = string.Join("\n", sorted.Select(x => string.Join("\t", x)));
                    lorlaVik.AutoCad.EDs.WriteLine(res, "");
                    System.Windows.Clipboard.SetText(res);
                }
                catch { }
                cmd2ACAD.GetTablePointWithTitle("MIVELIA\\Road\\JALDALIX",
                  string.Join("\n", sorted.Select(x => string.Join("\t", x))),
                  "Lý trình	LT (m)	L (m)	B (m)	Ghi chú", "BẢNG THỐNG KÊ LÝ TRÌNH",
                  "Clipboard Textheight");
                ed.WriteMessage("\nwww.road-tools.example");
            }
        }
        /// <summary>
        /// Accepts boxed double, int or short values and strings parsed with the invariant culture,
        /// so "1e3" gives 1000 but "1,5" fails. Any other type gives false with v set to 0.
        /// </summary>
        static bool TryNumber(object value, out double v)
        {
            switch (value)
            {
                case double d: v = d; return true;
                case int i: v = i; return true;
                case short s: v = s; return true;
                case string str: return double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
                default: v = 0; return false;
            }
        }
        /// <summary>
        /// The text height comes from the stored TextHeight setting and is never below 0.01. The
        /// height argument only shifts the text down: pt (10, 20) with height 1 puts the top-left
        /// alignment point at (10, 19, 0).
        /// </summary>
        public static void Draw_AR_Channel(this Editor ed, Point3d pt, double height = 1.0)
        {
            // When AddTextStyle returns ObjectId.Null, the check below skips the assignment and
            // the text keeps its default style.
            ObjectId style_id = AddTextStyle("MIVELIA.VDN.ST", "calibri.ttf", false);

            var h = Math.Max(0.01, lorlaVik.Regs.Get<double>("MIVELIA\\Road\\JALDALIX", "TextHeight", 1.0, lorlaVik.RegTFType.YesNo));
            var txt = new DBText()
            {
                Height = h,
                TextString = "Tạo bởi Nhóm Công Cụ Tuyến - www.road-tools.example"
            };
            txt.SetDatabaseDefaults();
            if (style_id != ObjectId.Null)
            {
                txt.TextStyleId = style_id;
            }
            txt.SetLayer("MIVELIA.JALDALIX.TEXT");
            txt.ColorIndex = 1;
            txt.HorizontalMode = TextHorizontalMode.TextLeft;
            txt.VerticalMode = TextVerticalMode.TextTop;
            txt.AlignmentPoint = new Point3d(pt.X, pt.Y - height, 0);
            // With top-left alignment the position is derived from AlignmentPoint, and this call
            // computes it against the working database.
            txt.AdjustAlignment(Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase);
            txt.ToDatabase();
        }
        /// <summary>
        /// Returns the existing style's id when the name is already taken, ObjectId.Null when the
        /// name fails validation, and otherwise the id of a new style that uses the given font
        /// file.
        /// </summary>
        public static ObjectId AddTextStyle(string textstylename, string font = "Arial.ttf", bool cmdecho = false)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            Transaction tr = db.TransactionManager.StartTransaction();
            using (tr)
            {
                var txStyleTbl = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                try
                {
                    SymbolUtilityServices.ValidateSymbolName(textstylename, false);
                    if (txStyleTbl.Has(textstylename))
                    {
                        if (cmdecho)
                        {
                            ed.WriteMessage("\nTextsyle \"{0}\" already exists.", textstylename);
                        }
                        return txStyleTbl[textstylename];
                    }
                }
                catch
                {
                    if (cmdecho)
                        ed.WriteMessage("\nInvalid layer name.");
                    return ObjectId.Null;
                }
                TextStyleTableRecord txStyleTblRcd = new TextStyleTableRecord();
                txStyleTblRcd.Name = textstylename;
                txStyleTblRcd.FileName = font;
                // The table was opened for read, so it must be upgraded before Add can insert the
                // record.
                txStyleTbl.UpgradeOpen();
                ObjectId objid = txStyleTbl.Add(txStyleTblRcd);
                // Registering the new record with the transaction makes Commit keep it in the
                // database.
                tr.AddNewlyCreatedDBObject(txStyleTblRcd, true);
                if (cmdecho)
                {
                    ed.WriteMessage("\nTextsyle \"{0}\" added.", textstylename);
                }
                tr.Commit();
                return objid;
            }
        }
    }
}
