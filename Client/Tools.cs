using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace ralrovan
{
    public static class Tools
    {
        static readonly Random random = new Random();

        /// <summary>The text between the first start and the next end after it; "" when either is missing.</summary>
        public static string FindBetween(string text, string start, string end)
        {
            return FindBetween(text, "", start, end);
        }

        /// <summary>As FindBetween(text, after, end), looking only past the first start.</summary>
        public static string FindBetween(string text, string start, string after, string end)
        {
            int from = text.IndexOf(start, StringComparison.Ordinal);
            if (from < 0)
                return "";
            from = text.IndexOf(after, from + start.Length, StringComparison.Ordinal);
            if (from < 0)
                return "";
            from += after.Length;
            int to = text.IndexOf(end, from, StringComparison.Ordinal);
            return to < 0 ? "" : text.Substring(from, to - from);
        }

        /// <summary>The value of the form field named name.</summary>
        public static string GetValueAfter(string page, string name)
        {
            return FindBetween(page, "name=\"" + name + "\"", "value=\"", "\"");
        }

        /// <summary>The mails whose subject holds hashCodeClear (all when it is empty), at most segments of them when segments is above 0.</summary>
        public static MailHeader[] FilterMails(List<MailHeader> list, byte[] crc32, int segments, string hashCodeClear)
        {
            IEnumerable<MailHeader> mails = list.Where(mh => string.IsNullOrEmpty(hashCodeClear) || (mh.strSubject ?? "").Contains(hashCodeClear));
            return (segments > 0 ? mails.Take(segments) : mails).ToArray();
        }

        public static string Rand(int length)
        {
            const string letters = "abcdefghijklmnopqrstuvwxyz0123456789";
            char[] text = new char[length];
            lock (random)
                for (int i = 0; i < length; i++)
                    text[i] = letters[random.Next(letters.Length)];
            return new string(text);
        }

        /// <summary>The MD5 of the UTF-8 text, in lower-case hex.</summary>
        public static string MD5(string text)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>The text with every non-ASCII character written as an &amp;#N; entity.</summary>
        public static string StrToEnt(string text)
        {
            return string.Concat(text.Select(c => c < 128 ? c.ToString() : "&#" + (int)c + ";"));
        }

        public static string UrlEncode(string text)
        {
            return HttpUtility.UrlEncode(text, Encoding.UTF8);
        }
    }

    public static class ExceptionClass
    {
        public const string strSerwerNotResponse = "Serwer nie odpowiada";
        public const string strBadUserNameOrPassword = "Zła nazwa użytkownika lub hasło";
        public const string strAccountHasBlocked = "Konto zostało zablokowane";
        public const string strLoginInError = "Błąd logowania";
    }

    public static class Logger
    {
        public static void Add(string text)
        {
            Console.Error.WriteLine(text);
        }
    }

    /// <summary>Texts from Lang.ini beside the core, by [section] and key=value.</summary>
    public static class Lang
    {
        public static string GetValue(string section, string key)
        {
            string current = "";
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lang.ini")))
            {
                if (line.StartsWith("["))
                    current = line.Trim('[', ']');
                else if (current == section && line.StartsWith(key + "="))
                    return line.Substring(key.Length + 1);
            }
            return key;
        }
    }
}
