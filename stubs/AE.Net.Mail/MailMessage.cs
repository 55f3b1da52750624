// Stands in for AE.Net.Mail.MailMessage from the unserved AE.Net.Mail library.
using System.Collections.Generic;
using System.Net.Mail;

namespace AE.Net.Mail
{
    public class MailMessage
    {
        public string Subject { get; set; }

        public MailAddress From { get; set; }

        public string ContentType { get; set; }

        public string Body { get; set; }

        public ICollection<Attachment> Attachments { get; set; } = new List<Attachment>();

        public string Uid { get; set; }

        public Flags Flags { get; set; }
    }
}
