// Stands in for Aspose.Cells.Worksheet from the paid Aspose.Cells library.
namespace Aspose.Cells
{
    public class Worksheet
    {
        internal readonly string Name;

        /// <summary>Row, column, frozen rows and frozen columns, as FreezePanes was given them.</summary>
        internal int[] Freeze;

        internal bool FitColumns;
        internal bool FitRows;

        internal Worksheet(string name)
        {
            Name = name;
        }

        public Cells Cells { get; } = new Cells();

        public AutoFilter AutoFilter { get; } = new AutoFilter();

        public void FreezePanes(int row, int column, int freezedRows, int freezedColumns)
        {
            Freeze = new[] { row, column, freezedRows, freezedColumns };
        }

        public void AutoFitColumns()
        {
            FitColumns = true;
        }

        public void AutoFitRows()
        {
            FitRows = true;
        }
    }
}
