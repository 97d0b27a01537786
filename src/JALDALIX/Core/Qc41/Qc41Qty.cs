/*
 * Builds a bill of quantities with one row per distinct kind and code, ordered by kind and then by
 * code. Signs, delineators and every other kind count pieces; markings add up their lengths and
 * areas. Names come from the catalog, or are fixed text.
 */
using System.Collections.Generic;
using System.Linq;

namespace JALDALIX.Core.Qc41
{
    public sealed class Qc41QtyRow
    {
        public string Group, Code, Name, Unit;
        public int Count;
        /// <summary>
        /// For markings, Quantity is an area; for every other kind it equals Count.
        /// </summary>
        public double Length, Quantity; // biển/cọc/nón: số lượng; vạch: m và m²
    }

    public static class Qc41Qty
    {
        public static List<Qc41QtyRow> Build(IEnumerable<Qc41Object> objs, Qc41Catalog c)
        {
            var rows = new List<Qc41QtyRow>();
            // Codes are compared ordinally, so "a" and "A" give separate rows.
            foreach (var g in objs.GroupBy(x => new { x.Kind, x.Code }).OrderBy(g => g.Key.Kind)
                .ThenBy(g => g.Key.Code, System.StringComparer.Ordinal))
            {
                var r = new Qc41QtyRow { Code = g.Key.Code, Count = g.Count() };
                switch (g.Key.Kind)
                {
                    case Qc41Kind.Sign:
                        r.Group = "Biển báo"; r.Unit = "cái"; r.Quantity = r.Count;
                        // Name stays empty when the catalog has no entry for the code.
                        r.Name = c.Sign(g.Key.Code)?.Name ?? ""; break;
                    case Qc41Kind.Marking:
                        r.Group = "Vạch sơn"; r.Unit = "m²"; r.Name = c.Marking(g.Key.Code)?.Name ?? "";
                        r.Length = g.Sum(x => x.Length);
                        // For example, two markings of 10 m and 5 m, each 0.15 wide, give Length
                        // 15 and Quantity 2.25.
                        r.Quantity = g.Sum(x => x.Length * x.Size); // dài × rộng
                        break;
                    case Qc41Kind.Delineator:
                        r.Group = "Cọc tiêu"; r.Unit = "cái"; r.Quantity = r.Count; r.Name = "Cọc tiêu"; break;
                    // Cones and any other kind land here.
                    default:
                        r.Group = "ĐBGT"; r.Unit = "cái"; r.Quantity = r.Count;
                        r.Name = "Chóp nón / cọc dẫn hướng"; break;
                }
                rows.Add(r);
            }
            return rows;
        }
    }
}
