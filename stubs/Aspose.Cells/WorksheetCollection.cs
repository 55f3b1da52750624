// Stands in for Aspose.Cells.WorksheetCollection from the paid Aspose.Cells library.
using System;
using System.Collections.Generic;

namespace Aspose.Cells
{
    public class WorksheetCollection
    {
        internal readonly List<Worksheet> Items = new List<Worksheet>();

        /// <summary>Null when no sheet has the name; names compare without case, as in Excel.</summary>
        public Worksheet this[string sheetName] => Items.Find(sheet => string.Equals(sheet.Name, sheetName, StringComparison.OrdinalIgnoreCase));

        public int Count => Items.Count;

        public void Add(string sheetName)
        {
            Items.Add(new Worksheet(sheetName));
        }

        public void RemoveAt(int index)
        {
            Items.RemoveAt(index);
        }
    }
}
