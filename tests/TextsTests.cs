/*
 * Checks the text table behind L against the code that uses it. The first test walks up from the
 * test binaries to the source folder and collects every key passed as a literal to L.T or CT.T,
 * and also checks the labels built for desk rights. The second checks empty keys, unknown keys and
 * argument filling.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ZalteRio;
using Xunit;

public class TextsTests
{
    [Fact]
    public void EveryLiteralKeyHasAnEnglishText()
    {
        TestShop.Fresh();
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "002_ZalteRio"))) dir = dir.Parent;
        string src = Path.Combine(dir.FullName, "002_ZalteRio", "src");
        // Captures the quoted key only when a comma or closing parenthesis follows, so calls whose
        // key is built from other values are not checked, while L.T("no_last") yields no_last.
        var call = new Regex(@"\b(?:L|CT)\.T\(\s*""([A-Za-z0-9_.\-]+)""\s*[,)]");
        var missing = Directory.GetFiles(src, "*.cs")
            .SelectMany(f => call.Matches(File.ReadAllText(f)).Cast<Match>().Select(m => m.Groups[1].Value + " (" + Path.GetFileName(f) + ")"))
            .Where(k => !L.Has(k.Substring(0, k.IndexOf(' '))))
            .Distinct().ToList();
        Assert.True(missing.Count == 0, "No text for: " + string.Join(", ", missing.Take(40)));
        // The rights the users panel lists are labelled through keys it builds.
        Assert.Empty(Perms.DesktopRights.Concat(HrDesk.DeskRights).Where(r => !L.Has(HrDesk.RightLabel(r))));
    }

    [Fact]
    public void TextsTakeTheirArgumentsAndShowUnknownKeys()
    {
        TestShop.Fresh();
        Assert.Equal("", L.T(""));
        Assert.Equal("no_such_key_here", L.T("no_such_key_here"));
        Assert.Equal(L.T("powered_by").Replace("{0}", "Shop"), L.T("powered_by", "Shop"));
        Assert.Contains("Shop", L.T("powered_by", "Shop"));
    }
}
