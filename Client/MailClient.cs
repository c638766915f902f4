/*
 * Sets out the contract a mail or link service part implements. The constructor fills the
 * descriptive properties and capability flags, and there are four abstract operations. The virtual
 * Login, Forward and UploadHTTP throw NotSupportedException unless overridden, while Logout does
 * nothing by default. HttpLinks adds a token prompt raised through EnterToken. The small data
 * classes carry mail links, subjects, account info and token details between a part and its host.
 */
using System;
using System.Drawing;
using System.Net;

namespace ralrovan
{
    /// <summary>
    /// A mail or link service that a part drives; the start creates a working one through NewInstance().
    /// </summary>
    public abstract class MailClient
    {
        public int Capacity { get; set; }
        public int Attachment { get; set; }
        public string Information { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        public Bitmap Icon { get; set; }
        public bool CanRegister { get; set; }
        public bool CanDownload { get; set; }
        public bool CanDownloadPOP3 { get; set; }
        public bool CanUploadHTTP { get; set; }
        public bool CanUploadSMTP { get; set; }
        public bool CanForward { get; set; }
        public string POP3Server { get; set; }
        public int POP3Port { get; set; }
        public string SMTPServer { get; set; }
        public int SMTPPort { get; set; }
        public bool SMTPSSL { get; set; }
        public bool ResumeSupported { get; set; }

        /// <summary>
        /// Program calls this on the instance it created by reflection and does all further work on
        /// the returned object.
        /// </summary>
        public abstract MailClient NewInstance();
        public abstract string GetQuota();
        /// <summary>
        /// Mailhost passes these arguments to Tools.FilterMails: hashCodeClear filters on subject
        /// text, and a segments value of 0 means no count limit.
        /// </summary>
        public abstract MailHeader[] GetMails(byte[] crc32, int segments, string hashCodeClear);
        /// <summary>
        /// start is the byte offset the download should begin at.
        /// </summary>
        public abstract HttpWebResponse GetAttachment(MailHeader mh, int start);

        /// <summary>
        /// Program uses this overload for every part except HttpLinks parts with IsHTTP set.
        /// </summary>
        public virtual void Login(string login, string password)
        {
            throw new NotSupportedException(Name + ": logowanie loginem i hasłem nie jest obsługiwane");
        }

        public virtual void Login(Account account)
        {
            throw new NotSupportedException(Name + ": logowanie kontem nie jest obsługiwane");
        }

        public virtual void Logout()
        {
        }

        public virtual void Forward(string[] to, MailHeader mh)
        {
            throw new NotSupportedException(Name + ": przekazywanie nie jest obsługiwane");
        }

        public virtual void UploadHTTP(Task task, string[] to, string subject, string text, string file, string attName)
        {
            throw new NotSupportedException(Name + ": wysyłanie HTTP nie jest obsługiwane");
        }
    }

    /// <summary>
    /// A link service: the link comes in Account.info, and a token (captcha) is asked of the host through TokenEvent.
    /// </summary>
    public abstract class HttpLinks : MailClient
    {
        public bool IsHTTP { get; set; }
        public string TokenText { get; set; }
        public object Parent { get; set; }
        public event EventHandler<TokenEventArgs> TokenEvent;

        /// <summary>
        /// With no subscriber on TokenEvent, the call does nothing.
        /// </summary>
        public void EnterToken(TokenEventArgs e)
        {
            TokenEvent?.Invoke(this, e);
        }
    }

    public class TokenEventArgs : EventArgs
    {
        public Image Image { get; }
        public int Time { get; }
        public object Parent { get; }

        public TokenEventArgs(Image image, int time, object parent)
        {
            Image = image;
            Time = time;
            Parent = parent;
        }
    }

    public class MailHeader
    {
        public string strLink;
        public string strSubject;
        public byte[] byCRC32Segment;
    }

    public class Account
    {
        public string info;
    }

    /// <summary>A transfer that the host tracks.</summary>
    public class Task
    {
    }

    public class DisableMirrorException : Exception
    {
        public DisableMirrorException(string message) : base(message)
        {
        }
    }
}
