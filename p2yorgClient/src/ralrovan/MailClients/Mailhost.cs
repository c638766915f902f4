/*
 * Scrapes the SquirrelMail web pages of p2y.org to act as a MailClient. Login opens one HttpClient
 * session, and GetMails, GetAttachment, Forward and Logout reuse it, so Login has to run first.
 * GetMails turns the inbox list into MailHeader entries. GetAttachment and Forward open a message
 * through the link stored in such an entry, and Forward posts the compose form's hidden fields
 * back to send the message on. The constructor only sets fixed server settings.
 */
using System;
using System.Net;
using System.Text;
using System.Drawing;
using System.Web;
using System.Collections.Generic;
using ralrovan;

namespace ralrovan.MailClients
{
    class Mailhost : MailClient
    {
        /// <summary>
        /// Body of the latest page fetched; every request overwrites it, so it only holds meaning
        /// right after the call that set it.
        /// </summary>
        string strPage;
        /// <summary>
        /// Login name as URL-encoded by Login, reused as the username field when Forward posts.
        /// </summary>
        string gLogin;
        /// <summary>
        /// Message count text scraped at login; GetQuota returns it unchanged until the next Login.
        /// </summary>
        string iloscINBOX;
        /// <summary>
        /// Session shared by every request; created in Login, cleared in Logout.
        /// </summary>
        HttpClient httpClient;

        public Mailhost()
        {
            // POP3 on 110 and SMTP on 587 without SSL both point at the same mail host.
            this.Capacity = 100;
            this.Attachment = 8;
            this.Information = "Hosting p2m";
            this.Name = "p2y.org";
            this.Host = "p2y.org";
            this.Icon = p2yorgClient.Properties.Resource.favicon;
            this.CanRegister = false;
            this.CanDownload = true;
            this.CanDownloadPOP3 = true;
            this.CanUploadHTTP = true;
            this.CanUploadSMTP = true;
            this.CanForward = true;
            this.POP3Server = "mail.p2y.org";
            this.POP3Port = 110;
            this.SMTPServer = "mail.p2y.org";
            this.SMTPPort = 587;
            this.SMTPSSL = false;
            this.ResumeSupported = false;
        }

        public override MailClient NewInstance()
        {
            return new Mailhost();
        }

        public override void Login(string strLogin, string strPassword)
        {
            httpClient = new HttpClient();
            strPage = httpClient.GETResponse("https://p2y.org/squirrelmail/src/login.php");

            // An empty body from the login page is taken as the server not answering.
            if (strPage == "")
            {
                throw new Exception(ExceptionClass.strSerwerNotResponse);
            }

            gLogin = UE(strLogin);

            string strPost = "login_username=" + UE(strLogin) + "@p2y.org&secretkey=" + UE(strPassword) + "&js_autodetect_results=1&just_logged_in=1";
            strPage = httpClient.POSTResponse("https://p2y.org/squirrelmail/src/redirect.php", strPost);

            // Only this text marks a failed login; any other reply is accepted.
            if (strPage.Contains("Unknown user or password incorrect"))
            {
                throw new Exception(ExceptionClass.strBadUserNameOrPassword);
            }

            strPage = httpClient.GETResponse("https://p2y.org/squirrelmail/src/right_main.php");
            // The count is read from the list page after "Toggle All", between "(" and " total".
            iloscINBOX = Tools.FindBetween(strPage, "Toggle All", "(", " total");
        }

        public override void Logout()
        {
            // With no session nothing is sent, so a second call does nothing.
            if (httpClient != null)
            {
               httpClient.GETResponse("https://p2y.org/squirrelmail/src/signout.php");
               httpClient.Clean();
               httpClient = null;
            }
        }
        
        public override string GetQuota()
        {
            return "Wiadomości: " + iloscINBOX;
        }

        public override HttpWebResponse GetAttachment(MailHeader mh, int start)
        {
            // mh.strLink is relative to squirrelmail/src/, as GetMails stored it; the message page
            // is opened to find its attachment link.
            strPage = httpClient.GETResponse("https://p2y.org/squirrelmail/src/" + mh.strLink);


            // The query text after download.php?absolute_dl=true in the Attachments part is
            // HTML-decoded, so &amp; turns back into &, and appended to the fixed prefix.
            string link = "https://p2y.org/squirrelmail/src/download.php?absolute_dl=true" + HttpUtility.HtmlDecode(Tools.FindBetween(strPage, "Attachments", "download.php?absolute_dl=true", "\""));

            return httpClient.StreamResponse2(link, start);
        }

