// Stand-in for the AutoCAD program itself: a command-line session that loads a plug-in, calls its
// IExtensionApplication.Initialize/Terminate and runs its [CommandMethod] commands and the host's own
// commands (Commands.cs) on one drawing, reading prompt answers from the same lines. Program.cs runs
// it on standard input or a script; tests use it directly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost
{
    public sealed partial class Host
    {
        readonly TextWriter output;
        readonly bool echo;
        readonly LinkedList<string> pending = new LinkedList<string>();   // lines to read before the source
        IEnumerator<string> source;
        readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>();
        readonly Dictionary<string, Action> builtins;
        readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        readonly List<IExtensionApplication> apps = new List<IExtensionApplication>();
        bool terminated;

        /// <summary>A session whose output is kept in <see cref="Output"/>, input lines echoed.</summary>
        public Host() : this(new StringWriter(), true) { }

        /// <summary>Starts a session with one new empty drawing; echo writes each line read after its prompt.</summary>
        public Host(TextWriter output, bool echo = true)
        {
            this.output = output;
            this.echo = echo;
            builtins = Builtins();
            Application.DocumentManager = new DocumentCollection { Output = output, Input = NextLine, Echo = echo };
            Application.DocumentManager.Open(new Database(true, true));
        }

        /// <summary>Everything written so far, when the host writes to a StringWriter.</summary>
        public string Output => output.ToString();
        public Assembly Plugin { get; private set; }
        public Document Document => Application.DocumentManager.MdiActiveDocument;
        public Database Database => Document?.Database;
        /// <summary>QUIT was given.</summary>
        public bool Quit { get; private set; }

        /// <summary>Loads the plug-in, finds its commands and calls Initialize of each IExtensionApplication.</summary>
        public void Load(string dllPath)
        {
            var asm = Assembly.LoadFrom(Path.GetFullPath(dllPath));
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }   // WPF-derived classes
            var starts = new List<Type>();
            foreach (var t in types)
            {
                try
                {
                    foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                        foreach (CommandMethodAttribute a in m.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                            if (!commands.ContainsKey(Key(a.GlobalName))) commands.Add(Key(a.GlobalName), m);
                    if (typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface) starts.Add(t);
                }
                catch (System.Exception e) when (e is TypeLoadException || e is IOException) { }   // members naming WPF types
            }
            Plugin = asm;
            foreach (var t in starts)
            {
                try
                {
                    var app = (IExtensionApplication)Activator.CreateInstance(t, true);
                    apps.Add(app);
                    app.Initialize();
                }
                catch (System.Exception e) { Report(t.Name + ".Initialize", e); }
            }
        }

        public void Run(params string[] lines) => Run((IEnumerable<string>)lines);

        /// <summary>Runs command lines, each followed by its prompt answers, until QUIT or the end of lines.</summary>
        public void Run(IEnumerable<string> lines)
        {
            source = lines.GetEnumerator();
            try
            {
                while (!Quit)
                {
                    var docs = Application.DocumentManager;
                    for (int i = docs.Queued.Count - 1; i >= 0; i--) pending.AddFirst(docs.Queued[i]);
                    docs.Queued.Clear();
                    if (!echo) output.Write("\nCommand: ");
                    var line = NextLine();
                    if (line == null) break;
                    if (echo) output.Write("\nCommand: " + line);
                    Execute(line.Trim());
                }
            }
            finally { source = null; output.Flush(); }
        }

        /// <summary>Calls Terminate of each IExtensionApplication once.</summary>
        public void Terminate()
        {
            if (terminated) return;
            terminated = true;
            foreach (var app in apps)
            {
                try { app.Terminate(); }
                catch (System.Exception e) { Report(app.GetType().Name + ".Terminate", e); }
            }
        }

        public static IEnumerable<string> ReadLines(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null) yield return line;
        }

        string NextLine()
        {
            if (pending.Count > 0) { var s = pending.First.Value; pending.RemoveFirst(); return s; }
            return source != null && source.MoveNext() ? source.Current : null;
        }

        static string Key(string name) => name.TrimStart('_').ToUpperInvariant();

        // A command name; the rest of the line, if any, is the answer to its first prompt.
        void Execute(string line)
        {
            if (line.Length == 0) return;
            int space = line.IndexOf(' ');
            var key = Key(space < 0 ? line : line.Substring(0, space));
            if (key == "QUIT") { Quit = true; Terminate(); return; }
            Action run = null;
            if (commands.TryGetValue(key, out var m)) run = () => m.Invoke(m.IsStatic ? null : Instance(m.DeclaringType), null);
            else builtins.TryGetValue(key, out run);
            if (run == null) { output.Write("\nUnknown command \"" + key + "\".  Press F1 for help."); return; }
            if (space >= 0) pending.AddFirst(line.Substring(space + 1).Trim());
            var docs = Application.DocumentManager;
            docs.CommandDepth++;
            try { run(); }
            catch (System.Exception e) { Report(key, e); }
            finally { docs.CommandDepth--; }
        }

        // One instance per class for the session, as AutoCAD keeps per document.
        object Instance(Type t)
        {
            if (!instances.TryGetValue(t, out var o)) instances.Add(t, o = Activator.CreateInstance(t, true));
            return o;
        }

        void Report(string what, System.Exception e)
        {
            while ((e is TargetInvocationException || e is TypeInitializationException) && e.InnerException != null) e = e.InnerException;
            var text = e.Message + (e is FileNotFoundException f ? " " + f.FileName : "") + (e is TypeLoadException t ? " " + t.TypeName : "");
            if (text.Contains("PresentationFramework") || text.Contains("PresentationCore"))
                output.Write("\n" + what + ": WPF is not available under Mono (" + e.GetType().Name + ": " + e.Message + ")");
            else
                output.Write("\n" + what + " failed: " + e.GetType().FullName + ": " + e.Message);
        }
    }
}
