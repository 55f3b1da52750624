// Stands in for Aspose.Cells.Worksheet from the paid Aspose.Cells library.
using System;

namespace Aspose.Cells
{
    public class Worksheet
    {
        public Cells Cells => throw new NotImplementedException("[local]");

        public AutoFilter AutoFilter => throw new NotImplementedException("[local]");

        public void FreezePanes(int row, int column, int freezedRows, int freezedColumns)
        {
            throw new NotImplementedException("[local]");
        }

        public void AutoFitColumns()
        {
            throw new NotImplementedException("[local]");
        }

        public void AutoFitRows()
        {
            throw new NotImplementedException("[local]");
        }
    }
}
