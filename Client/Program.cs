/*
 * Command-line entry point. It loads the assembly named in the first argument, creates its first
 * concrete MailClient or SearchEngine type, and runs one command. A search engine accepts only
 * "search". A mail client uploads without logging in, or logs in and then runs quota, list, get or
 * forward, logging out afterwards. Any exception prints its message and returns 1; success returns
 * 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ralrovan
{
    /// <summary>
    /// The start: Client.exe PART.dll COMMAND ARGS... loads the part, runs the one command on its class and prints the result.
    /// </summary>
    public static class Program
    {
        const string Usage = "Client.exe PART.dll quota|list|get|forward|upload|search ARGS...";

        public static int Main(string[] args)
        {
            try
            {
                // Every command needs at least the part path, the command name and one argument.
                if (args.Length < 3)
                    throw new ArgumentException(Usage);
                // First throws when no type matches, and the catch reports that as exit code 1.
                Type type = Assembly.LoadFrom(args[0]).GetTypes().First(t => !t.IsAbstract
                    && (typeof(MailClient).IsAssignableFrom(t) || typeof(SearchEngine).IsAssignableFrom(t)));
                // Passing true lets Activator use a non-public parameterless constructor as well
                // as a public one.
                object part = Activator.CreateInstance(type, true);
                if (part is SearchEngine engine)
                    Search(engine, args);
                else
                    Run(((MailClient)part).NewInstance(), args);
                return 0;
            }
            catch (Exception ex)
            {
                // Exceptions thrown by a part's constructor arrive wrapped in
                // TargetInvocationException, so the inner message is printed instead.
                Console.WriteLine((ex is TargetInvocationException ? ex.InnerException : ex).Message);
                return 1;
            }
        }

        static void Search(SearchEngine engine, string[] args)
        {
            // Expected arguments are part, "search", login, password, query. They are reordered
            // below to match Search(query, login, pass).
            if (args[1] != "search" || args.Length < 5)
                throw new ArgumentException(Usage);
            engine.SearchProgressEvent += (sender, e) => Console.WriteLine(e.Percent + "%");
            engine.SearchFoundEvent += (sender, e) => Console.WriteLine(e.Code + "\t" + e.Link + "\t" + e.Path);
            engine.Search(args[4], args[2], args[3]);
        }

        static void Run(MailClient client, string[] args)
        {
            if (args[1] == "upload")
            {
                // args[2] is the file path. There are no recipients, the body is empty, and the
                // file name serves as both subject and attachment name.
                client.UploadHTTP(new Task(), new string[0], Path.GetFileName(args[2]), "", args[2], Path.GetFileName(args[2]));
                Console.WriteLine("Wysłano " + args[2]);
                return;
            }
            if (args.Length < 4)
                throw new ArgumentException(Usage);
            // Link services with IsHTTP take the link from args[2] as Account.info, and args[3]
            // only fills the slot. Other parts log in with args[2] and args[3].
            if (client is HttpLinks links && links.IsHTTP)
                client.Login(new Account { info = args[2] });
            else
                client.Login(args[2], args[3]);
            try
            {
                switch (args[1])
                {
                    case "quota":
                        Console.WriteLine(client.GetQuota());
                        break;
                    case "list":
                        // The optional args[4] filters by subject. Null crc32 and 0 segments mean
                        // no count limit.
                        MailHeader[] mails = client.GetMails(null, 0, args.Length > 4 ? args[4] : "");
                        for (int i = 0; i < mails.Length; i++)
                            Console.WriteLine(i + "\t" + mails[i].strSubject + "\t" + mails[i].strLink);
                        break;
                    case "get":
                        // args[4] is the mail index and args[5] the output path. The download
                        // always starts at byte 0.
                        using (Stream attachment = client.GetAttachment(Mail(client, args), 0).GetResponseStream())
                        using (FileStream file = File.Create(args[5]))
                            attachment.CopyTo(file);
                        Console.WriteLine("Zapisano " + args[5] + " (" + new FileInfo(args[5]).Length + " B)");
                        break;
                    case "forward":
                        // Every argument from args[5] onward is a recipient.
                        client.Forward(args.Skip(5).ToArray(), Mail(client, args));
                        Console.WriteLine("Przekazano do " + string.Join(", ", args.Skip(5)));
                        break;
                    default:
                        throw new ArgumentException(Usage);
                }
            }
            finally
            {
                // Runs even when a command throws, so the server session is ended on every path
                // that got past Login.
                client.Logout();
            }
        }

        static MailHeader Mail(MailClient client, string[] args)
        {
            if (args.Length < 6)
                throw new ArgumentException(Usage);
            // Fetches the unfiltered list again and indexes it. A non-numeric or out-of-range
            // index throws, and Main reports that as exit code 1.
            return client.GetMails(null, 0, "")[int.Parse(args[4])];
        }
    }
}
