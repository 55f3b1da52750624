// Stands in for Aspose.Cells.Properties.BuiltInDocumentPropertyCollection from the paid Aspose.Cells library.
using System;
using System.Collections.Generic;

namespace Aspose.Cells.Properties
{
    public class BuiltInDocumentPropertyCollection
    {
        internal readonly Dictionary<string, DocumentProperty> Items = new Dictionary<string, DocumentProperty>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The properties Workbook.Save writes: title, comments and company.</summary>
        public DocumentProperty this[string name]
        {
            get
            {
                if (!Items.TryGetValue(name, out var property))
                    Items[name] = property = new DocumentProperty();
                return property;
            }
        }
    }
}
