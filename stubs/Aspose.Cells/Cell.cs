// Stands in for Aspose.Cells.Cell from the paid Aspose.Cells library.
using System;

namespace Aspose.Cells
{
    public class Cell
    {
        /// <summary>The value as imported or put; Workbook.Save writes it by its type.</summary>
        internal object Value;

        internal Style Style = new Style();

        public string StringValue => Convert.ToString(Value);

        public void PutValue(string stringValue)
        {
            Value = stringValue;
        }

        /// <summary>
        /// With conversion, text that reads as a number is put as that number.
        /// </summary>
        public void PutValue(string stringValue, bool isConverted)
        {
            Value = isConverted && double.TryParse(stringValue, out var number) ? number : (object)stringValue;
        }

        public Style GetStyle()
        {
            return Style.Copy();
        }

        public void SetStyle(Style style)
        {
            Style = style.Copy();
        }
    }
}
