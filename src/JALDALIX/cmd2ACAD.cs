/*
 * Builds a drawn table from tab- and newline-separated text and lets the user place it in the
 * current AutoCAD drawing by dragging. GetTablePointWithTitle runs the prompt loop and handles its
 * keywords. InsertTableGetPoint builds a preview table at the origin and drags it with
 * InsertTableJig. After a pick it builds the table again at the picked point and appends it to the
 * current space in one transaction. CreateTable does all the layout, sizing columns and rows from
 * the text it holds, and the remaining helpers cover text extents, keywords, substrings and random
 * picks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace JALDALIX
{
    internal static class cmd2ACAD
    {
        /// <summary>
        /// One shared generator serves every call to Random and GetRandomItem, so repeated calls
        /// keep drawing from the same sequence.
        /// </summary>
        static Random Rand = new Random();


        /// <summary>
        /// Returns OK once the table is inserted, None after copying to the clipboard, Error if the
        /// text-height prompt fails, or whatever non-keyword status the drag ends with.
        /// </summary>
        public static PromptStatus GetTablePointWithTitle(
            string path,
            string result,
            string header,
            string title,
            string retkw = "Clipboard Textheight")
        {
            PromptPointOptions pop = new PromptPointOptions("\nSpecify a point");
            // retkw is split on spaces, so the default offers two keywords, Clipboard and
            // Textheight.
            AddKword(retkw, pop.Keywords);
            // Lets the user press Enter with no point; ToJPPO carries this over to the jig as a
            // null response.
            pop.AllowNone = true;
            PromptStatus ret;
            string kw = "";
            ret = InsertTableGetPoint(pop, result, header, title, ref kw, path);

            // Each keyword answer re-runs the whole preview and drag, so the loop only ends on a
            // pick, a cancel or a None.
            while (ret == PromptStatus.Keyword)
            {
                if (kw == "Textheight")
                {
                    // After a new height is entered, the next InsertTableGetPoint rebuilds the
                    // table, and CreateTable reads the height from lorlaVik.Regs on every call.
                    if (Exts.Distance(path, "Textheight", "") != PromptStatus.OK)
                    {
                        return PromptStatus.Error;
                    }
                }
                else if (kw == "Clipboard")
                {
                    // The header and the body are joined with a newline only when a header exists,
                    // giving the same text layout that CreateTable splits.
                    System.Windows.Clipboard.SetText(header + (header != "" ? "\n" : "") + result);
                    // Nothing is inserted on this path; the caller gets None.
                    return PromptStatus.None;
                }

                ret = InsertTableGetPoint(pop, result, header, title, ref kw, path);
            }
            return ret;
        }


        /// <summary>
        /// Returns unsaved entities: grid lines, cell texts, an optional title and, for larger
        /// tables, extra objects from Adverts. Cells split on tab and rows on newline, and
        /// pipe-separated parts of a cell stack as separate lines.
        /// </summary>
        public static DBObjectCollection CreateTable(Point3d pt, string contents, string header, string title, string keypath, bool stt = true)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            // Text height falls back to 1 when nothing is stored under keypath. Every spacing in
            // the table is a multiple of it.
            double th = lorlaVik.Regs.Get<double>(keypath, "TextHeight", 1);

            ObjectId styleId = ObjectId.Null;

            DBObjectCollection dbs = new DBObjectCollection();

            var conts = (header != "" ? header + "\n" : "") + contents;
            string[] rows = conts.Split('\n');

            // The column count is the widest of the header and every row. Shorter rows leave the
            // trailing cells empty rather than failing.
            int countCol = Math.Max(header != "" ? header.Split('\t').Length : 1, rows.Max(x => x.Split('\t').Length));
            int countRow = rows.Length;

            //So sanh column 'STT'
            int countCol1 = countCol;
            // An extra leading column for numbering is reserved only when stt is set and
            // lorlaVik.Regs.Any does not report STT for the header.
            if (stt && !lorlaVik.Regs.Any(header, "STT"))
            {
                countCol1++;
            }

            // Cells that are missing or empty keep a null entry here, and later loops test for
            // null before using it.
            List<DBText>[,] dbtxts = new List<DBText>[countRow, countCol1];

            DoubleCollection colX = new DoubleCollection();
            DoubleCollection rowY = new DoubleCollection();

            // Rows start at three text heights and columns at 2.5 text heights; with th = 2 that
            // is 6 and 5 drawing units.
            double txtRowHeight = 3 * th;
            double txtColWidth = 2.5 * th;
            for (int k = 0; k < countCol1; k++)
            {
                colX.Add(txtColWidth);
            }
            DoubleCollection colW = new DoubleCollection();
            DoubleCollection rowH = new DoubleCollection();


            for (int k = 0; k < countRow; k++)
            {
                rowY.Add(txtRowHeight);
            }

            for (int k = 0; k < countRow; k++)
            {
                rowH.Add(txtRowHeight);
            }

            // Turns the row heights into running totals with a leading zero, so rowH[r] is the
            // offset from pt down to the top of row r. Three rows of 6 give 0, 6, 12, 18.
            for (int i = 1; i < countRow; i++)
            {
                rowH[i] += rowH[i - 1];
            }
            rowH.Insert(0, 0);

            for (int r = 0; r < countRow; r++)
            {
                // In the reserved numbering column, row 0 gets the label "STT" and later rows a
                // two-digit number, so row 7 becomes "07" and row 120 stays "120".
                if (countCol1 > countCol) rows[r] = (r == 0 ? "STT\t" : r.ToString("00") + "\t") + rows[r];

                var cols = rows[r].Split('\t');
                for (int c = 0; c < countCol1; c++)
                {
                    if (c >= cols.Length) continue;

                    if (cols[c] == "") continue;

                    List<DBText> dbtxtC = new List<DBText>();

                    // A cell wrapped in double quotes with something inside has the quotes
                    // removed, so a quoted "12" then right-aligns as a number.
                    if (cols[c].Length > 2 && cols[c].First() == '\"' && cols[c].Last() == '\"')
                    {
                        cols[c] = cols[c].Mid(1, cols[c].Length - 2);
                    }
                    string[] cts = cols[c].Split('|');

                    foreach (var ct in cts)
                    {
                        DBText dbtxt = new DBText();
                        if (styleId != ObjectId.Null)
                        {
                            dbtxt.TextStyleId = styleId;
                        }
                        dbtxt.SetLayer("MIVELIA.JALDALIX.TEXT");
                        dbtxt.ColorIndex = 256;
                        dbtxt.TextString = ct;
                        dbtxt.TextString = dbtxt.TextString.Replace("|", "\n");
                        dbtxt.Height = th;

                        // The width is measured before placement; the text is already on its final
                        // height, which is what the bounds depend on.
                        var width = ExtendWidth(dbtxt);
                        dbtxt.Position = pt;


                        // A column grows to fit its widest text plus one text height of margin on
                        // each side, rounded up. With th = 2, text 13.2 wide needs 17.2, so the
                        // column becomes 18.
                        if (colX[c] < (width + 2 * th))
                        {
                            colX[c] = Math.Ceiling(width + 2 * th);

                        }

                        // Later lines of a stacked cell start lower here, but the alignment loop
                        // further down sets their final positions.
                        if (dbtxtC.Count > 0)
                        {
                            dbtxt.Position = new Point3d(pt.X, pt.Y - 1.5 * dbtxt.Height, 0);
                        }
                        dbtxtC.Add(dbtxt);

                    }
                    dbtxts[r, c] = dbtxtC;
                }
            }


            for (int c = 0; c < countCol1; c++)
            {
                colW.Add(colX[c]);
            }
            //Dieu chinh lai do rong mot luoi
            for (int c = 1; c < countCol1; c++)
            {
                colW[c] += colW[c - 1];
            }
            colW.Insert(0, 0);

            // extraH accumulates the added height of multi-line cells in the rows already drawn.
            // It pushes every later line and cell down.
            double extraH = 0;

            //Add to DBcollections
            for (int r = 0; r < countRow; r++)
            {
                // Draws the top edge of row r, spanning the full table width.
                Line ln = new Line(new Point3d(pt.X, pt.Y - rowH[r] - extraH, 0), new Point3d(pt.X + colW[countCol1], pt.Y - rowH[r] - extraH, 0));
                ln.SetLayer("MIVELIA.JALDALIX.LINE");
                ln.ColorIndex = 256;
                dbs.Add(ln);
                if (r == 0)
                {
                    if (title != "")
                    {
                        DBText dbtitle = new DBText();
                        dbtitle.Height = th;
                        dbtitle.TextString = title;
                        if (styleId != ObjectId.Null)
                        {
                            dbtitle.TextStyleId = styleId;
                        }
                        dbtitle.SetLayer("MIVELIA.JALDALIX.TEXT");
                        dbtitle.ColorIndex = 256;

                        var wtitle = ExtendWidth(dbtitle);
                        var htitle = ExtendHeight(dbtitle);

                        // The title is centred over the full width and placed one title height
                        // above the table's top edge.
                        Point3d center = new Point3d(pt.X + 0.5 * colW[countCol1], pt.Y + htitle, 0);
                        Point3d ptitle = new Point3d(center.X - 0.5 * wtitle, center.Y - 0.5 * htitle, 0);

                        dbtitle.VerticalMode = TextVerticalMode.TextVerticalMid;
                        dbtitle.HorizontalMode = TextHorizontalMode.TextCenter;

                        dbtitle.Position = ptitle;
                        dbtitle.AlignmentPoint = center;

                        dbs.Add(dbtitle);
                    }
                }
                // The borders that span the whole table are drawn only once all row offsets are
                // known. The current row's own extra height has not yet been added to extraH, so
                // lastH supplies it.
                if (r == countRow - 1)
                {
                    // The last row's stacked lines add to the table height, as maxExH below does.
                    double lastH = Enumerable.Range(0, countCol1).Max(c => ((dbtxts[r, c]?.Count ?? 1) - 1) * 2 * th);
                    ln = new Line(new Point3d(pt.X + colW[countCol1], pt.Y, 0), new Point3d(pt.X + colW[countCol1], pt.Y - rowH[countRow] - extraH - lastH, 0));
                    ln.SetLayer("MIVELIA.JALDALIX.LINE");
                    ln.ColorIndex = 256;
                    dbs.Add(ln);
                    ln = new Line(new Point3d(pt.X, pt.Y - rowH[countRow] - extraH - lastH, 0), new Point3d(pt.X + colW[countCol1], pt.Y - rowH[countRow] - extraH - lastH, 0));
                    ln.SetLayer("MIVELIA.JALDALIX.LINE");
                    ln.ColorIndex = 256;
                    dbs.Add(ln);
                    for (int c = 0; c < countCol1; c++)
                    {
                        // These are the left edges of all columns. The right edge of the last
                        // column is the separate vertical line drawn above.
                        ln = new Line(new Point3d(pt.X + colW[c], pt.Y, 0), new Point3d(pt.X + colW[c], pt.Y - rowH[countRow] - extraH - lastH, 0));
                        ln.SetLayer("MIVELIA.JALDALIX.LINE");
                        ln.ColorIndex = 256;
                        dbs.Add(ln);
                    }
                }
                double maxExH = 0;
                double maxExH1 = 1;
                for (int c = 0; c < countCol1; c++)
                {
                    if (dbtxts[r, c] != null)
                    {
                        var cellTexts = dbtxts[r, c];
                        maxExH1 = Math.Max(cellTexts.Count, maxExH1);
                        double maxExW = cellTexts.Max(x => ExtendWidth(x));
                        double maxExHh = cellTexts.Max(x => ExtendHeight(x));
                        TextVerticalMode tv = TextVerticalMode.TextVerticalMid;
                        TextHorizontalMode thm = TextHorizontalMode.TextLeft;
                        Point3d p0txt = pt;
                        Point3d p1Algh = pt;
                        // Text is centred for a header row, for the first column when stt is set
                        // or the first-row label is STT or ORDER, and for multi-line cells in the
                        // first two rows.
                        if ((r == 0 && header != "")
                            || (c == 0 && (stt || dbtxts[0, c][0].TextString.ToUpper() == "STT" || dbtxts[0, c][0].TextString.ToUpper() == "ORDER"))
                            || ((r == 0 || r == 1) && cellTexts.Count > 1))
                        {
                            thm = TextHorizontalMode.TextCenter;
                            // The centre point sits at mid column width and at half the base row
                            // height below the row's top.
                            p1Algh = new Point3d(pt.X + colW[c] + 0.5 * colX[c], pt.Y - rowH[r] - extraH - 0.5 * rowY[r], 0);
                            p0txt = new Point3d(p1Algh.X - 0.5 * maxExW, p1Algh.Y - 0.5 * maxExHh, 0);
                        }
                        else
                        {
                            // A single-line cell that parses as a number is right-aligned one text
                            // height in from the column's right edge. Any other text is
                            // left-aligned one text height in from the left edge.
                            if (cellTexts.Count == 1 && double.TryParse(cellTexts[0].TextString, out double rs))
                            {
                                thm = TextHorizontalMode.TextRight;
                                p1Algh = new Point3d(pt.X + colW[c] + colX[c] - th, pt.Y - rowH[r] - extraH - 0.5 * rowY[r], 0);
                                p0txt = new Point3d(p1Algh.X - maxExW, p1Algh.Y - 0.5 * maxExHh, 0);
                            }
                            else
                            {
                                thm = TextHorizontalMode.TextLeft;
                                p1Algh = new Point3d(pt.X + colW[c] + th, pt.Y - rowH[r] - extraH - 0.5 * rowY[r], 0);
                                p0txt = new Point3d(p1Algh.X, p1Algh.Y - 0.5 * maxExHh, 0);

                            }
                        }
                        foreach (var d in cellTexts)
                        {
                            d.VerticalMode = tv;
                            d.HorizontalMode = thm;
                            d.Position = p0txt;
                            // Each stacked line's alignment point drops two text heights per line
                            // index, which matches the (lines − 1) × 2 × th extra row height
                            // below.
                            d.AlignmentPoint = new Point3d(p1Algh.X, p1Algh.Y - 2 * cellTexts.IndexOf(d) * d.Height, 0);
                        }
                        // Extra height of this row is (lines − 1) × 2 × th; with th = 2 and a
                        // three-line cell that is 8, which shifts every later row down through
                        // extraH.
                        maxExH = Math.Max(maxExH, (cellTexts.Count - 1) * 2 * th);
                        // Uses the Add extension below; List<DBText> passes as
                        // IEnumerable<DBObject> by covariance.
                        dbs.Add(dbtxts[r, c]);
                    }

                }
                extraH += maxExH;
            }

            // The extents start from the first object, which is always row 0's top line. Only
            // curves, meaning the grid lines, widen them, so titles and texts do not count.
            if (dbs.Count > 5)
            {
                //Add adv
                Extents3d ext = ((Curve)dbs[0]).Bounds.Value;
                foreach (var dbc in dbs)
                {
                    if (dbc is Curve)
                    {
                        var bound = ((Curve)dbc).Bounds;
                        ext.AddExtents(bound.Value);
                    }

                }
                // The added objects are anchored at the lower-left corner of the grid and sized
                // from the table's text height.
                var adv = Adverts.Draw_AR_Channel(new Point3d(ext.MinPoint.X, ext.MinPoint.Y, 0), th, Defs.AdStrings.GetRandomItem());
                foreach (var ddd in adv)
                {
                    dbs.Add(ddd);
                }
            }
            return dbs;
        }

        public static double Random(double minNumber, double maxNumber)
        {
            // The result is uniform in [minNumber, maxNumber); with 0 and 10 a draw of 0.25 gives
            // 2.5.
            return Rand.NextDouble() * (maxNumber - minNumber) + minNumber;
        }
        public static T GetRandomItem<T>(this List<T> contents)
        {
            // An empty or null list returns the type's default, for strings null.
            if (contents == null || contents.Count == 0) { return default(T); }
            // Rounds a value in [0, Count − 1) to an index. With three items the values fall in
            // [0, 2) and round to 0, 1 or 2. The clamps keep the index within range.
            int index = (int)Math.Round(cmd2ACAD.Random(0, contents.Count - 1), 0);
            if (index < 0) { index = 0; }
            if (index > contents.Count - 1) { index = contents.Count - 1; }
            return contents[index];
        }
        public static string Mid(this string input, int start, int count)
        {
            // Start and count are clamped to the string, so an out-of-range request gives a
            // shorter or empty result rather than throwing. "ab".Mid(5, 2) returns "".
            return input.Substring(Math.Min(start, input.Length), Math.Min(count, Math.Max(input.Length - start, 0)));
        }
        public static void Add(this DBObjectCollection dbs, IEnumerable<DBObject> prs)
        {
            foreach (var dbc in prs)
            {
                // Null entries are skipped, so callers can pass lists with gaps.
                if (dbc != null)
                {
                    dbs.Add(dbc);
                }
            }
        }
        /// <summary>
        /// Extend Text width
        /// </summary>
        public static double ExtendWidth(Entity e, double value = 0)
        {
            // The value passed in is the fallback when the entity is null or has no bounds.
            // Measured width is the x span of its bounding box.
            double w = value;
            if (e != null)
            {
                var bound = e.Bounds;
                if (bound.HasValue)
                {
                    w = bound.Value.MaxPoint.X - bound.Value.MinPoint.X;
                }
            }
            return w;
        }
        /// <summary>
        /// Extend Text Height
        /// </summary>
        public static double ExtendHeight(Entity e, double value = 0)
        {
            // Works like ExtendWidth, but over the y span of the bounding box.
            double w = value;
            if (e != null)
            {
                var bound = e.Bounds;
                if (bound.HasValue)
                {
                    w = bound.Value.MaxPoint.Y - bound.Value.MinPoint.Y;
                }
            }
            return w;
        }



        public static void AddKword(string kwords, KeywordCollection kws, bool clear = false)
        {
            // Empty pieces from repeated spaces are skipped. Clearing is optional, so existing
            // keywords are kept by default.
            string[] kw = kwords.Split(' ');
            if (clear)
                kws.Clear();
            foreach (string kwc in kw)
            {
                if (kwc != "")
                {
                    kws.Add(kwc);
                }
            }
        }

        /// <param name="KeyPath">Base path of Register</param>
        public static PromptStatus InsertTableGetPoint(PromptPointOptions ppo, string contents, string header, string title, ref string kw, string KeyPath, bool stt = true)
        {
            Database db = HostApplicationServices.WorkingDatabase;
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            // The preview is built at the origin. The jig moves it with the cursor and does not
            // add it to the drawing.
            DBObjectCollection dbjs = cmd2ACAD.CreateTable(new Point3d(0, 0, 0), contents, header, title, KeyPath, stt);

            InsertTableJig jig = new InsertTableJig(ToJPPO(ppo), dbjs);

            // Drag returns the chosen point, a keyword or a cancel. Only OK leads to writing the
            // drawing.
            PromptResult pr = ed.Drag(jig);
            PromptStatus ps = pr.Status;
            if (ps == PromptStatus.OK)
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;

                    bool isOffline = Lics.CheckOffline();
                    Extents3d ext = new Extents3d();
                    // The table is rebuilt at the picked point instead of moving the preview
                    // objects.
                    dbjs = CreateTable(jig.DragPoint, contents, header, title, KeyPath, stt);
                    foreach (var dbj in dbjs)
                    {
                        Entity e = dbj as Entity;
                        if (e is Line || e is Polyline)
                        {
                            var bound = e.Bounds;
                            if (bound.HasValue)
                            {
                                ext.AddExtents(bound.Value);
                            }
                        }
                        // When Lics.CheckOffline reports offline, entities on the layer named in
                        // this test are left out and never added to the drawing.
                        if (isOffline && e.Layer.Equals("MIVELIA.JALDALIX.AD", StringComparison.OrdinalIgnoreCase)) { continue; }
                        btr.AppendEntity(e);
                        // Each entity must be registered with the transaction after appending, or
                        // it would not be committed with the rest.
                        tr.AddNewlyCreatedDBObject(e, true);
                    }
                    tr.Commit();
                }
                return PromptStatus.OK;
            }
            else if (ps == PromptStatus.Keyword)
            {
                // The keyword's global name goes back through kw so the caller can choose what to
                // do next.
                kw = pr.StringResult;
            }

            return ps;

        }
        public static JigPromptPointOptions ToJPPO(PromptPointOptions ppo)
        {
            // Copies the point prompt's message, keywords, base point and null-response setting
            // into jig options, since Editor.Drag takes jig options and not a point prompt.
            JigPromptPointOptions jigpo = new JigPromptPointOptions(ppo.Message);

            // stash the Keywords
            if (ppo.Keywords.Count > 0)
            {
                // One at a time...
                foreach (Keyword k in ppo.Keywords)
                {
                    // All three names are copied so keyword matching and display behave as in the
                    // original prompt.
                    jigpo.Keywords.Add(k.GlobalName, k.LocalName, k.DisplayName);
                }

                jigpo.AppendKeywordsToMessage = ppo.AppendKeywordsToMessage;
                if (ppo.Keywords.Default != null)
                {
                    jigpo.Keywords.Default = ppo.Keywords.Default;
                }
            }

            // stash the basepoint for rubber-banding, if needed
            if (ppo.UseBasePoint)
            {
                jigpo.Cursor = CursorType.RubberBand;
                jigpo.BasePoint = ppo.BasePoint;
                jigpo.UseBasePoint = true;
            }

            // stash this one for completeness' sake
            if (ppo.AllowNone == true)
            {
                // Accepting a null response lets Enter end the drag with None, which
                // GetTablePointWithTitle returns unchanged.
                jigpo.UserInputControls = UserInputControls.NullResponseAccepted | UserInputControls.Accept3dCoordinates;
            }

            return jigpo;
        }



    }

}
