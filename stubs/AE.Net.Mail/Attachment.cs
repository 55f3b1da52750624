// Stands in for AE.Net.Mail.Attachment from the unserved AE.Net.Mail library.
using System.IO;
using MimeKit;

namespace AE.Net.Mail
{
    public class Attachment
    {
        private readonly MimeEntity _entity;

        internal Attachment(MimeEntity entity)
        {
            _entity = entity;
            Filename = entity.ContentDisposition?.FileName ?? entity.ContentType.Name;
        }

        public string Filename { get; set; }

        /// <summary>
        /// Writes the decoded content; an attached message is written whole.
        /// </summary>
        public void Save(string filePath)
        {
            using (var stream = File.Create(filePath))
            {
                if (_entity is MimePart part)
                    part.Content.DecodeTo(stream);
                else
                    ((MessagePart)_entity).Message.WriteTo(stream);
            }
        }
    }
}
