using System.Collections.Generic;

namespace JALDALIX.Core.Qc41
{
    /// <summary>Hình chiếu bảng báo hiệu đường bộ: nét vẽ, bảng khối lượng và ghi chú.</summary>
    public sealed class TypicalSheet
    {
        public double Width;
        public double Height;
        /// <summary>
        /// The lists start empty, never null, so callers can add to them directly.
        /// </summary>
        public List<TPrim> Prims = new List<TPrim>();
        public List<TypicalQty> Rows = new List<TypicalQty>();
        public List<string> Notes = new List<string>();
    }
}