        public override MailHeader[] GetMails(byte[] crc32, int segments, string HashCodeClear)
        {
            MailHeader mh;
            List<MailHeader> mhList = new List<MailHeader>();
            // PG_SHOWALL=1 asks for the whole inbox on one page, and use_mailbox_cache=0 asks for
            // a fresh list.
            strPage = httpClient.GETResponse("https://p2y.org/squirrelmail/src/right_main.php?PG_SHOWALL=1&use_mailbox_cache=0&startMessage=1&mailbox=INBOX");
            // Each piece after the first begins at one message's checkbox and holds that row;
            // piece 0 is the markup before the list, so the loop starts at 1.
            string[] mails = strPage.Split(new string[]{@"""checkbox"" name"}, StringSplitOptions.RemoveEmptyEntries);
            
            for (int i = 1; i < mails.Length; i++)
            {
                if (mails[i].Contains("<small>+</small>"))
                {
                    mh = new MailHeader();
                    // The first href in the row is the message link, with &amp; unescaped so it
                    // can be requested as is.
                    mh.strLink = Tools.FindBetween(mails[i], "href=\"", "\"").Replace("&amp;", "&");
                    // The subject is the link text, from the href's ">" up to the next "<",
                    // HTML-decoded.
                    mh.strSubject = HttpUtility.HtmlDecode(Tools.FindBetween(mails[i], "href=\"", ">", "<"));
                    mhList.Add(mh);
                }

            }
            // Which headers are returned is decided by Tools.FilterMails from the crc32, segments
            // and hash passed in.
            return Tools.FilterMails(mhList, crc32, segments, HashCodeClear);
        }

        public override void Forward(string[] to, MailHeader mh)
        {
            string recipients = "";
            foreach (string text in to)
            {
                recipients += text + ", ";
            }
            // Cutting the last two characters drops the trailing separator: ["a","b"] builds "a,
            // b, " and leaves "a, b". With an empty array Remove gets -2 and throws, so at least
            // one address is needed.
            recipients = recipients.Remove(recipients.Length - 2);

            strPage = httpClient.GETResponse("https://p2y.org/squirrelmail/src/" + mh.strLink);
            // The compose link with passed_id on the message page opens the forward form.
            strPage = httpClient.GETResponse("https://p2y.org/squirrelmail/src/compose.php?passed_id=" + Tools.FindBetween(strPage, "quirrelmail/src/compose.php?passed_id=", "\"").Replace("&amp;", "&"));
            // Hidden fields such as smtoken, session and composesession are copied from the form
            // page and posted back with smaction=forward, so the send belongs to that compose
            // session.
            string strPost = "smtoken=" + Tools.FindBetween(strPage, "smtoken\" value=\"", "\"") + "&startMessage=" + Tools.FindBetween(strPage, "startMessage\" value=\"", "\"") + "&session=" + Tools.FindBetween(strPage, "session\" value=\"", "\"") + "&passed_id=" + Tools.FindBetween(strPage, "passed_id\" value=\"", "\"") + "&send_to=" + recipients + "&send_to_cc=&send_to_bcc=&subject=" + UE(mh.strSubject) + "&mailprio=3&body=" + Tools.Rand(6) + "&send=Send&MAX_FILE_SIZE=18874368&delete[]=1&username=" + gLogin + "@p2y.org&smaction=forward&mailbox=INBOX&composesession=" + Tools.FindBetween(strPage, "composesession\" value=\"", "\"") + "&querystring=" + Tools.FindBetween(strPage, "querystring\" value=\"", "\"").Replace("&amp;", "&") + "&attachments=" + Tools.FindBetween(strPage, "attachments\" value=\"", "\"").Replace("&quot;", "\"");
            strPage = httpClient.POSTResponse("https://p2y.org/squirrelmail/src/compose.php", strPost);
            // Success is judged by the reply being the message list, which contains "Toggle All".
            if (!strPage.Contains("Toggle All"))
            {
                throw new Exception("Błąd wysyłania");
            }
        }

        private string UE(string text)
        {
            // Encodes as UTF-8; for example "a b@c" becomes "a+b%40c".
            return HttpUtility.UrlEncode(text, Encoding.GetEncoding("utf-8"));
        }
    }

}
