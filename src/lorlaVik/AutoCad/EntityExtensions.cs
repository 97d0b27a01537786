/*
 * Extension helpers for AutoCAD entities: filtering a DBObjectCollection into a typed list,
 * finding an entity's reference point, exploding entities into loose pieces, and appending
 * entities to a database. For text, the reference point comes from Position or AlignmentPoint, as
 * HasAlignment decides. Both ToDatabase overloads end in the DBObject version. It returns an
 * existing id unchanged, or else appends the object to a block table record, either in its own
 * committed transaction or in one the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsSystem;
using Autodesk.AutoCAD.Runtime;
using lorlaVik;
using lorlaVik.AutoCad;
using Color = Autodesk.AutoCAD.Colors.Color;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace lorlaVik.AutoCad
{
    public static class EntityExtensions
    {
        public static void Add<T>(this List<T> dbs, DBObjectCollection thatdbs) where T : DBObject
        {

            // Objects that are not a T are skipped without error, so the list can grow by fewer
            // items than the collection holds.
            foreach (DBObject item in thatdbs)
            {
                if (item is T)
                {
                    dbs.Add(item as T);
                }
            }
        }

        #region DBText

        /// <summary>
        /// Text'in HorizontalMode ve VerticalMode'unu kontrol et
        /// </summary>
        /// <param name="txt"></param>
        /// <returns></returns>
        public static bool HasAlignment(this DBText txt)
        {
            // Left/baseline is the only case where Position is the insertion point; any other
            // justification places the text by AlignmentPoint.
            return txt.VerticalMode != TextVerticalMode.TextBase ||
                   txt.HorizontalMode != TextHorizontalMode.TextLeft;
        }
        #endregion

        public static Point3d BasePoint(this Entity ent)
        {
            // The first matching type decides the point, so the order of these checks matters.
            if (ent is DBText txt)
            {
                if (!txt.HasAlignment())
                    return txt.Position;
                else
                    return txt.AlignmentPoint;
            }
            else if (ent is BlockReference br) return br.Position;
            else if (ent is DBPoint pnt) return pnt.Position;
            else if (ent is MText mtx) return mtx.Location;
            else if (ent is AttributeReference att)
            {
                if (!att.HasAlignment())
                    return att.Position;
                else
                    return att.AlignmentPoint;
            }
            else if (ent is Circle cir) return cir.Center;
            else if (ent is Arc arc) return arc.Center;
            else return Ents.GeometryCenter(ent);
        }
        /// <summary>
        /// Entity'yi verilen matrise göre dönüştürüp dbde yer edindirir,
        /// Objeya ait id yi geriye döndürür
        /// </summary>
        /// <param name="e"></param>
        /// <param name="m3d"></param>
        /// <returns></returns>
        public static ObjectId ToDatabase(this Entity e, Matrix3d m3d)
        {
            // The entity itself is transformed, not a copy. If it already has an id, it is not
            // appended again and that id is returned.
            e.TransformBy(m3d);
            return e.ToDatabase();
        }
        /// <summary>
        /// Entity'yi parçalar. Line, Arc, Circle, Ellipse ve DBText parçalanmadan kopyası döndürülür.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static DBObjectCollection Explode(this Entity e)
        {
            DBObjectCollection dbs = new DBObjectCollection();
            try
            {
                if (e != null)
                {
                    // These types come back as a clone instead of being exploded, so the result
                    // holds new objects that are not in any database; a null entity gives an empty
                    // collection.
                    if (e is Line || e is Arc || e is Circle || e is Ellipse || e is DBText)
                    {
                        dbs.Add(e.Clone() as DBObject);
                        return dbs;
                    }
                    // This call resolves to Entity's own Explode method, not to this extension,
                    // because instance methods take precedence.
                    e.Explode(dbs);
                }
            }
            catch (System.Exception ex)
            {
                ("Explode: "+ex.Message).Princ();
                // On failure the message is printed only in developer mode, and a clone of the
                // whole entity is returned instead of pieces.
                dbs.Add(e.Clone() as DBObject);
            }
            return dbs;
        }
        /// <summary>
        /// Entityleri database yer edindirmek için kullanılır.
        /// Transaction içerebilir veya içermiyebilir
        /// BlockeTableRecord içerebilir veya içermiyebilir
        /// </summary>
        /// <param name="d"></param>
        /// <param name="tr"></param>
        /// <param name="btr"></param>
        /// <param name="color"></param>
        /// <returns></returns>
        public static ObjectId ToDatabase(this DBObject d, Transaction tr = null, BlockTableRecord btr = null, int color = -1)
        {
            if (d == null) return ObjectId.Null;
            
            ObjectId id = d.ObjectId;
            // An object that already has an id returns it untouched, so color is not applied to
            // it.
            if (id != ObjectId.Null) return id;
            // With no transaction and no block record, the entity is appended to the working
            // database's current space (model or paper, whichever is active) in a transaction of
            // its own, which is committed here.
            if (tr == null && btr == null)
            {
                var db = HostApplicationServices.WorkingDatabase;
                using (var tr2 = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ps2 = tr2.GetObject(db.CurrentSpaceId, OpenMode.ForWrite, false, true) as BlockTableRecord;
                    // d must be an Entity; for any other DBObject e is null and the next use of it
                    // throws.
                    var e = d as Entity;
                    // Color 0 to 256 sets the ACI index, where 0 is ByBlock and 256 is ByLayer.
                    // The default -1 keeps the entity's color.
                    if (color >= 0 && color < 257) e.ColorIndex = color;
                    id = ps2.AppendEntity(e);
                    tr2.AddNewlyCreatedDBObject(e, true);
                    tr2.Commit();
                }
                return id;
            }
            else if (btr == null)
            {
                var db = HostApplicationServices.WorkingDatabase;
                // With only a transaction given, the entity goes into the current space through
                // the caller's transaction, which the caller must commit.
                BlockTableRecord ps2 = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite, false, true) as BlockTableRecord;
                var e = d as Entity;
                if (color >= 0 && color < 257) e.ColorIndex = color;
                id = ps2.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                return id;
            }
            else
            {
                // When btr is given, tr must also be given and btr must already be open for write,
                // because tr is used without a null check.
                var e = d as Entity;
                if (color >= 0 && color < 257) e.ColorIndex = color;
                id = btr.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                return id;
            }
        }
    }
}
