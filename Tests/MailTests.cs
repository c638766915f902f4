/*
 * Runs the mail parts end to end through StartTests.Start against stub sites. Each TheoryData row
 * holds a part file, login, password, mail index, subject and attachment text. The tests cover
 * refused sign-ins, quota, listing, saving an attachment, forwarding to another account and
 * finding the mail there, and leaving no live session. Sessions reads the stub's per-account
 * counters.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using ralrovan;
using Xunit;

/// <summary>Jobs 1 to 6 of the mail parts, through the start, against stubs/sites.json.</summary>
public class MailTests
{
    /// <summary>The SquirrelMail parts: an account, and the number, subject and attachment of its mail with a file part.</summary>
    public static TheoryData<string, string, string, string, string, string> Parts = new TheoryData<string, string, string, string, string, string>
    {
        { "s2p2yClient.dll", "jan", "tajne1", "0", "film.part1 a1b2c3", "pierwsza część filmu" },
        { "p2yorgClient.dll", "ewa", "tajne2", "0", "film.part2 a1b2c3", "druga część filmu" },
        { "braraRix.dll", "ola", "tajne3", "0", "zdjecia.zip d4e5f6", "zdjęcia z wakacji" },
    };

    /// <summary>
    /// The index here is "1" because this part's list also shows mails without attachments.
    /// </summary>
    public static TheoryData<string, string, string, string, string, string> MailBg = new TheoryData<string, string, string, string, string, string>
    {
        { "MailBgClient.dll", "ivan", "parola1", "1", "muzyka.part1 g7h8i9", "пърВа част" },
    };

    [Fact]
    public void MailBgRefusesAWrongPasswordAndABlockedAccount()
    {
        // Program prints the message with Console.WriteLine and returns 1, hence the trailing
        // Environment.NewLine.
        Assert.Equal(Tuple.Create(1, ExceptionClass.strLoginInError + Environment.NewLine), StartTests.Start("MailBgClient.dll", "quota", "ivan", "zle"));
        Assert.Equal(Tuple.Create(1, ExceptionClass.strAccountHasBlocked + Environment.NewLine), StartTests.Start("MailBgClient.dll", "quota", "blokiran", "parola2"));
    }

    [Fact]
    public void MailBgShowsTheQuotaAndListsEveryMailPastTheMoreLink()
    {
        Assert.Equal(Tuple.Create(0, "0.1 KB  z  20 GB" + Environment.NewLine), StartTests.Start("MailBgClient.dll", "quota", "ivan", "parola1"));
        // Five lines are expected, numbered 0 to 4. The last one only appears if the part follows
        // the link to a further page of the inbox.
        string[] lines = StartTests.Start("MailBgClient.dll", "list", "ivan", "parola1").Item2.Trim().Split('\n');
        Assert.Equal(5, lines.Length);
        Assert.StartsWith("4\tmuzyka.part2 g7h8i9\t", lines[4]);
    }

    [Fact]
    public void MailBgGetOfAMailWithoutAttachmentFails()
    {
        Assert.Equal(Tuple.Create(1, "Brak załącznika w wiadomości" + Environment.NewLine), StartTests.Start("MailBgClient.dll", "get", "ivan", "parola1", "0", Path.GetTempFileName()));
    }

    [Theory, MemberData(nameof(Parts))]
    public void AWrongPasswordIsRefused(string part, string login, string password, string n, string subject, string text)
    {
        Assert.Equal(Tuple.Create(1, ExceptionClass.strBadUserNameOrPassword + Environment.NewLine), StartTests.Start(part, "quota", login, "zle"));
    }

    [Theory, MemberData(nameof(Parts))]
    public void QuotaCountsTheInbox(string part, string login, string password, string n, string subject, string text)
    {
        Assert.Equal(Tuple.Create(0, "Wiadomości: 2" + Environment.NewLine), StartTests.Start(part, "quota", login, password));
    }

    [Theory, MemberData(nameof(Parts))]
    public void ListShowsOnlyTheMailWithAnAttachment(string part, string login, string password, string n, string subject, string text)
    {
        string[] lines = StartTests.Start(part, "list", login, password).Item2.Trim().Split('\n');
        // Only the index, the tab and the subject are compared; the link that follows them is
        // ignored.
        Assert.Equal("0\t" + subject, Assert.Single(lines).Substring(0, subject.Length + 2));
    }

    [Theory, MemberData(nameof(Parts)), MemberData(nameof(MailBg))]
    public void GetSavesTheAttachment(string part, string login, string password, string n, string subject, string text)
    {
        string file = Path.GetTempFileName();
        Assert.Equal(0, StartTests.Start(part, "get", login, password, n, file).Item1);
        Assert.Equal(text, File.ReadAllText(file));
    }

    [Theory, MemberData(nameof(Parts)), MemberData(nameof(MailBg))]
    public void ForwardDeliversTheMailToTheRecipient(string part, string login, string password, string n, string subject, string text)
    {
        // The mail goes to two recipients, and only the kosz account is checked afterwards.
        Assert.Equal(0, StartTests.Start(part, "forward", login, password, n, "kosz@p2y.org", "nikt@p2y.org").Item1);
        // kosz's list is filtered by the forwarded subject and must contain it between tabs.
        Assert.Contains("\t" + subject + "\t", StartTests.Start("p2yorgClient.dll", "list", "kosz", "tajne4", subject).Item2);
    }

    [Theory, MemberData(nameof(Parts)), MemberData(nameof(MailBg))]
    public void SignOutEndsTheSession(string part, string login, string password, string n, string subject, string text)
    {
        // Across one quota run, sign-ins must increase while live sessions and plain-http sign-ins
        // stay at zero.
        int[] before = Sessions(login);
        Assert.Equal(0, StartTests.Start(part, "quota", login, password).Item1);
        int[] after = Sessions(login);
        Assert.True(after[0] > before[0]);
        Assert.Equal(0, after[1]);
        Assert.Equal(0, after[2]);
    }

    /// <summary>The stand-in's count of the account's sign-ins, of its live sessions and of its sign-ins sent over plain http.</summary>
    public static int[] Sessions(string login)
    {
        string sessions = new WebClient().DownloadString("http://sites/sessions");
        // Prepending "\n" lets the first line match too. A line such as "jan@host 3 0 0" yields "3
        // 0 0".
        string line = Tools.FindBetween("\n" + sessions, "\n" + login + "@", " ", "\n");
        // An account missing from the listing counts as three zeros.
        return (line == "" ? "0 0 0" : line).Split(' ').Select(int.Parse).ToArray();
    }
}
