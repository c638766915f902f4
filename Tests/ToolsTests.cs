/*
 * Checks FindBetween, GetValueAfter and FilterMails on small inputs. The assembly attribute turns
 * off parallel runs because tests swap the process-wide Console.Out and
 * WebRequest.DefaultWebProxy.
 */
using System.Collections.Generic;
using System.Linq;
using ralrovan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ToolsTests
{
    [Fact]
    public void FindBetweenTakesTheTextAfterTheFirstMarkers()
    {
        Assert.Equal("1", Tools.FindBetween("a(1) Toggle All (2 total)", "(", ")"));
        // Searching only past "Toggle All" skips the earlier "(1 total)".
        Assert.Equal("2", Tools.FindBetween("(1 total) Toggle All (2 total)", "Toggle All", "(", " total"));
        // Without the end marker, the result is "".
        Assert.Equal("", Tools.FindBetween("Toggle All (2", "Toggle All", "(", " total"));
        // Without the first marker, the result is "" even though "(" and " total" are present.
        Assert.Equal("", Tools.FindBetween("(2 total)", "Toggle All", "(", " total"));
        Assert.Equal("7", Tools.GetValueAfter("<input name=\"reuid\" type=\"hidden\" value=\"7\">", "reuid"));
    }

    [Fact]
    public void FilterMailsKeepsTheSubjectsWithTheHashUpToTheSegments()
    {
        List<MailHeader> mails = new[] { "x abc 1", "y", "x abc 2", "x abc 3" }.Select(s => new MailHeader { strSubject = s }).ToList();
        Assert.Equal(4, Tools.FilterMails(mails, null, 0, "").Length);
        // With segments 2, the first two matching subjects are kept in list order, and "y" is
        // dropped.
        Assert.Equal(new[] { "x abc 1", "x abc 2" }, Tools.FilterMails(mails, null, 2, "abc").Select(m => m.strSubject));
    }
}
