using MIVELIA.Road;

namespace JALDALIX.Core
{
    /// <summary>Một dòng bảng cọc, dùng chung cho mọi định dạng xuất.</summary>
    public sealed class StakeRow
    {
        /// <summary>
        /// Name and Label start as empty strings, not null.
        /// </summary>
        public int No;
        public StationKind Kind;
        public double Station, Gap, Cumulative, X, Y, Direction, Radius, Deflection;
        public string Name = "", Label = "";
    }
}
