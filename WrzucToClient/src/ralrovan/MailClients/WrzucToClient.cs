/*
 * Scrapes a file page on the Wrzuc.to host to report the file's title and size, then goes through
 * two POST steps to get a download server and link, and streams the file. Login only stores the
 * Account whose info field GetMails uses as the page URL, so Login must run first. Every request
 * goes through the one shared httpClient, whose cookies, referer and last request and response
 * carry state from one call to the next. This shared state is why the steps in GetAttachment must
 * run in their written order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;

namespace ralrovan.MailClients
{
	class WrzucToClient : HttpLinks
    {
        HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Account given to Login; its info field is the file page URL that GetMails fetches. The
        /// constructor sets an empty Account, so this field is not null before Login.
        /// </summary>
        Account konto;
        /// <summary>
        /// Holds the last page body fetched; each method overwrites it, so it only means something
        /// within one call.
        /// </summary>
        string strPage;

        public WrzucToClient()
        {
            // 1. Podajemy nazwę klienta sieciowego
            Name = "Wrzuc.to";
 
            // 2. Standardowe właściwości
            Host = "www.wrzuc.to";
            // Only downloading is enabled; the upload, register and forward flags are false, and
            // the SMTP fields below are blanked to match.
            CanDownload = true;
            CanUploadHTTP = false;
            CanUploadSMTP = false; // SMTP
            CanRegister = false;
            CanForward = false;
 
            // 3. Właściwości dla wtyczek HTTP
            SMTPServer = "";
            SMTPSSL = false;
            SMTPPort = 0;

            IsHTTP = true;
            ResumeSupported = false;

            Attachment = 819200;

            konto = new Account();
            httpClient = new HttpClient();
        }
 
        // -------------- Nie zmieniając nazw tych funkcji, można je przydzielić do nowych szablonów:
        public override MailHeader[] GetMails(byte[] crc32, int segments, string HashCodeClear)
        {
            // Builds two headers: the first holds the page URL with a four-byte zero CRC, the
            // second reuses strLink for the size text and strSubject for the page title.
            List<MailHeader> headery = new List<MailHeader>();

            MailHeader mh = new MailHeader
            {
                strLink = konto.info,
                byCRC32Segment = new byte[4]
            };
            headery.Add(mh);
            strPage = httpClient.GETResponse(mh.strLink);
            string fname = Tools.FindBetween(strPage, "<title>", "</title>");
            // Spaces, the MiB unit and commas are stripped, so a cell reading "1,024.5 MiB"
            // becomes "1024.5"; the value stays a string, still in MiB.
            string fsize = Tools.FindBetween(strPage, "class=\"info\"", "td>", "</").Replace(" ", "").Replace("MiB", "").Replace(",", "");
            Logger.Add(fname);
            Logger.Add(fsize);
            mh = new MailHeader();
            mh.strLink = fsize;
            mh.strSubject = fname;
            headery.Add(mh);

            return headery.ToArray();
        }

        public override HttpWebResponse GetAttachment(MailHeader mh, int start)
        {
            // mh.strLink must be the file page URL, as in the first header from GetMails. Four
            // values are cut from the page: the name and value of the prepare field, the file id
            // after "wrzuc.to/" in the canonical link, and the POST path from the page script.
            Logger.Add(mh.strLink);
            strPage = httpClient.GETResponse(mh.strLink);
            string prepare_field = Tools.FindBetween(strPage, "ajax/server/prepair", "{ ", ":");
            string prepare_value = Tools.FindBetween(strPage, "ajax/server/prepair\"", "\"", "\"");
            string file_id = Tools.FindBetween(strPage, "canonical", "wrzuc.to/", ".");
            string prepare_path = Tools.FindBetween(strPage, "$.post(\"", "\"");
            // The prepare POST runs first; its body is thrown away, and only its effects on
            // httpClient (cookies and the new referer) carry into the download_link request.
            strPage = myPOSTResponse("http://www.wrzuc.to" + prepare_path, prepare_field + "=" + prepare_value);
            strPage = myPOSTResponse("http://www.wrzuc.to/ajax/server/download_link", "file=" + file_id);
            string serwer = Tools.FindBetween(strPage, "server_id\":\"", "\"");
            string download_link = Tools.FindBetween(strPage, "download_link\":\"", "\"");
            return httpClient.StreamResponse2("http://" + serwer + ".wrzuc.to/pobierz/" + download_link, start);
        }

        public override string GetQuota()
        {
            // No quota is tracked, so an empty string is returned.
            return "";
        }

        public override MailClient NewInstance()
        {
            // Each instance gets its own HttpClient, so cookies and referer are not shared between
            // instances.
            return new WrzucToClient();
        }

        public override void Login(Account acc)
        {
            // Only stores the account and makes no request; network access starts with GetMails.
            konto = acc;
        }

        public override void UploadHTTP(Task zadanie, string[] to, string subject, string text, string file, string attName)
        {
            // Fetches the upload form, copies three form values from it into the field string,
            // sends the file with SendFile2, then opens the handleupload link found in the reply.
            // Success is judged only by the confirmation text on that last page.
            strPage = httpClient.GETResponse("http://www.myupload.dk/");

            string post;
            post = "UPLOAD_IDENTIFIER=" + Tools.GetValueAfter(strPage, "UPLOAD_IDENTIFIER");
            post += "&total_uploads=" + Tools.GetValueAfter(strPage, "total_uploads");
            post += "&thumbs=yes&arules=yes&submit=" + Tools.GetValueAfter(strPage, "submit");

            strPage = httpClient.SendFile2(zadanie, "http://www.myupload.dk/", post, "1", "", file, attName);
            string downlink = Tools.FindBetween(strPage, "handleupload/", "'");

            strPage = httpClient.GETResponse("http://www.myupload.dk/handleupload/" + downlink);

            if (!strPage.Contains("The following files were uploaded"))
            {
                // Any final page without the confirmation text ends in this exception.
                throw new Exception("Upload nieudany");
            }
        }

        /// <summary>
        /// Sends a plain GET with the client's settings and returns the Content-Length header as a
        /// long. Any failure, including a missing or non-numeric header that makes long.Parse
        /// throw, raises the token event with the message and then throws DisableMirrorException.
        /// </summary>
        long GetFileSize(string url)
        {
            ServicePointManager.Expect100Continue = httpClient.expect100;
            try
            {
                httpClient.myRequest = (HttpWebRequest)WebRequest.Create(url);
                httpClient.myRequest.Method = "GET";
                httpClient.myRequest.UserAgent = httpClient.userAgent;
                httpClient.myRequest.ProtocolVersion = httpClient.protocolVersion;
                httpClient.myRequest.CookieContainer = httpClient.cookies;
                httpClient.myRequest.KeepAlive = httpClient.keepAlive;
                httpClient.myRequest.Referer = httpClient.referer;
                if (httpClient.timeout > 0) httpClient.myRequest.Timeout = httpClient.timeout;
                httpClient.myRequest.AllowAutoRedirect = httpClient.AllowRedir;
                httpClient.myRequest.AllowWriteStreamBuffering = true;
                httpClient.myRequest.Accept = "application/x-shockwave-flash,text/xml,application/xml,application/xhtml+xml,text/html;q=0.9,text/plain;q=0.8,image/png,*/*;q=0.5";
                httpClient.myRequest.Headers.Add("Accept-Language", "pl,en-us;q=0.7,en;q=0.3");
                httpClient.myRequest.Headers.Add("Accept-Charset", "ISO-8859-2,utf-8;q=0.7,*;q=0.7");
                httpClient.myRequest.Headers.Add("Accept-Encoding", "gzip,deflate");
                httpClient.myRequest.Credentials = httpClient.credentials;
                httpClient.myRequest.MaximumResponseHeadersLength = 10240;
                // A fresh GUID puts each request in its own connection group, so it does not reuse
                // a pooled keep-alive connection.
                httpClient.myRequest.ConnectionGroupName = Guid.NewGuid().ToString();
                httpClient.myRequest.MaximumAutomaticRedirections = 50;
                httpClient.myResponse = (HttpWebResponse)httpClient.myRequest.GetResponse();
                return long.Parse(httpClient.myResponse.Headers["Content-Length"]);
            }
            catch (Exception)
            {
                TokenText = "Nieznany rozmiar pliku!";
                EnterToken(new TokenEventArgs(null, 10000, Parent));
                throw new DisableMirrorException(TokenText);
            }
        }
        
        /// <summary>
        /// Overload with no body, which makes fixGet send a GET.
        /// </summary>
        string fixGet(string adres)
        {
            return fixGet(adres, "");
        }
        string fixGet(string adres, string post)
        {
            string wynik = "";
            httpClient.AllowRedir = false;
            if (post == "")
                wynik = httpClient.GETResponse(adres);
            else
                wynik = httpClient.POSTResponse(adres, post);
            foreach (Cookie C in httpClient.myResponse.Cookies)
            {
                httpClient.cookies.Add(new Uri("http://www.wrzuc.to"), new Cookie(C.Name, C.Value));
            }

            int licznik = 0;

            // Only 302 Found is followed; a 301, 303 or 307 ends the loop with that response's
            // body.
            while (httpClient.myResponse.StatusCode == HttpStatusCode.Found && licznik < 20)
            {
                licznik++;
                string pageLocation = httpClient.myResponse.GetResponseHeader("Location");
                wynik = httpClient.GETResponse(pageLocation);
                foreach (Cookie C in httpClient.myResponse.Cookies)
                {
                    httpClient.cookies.Add(new Uri("http://www.wrzuc.to"), new Cookie(C.Name, C.Value));
                }
            }

            // Turns automatic redirects back on for later requests; this line runs only when no
            // request above throws.
            httpClient.AllowRedir = true;
            return wynik;
        }

        /// <summary>
        /// Sends postData as a form POST marked with X-Requested-With, adds any extra headers from
        /// httpClient.AddRequest, and returns the response body as a string.
        /// </summary>
        string myPOSTResponse(string url, string postData)
        {
            string sendResult = String.Empty;
            string strError = "";
            ServicePointManager.Expect100Continue = httpClient.expect100;
            httpClient.myRequest = (HttpWebRequest)WebRequest.Create(url);
            httpClient.myRequest.Method = "POST";
            httpClient.myRequest.UserAgent = httpClient.userAgent;
            httpClient.myRequest.ProtocolVersion = httpClient.protocolVersion;
            if (httpClient.AddRequest != null)
            {
                foreach (string header in httpClient.AddRequest)
                {
                    httpClient.myRequest.Headers.Add(header);
                }
            }
            httpClient.myRequest.CookieContainer = httpClient.cookies;
            httpClient.myRequest.KeepAlive = httpClient.keepAlive;
            httpClient.myRequest.ContentType = httpClient.contentType;
            httpClient.myRequest.Referer = httpClient.referer;
            httpClient.myRequest.AllowAutoRedirect = httpClient.AllowRedir;
            httpClient.myRequest.AllowWriteStreamBuffering = true;
            httpClient.myRequest.Accept = httpClient.Accept;
            httpClient.myRequest.Headers.Add("Accept-Language", "pl,en-us;q=0.7,en;q=0.3");
            httpClient.myRequest.Headers.Add("Accept-Charset", "ISO-8859-2,utf-8;q=0.7,*;q=0.7");
            httpClient.myRequest.Headers.Add("Accept-Encoding", "gzip,deflate");
            httpClient.myRequest.Headers.Add("Keep-Alive", "300");
            httpClient.myRequest.Headers.Add("X-Requested-With", "XMLHttpRequest");
            httpClient.myRequest.ConnectionGroupName = Guid.NewGuid().ToString();
            httpClient.myRequest.MaximumAutomaticRedirections = 50;
            httpClient.myRequest.Credentials = httpClient.credentials;
            httpClient.myRequest.MaximumResponseHeadersLength = 10240;
            
            // The body is ASCII-encoded, so any non-ASCII character in postData is sent as '?';
            // postData must already be URL-encoded text.
            byte[] postDataBytes = Encoding.ASCII.GetBytes(postData);
            httpClient.myRequest.ContentLength = postDataBytes.Length;
            // The body is written once, before the retry loop; a failure while opening or writing
            // the stream is not retried and propagates at once.
            Stream postStream = httpClient.myRequest.GetRequestStream();
            postStream.Write(postDataBytes, 0, postDataBytes.Length);
            postStream.Close();
            // failures counts failed GetResponse attempts. A success resets it to 0 and ends the
            // loop, and the loop stops after the third failure.
            int failures = 0;
            do
            {
                try
                {
                    httpClient.myResponse = (HttpWebResponse)httpClient.myRequest.GetResponse();
                    sendResult = httpClient.GetStringFromResponse();
                    failures = 0;
                }
                catch (Exception ex)
                {
                    strError = ex.Message;
                    failures++;
                }
            }
            while (failures != 0 && failures <= 2);
            try
            {
                // Response cookies are appended to cookieList; if there is no response object, the
                // empty catch lets the method continue.
                foreach (Cookie C in httpClient.myResponse.Cookies)
                {
                    httpClient.cookieList.Add(C);
                }
            }
            catch
            {
            }
            // The final response URI of a successful POST becomes the referer for the next request
            // made through httpClient.
            if (failures == 0) httpClient.referer = httpClient.myResponse.ResponseUri.OriginalString;
            if (httpClient.myResponse != null)
            {
                httpClient.myResponse.Close();
            }
            // After three failures the last exception message is thrown to the caller.
            if (failures >= 3)
            {
                throw new Exception(strError);
            }
            return sendResult;
        }
    }
}
