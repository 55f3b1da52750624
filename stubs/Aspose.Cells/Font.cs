// Stands in for Aspose.Cells.Font from the paid Aspose.Cells library.
namespace Aspose.Cells
{
    public class Font
    {
        public bool IsBold { get; set; }
    }
}
