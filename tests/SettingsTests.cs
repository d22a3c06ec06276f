/*
 * Drives the Settings window as an administrator does: open it on a chosen tab, fill rows found by
 * their labels, press the window's own Save, then check where the saved value takes effect. That
 * means the main window, the theme and language, the web server, the licence messages and a
 * restarted shop. Each test gets a fresh shop with the owner signed in. Any exception raised on
 * the UI thread is collected, and most tests end by asserting that none was raised. Tests that
 * touch shared state, such as language, cloud link or web server, put it back before they end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

/// <summary>
/// The Settings window (F10 or the settings button, for an administrator): every tab opens on a
/// fresh shop with the owner signed in, a tab's values are saved through the window's own Save,
/// and what was saved takes effect where the program reads it.
/// </summary>
public class SettingsTests : IDisposable
{
    /// <summary>
    /// Collects UI-thread exceptions that WinForms would otherwise route to its own handler, so a
    /// fault inside an event handler fails the test.
    /// </summary>
    readonly List<Exception> _faults = new List<Exception>();
    readonly ThreadExceptionEventHandler _onFault;

    public SettingsTests()
    {
        // The handler is kept in a field so Dispose can remove the same delegate again.
        _onFault = (s, e) => _faults.Add(e.Exception);
        Application.ThreadException += _onFault;
        TestShop.Fresh();
        TestShop.Owner();
    }

    /// <summary>
    /// Unhooks the handler, so faults from one test instance do not land in another's list.
    /// </summary>
    public void Dispose() { Application.ThreadException -= _onFault; }

    /// <summary>The control a settings row shows beside its label (a label text may appear twice:
    /// the row whose cell holds a control).</summary>
    static T Field<T>(Control form, string labelKey) where T : Control
    {
        foreach (Label label in All<Label>(form))
        {
            var grid = label.Parent as TableLayoutPanel;
            // A label counts only when its text matches and it sits directly in a
            // TableLayoutPanel.
            if (label.Text != L.T(labelKey) || grid == null) continue;
            // The control for a row sits in column 1 of the label's row. A matching label with an
            // empty cell there is skipped, and the search moves on to the next match.
            Control cell = grid.GetControlFromPosition(1, grid.GetRow(label));
            // Returns the cell itself when it has the wanted type, otherwise the first control of
            // that type inside it.
            if (cell != null) return cell as T ?? All<T>(cell).First();
        }
        throw new InvalidOperationException("no row " + labelKey);
    }

    /// <summary>The window's own Save button (the bar under the tabs).</summary>
    static Button SaveButton(Form f)
    {
        // Tabs can hold Save buttons of their own, so any button inside a TabControl is excluded,
        // and the last remaining one is taken.
        return All<Button>(f).Last(b => b.Text == L.T("save") && !(All<TabControl>(f).Any(t => t.Contains(b))));
    }

    static SettingsForm Open(int tab)
    {
        // The constructor's argument picks the tab the window opens on. Show and DoEvents let it
        // build before the test reads it.
        var f = new SettingsForm(tab);
        f.Show();
        Application.DoEvents();
        return f;
    }

    /// <summary>
    /// Assumes the first TabControl found in the window is its main tab strip.
    /// </summary>
    static TabControl Tabs(Form f) { return All<TabControl>(f)[0]; }

    [Fact]
    public void EveryTabOpensAndShowsItsPage()
    {
        // Maps each tab constant to the caption its page must show. The cloud tab takes its
        // caption from CT rather than L.
        var expected = new Dictionary<int, string>
        {
            { SettingsForm.TabGeneral, L.T("tab_general") }, { SettingsForm.TabPrinter, L.T("tab_printer") },
            { SettingsForm.TabDrawer, L.T("tab_drawer") }, { SettingsForm.TabProducts, L.T("tab_products") },
            { SettingsForm.TabUsers, L.T("tab_users") }, { SettingsForm.TabFeatures, L.T("tab_features") },
            { SettingsForm.TabWeb, L.T("tab_web") }, { SettingsForm.TabTests, L.T("tab_tests") },
            { SettingsForm.TabBackup, L.T("tab_backup") }, { SettingsForm.TabLicense, L.T("tab_license") },
            { SettingsForm.TabCloud, CT.T("tab_cloud") },
        };
        var titles = new List<string>();
        using (new ScreenDriver(f => false))
        {
            foreach (var kv in expected)
                using (SettingsForm f = Open(kv.Key))
                    Assert.Equal(kv.Value, Tabs(f).SelectedTab.Text);
            // These keys, one of them a bare -4, must open on some page other than the first; only
            // that is asserted.
            foreach (int key in new[] { SettingsForm.TabDevices, -4, SettingsForm.TabChecker })
                using (SettingsForm f = Open(key))
                    Assert.NotEqual(0, Tabs(f).SelectedIndex);
            using (SettingsForm f = Open(SettingsForm.TabGeneral))
            {
                TabControl tabs = Tabs(f);
                foreach (TabPage page in tabs.TabPages)
                {
                    tabs.SelectedTab = page;                  // each page builds and shows what it holds
                    Application.DoEvents();
                    titles.Add(page.Text);
                    Assert.NotEmpty(page.Controls);
                }
            }
        }
        // Building and switching every page must not raise any exception on the UI thread.
        Assert.Empty(_faults);
        // These pages have no constant of their own here; they are found among the captions
        // gathered while every page was visited.
        foreach (string t in new[] { "pay_tab", "tab_support", "ds_tab", "tab_scale", "tab_email", "tab_integrate" })
            Assert.Contains(L.T(t), titles);
        Assert.Contains(CT.T("tab_cloud"), titles);
    }

    [Fact]
    public void GeneralTabSavesTheShopLanguageLookAndScale()
    {
        using (new ScreenDriver(f => false))
        using (SettingsForm f = Open(SettingsForm.TabGeneral))
        {
            // The name is typed with spaces around it; after Save and a restart it reads back as
            // "Corner Shop", so the value is trimmed.
            Field<TextBox>(Tabs(f).SelectedTab, "shop_name").Text = "  Corner Shop ";
            // Each combo index is taken from the array its items come from, so the test does not
            // depend on item order.
            Field<ComboBox>(Tabs(f).SelectedTab, "language").SelectedIndex = Array.IndexOf(BrandPack.Languages, "ar");
            Field<ComboBox>(Tabs(f).SelectedTab, "look").SelectedIndex = Array.IndexOf(BrandTheme.Ids, "night");
            Field<ComboBox>(Tabs(f).SelectedTab, "scale_title").SelectedIndex = Array.IndexOf(ScreenScale.Steps, 90);
            SaveButton(f).PerformClick();
            Assert.False(f.Visible);                          // Save closes the window
        }
        // What the main window does after Settings closes (AfterSettings), and the next start.
        L.Init();
        // These calls repeat what the main window does after Settings closes, so saved language,
        // theme and scale are checked as the program applies them.
        Assert.True(Ui.LoadTheme());
        Ui.LoadScale();
        Assert.True(L.IsRtl);
        Assert.Equal("night", Ui.ThemeInForceId());
        Assert.Equal(90, Ui.ScalePercent);
        // A restart reloads from disk, which shows the values were written to the file and not
        // only held in memory.
        TestShop.Restart();
        Assert.Equal("Corner Shop", Store.Settings.Get("shop_name", ""));
        Assert.True(L.IsArabic);
        using (new ScreenDriver(f => false))
        using (SettingsForm f = Open(SettingsForm.TabGeneral))   // the saved values show again
            Assert.Equal("Corner Shop", Field<TextBox>(Tabs(f).SelectedTab, "shop_name").Text);
        Assert.Empty(_faults);
        // Language and theme are put back and saved, then the shop is restarted, so later tests
        // run in English again.
        Store.Settings.Set("language", "en");
        Store.Settings.Set("ui_theme_chosen", false);
        Store.Settings.Save();
        TestShop.Restart();
    }

    [Fact]
    public void FeatureSwitchTurnsTheTablesScreenOnAndOff()
    {
        // Each check builds a new main window, so the tables button reflects the saved feature
        // state at that moment.
        Func<bool> tablesShown = () =>
        {
            using (var main = Track(new MainForm()))
                return All<Button>(main).Any(b => b.Text.StartsWith(L.T("tables"), StringComparison.Ordinal));
        };
        Assert.False(tablesShown());
        foreach (bool on in new[] { true, false })
        {
            using (new ScreenDriver(f => false))
            using (SettingsForm f = Open(SettingsForm.TabFeatures))
            {
                All<CheckBox>(f).First(c => c.Text == L.T("feat_tables")).Checked = on;
                SaveButton(f).PerformClick();
            }
            // Each Save writes both the feature flag and what the main window shows, first on,
            // then off.
            Assert.Equal(on, Store.Feature("feat_tables"));
            Assert.Equal(on, tablesShown());
        }
        Assert.Empty(_faults);
    }

    [Fact]
    public void TestsTabButtonsRunTheirChecksAndShowTheResult()
    {
        using (new ScreenDriver(f => false))
        using (SettingsForm f = Open(SettingsForm.TabTests))
        {
            TabPage page = Tabs(f).SelectedTab;
            // The results box is the only multi-line, read-only text box with a vertical scrollbar
            // on the page.
            TextBox output = All<TextBox>(page).First(t => t.Multiline && t.ReadOnly && t.ScrollBars == ScrollBars.Vertical);
            PictureBox preview = All<PictureBox>(page)[0];
            Assert.NotNull(preview.Image);                    // the receipt preview is drawn on opening

            All<Button>(page).First(b => b.Text == L.T("test_drawer")).PerformClick();
            // With no drawer set up, the drawer check ends with the "no drawer" text.
            Assert.EndsWith(L.T("drawer_none"), output.Text);
            All<Button>(page).First(b => b.Text == L.T("test_print")).PerformClick();
            // After printing, the box no longer shows "working", and it contains today's date,
            // from the first 10 characters of the formatted timestamp.
            Assert.NotEqual(L.T("working"), output.Text);
            Assert.Contains(Fmt.DateTime(DateTime.Now).Substring(0, 10), output.Text);
        }
        Assert.Empty(_faults);
    }

    [Fact]
    public void OnlyAnAdministratorGetsIn()
    {
        User cashier = Store.CreateUser("Sara", "cashier", "pw1234");
        // A cashier is signed in, so RequireAdmin has to ask for an administrator's approval.
        Session.Current = cashier;
        int tries = 0;
        var names = new List<object>();
        using (var owner = new Form())
        using (new ScreenDriver(f =>
        {
            // Only login windows are handled; the handler returns false for any other form.
            if (!(f is LoginForm)) return false;
            names.AddRange(All<ComboBox>(f)[0].Items.Cast<object>());
            // The first prompt is cancelled. The second is answered with the password the test
            // types and accepted.
            if (tries++ == 0) f.CancelButton.PerformClick();
            else { All<TextBox>(f)[0].Text = "secret12"; f.AcceptButton.PerformClick(); }
            return true;
        }))
        {
            // The cancelled prompt refuses; the accepted one approves.
            Assert.False(Ui.RequireAdmin(owner));
            Assert.True(Ui.RequireAdmin(owner));
        }
        // Both prompts listed the owner alone, so the cashier was never offered.
        Assert.Equal(new object[] { "Owner", "Owner" }, names);   // only administrators may approve
        Assert.Same(cashier, Session.Current);                // the approval does not sign the owner in
    }

    [Fact]
    public void WebTabStartsTheTillsWebServerOnItsPort()
    {
        // A free port from StandInHttp, so the server does not clash with anything already
        // listening.
        int port = StandInHttp.FreePort();
        try
        {
            using (new ScreenDriver(f => false))
            using (SettingsForm f = Open(SettingsForm.TabWeb))
            {
                TabPage page = Tabs(f).SelectedTab;
                All<CheckBox>(page).First(c => c.Text == L.T("web_enabled")).Checked = true;
                Field<TextBox>(page, "web_port").Text = port.ToString();
                SaveButton(f).PerformClick();
            }
            Assert.True(WebServer.Running, WebServer.LastError);
            Assert.Equal(port, WebServer.Port);
            using (var web = new System.Net.WebClient())
                Assert.Equal("pong " + WebServer.Version, web.DownloadString("http://127.0.0.1:" + port + "/ping"));
        }
        finally { WebServer.Stop(); }
        Assert.Empty(_faults);
    }

    [Fact]
    public void ALockedFeatureShowsTheLicencesMessage()
    {
        // On the trial every feature is allowed (License.CurrentTier gives a trial the full package).
        Func<bool> linkLocked = () =>
        {
            // The check opens the General tab and looks for a label carrying the licence's locked
            // text for "link".
            using (new ScreenDriver(f => false))
            using (SettingsForm f = Open(SettingsForm.TabGeneral))
                return All<Label>(Tabs(f).SelectedTab).Any(l => l.Text == License.LockedText("link"));
        };
        Assert.False(linkLocked());
        // A till paired to the cloud gets what its account allows, and linking tills never is (CloudPlans).
        using (var cloud = new CloudStandIn())
        {
            cloud.AddUser("u1", "Ann", "owner", "pw1234");
            cloud.Start();
            try
            {
                Store.Settings.Set("mode", "cloud");
                Store.Settings.Set("cloud_api", cloud.Url);
                Store.Settings.Save();
                TestShop.Restart();
                CloudLink.Pair(cloud.Url, cloud.IssueCode(), "Till A");
                CloudLink.LoadBundle();
                Session.Current = Store.FindUser("u1");
                // Once paired, the account's plan decides; here "link" is not allowed and its row
                // shows the locked message.
                Assert.False(License.Allows("link"));
                Assert.True(linkLocked());
            }
            finally
            {
                CloudLink.Stop();
                // The cloud link's shared state, the session and cloud mode are reset by hand, so
                // later tests start offline with nobody signed in.
                CloudLink.Identity = null; CloudLink.Api = null; CloudLink.State = CloudLink.ConnState.Online;
                Session.Current = null; Store.CloudMode = false;
            }
        }
        Assert.Empty(_faults);
    }

    [Fact]
    public void SavesOfTheSettingsFromTwoThreadsAtOnceBothCompleteAndLeaveTheFileWhole()
    {
        Store.Settings.Set("shop_name", "Two savers");
        // The footer holds a newline, so the multi-line value has to survive the concurrent writes
        // too.
        Store.Settings.Set("footer", "line one\nline two");
        var before = Store.Settings.Snapshot();
        Exception fault = null;
        ThreadStart saves = () =>
        {
            // Each thread saves 200 times; a failure is kept in a shared variable for the
            // assertions below.
            try { for (int i = 0; i < 200; i++) Store.Settings.Save(); }
            catch (Exception e) { fault = e; }
        };
        var other = new Thread(saves);
        other.Start();
        saves();
        // The second thread must finish within two minutes, or the test fails on the Join result.
        Assert.True(other.Join(TimeSpan.FromSeconds(120)));
        Assert.Null(fault);
        TestShop.Restart();
        // After a restart reloads the file, every key taken before the saves must read back with
        // the same value.
        foreach (var kv in before) Assert.Equal(kv.Value, Store.Settings.Get(kv.Key, null));
    }
}
