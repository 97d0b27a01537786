// Stand-in for Autodesk.AutoCAD.Runtime (AutoCAD .NET API): the command attribute, the
// plug-in interface and the exception that the API throws. Not Autodesk's code.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus { InvalidInput, NullObjectId, WasErased, KeyNotFound, DuplicateKey, NotOpenForWrite, InvalidIndex, NotApplicable, DegenerateGeometry, FileNotFound, BadDwgFile, WrongObjectType, RegappIdNotFound, InvalidExtents, InvalidSymbolTableName, AlreadyInDb }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : this(status, status.ToString()) { }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        /// <summary>
        /// Only the name-only constructor exists here; AutoCAD's attribute also accepts a group
        /// name and CommandFlags.
        /// </summary>
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}

namespace Autodesk.AutoCAD.GraphicsSystem { internal static class NamespaceMarker { } }
namespace Autodesk.AutoCAD { internal static class NamespaceMarker { } }
