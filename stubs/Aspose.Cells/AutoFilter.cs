// Stands in for Aspose.Cells.AutoFilter from the paid Aspose.Cells library.
using System;

namespace Aspose.Cells
{
    public class AutoFilter
    {
        public void SetRange(int row, int startColumn, int endColumn)
        {
            throw new NotImplementedException("[local]");
        }
    }
}
