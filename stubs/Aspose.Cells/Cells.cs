// Stands in for Aspose.Cells.Cells from the paid Aspose.Cells library.
using System;
using System.Data;

namespace Aspose.Cells
{
    public class Cells
    {
        public Cell this[int row, int column] => throw new NotImplementedException("[local]");

        public void ImportDataTable(DataTable dataTable, bool isFieldNameShown, int firstRow, int firstColumn,
            int rowNumber, int columnNumber, bool insertRows, string dateFormatString)
        {
            throw new NotImplementedException("[local]");
        }

        public void InsertRow(int rowIndex)
        {
            throw new NotImplementedException("[local]");
        }
    }
}
