// Stands in for Aspose.Cells.WorksheetCollection from the paid Aspose.Cells library.
using System;

namespace Aspose.Cells
{
    public class WorksheetCollection
    {
        public Worksheet this[string sheetName] => throw new NotImplementedException("[local]");

        public int Count => throw new NotImplementedException("[local]");

        public void Add(string sheetName)
        {
            throw new NotImplementedException("[local]");
        }

        public void RemoveAt(int index)
        {
            throw new NotImplementedException("[local]");
        }
    }
}
