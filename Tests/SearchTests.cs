/*
 * Runs the ralrovanSearch part's search command against the stub forum. It checks the progress
 * lines, the tab-separated results, and the exit code and message on failure.
 */
using System;
using System.Linq;
using Xunit;

/// <summary>Job 10, the p2m.me search, through the start, against stubs/sites.json.</summary>
public class SearchTests
{
    [Fact]
    public void SearchReportsTheCodesOfThePrefixedThreadsOnEveryResultsPage()
    {
        Tuple<int, string> result = StartTests.Start("ralrovanSearch.dll", "search", "marek", "hasło1", "Matrix");
        Assert.Equal(0, result.Item1);
        Assert.StartsWith("10%\n20%\n30%\n", result.Item2);
        Assert.Equal(new[]
        {
            "<<MATRIX-1999-ABC>>\thttps://p2m.me/showthread.php?t=1\tFilmy > Akcja",
            "Ralrovan://|matrix2.avi|9f8e7d|/\thttps://p2m.me/showthread.php?t=3\tFilmy > Akcja",
        }, result.Item2.Split('\n').Where(line => line.Contains("\t")));
        // This login contains a '+', and the search must still sign in and report the Shrek
        // thread.
        Assert.Contains("<<SHREK-2001>>\thttps://p2m.me/showthread.php?t=4\tFilmy > Animacje", StartTests.Start("ralrovanSearch.dll", "search", "Ania+Kuba", "hasło2", "Shrek").Item2);
    }

    [Fact]
    public void SearchFailsOnAWrongPasswordAndWhenNothingIsFound()
    {
        // Progress lines printed before a failure stay in the captured output, ahead of the error
        // message.
        Assert.Equal(Tuple.Create(1, "10%\nZła nazwa użytkownika lub hasło\n"), StartTests.Start("ralrovanSearch.dll", "search", "marek", "zle", "Matrix"));
        Assert.Equal(Tuple.Create(1, "10%\n20%\nNic nie znaleziono\n"), StartTests.Start("ralrovanSearch.dll", "search", "marek", "hasło1", "Titanic"));
    }
}
