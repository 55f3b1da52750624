// Stands in for AE.Net.Mail.Attachment from the unserved AE.Net.Mail library.
using System;

namespace AE.Net.Mail
{
    public class Attachment
    {
        public string Filename { get; set; }

        public void Save(string filePath)
        {
            // No attachment content is fetched by this replacement, so there is nothing to write.
            throw new NotImplementedException("[mail-soap]");
        }
    }
}
