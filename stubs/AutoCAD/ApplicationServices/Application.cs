// Stand-in for Autodesk.AutoCAD.ApplicationServices(.Core): Application, Document, DocumentCollection,
// DocumentLock and the document events (AutoCAD .NET API). One process-wide document manager whose
// command line (output, input lines) is wired by the console host stubs/AcadHost. Not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public sealed class Application
    {
        Application() { }

        public static DocumentCollection DocumentManager { get; internal set; } = new DocumentCollection();

        // Application-wide system variables, with the values of a new AutoCAD session (OSMODE,
        // LUPREC, CVPORT are Int16 in AutoCAD). VIEWSIZE and VIEWCTR are read from the active view.
        static readonly Dictionary<string, object> vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["OSMODE"] = (short)4133, ["LUPREC"] = (short)4, ["CVPORT"] = (short)2,
        };

        public static object GetSystemVariable(string name)
        {
            switch ((name ?? "").ToUpperInvariant())
            {
                case "VIEWSIZE": return ActiveView().Height;
                case "VIEWCTR": var c = ActiveView().CenterPoint; return new Point3d(c.X, c.Y, 0);
            }
            if (name == null || !vars.TryGetValue(name, out var v)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Unknown system variable " + name);
            return v;
        }

        public static void SetSystemVariable(string name, object value)
        {
            if (name == null || !vars.TryGetValue(name, out var old))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Unknown or read-only system variable " + name);
            try { vars[name] = Convert.ChangeType(value, old.GetType(), CultureInfo.InvariantCulture); }
            catch (System.Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Bad value for " + name + ": " + value);
            }
        }

        static ViewTableRecord ActiveView() =>
            DocumentManager.MdiActiveDocument?.Editor.GetCurrentView() ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "No drawing is open");
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Application
    {
        Application() { }

        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    /// <summary>
    /// The open drawings. The host opens and closes them and runs commands; prompts read the lines
    /// given by Input and everything is written to Output.
    /// </summary>
    public sealed class DocumentCollection
    {
        readonly List<Document> documents = new List<Document>();
        internal TextWriter Output = Console.Out;
        internal Func<string> Input = () => null;   // next input line, null at the end of input
        internal bool Echo;                          // write each line read after its prompt
        internal int CommandDepth;                   // > 0 while a command runs
        internal readonly List<string> Queued = new List<string>();   // SendStringToExecute, run after the command

        internal DocumentCollection() { }

        public Document MdiActiveDocument { get; private set; }
        public int Count => documents.Count;
        /// <summary>True outside commands (session context), false while a command runs.</summary>
        public bool IsApplicationContext => CommandDepth == 0;

        public event DocumentCollectionEventHandler DocumentBecameCurrent;
        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentToBeDeactivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        public Document GetDocument(Database db) => documents.Find(d => d.Database == db);

        /// <summary>Opens a drawing on db and makes it current (the working database too).</summary>
        internal Document Open(Database db)
        {
            var doc = new Document(db);
            documents.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            if (MdiActiveDocument != null) DocumentToBeDeactivated?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
            MdiActiveDocument = doc;
            HostApplicationServices.WorkingDatabase = db;
            DocumentBecameCurrent?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }

        /// <summary>Closes doc and disposes its database; no drawing is current afterwards if it was.</summary>
        internal void Close(Document doc)
        {
            if (doc == MdiActiveDocument) DocumentToBeDeactivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            documents.Remove(doc);
            if (doc == MdiActiveDocument) MdiActiveDocument = null;
            doc.Database.Dispose();
        }
    }

    public sealed class Document
    {
        internal Document(Database db) { Database = db; Editor = new Editor(this); }

        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>The host runs one command at a time on one thread, so the lock only marks the scope.</summary>
        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>
        /// Queues text to run on the command line after the current command, as if typed: a space or
        /// a newline is Enter (so "_LTTCOC " runs LTTCOC).
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            var parts = (command ?? "").Replace("\r", "").Split(' ', '\n');
            int n = parts.Length;
            if (n > 0 && parts[n - 1] == "") n--;   // the final Enter
            for (int i = 0; i < n; i++) Application.DocumentManager.Queued.Add(parts[i]);
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }
        public void Dispose() { }
    }
}
