/*
 * Runs the WrzucToClient part's list, get and upload commands through StartTests.Start. It checks
 * the printed output, the downloaded file's content and the stub server's uploads listing.
 */
using System;
using System.IO;
using System.Net;
using Xunit;

/// <summary>Jobs 7 to 9 of WrzucToClient, through the start, against stubs/sites.json.</summary>
public class LinkTests
{
    const string Link = "http://www.wrzuc.to/x7k2q9.wt";

    [Fact]
    public void ListReadsTheLinkedFileNameAndSize()
    {
        // The link stands where a login would go, and "-" fills the password slot. The expected
        // output has two rows: the link itself and the named file.
        Assert.Equal(Tuple.Create(0, "0\t\t" + Link + "\n1\tfilm.avi\t0.00\n"), StartTests.Start("WrzucToClient.dll", "list", Link, "-"));
    }

    [Fact]
    public void GetDownloadsTheLinkedFile()
    {
        string file = Path.GetTempFileName();
        // "0" picks the first listed entry, and the download is written to the temp file.
        Assert.Equal(0, StartTests.Start("WrzucToClient.dll", "get", Link, "-", "0", file).Item1);
        Assert.Equal("ruchome obrazki", File.ReadAllText(file));
    }

    [Fact]
    public void UploadStoresTheFile()
    {
        string file = Path.Combine(Path.GetTempPath(), "wyslany.txt");
        File.WriteAllText(file, "zawartość pliku");
        Assert.Equal(0, StartTests.Start("WrzucToClient.dll", "upload", file).Item1);
        // The stub lists each upload as its name, a tab and its content.
        Assert.Contains("wyslany.txt\tzawartość pliku\n", new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString("http://sites/uploads"));
    }
}
