/*
 * Start runs Program.Main in the test process with Console.Out redirected to a StringWriter, and
 * returns the exit code with the captured text. The theory points the default proxy at an
 * unreachable local port, so each SquirrelMail part's sign-in gets no response.
 */
using System;
using System.IO;
using System.Net;
using ralrovan;
using Xunit;

public class StartTests
{
    /// <summary>Runs the start in this process and returns its exit code and what it printed.</summary>
    public static Tuple<int, string> Start(params string[] args)
    {
        // Makes the part path absolute from the test base directory, so Assembly.LoadFrom finds
        // the DLL beside the tests.
        args[0] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args[0]);
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            return Tuple.Create(Program.Main(args), output.ToString());
        }
        finally
        {
            // Restored even if Main throws, so later tests write to the real console again.
            Console.SetOut(console);
        }
    }

    [Theory]
    [InlineData("s2p2yClient.dll")]
    [InlineData("p2yorgClient.dll")]
    [InlineData("braraRix.dll")]
    public void ASignInToAServerThatDoesNotAnswerFails(string part)
    {
        IWebProxy proxy = WebRequest.DefaultWebProxy;
        // Requests through this proxy fail without a response. Send then returns "", and Login
        // throws strSerwerNotResponse.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
        try
        {
            Assert.Equal(Tuple.Create(1, ExceptionClass.strSerwerNotResponse + Environment.NewLine), Start(part, "quota", "a", "b"));
        }
        finally
        {
            // DefaultWebProxy is process-wide, so it must be restored for the tests that follow.
            WebRequest.DefaultWebProxy = proxy;
        }
    }
}
