using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;


namespace lorlaVik.AutoCad;

/// <summary>
///     Entities
/// </summary>
public static class Ents
{
    #region ObjectID

    public static ObjectId FromHandleText(string handle)
    {
        var id = ObjectId.Null;
        try
        {
            // The handle is parsed as bare hex, so "1A2F" becomes 6703, while a "0x" prefix, a
            // null or an unknown handle all end in ObjectId.Null.
            id = HostApplicationServices.WorkingDatabase.GetObjectId(false, new Handle(long.Parse(handle, System.Globalization.NumberStyles.AllowHexSpecifier)), 0);
        }
        catch { }
        return id;
    }

    #endregion ObjectID

    #region Geometry

    /// <summary>
    /// Tâm của hình bao
    /// </summary>
    /// <param name="d"></param>
    /// <returns></returns>
    public static Point3d GeometryCenter(this DBObject d) => ((d as Entity).Bounds.Value).MidPoint();

    /// <summary>
    /// Tâm của tổ hợp geometry
    /// </summary>
    /// <param name="dbs"></param>
    /// <returns></returns>
    public static Point3d GeometryCenter(DBObjectCollection dbs) => GeometricExtents(dbs).MidPoint();

    /// <summary>
    /// Hình chữ nhật bao quanh một đối tượng hoặc nhóm đối tượng
    /// </summary>
    /// <param name="dbs"></param>
    /// <returns></returns>
    public static Extents3d GeometricExtents(DBObjectCollection dbs)
    {
        // Entities without bounds are skipped. An empty collection, or one with no bounded entity,
        // returns the untouched default extents. The first bounds replace that default box, which
        // sits at the origin.
        var extents = new Extents3d();
        var first = true;
        foreach (var item in dbs)
        {
            var ent = item as Entity;
            if (ent != null)
                if (ent.Bounds.HasValue)
                {
                    if (first) extents = ent.Bounds.Value;
                    else extents.AddExtents(ent.Bounds.Value);
                    first = false;
                }
        }
        return extents;
    }


    #endregion Geometry

    #region Kiểu

