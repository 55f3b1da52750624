// Stands in for AE.Net.Mail.ImapClient from the unserved AE.Net.Mail library.
using System;

namespace AE.Net.Mail
{
    public class ImapClient : IDisposable
    {
        public ImapClient(string host, string username, string password, AuthMethods method, int port, bool secure)
        {
            throw new NotImplementedException("[mail-soap]");
        }

        public Lazy<MailMessage>[] SearchMessages(SearchCondition criteria)
        {
            throw new NotImplementedException("[mail-soap]");
        }

        public void MoveMessage(string uid, string folderName)
        {
            throw new NotImplementedException("[mail-soap]");
        }

        public void SetFlags(Flags flags, params MailMessage[] msgs)
        {
            throw new NotImplementedException("[mail-soap]");
        }

        public void Dispose()
        {
            // Nothing is ever opened by this replacement, so there is nothing to release.
        }
    }
}
