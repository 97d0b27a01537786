// Stand-in for Autodesk.AutoCAD.DatabaseServices.Database and HostApplicationServices (AutoCAD .NET
// API): the in-memory drawing, its objects by handle, its symbol tables and named-object dictionary,
// and the host-only SaveTo/LoadFrom in a file format of this stand-in's own. Not Autodesk's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class Database : IDisposable
    {
        internal const string ModelSpaceName = "*Model_Space", PaperSpaceName = "*Paper_Space";

        readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        Header header = new Header();

        // The drawing-wide values that are saved with the objects.
        [Serializable]
        sealed class Header
        {
            internal long NextHandle = 1;
            internal long BlockTable, LayerTable, TextStyleTable, DimStyleTable, LinetypeTable, RegAppTable;
            internal long NamedObjects, MLStyleDictionary, ModelSpace, PaperSpace;
            internal long Clayer, Textstyle, Dimstyle;
        }

        /// <summary>
        /// buildDefaultDrawing: the tables with *Model_Space, *Paper_Space, layer 0, text and
        /// dimension style Standard, linetypes ByLayer, ByBlock and Continuous, regapp ACAD and the
        /// named-object dictionary; otherwise an empty database (as before reading a file).
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager();
            if (!buildDefaultDrawing) return;
            var h = header;
            h.BlockTable = AddRoot(new BlockTable());
            h.LayerTable = AddRoot(new LayerTable());
            h.TextStyleTable = AddRoot(new TextStyleTable());
            h.LinetypeTable = AddRoot(new LinetypeTable());
            h.DimStyleTable = AddRoot(new DimStyleTable());
            h.RegAppTable = AddRoot(new RegAppTable());
            h.NamedObjects = AddRoot(new DBDictionary());
            h.MLStyleDictionary = Put(h.NamedObjects, "ACAD_MLINESTYLE", new DBDictionary());
            h.ModelSpace = Put(h.BlockTable, new BlockTableRecord { Name = ModelSpaceName });
            h.PaperSpace = Put(h.BlockTable, new BlockTableRecord { Name = PaperSpaceName });
            Put(h.LinetypeTable, new LinetypeTableRecord { Name = "ByBlock" });
            Put(h.LinetypeTable, new LinetypeTableRecord { Name = "ByLayer" });
            Put(h.LinetypeTable, new LinetypeTableRecord { Name = "Continuous", Comments = "Solid line" });
            h.Clayer = Put(h.LayerTable, new LayerTableRecord { Name = "0" });
            h.Textstyle = Put(h.TextStyleTable, new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
            h.Dimstyle = Put(h.DimStyleTable, new DimStyleTableRecord { Name = "Standard" });
            Put(h.RegAppTable, new RegAppTableRecord { Name = "ACAD" });
        }

        long AddRoot(DBObject o) => AddObject(o, 0).Value;
        long Put(long table, SymbolTableRecord r) => ((SymbolTable)objects[table]).Append(r).Value;
        long Put(long dictionary, string key, DBObject o) => ((DBDictionary)objects[dictionary]).Put(key, o).Value;

        ObjectId Id(long h) => h == 0 ? ObjectId.Null : new ObjectId(this, h);

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId => Id(header.BlockTable);
        public ObjectId LayerTableId => Id(header.LayerTable);
        public ObjectId TextStyleTableId => Id(header.TextStyleTable);
        public ObjectId DimStyleTableId => Id(header.DimStyleTable);
        public ObjectId LinetypeTableId => Id(header.LinetypeTable);
        public ObjectId RegAppTableId => Id(header.RegAppTable);
        public ObjectId NamedObjectsDictionaryId => Id(header.NamedObjects);
        public ObjectId MLStyleDictionaryId => Id(header.MLStyleDictionary);
        /// <summary>Model space: this drawing is always in model space (TILEMODE 1).</summary>
        public ObjectId CurrentSpaceId => Id(header.ModelSpace);
        public bool TileMode => true;
        /// <summary>The current dimension style (DIMSTYLE).</summary>
        public ObjectId Dimstyle => Id(header.Dimstyle);

        /// <summary>Extents of model space (1e20 / -1e20 when it is empty).</summary>
        public Point3d Extmin => SpaceExtents(header.ModelSpace).MinPoint;
        public Point3d Extmax => SpaceExtents(header.ModelSpace).MaxPoint;
        public Point3d Pextmin => SpaceExtents(header.PaperSpace).MinPoint;
        public Point3d Pextmax => SpaceExtents(header.PaperSpace).MaxPoint;

        Extents3d SpaceExtents(long space)
        {
            var ext = Extents3d.Empty;
            foreach (ObjectId id in (BlockTableRecord)objects[space])
            {
                var b = (Find(id.Value) as Entity)?.Bounds;
                if (b != null) ext.AddExtents(b.Value);
            }
            return ext;
        }

        public bool TryGetObjectId(Handle objHandle, out ObjectId id)
        {
            id = objects.ContainsKey(objHandle.Value) ? new ObjectId(this, objHandle.Value) : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>The id of an object of this drawing; an unknown handle throws (nothing is created).</summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (!TryGetObjectId(objHandle, out var id))
                throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Unknown handle " + objHandle);
            return id;
        }

        /// <summary>
        /// Adds linetype ltname from a .lin file (found as given, else in the current directory).
        /// "acad.lin" that is not on disk means AutoCAD's standard file, whose linetype names are
        /// known here. Throws DuplicateKey when the linetype is already loaded, KeyNotFound when
        /// the file has no such linetype, FileNotFound when there is no file.
        /// </summary>
        public void LoadLineTypeFile(string ltname, string filename)
        {
            var table = (LinetypeTable)objects[header.LinetypeTable];
            if (table.Has(ltname)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "Linetype \"" + ltname + "\" is already loaded");
            string comments = null;
            if (File.Exists(filename))
            {
                foreach (var line in File.ReadAllLines(filename))
                    if (line.StartsWith("*"))
                    {
                        int comma = line.IndexOf(',');
                        string name = (comma < 0 ? line.Substring(1) : line.Substring(1, comma - 1)).Trim();
                        if (DBObject.SameName(name, ltname)) { ltname = name; comments = comma < 0 ? "" : line.Substring(comma + 1).Trim(); break; }
                    }
            }
            else if (DBObject.SameName(Path.GetFileName(filename), "acad.lin"))
            {
                string found = Array.Find(AcadLin, n => DBObject.SameName(n, ltname));
                if (found != null) { ltname = found; comments = ""; }
            }
            else throw new Runtime.Exception(ErrorStatus.FileNotFound, filename);
            if (comments == null) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Linetype \"" + ltname + "\" is not in " + filename);
            TransactionManager.Top?.Snapshot(table);
            table.Append(new LinetypeTableRecord { Name = ltname, Comments = comments });
        }

        // The linetype names of AutoCAD's acad.lin.
        static readonly string[] AcadLin =
        {
            "BORDER", "BORDER2", "BORDERX2", "CENTER", "CENTER2", "CENTERX2", "DASHDOT", "DASHDOT2", "DASHDOTX2",
            "DASHED", "DASHED2", "DASHEDX2", "DIVIDE", "DIVIDE2", "DIVIDEX2", "DOT", "DOT2", "DOTX2",
            "HIDDEN", "HIDDEN2", "HIDDENX2", "PHANTOM", "PHANTOM2", "PHANTOMX2",
            "ACAD_ISO02W100", "ACAD_ISO03W100", "ACAD_ISO04W100", "ACAD_ISO05W100", "ACAD_ISO06W100",
            "ACAD_ISO07W100", "ACAD_ISO08W100", "ACAD_ISO09W100", "ACAD_ISO10W100", "ACAD_ISO11W100",
            "ACAD_ISO12W100", "ACAD_ISO13W100", "ACAD_ISO14W100", "ACAD_ISO15W100",
            "FENCELINE1", "FENCELINE2", "TRACKS", "BATTING", "HOT_WATER_SUPPLY", "GAS_LINE", "ZIGZAG",
        };

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
            if (HostApplicationServices.WorkingDatabase == this) HostApplicationServices.WorkingDatabase = null;
        }

        // ---- internal: objects by handle ----

        internal DBObject Find(long handle) => objects.TryGetValue(handle, out var o) ? o : null;

        /// <summary>
        /// Makes obj resident with a new handle, owned by owner (0: none). The innermost transaction,
        /// if any, records it as created (open for write; removed again on abort). The caller checks
        /// that the owner is open for write and adds the id to the owner's own list.
        /// </summary>
        internal ObjectId AddObject(DBObject obj, long owner)
        {
            if (obj.database != null) throw new Runtime.Exception(ErrorStatus.AlreadyInDb, "The object is already in a database");
            obj.handle = header.NextHandle++;
            obj.ownerHandle = owner;
            obj.database = this;
            obj.erased = false;
            objects.Add(obj.handle, obj);
            TransactionManager.Top?.Created(obj);
            obj.AddedToDatabase();
            return obj.ObjectId;
        }

        // Undoes AddObject (abort of the transaction that added it); the handle is not reused.
        internal void Remove(DBObject obj)
        {
            objects.Remove(obj.handle);
            obj.database = null;
            obj.ownerHandle = 0;
        }

        internal LayerTable LayerTableObject => (LayerTable)objects[header.LayerTable];

        internal bool IsRegApp(string app) => ((RegAppTable)objects[header.RegAppTable]).Has(app);

        /// <summary>Name of the current layer (CLAYER).</summary>
        internal string ClayerName => (Find(header.Clayer) as LayerTableRecord)?.Name ?? "0";

        /// <summary>The current text style (TEXTSTYLE).</summary>
        internal ObjectId Textstyle => Id(header.Textstyle);

        internal ObjectId ModelSpaceId => Id(header.ModelSpace);

        // ---- host: SAVE / OPEN ----

        [Serializable]
        sealed class DrawingFile
        {
            internal Header Header;
            internal DBObject[] Objects;
        }

        /// <summary>Writes the whole drawing (objects with their handles, tables, dictionaries, XDATA).</summary>
        internal void SaveTo(string path)
        {
            var file = new DrawingFile { Header = header, Objects = new DBObject[objects.Count] };
            objects.Values.CopyTo(file.Objects, 0);
            using (var s = File.Create(path))
                DBObject.Formatter(StreamingContextStates.File, this).Serialize(s, file);
        }

        /// <summary>Reads a drawing written by SaveTo; throws BadDwgFile for anything else.</summary>
        internal static Database LoadFrom(string path)
        {
            var db = new Database(false, true);
            DrawingFile file;
            try
            {
                using (var s = File.OpenRead(path))
                    file = (DrawingFile)DBObject.Formatter(StreamingContextStates.File, db).Deserialize(s);
            }
            catch (FileNotFoundException) { throw new Runtime.Exception(ErrorStatus.FileNotFound, path); }
            catch (DirectoryNotFoundException) { throw new Runtime.Exception(ErrorStatus.FileNotFound, path); }
            catch (System.Exception e) when (e is SerializationException || e is InvalidCastException)
            {
                throw new Runtime.Exception(ErrorStatus.BadDwgFile, path + ": " + e.Message);
            }
            db.header = file.Header;
            foreach (var o in file.Objects)
            {
                o.database = db;
                db.objects.Add(o.handle, o);
            }
            return db;
        }
    }

    public abstract class HostApplicationServices
    {
        /// <summary>The drawing that API calls without a database work on; the host sets it.</summary>
        public static Database WorkingDatabase { get; set; }
    }
}
