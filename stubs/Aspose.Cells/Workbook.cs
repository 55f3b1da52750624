// Stands in for Aspose.Cells.Workbook from the paid Aspose.Cells library.
using System;
using System.IO;
using Aspose.Cells.Properties;

namespace Aspose.Cells
{
    public class Workbook
    {
        public Workbook()
        {
            throw new NotImplementedException("[local]");
        }

        public Workbook(Stream stream)
        {
            throw new NotImplementedException("[local]");
        }

        public WorksheetCollection Worksheets => throw new NotImplementedException("[local]");

        public BuiltInDocumentPropertyCollection BuiltInDocumentProperties => throw new NotImplementedException("[local]");

        public void Save(Stream stream, SaveFormat saveFormat)
        {
            throw new NotImplementedException("[local]");
        }
    }
}
