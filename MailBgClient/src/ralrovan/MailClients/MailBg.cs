/*
 * Drives the webmail site's HTML pages to act as a mail account for the host tool, sending every
 * request through one HttpClient instance. Login must run first: it creates that client, captures
 * the quota strings and leaves the last fetched page in strPage. GetMails parses that cached page
 * and stores each message's relative link in a MailHeader, which GetAttachment and Forward later
 * use to fetch the message page. Logout disposes the client, so later calls need a new Login.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Web;
using System.Text;

namespace ralrovan.MailClients
{
    class MailBg : MailClient
    {
        public MailBg()
        {
            Capacity = 20480;
            Attachment = 20;
            Information = "";

            Name = "Mail.bg";
            Host = "mail.bg";
            Icon = MailBgClient.Properties.Resource.favicon;

            CanRegister = false;
            CanDownload = true;
            CanDownloadPOP3 = true;
            CanUploadHTTP = false;
            CanUploadSMTP = false;
            CanForward = true;

            POP3Server = "mail.mail.bg";
            POP3Port = 110;
            SMTPServer = "smtp.mail.bg";
            SMTPPort = 587;
            SMTPSSL = false;

            ResumeSupported = false;
        }

        public override MailClient NewInstance()
        {
            return new MailBg();
        }

        /// <summary>
        /// strPage is shared by all methods and always holds the last response; mb and gb are set
        /// only by Login and read by GetQuota.
        /// </summary>
        string strPage, gLogin, gHaslo, gb, mb;
        HttpClient httpClient;

        public override void Login(string strLogin, string strPassword)
        {
            httpClient = new HttpClient();

            // The encoded login is also what later page checks search for.
            gLogin = UE(strLogin);
            gHaslo = UE(strPassword);

            strPage = httpClient.GETResponse("http://mail.bg/");
            string POST = "urlhash=&rememberme=0&longsession=0&httpssession=0&jan_offset=3600&jun_offset=7200&user=" + gLogin + "%40mail.bg&pass=" + gHaslo;
            strPage = httpClient.POSTResponse("https://mail.bg/auth/login", POST);
            // A page containing this path marks a blocked account, so this check runs before the
            // success check.
            if (strPage.Contains("wuserpass/user/" + gLogin))
                throw new Exception(ExceptionClass.strAccountHasBlocked);
            strPage = httpClient.GETResponse("http://mail.bg/");
            // Sign-in counts as successful only when ", " plus the login appears on the home page.
            if (!strPage.Contains(", " + gLogin))
                throw new Exception(ExceptionClass.strLoginInError);

            // mb is the text between "(" and "от" after "quota_text"; gb is the text between "от"
            // and ")" found after mb.
            mb = Tools.FindBetween(strPage, "quota_text", "(", "от");
            gb = Tools.FindBetween(strPage, mb, "от", ")");

            // A second sign-in is posted only when the inbox page lacks the full address; either
            // way strPage keeps the last response for GetMails.
            strPage = httpClient.GETResponse("http://mini.mail.bg/mailbox/view/folder/inbox");
            if (!strPage.Contains(gLogin + "@mail.bg"))
                strPage = httpClient.POSTResponse("https://mini.mail.bg/auth/login", "username=" + gLogin + "%40mail.bg&password=" + gHaslo + "&longsession=0");
        }
        public override void Logout()
        {
            if (httpClient != null)
            {
                httpClient.GETResponse("http://mail.bg/auth/logout/");
                httpClient.Dispose();
                httpClient = null;
            }
        }
        public override string GetQuota()
        {
            // Before Login both parts are unset.
            return mb + " z " + gb;
        }
        public override System.Net.HttpWebResponse GetAttachment(MailHeader mh, int start)
        {
            strPage = httpClient.GETResponse("http://mini.mail.bg" + mh.strLink);
            if (!strPage.Contains("attachments"))
                throw new Exception("Brak załącznika w wiadomości");
            // The path is the text after the first "downloadattachment" up to the next quote, and
            // start is passed on unchanged.
            return httpClient.StreamResponse2("http://mini.mail.bg/message/downloadattachment" + Tools.FindBetween(strPage, "downloadattachment", "\""), start);
        }
        public override MailHeader[] GetMails(Byte[] crc32, int segments, string HashCodeClear)
        {
            MailHeader mh;
            List<MailHeader> list = new List<MailHeader>();

            // While the page shows "..<", more messages are requested and the view reloaded.
            while (strPage.Contains("..<"))
            {
                strPage = httpClient.GETResponse("http://mini.mail.bg/mailbox/more/folder/inbox/flag/all");
                strPage = httpClient.GETResponse("http://mini.mail.bg/mailbox/view");
            }

            // Segment 0 is the markup before the first item, so the loop starts at 1.
            string[] items = strPage.Split(new string[] { "<li" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i < items.Length; i++)
            {
                mh = new MailHeader();

                mh.strLink = Tools.FindBetween(items[i], "mail_texts\" href=\"", "\"");
                mh.strSubject = Tools.FindBetween(items[i], "mail_subject\">", "<");

                list.Add(mh);
            }

            return Tools.FilterMails(list, crc32, segments, HashCodeClear);
        }

        public override void Forward(string[] to, MailHeader mh)
        {
            // For {"a@x", "b@y"} this builds "a@x, b@y, " and Remove cuts it to "a@x, b@y"; an
            // empty array makes Remove throw ArgumentOutOfRangeException.
            string emails = "";
            foreach (string email in to)
            {
                emails = emails + email + ", ";
            }
            emails = emails.Remove(emails.Length - 2);

            strPage = httpClient.GETResponse("http://mini.mail.bg" + mh.strLink);
            string fwdlink = Tools.FindBetween(strPage, "forward", "\"");
            strPage = httpClient.GETResponse("http://mini.mail.bg/message/forward" + fwdlink);

            // The attachment key and value and the reuid are copied from the forward page, the
            // body is Tools.Rand(6), and the subject is url-encoded.
            string POST = "to=" + emails + "&cc=&bcc=&subject=" + UE(mh.strSubject) + "&attachments%5B" +
                Tools.FindBetween(strPage, "attachments[", "]") + "%5D=" + Tools.FindBetween(strPage, "attachments[", "value=\"", "\"") +
                "&message=" + Tools.Rand(6).Replace(" ", "+") + "&reuid=" +
                Tools.GetValueAfter(strPage, "reuid") + "&inreplyto=&folder=";
            strPage = httpClient.POSTResponse("http://mini.mail.bg/message/send", POST);
            // Sending counts as done only when the reply contains "messages_list".
            if (!strPage.Contains("messages_list"))
                throw new Exception("Sending error");
        }

        private string UE(string text)
        {
            // UrlEncode turns spaces into '+' and other unsafe characters into UTF-8 percent
            // escapes.
            return HttpUtility.UrlEncode(text, Encoding.GetEncoding("utf-8"));
        }
    }
}
