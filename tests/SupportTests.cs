using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZalteRio;
using Xunit;

public class SupportTests
{
    static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
    }

    /// <summary>Keeps the till's window messages flowing until done (the session's events and the
    /// dashboard's work run on the till's thread).</summary>
    static void Until(Func<bool> done, int ms = 20000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(done());
    }

    static string Status(SupportBar bar) { return string.Join(" | ", All(bar).OfType<Label>().Select(l => l.Text)); }

    [Fact]
    public void ASupportSessionOpensThroughTheRelayAndEnds()
    {
        TestShop.Fresh();
        TestShop.Owner();
        using (var relay = new SupportRelay())
        {
            Store.Settings.Set("relay_host", "127.0.0.1");
            Store.Settings.Set("relay_port", relay.Port);
            Store.Settings.Set("link_plain", true);
            // Help > Remote support, and the shop agrees.
            var yes = new System.Windows.Forms.Timer { Interval = 100 };
            yes.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Visible);
                if (f != null) { yes.Stop(); All(f).OfType<Button>().First(b => b.Text == L.T("yes")).PerformClick(); }
            };
            yes.Start();
            SupportUi.Start(null);
            yes.Dispose();
            SupportBar bar = Application.OpenForms.OfType<SupportBar>().Single();
            Until(() => SupportSession.State == "waiting");

            // The supporter joins with the code the shop reads out; the bar says who is helping.
            using (var helper = new SupportRelay.Supporter(relay.Port, SupportSession.Display, "Sami"))
            {
                Assert.Null(helper.Refused);
                Until(() => Status(bar).Contains(L.T("sup_claimed", "Sami")));

                // The dashboard page, then a setting changed with the page's token.
                string page = "", said = "";
                int status = 0;
                var get = Task.Run(() => status = helper.Request("GET", "/", null, "", out page));
                Until(() => get.IsCompleted);
                Assert.Equal(200, status);
                string csrf = Regex.Match(page, "var CSRF='([0-9a-f]+)'").Groups[1].Value;
                var post = Task.Run(() => status = helper.Request("POST", "/api/settings",
                    new Dictionary<string, string> { { "x-csrf", csrf }, { "content-type", "application/json" } },
                    "{\"key\":\"shop_name\",\"value\":\"Nile Market\"}", out said));
                Until(() => post.IsCompleted);
                Assert.Equal(200, status);
                Assert.Equal("Nile Market", Store.Settings.Get("shop_name", ""));
                Until(() => Status(bar).Contains("Nile Market"));

                // The shop ends it: the supporter hears the end, and the bar shows it and closes.
                All(bar).OfType<Button>().First(b => b.Text == L.T("sup_end")).PerformClick();
                Assert.Equal("ended", SupportSession.State);
                Assert.Contains(L.T("sup_ended"), Status(bar));
                Assert.True(helper.WaitEnd());
                Until(() => bar.IsDisposed || !bar.Visible);
            }
        }
    }
}
