/*
 * Acts as a MailClient for s2.p2y.eu by requesting its SquirrelMail pages and reading their HTML.
 * Login creates the HttpClient and signs in, and every later call runs on that same session until
 * Logout drops it. GetMails reads the whole inbox list and keeps the rows carrying a "+" flag,
 * saving each message's link and subject. GetAttachment and Forward start from such a saved link:
 * one streams the attachment download, the other fills and posts the forward form. The constructor
 * holds only fixed host, port and capability settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Web;
using ralrovan;
namespace ralrovan.MailClients
{
    class Mailhost : MailClient
    {
        public Mailhost()
        {
            // Capacity and Attachment are plain fixed values here; POP3 and SMTP share one mail
            // host, SMTP on 587 without SSL.
            Capacity = 100;
            Attachment = 8;
            Information = "Hosting p2m";
            Name = "s2.p2y.eu";
            Host = "s2.p2y.eu";
            Icon = s2p2yClient.Properties.Resource.favicon;
            CanRegister = false;
            CanDownload = true;
            CanDownloadPOP3 = true;
            CanUploadHTTP = true;
            CanUploadSMTP = true;
            CanForward = true;
            POP3Server = "mail.s2.p2y.eu";
            POP3Port = 110;
            SMTPServer = "mail.s2.p2y.eu";
            SMTPPort = 587;
            SMTPSSL = false;
            ResumeSupported = false;
        }

        public override MailClient NewInstance()
        {
            return new Mailhost();
        }

        /// <summary>
        /// Last page body read; each request replaces it.
        /// </summary>
        string strPage;
        /// <summary>
        /// Encoded login kept from Login for the username field in Forward.
        /// </summary>
        string gLogin;
        /// <summary>
        /// Inbox count text set by Login and shown by GetQuota until the next login.
        /// </summary>
        string iloscINBOX;
        /// <summary>
        /// Created in Login and set to null in Logout; the other methods need it, so they must run
        /// between the two.
        /// </summary>
        HttpClient httpClient;
        public override void Login(string strLogin, string strPassword)
        {
            httpClient = new HttpClient();
            // Fetching the login page first also tests whether the server answers at all.
            strPage = httpClient.GETResponse("https://s2.p2y.eu/squirrelmail/src/login.php");
			
            if (strPage == "")
                throw new Exception(ExceptionClass.strSerwerNotResponse);
            gLogin = UE(strLogin);
            // "@s2.p2y.eu" is appended after the name is encoded, making the full address the
            // login field.
            string postdata = "login_username=" + UE(strLogin) + "@s2.p2y.eu&secretkey=" + UE(strPassword) + "&js_autodetect_results=1&just_logged_in=1";
            strPage = httpClient.POSTResponse("https://s2.p2y.eu/squirrelmail/src/redirect.php", postdata);
            // No other failure text is checked, so any page without this message counts as logged
            // in.
            if (strPage.Contains("Unknown user or password incorrect"))
                throw new Exception(ExceptionClass.strBadUserNameOrPassword);

            strPage = httpClient.GETResponse("https://s2.p2y.eu/squirrelmail/src/right_main.php");
            // Text found after "Toggle All" between "(" and " total" is kept as the count.
            iloscINBOX = Tools.FindBetween(strPage, "Toggle All", "(", " total");
        }

        public override void Logout()
        {
            // Without a session there is nothing to sign out of, so the call is skipped.
            if (httpClient != null)
            {
                httpClient.GETResponse("https://s2.p2y.eu/squirrelmail/src/signout.php");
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
            // Opening the message page gives the HTML that holds its attachment link.
            strPage = httpClient.GETResponse("https://s2.p2y.eu/squirrelmail/src/" + mh.strLink);
            // The part after download.php?absolute_dl=true found after "Attachments" is
            // HTML-decoded and put back on the fixed prefix, so &amp; separators become &.
            string link = "https://s2.p2y.eu/squirrelmail/src/download.php?absolute_dl=true" + HttpUtility.HtmlDecode(Tools.FindBetween(strPage, "Attachments", "download.php?absolute_dl=true", "\""));
            // The start value goes to StreamResponse2 as given.
            return httpClient.StreamResponse2(link, start);
        }
        public override MailHeader[] GetMails(byte[] crc32, int segments, string HashCodeClear)
        {
            MailHeader mh;
            List<MailHeader> list = new List<MailHeader>();
            // All messages are requested on one page with the mailbox cache turned off.
            strPage = httpClient.GETResponse("https://s2.p2y.eu/squirrelmail/src/right_main.php?PG_SHOWALL=1&use_mailbox_cache=0&startMessage=1&mailbox=INBOX");
            // Splitting on each checkbox gives one row per piece; piece 0 is the page head,
            // skipped by starting the loop at 1.
            String[] mails = strPage.Split(new string[] { "\"checkbox\" name" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i < mails.Length; i++)
            {
                // Rows without the <small>+</small> mark are passed over.
                if(mails[i].Contains("<small>+</small>"))
                {
                    mh = new MailHeader();
                    // The row's first href, with &amp; replaced by &, is stored as the link
                    // relative to squirrelmail/src/.
                    mh.strLink = Tools.FindBetween(mails[i], "href=\"", "\"").Replace("&amp;", "&");
                    // Text between the link's ">" and the following "<" is decoded into the
                    // subject.
                    mh.strSubject = HttpUtility.HtmlDecode(Tools.FindBetween(mails[i], "href=\"", ">", "<"));
                    list.Add(mh);
                }
            }
            // Tools.FilterMails gets the collected rows plus crc32, segments and hash, and its
            // result is returned.
            return Tools.FilterMails(list, crc32, segments, HashCodeClear);
        }


        public override void Forward(String[] to, MailHeader mh)
        {
            String strTo = "";
            foreach (String s in to)
                strTo += s + ", ";
            // Dropping the final ", " turns ["x","y"] from "x, y, " into "x, y"; an empty array
            // leaves a string too short for Remove, which then throws.
            strTo = strTo.Remove(strTo.Length - 2);
            strPage = httpClient.GETResponse("https://s2.p2y.eu/squirrelmail/src/" + mh.strLink);
            // Following the message's compose link with passed_id loads the form used for
            // forwarding.
            strPage = httpClient.GETResponse("https://s2.p2y.eu/squirrelmail/src/compose.php?passed_id=" + Tools.FindBetween(strPage, "quirrelmail/src/compose.php?passed_id=", "\"").Replace("&amp;", "&"));
            
            // The form's hidden values are read back from that page and resent with
            // smaction=forward; querystring gets &amp; unescaped and attachments gets &quot;
            // turned back into quotes.
            String strB = "smtoken=" +
                Tools.FindBetween(strPage, "smtoken\" value=\"", "\"") +
                "&startMessage=" + Tools.FindBetween(strPage, "startMessage\" value=\"", "\"") +
                "&session=" + Tools.FindBetween(strPage, "session\" value=\"", "\"") +
                "&passed_id=" + Tools.FindBetween(strPage, "passed_id\" value=\"", "\"") +
                "&send_to=" + strTo +
                "&send_to_cc=&send_to_bcc=&subject=" + UE(mh.strSubject) +
                "&mailprio=3&body=" + Tools.Rand(6) +
                "&send=Send&MAX_FILE_SIZE=18874368&delete[]=1&username=" + gLogin +
                "@s2.p2y.eu&smaction=forward&mailbox=INBOX&composesession=" +
                Tools.FindBetween(strPage, "composesession\" value=\"", "\"") +
                "&querystring=" +
                Tools.FindBetween(strPage, "querystring\" value=\"", "\"").Replace("&amp;", "&") +
                "&attachments=" +
                Tools.FindBetween(strPage, "attachments\" value=\"", "\"").Replace("&quot;", "\"");

            strPage = httpClient.POSTResponse("https://s2.p2y.eu/squirrelmail/src/compose.php", strB);
            // The list page, marked by "Toggle All", is the only reply taken as a sent forward.
            if (!strPage.Contains("Toggle All"))
                throw new Exception("Błąd wysyłania");

        }

        string UE(string text)
        {
            // UTF-8 URL encoding, so a space becomes "+" and "@" becomes "%40".
            return HttpUtility.UrlEncode(text, Encoding.GetEncoding("utf-8"));
        }
        long time()
        {
            DateTime d = new DateTime(1970, 1, 1, 0, 0, 0, 0, new System.Globalization.GregorianCalendar(), DateTimeKind.Utc);
            // Ticks are 100 ns, so dividing the tick difference by TicksPerMillisecond (10000)
            // gives milliseconds since the Unix epoch in UTC; one second after the epoch gives
            // 1000.
            return (DateTime.UtcNow.Ticks - d.Ticks) / TimeSpan.TicksPerMillisecond;
        }
    }
}
