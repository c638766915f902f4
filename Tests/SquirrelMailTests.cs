using System;
using System.IO;
using System.Net;
using ralrovan;
using Xunit;

/// <summary>Jobs 1 to 6 of the three SquirrelMail parts, through the start, against stubs/sites.json.</summary>
public class SquirrelMailTests
{
    public static TheoryData<string, string, string, string, string> Parts = new TheoryData<string, string, string, string, string>
    {
        { "s2p2yClient.dll", "jan", "tajne1", "film.part1 a1b2c3", "pierwsza część filmu" },
        { "p2yorgClient.dll", "ewa", "tajne2", "film.part2 a1b2c3", "druga część filmu" },
        { "braraRix.dll", "ola", "tajne3", "zdjecia.zip d4e5f6", "zdjęcia z wakacji" },
    };

    [Theory, MemberData(nameof(Parts))]
    public void AWrongPasswordIsRefused(string part, string login, string password, string subject, string text)
    {
        Assert.Equal(Tuple.Create(1, ExceptionClass.strBadUserNameOrPassword + Environment.NewLine), StartTests.Start(part, "quota", login, "zle"));
    }

    [Theory, MemberData(nameof(Parts))]
    public void QuotaCountsTheInbox(string part, string login, string password, string subject, string text)
    {
        Assert.Equal(Tuple.Create(0, "Wiadomości: 2" + Environment.NewLine), StartTests.Start(part, "quota", login, password));
    }

    [Theory, MemberData(nameof(Parts))]
    public void ListShowsOnlyTheMailWithAnAttachment(string part, string login, string password, string subject, string text)
    {
        string[] lines = StartTests.Start(part, "list", login, password).Item2.Trim().Split('\n');
        Assert.Equal("0\t" + subject, Assert.Single(lines).Substring(0, subject.Length + 2));
    }

    [Theory, MemberData(nameof(Parts))]
    public void GetSavesTheAttachment(string part, string login, string password, string subject, string text)
    {
        string file = Path.GetTempFileName();
        Assert.Equal(0, StartTests.Start(part, "get", login, password, "0", file).Item1);
        Assert.Equal(text, File.ReadAllText(file));
    }

    [Theory, MemberData(nameof(Parts))]
    public void ForwardDeliversTheMailToTheRecipient(string part, string login, string password, string subject, string text)
    {
        Assert.Equal(0, StartTests.Start(part, "forward", login, password, "0", "kosz@p2y.org", "nikt@p2y.org").Item1);
        Assert.Contains("\t" + subject + "\t", StartTests.Start("p2yorgClient.dll", "list", "kosz", "tajne4", subject).Item2);
    }

    [Theory, MemberData(nameof(Parts))]
    public void SignOutEndsTheSession(string part, string login, string password, string subject, string text)
    {
        string before = Sessions(login);
        Assert.Equal(0, StartTests.Start(part, "quota", login, password).Item1);
        string[] after = Sessions(login).Split(' ');
        Assert.Equal(before == "" ? "1" : (int.Parse(before.Split(' ')[0]) + 1).ToString(), after[0]);
        Assert.Equal("0", after[1]);
    }

    /// <summary>The stand-in's "sign-ins live-sessions" for the account, "" before its first sign-in.</summary>
    public static string Sessions(string login)
    {
        string sessions = new WebClient().DownloadString("http://sites/sessions");
        return Tools.FindBetween("\n" + sessions, "\n" + login + "@", " ", "\n");
    }
}
