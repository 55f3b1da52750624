// Stands in for Aspose.Cells.Properties.BuiltInDocumentPropertyCollection from the paid Aspose.Cells library.
using System;

namespace Aspose.Cells.Properties
{
    public class BuiltInDocumentPropertyCollection
    {
        public DocumentProperty this[string name] => throw new NotImplementedException("[local]");
    }
}
