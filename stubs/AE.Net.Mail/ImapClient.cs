// Stands in for AE.Net.Mail.ImapClient from the unserved AE.Net.Mail library; hands on to MailKit.
using System;
using System.Linq;
using System.Net.Mail;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;

namespace AE.Net.Mail
{
    /// <summary>
    /// Logs in at construction and works on the inbox, opened for reading and writing.
    /// </summary>
    public class ImapClient : IDisposable
    {
        private readonly MailKit.Net.Imap.ImapClient _client = new MailKit.Net.Imap.ImapClient();
        private readonly IMailFolder _inbox;

        /// <summary>
        /// The method argument is ignored here, and MailKit chooses the authentication mechanism.
        /// AE.Net.Mail instead logs in by the method given.
        /// </summary>
        public ImapClient(string host, string username, string password, AuthMethods method, int port, bool secure)
        {
            _client.Connect(host, port, secure ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
            _client.Authenticate(username, password);
            _inbox = _client.Inbox;
            _inbox.Open(FolderAccess.ReadWrite);
        }

        public Lazy<MailMessage>[] SearchMessages(SearchCondition criteria)
        {
            return _inbox.Search(criteria.Query).Select(uid => new Lazy<MailMessage>(() => GetMessage(uid))).ToArray();
        }

        private MailMessage GetMessage(UniqueId uid)
        {
            var summary = _inbox.Fetch(new[] { uid }, MessageSummaryItems.Flags).Single();
            var message = _inbox.GetMessage(uid);
            var from = message.From.Mailboxes.FirstOrDefault();
            // The text part is preferred; a message with only an HTML part gives that part as text/html.
            var html = message.TextBody == null && message.HtmlBody != null;
            return new MailMessage
            {
                Uid = uid.Id.ToString(),
                Subject = message.Subject,
                From = from == null ? null : new MailAddress(from.Address, from.Name),
                ContentType = html ? "text/html" : "text/plain",
                Body = html ? message.HtmlBody : message.TextBody,
                Attachments = message.Attachments.Select(a => new Attachment(a)).ToList(),
                Flags = summary.Flags.GetValueOrDefault().HasFlag(MessageFlags.Seen) ? Flags.Seen : Flags.None,
            };
        }

        public void MoveMessage(string uid, string folderName)
        {
            _inbox.MoveTo(new UniqueId(uint.Parse(uid)), _client.GetFolder(folderName));
        }

        /// <summary>
        /// This stub only adds \Seen and never removes a flag, and Flags.None adds nothing.
        /// AE.Net.Mail's SetFlags instead replaces the message's flags with those given.
        /// </summary>
        public void SetFlags(Flags flags, params MailMessage[] msgs)
        {
            var uids = msgs.Select(m => new UniqueId(uint.Parse(m.Uid))).ToList();
            _inbox.AddFlags(uids, flags.HasFlag(Flags.Seen) ? MessageFlags.Seen : MessageFlags.None, true);
        }

        public void Dispose()
        {
            if (_client.IsConnected)
                _client.Disconnect(true);
            _client.Dispose();
        }
    }
}
