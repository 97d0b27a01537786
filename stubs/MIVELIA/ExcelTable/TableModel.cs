// Stand-in for the maker's MIVELIA.ExcelTable library: a table of cells with styles, row heights
// and column widths, written to and read from .xlsx by XlsxWriter / XlsxReader.
namespace MIVELIA.ExcelTable
{
    /// <summary>Horizontal alignment; the default is centred.</summary>
    public enum CellHAlign { Center, Left, Right }

    public class CellStyle
    {
        public bool Bold { get; set; }
        public bool Wrap { get; set; }
        /// <summary>Solid fill colour 0xRRGGBB; 0 leaves the cell unfilled.</summary>
        public int FillRgb { get; set; }
        public CellHAlign HAlign { get; set; }
        /// <summary>Excel number format such as "0.00"; null for the general format.</summary>
        public string NumberFormat { get; set; }

        internal string Key => Bold + "|" + Wrap + "|" + FillRgb + "|" + HAlign + "|" + NumberFormat;
    }

    /// <summary>A rows × cols table, 0-based. A value is a string, a double or null (empty).</summary>
    public class TableModel
    {
        readonly object[,] values;
        readonly CellStyle[,] styles;

        public TableModel(int rows, int cols)
        {
            Rows = rows; Cols = cols;
            values = new object[rows, cols];
            styles = new CellStyle[rows, cols];
            RowHeightsPt = new double[rows];
            ColWidthsPt = new double[cols];
        }

        public string SheetName { get; set; }
        public int Rows { get; }
        public int Cols { get; }
        /// <summary>Row heights in points; 0 keeps Excel's default.</summary>
        public double[] RowHeightsPt { get; }
        /// <summary>Column widths in points; 0 keeps Excel's default.</summary>
        public double[] ColWidthsPt { get; }

        public void SetCell(int row, int col, object value, CellStyle style)
        {
            values[row, col] = value;
            styles[row, col] = style;
        }

        public object Value(int row, int col) => values[row, col];

        internal CellStyle Style(int row, int col) => styles[row, col];
    }

    /// <summary>One worksheet to be written.</summary>
    public class XlsxSheet
    {
        public TableModel Model { get; set; }
    }
}
