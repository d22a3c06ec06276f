/*
 * Checks the shared building blocks. Money's half-away-from-zero rounding and its conversions to
 * whole-number units are tested first. Then come a SettingsStore round trip through its text file,
 * and DurableFiles' replacing writes, recovery of interrupted writes, and appends after a torn
 * last line. The file tests each work in a fresh directory from TestUi.TempDir.
 */
using System;
using System.IO;
using ZalteRio;
using Xunit;
using static TestUi;

public class FoundationTests
{
    [Fact]
    public void MoneyRoundsHalvesAwayFromZeroInMinorUnits()
    {
        // Half a minor unit rounds away from zero both ways: 0.005 becomes 0.01 and -0.005 becomes
        // -0.01.
        Assert.Equal(0.01m, Money.Round(0.005m));
        Assert.Equal(-0.01m, Money.Round(-0.005m));
        // 12.499 + 0.001 is exactly 12.500, which gives 1250 minor units. FromMinor turns 1250
        // back into 12.5.
        Assert.Equal(1250L, Money.ToMinor(12.499m + 0.001m));
        Assert.Equal(12.5m, Money.FromMinor(1250));
        // 1.5 becomes 1500 thousandths, and 14 percent becomes 1400 hundredths of a percent.
        Assert.Equal(1500L, Money.ToThousandths(1.5m));
        Assert.Equal(1400L, Money.ToPctHundredths(14m));
    }

    [Fact]
    public void SettingsFileIsWrittenAndReadBack()
    {
        string path = Path.Combine(TempDir(), "settings.txt");
        var s = new SettingsStore(path);
        // A value containing " = " and one containing a newline must both come back unchanged
        // after Save and a fresh load.
        s.Set("shop_name", "Corner = shop");
        s.Set("footer", "line one\nline two");
        s.Set("ask_amount", true);
        s.Set("web_port", 8090);
        // A key containing '=' does not come back, so reading it later yields the caller's
        // default, as a missing key does.
        s.Set("bad=key", "x");
        s.Save();
        var again = new SettingsStore(path);
        Assert.Equal("Corner = shop", again.Get("shop_name", ""));
        Assert.Equal("line one\nline two", again.Get("footer", ""));
        // The bool and the int read back as typed values through GetBool and GetInt.
        Assert.True(again.GetBool("ask_amount", false));
        Assert.Equal(8090, again.GetInt("web_port", 0));
        Assert.Equal("dflt", again.Get("bad=key", "dflt"));
        Assert.Equal(3, again.GetInt("missing", 3));
        // Removing a key and saving again drops it from the file, as a third store on the same
        // path shows.
        again.Remove("footer");
        again.Save();
        Assert.False(new SettingsStore(path).Snapshot().ContainsKey("footer"));
    }

    [Fact]
    public void DurableWriteSurvivesAnInterruptedOne()
    {
        string dir = TempDir();
        string path = Path.Combine(dir, "products.txt");
        DurableFiles.Write(path, "old");
        // A write cut while its content was still going to disk leaves a .tmp.part: the file keeps its old content.
        File.WriteAllText(path + ".tmp.part", "half");
        // A write cut after the old file went leaves only the complete .tmp: it becomes the file.
        string other = Path.Combine(dir, "customers.txt");
        File.WriteAllText(other + ".tmp", "new customers");
        // Only paths restored from a complete .tmp are returned. The .tmp.part beside products.txt
        // is discarded and the old content kept, and afterwards no .tmp file of either kind is
        // left in the directory.
        var put = DurableFiles.RecoverInterrupted(dir);
        Assert.Equal(new[] { other }, put);
        Assert.Equal("old", File.ReadAllText(path));
        Assert.Equal("new customers", File.ReadAllText(other));
        Assert.Empty(Directory.GetFiles(dir, "*.tmp*"));
        // After recovery an ordinary Write still replaces the content.
        DurableFiles.Write(path, "new");
        Assert.Equal("new", File.ReadAllText(path));
    }

    [Fact]
    public void AppendClosesATornLine()
    {
        string path = Path.Combine(TempDir(), "credit.tsv");
        // The file ends in "torn" with no CRLF after it.
        File.WriteAllText(path, "a\tb\r\ntorn");
        // Append first ends the torn line, so the new record starts a line of its own instead of
        // running into "torn".
        DurableFiles.Append(path, "c\td\r\n");
        Assert.Equal(new[] { "a\tb", "torn", "c\td" }, DurableFiles.ReadAllLinesShared(path));
    }
}
