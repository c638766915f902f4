/*
 * Wraps HttpWebRequest in a scripted browser session. Create builds each request from the public
 * settings, and every request shares one CookieContainer and the current referer. Send writes an
 * optional body and treats error responses that carry a page as normal pages. It then decodes the
 * text through GetStringFromResponse. GETResponse, POSTResponse and SendFile2 all go through Send,
 * while StreamResponse2 hands the raw response back to the caller. Each request that gets a
 * response stores the final URI in referer, so calls in sequence behave like page navigation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Web;

namespace ralrovan
{
    /// <summary>
    /// A browser session: every request goes through the same cookie container, and each response's URI
    /// becomes the referer of the next request.
    /// </summary>
    public class HttpClient : IDisposable
    {
        /// <summary>
        /// Holds the latest request and response. GetStringFromResponse reads myResponse, so it
        /// only works after Send or StreamResponse2 has set it.
        /// </summary>
        public HttpWebRequest myRequest;
        public HttpWebResponse myResponse;
        /// <summary>
        /// Create attaches this container to every request, so cookies set by one response are sent
        /// with the next. Clean swaps in an empty container.
        /// </summary>
        public CookieContainer cookies = new CookieContainer();
        public List<Cookie> cookieList = new List<Cookie>();
        public string userAgent = "Mozilla/5.0 (Windows NT 6.1; rv:2.0) Gecko/20100101 Firefox/4.0";
        public Version protocolVersion = HttpVersion.Version11;
        public bool keepAlive = true;
        public string referer = "";
        /// <summary>
        /// In milliseconds. A value of 0 or below leaves the HttpWebRequest default timeout in
        /// place.
        /// </summary>
        public int timeout = 30000;
        public bool AllowRedir = true;
        public NetworkCredential credentials;
        public string contentType = "application/x-www-form-urlencoded";
        public string Accept = "text/xml,application/xml,application/xhtml+xml,text/html;q=0.9,text/plain;q=0.8,*/*;q=0.5";
        /// <summary>
        /// Each entry is passed to Headers.Add as a whole "Name: value" header line and sent with
        /// every request.
        /// </summary>
        public string[] AddRequest;
        /// <summary>
        /// Create copies this into the process-wide ServicePointManager.Expect100Continue before
        /// each request, so it also affects other requests in the process.
        /// </summary>
        public bool expect100 = false;

        public string GETResponse(string url)
        {
            return Send(url, "GET", null, null);
        }

        public string POSTResponse(string url, string postData)
        {
            return Send(url, "POST", contentType, Encoding.UTF8.GetBytes(postData));
        }

        /// <summary>Posts the url-encoded fields and the file as multipart/form-data and returns the page.</summary>
        public string SendFile2(Task task, string url, string fields, string fileField, string fileContentType, string path, string fileName)
        {
            // The boundary is ten dashes followed by the current tick count in hex, which makes a
            // new value on each call.
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            MemoryStream body = new MemoryStream();
            // fields is url-encoded, as in "a=1&b=x%20y". Each pair is decoded and written as its
            // own part. A field with no '=' gets an empty value, so "a=1&b" yields parts a="1" and
            // b="".
            foreach (string field in fields.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = field.Split(new char[] { '=' }, 2);
                Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + HttpUtility.UrlDecode(pair[0])
                    + "\"\r\n\r\n" + HttpUtility.UrlDecode(pair.Length > 1 ? pair[1] : "") + "\r\n");
            }
            // The file part comes after all text fields. An empty fileContentType is sent as
            // application/octet-stream.
            Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + fileName
                + "\"\r\nContent-Type: " + (fileContentType == "" ? "application/octet-stream" : fileContentType) + "\r\n\r\n");
            byte[] file = File.ReadAllBytes(path);
            body.Write(file, 0, file.Length);
            // The CRLF ends the file data, and the boundary followed by "--" closes the multipart
            // body.
            Write(body, "\r\n--" + boundary + "--\r\n");
            return Send(url, "POST", "multipart/form-data; boundary=" + boundary, body.ToArray());
        }

        /// <summary>Opens a GET of url from byte start; the caller reads and closes the response.</summary>
        public HttpWebResponse StreamResponse2(string url, int start)
        {
            Create(url, "GET");
            // With start 0, no Range header is sent and the whole file comes back. A positive
            // start asks for bytes from that offset to the end.
            if (start > 0)
                myRequest.AddRange(start);
            // Unlike Send, this call catches no WebException, so a failed request propagates to
            // the caller.
            myResponse = (HttpWebResponse)myRequest.GetResponse();
            referer = myResponse.ResponseUri.OriginalString;
            return myResponse;
        }

        /// <summary>The text of myResponse, unpacked from gzip or deflate and read in its charset (UTF-8 when none is given).</summary>
        public string GetStringFromResponse()
        {
            using (Stream stream = myResponse.GetResponseStream())
            {
                Stream text = stream;
                // A null Content-Encoding becomes "", which selects no decompression.
                string encoding = (myResponse.ContentEncoding ?? "").ToLower();
                if (encoding.Contains("gzip"))
                    text = new GZipStream(stream, CompressionMode.Decompress);
                else if (encoding.Contains("deflate"))
                    text = new DeflateStream(stream, CompressionMode.Decompress);
                // The added ";" gives a charset at the end of Content-Type a terminator. For
                // example, text/html; charset="iso-8859-2" yields iso-8859-2 once quotes and
                // spaces are trimmed. With no charset, FindBetween returns "" and UTF-8 is used.
                string charset = Tools.FindBetween(myResponse.ContentType + ";", "charset=", ";").Trim('"', ' ');
                using (StreamReader reader = new StreamReader(text, charset == "" ? Encoding.UTF8 : Encoding.GetEncoding(charset)))
                    return reader.ReadToEnd();
            }
        }

        public void Clean()
        {
            cookies = new CookieContainer();
            cookieList.Clear();
            referer = "";
        }

        public void Dispose()
        {
            Clean();
        }

        /// <summary>
        /// Builds myRequest from the current field values, so changes to those fields apply to the
        /// next request only.
        /// </summary>
        void Create(string url, string method)
        {
            ServicePointManager.Expect100Continue = expect100;
            myRequest = (HttpWebRequest)WebRequest.Create(url);
            myRequest.Method = method;
            myRequest.UserAgent = userAgent;
            myRequest.ProtocolVersion = protocolVersion;
            if (AddRequest != null)
                foreach (string line in AddRequest)
                    myRequest.Headers.Add(line);
            myRequest.CookieContainer = cookies;
            myRequest.KeepAlive = keepAlive;
            // The referer is the URI of the previous response, or "" before the first request and
            // after Clean.
            myRequest.Referer = referer;
            if (timeout > 0)
                myRequest.Timeout = timeout;
            myRequest.AllowAutoRedirect = AllowRedir;
            myRequest.Accept = Accept;
            myRequest.Credentials = credentials;
        }

        string Send(string url, string method, string bodyType, byte[] body)
        {
            try
            {
                Create(url, method);
                // Asks for compressed responses, which GetStringFromResponse unpacks according to
                // Content-Encoding.
                myRequest.Headers.Add("Accept-Encoding", "gzip,deflate");
                if (body != null)
                {
                    myRequest.ContentType = bodyType;
                    // ContentLength has to be set before GetRequestStream is opened.
                    myRequest.ContentLength = body.Length;
                    using (Stream stream = myRequest.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                }
                try
                {
                    myResponse = (HttpWebResponse)myRequest.GetResponse();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    myResponse = (HttpWebResponse)ex.Response;
                }
                referer = myResponse.ResponseUri.OriginalString;
                return GetStringFromResponse();
            }
            catch (WebException ex)
            {
                // Network failures are written to standard error and returned as "".
                // Mailhost.Login turns that "" into strSerwerNotResponse.
                Logger.Add(url + ": " + ex.Message);
                return "";
            }
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
