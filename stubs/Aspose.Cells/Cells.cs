// Stands in for Aspose.Cells.Cells from the paid Aspose.Cells library.
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Aspose.Cells
{
    public class Cells
    {
        internal Dictionary<(int Row, int Column), Cell> Items = new Dictionary<(int Row, int Column), Cell>();

        /// <summary>The format of imported dates, as ImportDataTable was given it.</summary>
        internal string DateFormat;

        public Cell this[int row, int column]
        {
            get
            {
                if (!Items.TryGetValue((row, column), out var cell))
                    Items[(row, column)] = cell = new Cell();
                return cell;
            }
        }

        /// <summary>
        /// Puts the table's values from the given cell on; DBNull leaves a cell empty.
        /// </summary>
        public void ImportDataTable(DataTable dataTable, bool isFieldNameShown, int firstRow, int firstColumn,
            int rowNumber, int columnNumber, bool insertRows, string dateFormatString)
        {
            DateFormat = dateFormatString;
            for (int i = 0; insertRows && i < rowNumber + (isFieldNameShown ? 1 : 0); i++)
                InsertRow(firstRow);
            for (int column = 0; isFieldNameShown && column < columnNumber; column++)
                this[firstRow, firstColumn + column].Value = dataTable.Columns[column].Caption;
            if (isFieldNameShown)
                firstRow++;
            for (int row = 0; row < rowNumber; row++)
                for (int column = 0; column < columnNumber; column++)
                    if (dataTable.Rows[row][column] != System.DBNull.Value)
                        this[firstRow + row, firstColumn + column].Value = dataTable.Rows[row][column];
        }

        /// <summary>
        /// Moves the cells at rowIndex and below one row down.
        /// </summary>
        public void InsertRow(int rowIndex)
        {
            Items = Items.ToDictionary(item => item.Key.Row >= rowIndex ? (item.Key.Row + 1, item.Key.Column) : item.Key, item => item.Value);
        }
    }
}
