// Stands in for Aspose.Cells.Style from the paid Aspose.Cells library.
namespace Aspose.Cells
{
    public class Style
    {
        public Font Font { get; } = new Font();

        /// <summary>Built-in number format index.</summary>
        public int Number { get; set; }

        internal Style Copy()
        {
            return new Style { Number = Number, Font = { IsBold = Font.IsBold } };
        }
    }
}
