// Stand-in for the Chilkat mail component (Chilkat.MailMan, Chilkat.Email), which can't be had here.
// UnlockComponent is the component's licence check: it always refuses, so nothing behind it is reached.
using System;

namespace Chilkat
{
    public class MailMan : IDisposable
    {
        public string LastErrorText { get; private set; } = "";

        public string SmtpHost { get; set; }

        public string SmtpUsername { get; set; }

        public string SmtpPassword { get; set; }

        public bool SmtpSsl { get; set; }

        public bool StartTLS { get; set; }

        public int SmtpPort { get; set; }

        public int ConnectTimeout { get; set; }

        public bool UnlockComponent(string unlockCode)
        {
            LastErrorText = "UnlockComponent: the unlock code is not valid; the component is not licensed.";
            return false;
        }

        public bool SendEmail(Email email)
        {
            LastErrorText = "SendEmail: the component is not unlocked.";
            return false;
        }

        public bool CloseSmtpConnection()
        {
            return true;
        }

        public void Dispose()
        {
        }
    }

    public class Email
    {
        public string Subject { get; set; }

        public string FromName { get; set; }

        public string FromAddress { get; set; }

        /// <summary>
        /// The HTML is discarded here, unlike Chilkat, which sets it as the email's HTML body.
        /// </summary>
        public void SetHtmlBody(string html)
        {
        }

        /// <summary>
        /// Always returns false here, whereas Chilkat returns true once the recipient is added.
        /// </summary>
        public bool AddTo(string friendlyName, string emailAddress)
        {
            return false;
        }

        public void AddHeaderField(string fieldName, string fieldValue)
        {
        }

        public string AddFileAttachment(string path)
        {
            return null;
        }
    }
}
