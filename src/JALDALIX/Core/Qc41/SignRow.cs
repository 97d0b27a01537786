namespace JALDALIX.Core.Qc41
{
    /// <summary>Một dòng của danh sách biển: vị trí, khổ, chiều cao cột.</summary>
    public sealed class SignRow
    {
        public string Code = "", Name = "", Note = "";
        public double Station, Size, Height;
        public int Side, Dir;
        public double Offset;

        /// <summary>
        /// A shallow copy is enough because every field is a string or a value type.
        /// </summary>
        public SignRow Clone() => (SignRow)MemberwiseClone();
    }
}