    /// <summary>
    /// Type = đối tượng.GetType()
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public static Type TypeOf(this ObjectId id)
    {
        Type t = null;
        // The id must belong to the active document's database. A null id or an erased object
        // throws out of GetObject.
        using (var tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
        {
            t = tr.GetObject(id, OpenMode.ForRead).GetType();
            tr.Commit();
        }
        return t;
    }

    #endregion Kiểu

    #region Owner / Block

    /// <summary>
    /// Tên của khối bao dung đối tượng
    /// </summary>
    /// <param name="m_objId"></param>
    /// <returns></returns>
    public static string OwnerBlockName(ObjectId m_objId)
    {
        string blockname = "";
        using (var tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
        {
            // A name is returned only when the owner opens as a BlockReference. In every other
            // case the result stays "".
            var obj = tr.GetObject(m_objId, OpenMode.ForRead) as Entity;
            if (obj != null)
            {
                var blkref = tr.GetObject(obj.OwnerId, OpenMode.ForRead) as BlockReference;
                if (blkref != null)
                {
                    blockname = blkref.Name;
                }
            }
            // The transaction is aborted because nothing was changed.
            tr.Abort();
        }
        return blockname;
    }

    /// <summary>
    /// ObjectID của khối bao dung đối tượng
    /// </summary>
    /// <param name="m_objId"></param>
    /// <returns></returns>
    public static ObjectId OwnerId(ObjectId m_objId)
    {
        // The current space id is the result when the id does not open as an Entity.
        ObjectId ownerId = Application.DocumentManager.MdiActiveDocument.Database.CurrentSpaceId;
        using (var tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
        {
            var obj = tr.GetObject(m_objId, OpenMode.ForRead) as Entity;
            if (obj != null)
            {
                ownerId = obj.OwnerId;
            }
            tr.Abort();
        }
        return ownerId;
    }

    /// <summary>
    /// Tên của khối hoặc ""
    /// </summary>
    /// <param name="m_objId"></param>
    /// <returns></returns>
    public static string BlockName(ObjectId m_objId)
    {
        string blockname = "";
        using (var tr = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
        {
            var obj = tr.GetObject(m_objId, OpenMode.ForRead) as Entity;
            if (obj != null)
            {
                try
                {
                    // For an entity that is not a BlockReference, the cast gives null. The
                    // exception is caught and the name stays "".
                    blockname = (obj as BlockReference).Name;
                }
                catch { }
            }
            tr.Abort();
        }
        return blockname;
    }

    #endregion Owner

    #region Thuộc tính

 

    /// <summary>
    /// Gán nội dung cho một thuộc tính
    /// </summary>
    /// <param name="ent"></param>
    /// <param name="str"></param>

    public static void SetText(this ObjectId id, string str) => Textstring(id, str);

    /// <summary>
    /// Lấy nội dung của một thuộc tính
    /// </summary>
    /// <param name="ent"></param>
    /// <returns></returns>
    public static string GetText(this ObjectId id) => Textstring(id);


    /// <summary>
    /// /Lấy/gán nội dung của một thuộc tính
    /// </summary>
    /// <param name="id"></param>
    /// <param name="str"></param>
    /// <returns></returns>
    private static string Textstring(this ObjectId id, string str = null)
    {
        // A null str means read, and the value is returned from inside the using, so the
        // transaction is disposed without a commit. A write commits and returns "".
        using (var tr = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
        {
            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (str == null)
                return Textstring(ent);
            else
            {
                Textstring(ent, str);
                tr.Commit();
            }
        }
        return "";
    }
    /// <summary>
    /// Gán nội dung cho một thuộc tính
    /// </summary>
    /// <param name="ent"></param>
    /// <param name="str"></param>

    public static void SetText(this Entity ent, string str) => Textstring(ent, str);

    /// <summary>
    /// Lấy nội dung của một thuộc tính
    /// </summary>
    /// <param name="ent"></param>
    /// <returns></returns>
    public static string GetText(this Entity ent) => Textstring(ent);


    /// <summary>
    /// /Lấy/gán nội dung của một thuộc tính
    /// </summary>
    /// <param name="ent"></param>
    /// <param name="str"></param>
    /// <returns></returns>
    private static string Textstring(this Entity ent, string str = null)
    {
        // Read order is AttributeReference text, AttributeDefinition Tag (not its default text),
        // MText plain Text without format codes, then DBText. Any other entity yields "".
        if (str == null)
        {
            //lấy nội dung của một biến trường
            AttributeReference attr = ent as AttributeReference;
            if (attr != null)
                return attr.TextString;
            //nếu là Định nghĩa, nội dung là giá trị Tag
            AttributeDefinition attdef = ent as AttributeDefinition;
            if (attdef != null)
                return attdef.Tag;
            //nếu là MText, nội dung là Content (luôn non bỏ FIELD)
            MText mtext = ent as MText;
            if (mtext != null)
                return mtext.Text;
            //nếu là DBText, nội dung là TextStrin g
            DBText dbt = ent as DBText;
            if (dbt != null)
                return dbt.TextString;
        }
        else
        {
            try
            {
                // A failed upgrade is ignored, and the setters below run regardless.
                ent.UpgradeOpen();
            }
            catch { }
            AttributeReference attr = ent as AttributeReference;
            if (attr != null)
                attr.TextString = str;
            AttributeDefinition attdef = ent as AttributeDefinition;
            if (attdef != null)
                attdef.Tag = str;
            MText mtext = ent as MText;
            // Writing goes to Contents, so MText format codes in str are interpreted, unlike the
            // plain Text read above.
            if (mtext != null)
                mtext.Contents = str;
            DBText dbt = ent as DBText;
            // An attribute definition is a DBText too; its default text is left as it is, as
            // the read above gives its Tag.
            if (dbt != null && attdef == null)
                dbt.TextString = str;
        }
        return "";
    }
    #endregion Thuộc tính

    #region Line

    /// <summary>
    /// Kéo dài, rút ngắn phần tử Đoạn thẳng biên của line theo đường biên miễn là upto ngắn hơn biên
    /// </summary>
    /// <param name="obj">line</param>
    /// <param name="BoundaryObj">Biên</param>
    /// <param name="v3d">vector di chuyển phần tử line</param>
    /// <param name="outpts">nếu chạm biên trả về điểm chạm biên</param>
    /// <returns></returns>
    public static int MoveAndExtend(this Line obj, Curve BoundaryObj, Vector3d v3d, ref Point3dCollection outpts)
    {
        // Each pass shifts the line by v3d again and refits it. The loop stops at the first
        // shifted position that does not meet the boundary in exactly two points, or after one
        // pass when v3d is too short to move the line. Two points are added per pass, and the
        // pass count is returned.
        int i = 0;
        while (obj.MoveAndExtend(BoundaryObj, v3d))
        {
            outpts.Add(obj.StartPoint);
            outpts.Add(obj.EndPoint);
            i++;
            if (v3d.Length <= 1e-10) break;
        }
        return i;
    }

    /// <summary>
    /// Kéo dài, rút ngắn phần tử line
    /// </summary>
    /// <param name="obj">line</param>
    /// <param name="BoundaryObj"></param>
    /// <param name="v3d">nguồn gốc line di chuyển</param>
    /// <param name="intersect"></param>
    /// <returns></returns>
    public static bool MoveAndExtend(this Line obj, Curve BoundaryObj, Vector3d v3d, Intersect intersect = Intersect.ExtendThis)
    {
        // Displacements shorter than 1e-10 are skipped, so a zero vector only refits the line
        // where it lies.
        if (v3d.Length > 1e-10)
            obj.TransformBy(Matrix3d.Displacement(v3d));
        return obj.MoveAndExtend(BoundaryObj, intersect);
    }

    /// <summary>
    /// Kéo dài, rút ngắn phần tử Đoạn thẳng biên của line theo đường biên miễn là upto ngắn hơn biên
    /// </summary>
    /// <param name="obj">Đoạn thẳng biên</param>
    /// <param name="BoundaryObj">Biên</param>
    /// <returns>True nếu cần thực hiện Extend: cần extend hoặc shortend cùng hướng với đoạn ban đầu</returns>
    public static bool MoveAndExtend(this Line obj, Curve BoundaryObj, Intersect intersect = Intersect.ExtendThis)
    {
        // The line is reshaped only when the boundary gives exactly two hits. Zero, one, or three
        // or more hits leave it unchanged and return false.
        Point3dCollection pt3Col = new Point3dCollection();
        obj.IntersectWith(BoundaryObj, intersect, pt3Col, IntPtr.Zero, IntPtr.Zero);
        if (pt3Col.Count == 2)
        {
            Vector2d v2dLine2 = new Vector2d(pt3Col[1].X - pt3Col[0].X, pt3Col[1].Y - pt3Col[0].Y);
            Vector2d v2dYLine1 = new Vector2d(obj.EndPoint.X - obj.StartPoint.X, obj.EndPoint.Y - obj.StartPoint.Y);
            // A positive dot product keeps the original direction. For example, line (0,0)-(10,0)
            // with hits (12,0),(-3,0) gives a dot product of -150, so the new line runs
            // (-3,0)-(12,0).
            if ((v2dLine2.X * v2dYLine1.X + v2dLine2.Y * v2dYLine1.Y) > 0.0)
            {
                obj.StartPoint = pt3Col[0];
                obj.EndPoint = pt3Col[1];
            }
            else
            {
                obj.StartPoint = pt3Col[1];
                obj.EndPoint = pt3Col[0];
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Trim một curve biên theo đường biên
    /// </summary>
    /// <param name="obj">Curve biên</param>
    /// <param name="BoundaryObj">Biên</param>
    /// <returns>True nếu cần thực hiện Trim</returns>
    public static bool Trim(Curve obj, Curve BoundaryObj, Intersect intersect = Intersect.ExtendThis)
    {
        Point3dCollection pt3Col = new Point3dCollection();
        obj.IntersectWith(BoundaryObj, intersect, pt3Col, IntPtr.Zero, IntPtr.Zero);
        // Only the first two intersections are used; any further hits are ignored.
        if (pt3Col.Count >= 2)
        {
            Vector2d v2dLine2 = new Vector2d(pt3Col[1].X - pt3Col[0].X, pt3Col[1].Y - pt3Col[0].Y);
            Vector2d v2dYLine1 = new Vector2d(obj.EndPoint.X - obj.StartPoint.X, obj.EndPoint.Y - obj.StartPoint.Y);
            if ((v2dLine2.X * v2dYLine1.X + v2dLine2.Y * v2dYLine1.Y) > 0.0)
            {
                obj.StartPoint = pt3Col[0];
                obj.EndPoint = pt3Col[1];
            }
            else
            {
                obj.StartPoint = pt3Col[1];
                obj.EndPoint = pt3Col[0];
            }
            return true;
        }
        return false;
    }

    #endregion Line

    #region Extend Width Height

    /// <summary>
    /// dài đối tượng
    /// </summary>
    /// <param name="e"></param>
    /// <returns></returns>
    public static double ExtendWidth(Entity e, double value = 0)
    {
        double len = value;
        if (e != null)
        {
            // Without bounds, or for a null entity, the supplied default value is returned. The
            // width is measured along the world X axis of the bounding box.
            if (e.Bounds.HasValue)
                len = e.Bounds.Value.MaxPoint.X - e.Bounds.Value.MinPoint.X;
        }
        return len;
    }

    /// <summary>
    /// Rộng đối tượng
    /// </summary>
    /// <param name="e"></param>
    /// <returns></returns>
    public static double ExtendHeight(Entity e, double value = 0)
    {
        double len = value;
        if (e != null)
        {
            // This is the bounding box size along world Y, with the same default fallback as
            // ExtendWidth.
            if (e.Bounds.HasValue)
                len = e.Bounds.Value.MaxPoint.Y - e.Bounds.Value.MinPoint.Y;
        }
        return len;
    }

    /// <summary>
    /// Chiều cao của đối tượng là chữ hoặc của hình bao
    /// </summary>
    /// <param name="e"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static double TextHeight(this Entity e, double value = 0)
    {
        double h = value;
        if (e != null)
        {
            if (e.Bounds.HasValue)
                h = e.Bounds.Value.MaxPoint.Y - e.Bounds.Value.MinPoint.Y;
        }
        // Text entities replace the box height with their nominal Height. A DBText of Height 2.5
        // returns 2.5 whatever its glyphs measure.
        if (e is DBText dbtext)
            h = dbtext.Height;
        else if (e is MText mtext)
            h = mtext.Height;
        else if (e is AttributeDefinition attdef)
            h = attdef.Height;
        else if (e is AttributeReference attref)
            h = attref.Height;
        return h;
    }

    #endregion

}
