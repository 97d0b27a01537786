// Stand-in for Autodesk.AutoCAD.DatabaseServices.TypedValue, ResultBuffer, DxfCode,
// DBObjectCollection and Intersect (AutoCAD .NET API). Not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A DXF group code and its value.</summary>
    [Serializable]
    public struct TypedValue
    {
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    /// <summary>
    /// Unlike AutoCAD's ResultBuffer, this one is fixed when it is built: it has no Add, no
    /// enumeration and no Dispose.
    /// </summary>
    [Serializable]
    public sealed class ResultBuffer
    {
        readonly TypedValue[] values;
        public ResultBuffer(params TypedValue[] values) { this.values = (TypedValue[])(values ?? new TypedValue[0]).Clone(); }
        public TypedValue[] AsArray() => (TypedValue[])values.Clone();
    }

    public enum DxfCode
    {
        XDataStart = -3,
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001,
        ExtendedDataXCoordinate = 1010,
        ExtendedDataReal = 1040,
    }

    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }

    /// <summary>A list of (usually non-resident) objects; enumerating it gives DBObject.</summary>
    public class DBObjectCollection : IEnumerable
    {
        readonly List<DBObject> items = new List<DBObject>();
        public DBObjectCollection() { }
        public int Add(DBObject value) { items.Add(value); return items.Count - 1; }
        public int Count => items.Count;
        public DBObject this[int index] => items[index];
        public IEnumerator<DBObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
