// Stands in for Aspose.Cells.Cell from the paid Aspose.Cells library.
using System;

namespace Aspose.Cells
{
    public class Cell
    {
        public string StringValue => throw new NotImplementedException("[local]");

        public void PutValue(string stringValue)
        {
            throw new NotImplementedException("[local]");
        }

        public void PutValue(string stringValue, bool isConverted)
        {
            throw new NotImplementedException("[local]");
        }

        public Style GetStyle()
        {
            throw new NotImplementedException("[local]");
        }

        public void SetStyle(Style style)
        {
            throw new NotImplementedException("[local]");
        }
    }
}
