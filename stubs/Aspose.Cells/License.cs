// Stands in for Aspose.Cells.License from the paid Aspose.Cells library.
using System;

namespace Aspose.Cells
{
    public class License
    {
        /// <summary>
        /// This replacement can never validate an Aspose licence, so it always throws.
        /// </summary>
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException(
                $"No licence can be validated: '{licenseName}' was not checked because this is a local replacement for Aspose.Cells, not the licensed library.");
        }
    }
}
