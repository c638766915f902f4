/*
 * Declares the contract for a search part and its two event argument types. Program subscribes to
 * both events before calling Search. It prints each progress percentage, and each found code with
 * its link and path.
 */
using System;

namespace ralrovan
{
    /// <summary>A forum search that reports its progress and each code it finds.</summary>
    public interface SearchEngine
    {
        string Name { get; }
        event SearchProgressHandler SearchProgressEvent;
        event SearchFoundHandler SearchFoundEvent;
        /// <summary>
        /// The parameter order is query, login, pass, unlike the command line, where login and
        /// password come first.
        /// </summary>
        void Search(string query, string login, string pass);
    }

    public delegate void SearchProgressHandler(object sender, SearchProgressEventArgs e);
    public delegate void SearchFoundHandler(object sender, SearchFoundEventArgs e);

    public class SearchProgressEventArgs : EventArgs
    {
        public int Percent { get; }

        public SearchProgressEventArgs(int percent)
        {
            Percent = percent;
        }
    }

    public class SearchFoundEventArgs : EventArgs
    {
        public string Code { get; }
        public string Link { get; }
        public string Path { get; }

        public SearchFoundEventArgs(string code, string link, string path)
        {
            Code = code;
            Link = link;
            Path = path;
        }
    }
}
