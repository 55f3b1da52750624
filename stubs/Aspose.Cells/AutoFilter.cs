// Stands in for Aspose.Cells.AutoFilter from the paid Aspose.Cells library.
using NPOI.SS.Util;

namespace Aspose.Cells
{
    public class AutoFilter
    {
        internal CellRangeAddress Range;

        public void SetRange(int row, int startColumn, int endColumn)
        {
            Range = new CellRangeAddress(row, row, startColumn, endColumn);
        }
    }
}
