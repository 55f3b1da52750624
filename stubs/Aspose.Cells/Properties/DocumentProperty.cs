// Stands in for Aspose.Cells.Properties.DocumentProperty from the paid Aspose.Cells library.
namespace Aspose.Cells.Properties
{
    public class DocumentProperty
    {
        public object Value { get; set; }
    }
}
