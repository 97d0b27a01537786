// Stand-in for the AutoCAD program: `mono AcadHost.exe [path/JALDALIX.dll] [script]`. Loads the
// plug-in (default: JALDALIX.dll beside AcadHost.exe), then runs the script or standard input.
using System;
using System.IO;
using System.Text;

namespace AcadHost
{
    /// <summary>
    /// Replaces AutoCAD's window with a console: loads one plug-in DLL, then runs command lines
    /// from a script file or standard input.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            Console.OutputEncoding = Console.InputEncoding = new UTF8Encoding(false);
            bool dllGiven = args.Length > 0 && args[0].EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
            string dll = dllGiven ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JALDALIX.dll");
            string script = args.Length > (dllGiven ? 1 : 0) ? args[dllGiven ? 1 : 0] : null;
            var host = new Host(Console.Out, script != null || Console.IsInputRedirected);
            if (!File.Exists(dll)) Console.Out.Write("\nNo plug-in loaded: " + dll + " not found.");
            else try { host.Load(dll); }
            catch (System.Exception e) when (e is IOException || e is BadImageFormatException)
            {
                Console.Out.Write("\nCannot load " + dll + ": " + e.Message);
            }
            using (var reader = script != null ? File.OpenText(script) : Console.In)
                host.Run(Host.ReadLines(reader));
            host.Terminate();
            Console.Out.WriteLine();
            return 0;
        }
    }
}
