// Stands in for Aspose.Cells.SaveFormat from the paid Aspose.Cells library.
namespace Aspose.Cells
{
    public enum SaveFormat
    {
        Xlsx,
        Xlsm,
        Excel97To2003,
    }
}
