/*
 * Drives the screens shown at program start, end to end. Each test resets the data folder with
 * TestShop.Fresh, opens a modal screen through its static entry (Run, SignIn, CheckNow, Offer) and
 * hands a ScreenDriver a callback that fills in and presses the controls of the form on top. The
 * callback returns false for forms it does not handle. Results are checked on the returned objects
 * and, after TestShop.Restart, on what the store reads back from disk. The update tests serve
 * files from a temp folder through UpdateFeed and point the brand_update_url setting at that feed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

/// <summary>
/// The screens the program shows from its start (Program.Main): the mode pick, the first run, the
/// store type, the login; the users panel, the shortcut sheet and the update check. The modal
/// screens are driven by a timer that acts on the window on top, as a person would.
/// </summary>
public class StartTests
{
    /// <summary>
    /// Returns the first button, in All's order, whose text starts with the prefix, compared
    /// ordinally. A prefix such as L.T("active") + " / " therefore finds a button whose caption
    /// goes on after the slash. It throws instead of returning null, so a missing button fails the
    /// test at the lookup and not later.
    /// </summary>
    static Button Btn(Control root, string text)
    {
        foreach (Button b in All<Button>(root)) if (b.Text.StartsWith(text, StringComparison.Ordinal)) return b;
        throw new InvalidOperationException("no button " + text);
    }

    /// <summary>
    /// Raises the Click event through the protected Control.OnClick by reflection. This works on
    /// controls with no public PerformClick, such as the Label the store-type screen is picked by.
    /// </summary>
    static void Click(Control c)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
    }

    [Fact]
    public void FreshInstallPicksLocalTakesTheOwnerAndAppliesTheStoreType()
    {
        // Fresh leaves no users and an empty mode, which is the state that leads to the mode pick
        // and the first-run form.
        TestShop.Fresh();
        Assert.False(Store.HasUsers());
        Assert.Equal("", Store.Settings.Get("mode", ""));

        string mode;
        // Presses the local button only when ModePickForm is on top, and reports whether it acted.
        using (new ScreenDriver(f => { if (f is ModePickForm) All<Button>(f).First(b => b.Name == "mode_pick_local").PerformClick(); return f is ModePickForm; }))
            mode = ModePickForm.Run(null);
        Assert.Equal("local", mode);

        // tries counts submits. Try 0 leaves every box empty and is refused with name_needed. Try
        // 1 fills the name but the two passwords differ, so it is refused with passwords_differ.
        // Try 2 corrects the confirmation and is accepted.
        int tries = 0;
        User owner;
        using (var d = new ScreenDriver(f =>
        {
            if (!(f is FirstRunForm)) return false;
            var boxes = All<TextBox>(f);
            if (tries == 1) { boxes[0].Text = "  Mona  "; boxes[1].Text = "secret12"; boxes[2].Text = "secret13"; }
            if (tries == 2) boxes[2].Text = "secret12";
            tries++;
            f.AcceptButton.PerformClick();
            return true;
        }))
        {
            owner = FirstRunForm.Run(null);
            // Exactly these two refusals, in this order, show that the form stays open after each
            // one and only the third submit closes it.
            Assert.Equal(new[] { L.T("name_needed"), L.T("passwords_differ") }, d.Said);
        }
        // The name was typed as "  Mona  ", so the spaces around it are trimmed before the user is
        // stored.
        Assert.Equal("Mona", owner.Name);
        Assert.True(owner.IsAdmin);
        // Run signs the new owner in as well as creating the account.
        Assert.Same(owner, Session.Current);
        Assert.True(Store.VerifyPassword(owner, "secret12"));

        StoreType cafe = StoreTypes.Find("cafe");
        using (var d = new ScreenDriver(f =>
        {
            if (!(f is StoreTypePickForm)) return false;
            // The store type is picked by clicking the label that shows its name, and only the
            // first matching label is clicked.
            foreach (Label l in All<Label>(f)) if (l.Text == cafe.Name) { Click(l); break; }
            return true;
        }))
        {
            // Run hands back the very StoreType instance that StoreTypes.Find returned. Single
            // requires that exactly one message was shown along the way.
            Assert.Same(cafe, StoreTypePickForm.Run(null, true));
            Assert.Single(d.Said);
        }
        TestShop.Restart();                               // what the next start reads
        Assert.Equal("cafe", Store.Settings.Get("store_type", ""));
        // The cafe type turns tables and the kitchen on.
        Assert.True(Store.Settings.GetBool("feat_tables", false));
        Assert.True(Store.KitchenEnabled);
        // The default passed here is true, so false proves the cafe type stored scale barcodes as
        // off rather than leaving the setting unset.
        Assert.False(Store.Settings.GetBool("feat_scale_barcodes", true));
        Assert.True(Store.HasUsers());
    }

    [Fact]
    public void LoginSignsInByPasswordOrCardAndRefusesAWrongPassword()
    {
        TestShop.Fresh();
        Store.CreateUser("Owner", "admin", "secret12");
        // The card is set on the object, and SaveUsers is called before Restart, so the sign-in
        // below finds it on disk.
        User sara = Store.CreateUser("Sara", "cashier", "pw1234");
        sara.Card = "SA778812";
        Store.SaveUsers();
        TestShop.Restart();

        // The first pass types a wrong password and the second types the right one, so exactly one
        // wrong_password message is expected.
        int tries = 0;
        User signed;
        using (var d = new ScreenDriver(f =>
        {
            if (!(f is LoginForm)) return false;
            All<ComboBox>(f)[0].SelectedItem = "Sara";
            All<TextBox>(f)[0].Text = tries++ == 0 ? "pw12345" : "pw1234";
            f.AcceptButton.PerformClick();
            return true;
        }))
        {
            signed = LoginForm.SignIn(null);
            Assert.Equal(new[] { L.T("wrong_password") }, d.Said);
        }
        Assert.Equal("Sara", signed.Name);
        Assert.False(signed.IsAdmin);

        bool swiped = false;
        using (new ScreenDriver(f =>
        {
            if (!(f is LoginForm)) return false;
            if (!swiped)
            {
                // A card reader types the track as fast keys and ends it with Enter.
                swiped = true;
                // OnKeyPress and ProcessCmdKey are non-public, so they are reached by reflection.
                // Each character goes in as its own key press, and Keys.Return ends the input.
                MethodInfo press = typeof(LoginForm).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic);
                // The track is typed in lower case with the characters around it, yet it signs in
                // the user whose card was saved as "SA778812".
                foreach (char c in ";sa778812?") press.Invoke(f, new object[] { new KeyPressEventArgs(c) });
                typeof(LoginForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(f, new object[] { new Message(), Keys.Return });
            }
            // The swipe is sent once only. Later calls for the same form just return true.
            return true;
        }))
            signed = LoginForm.SignIn(null);
        Assert.Equal("Sara", signed.Name);

        sara = Store.FindUserByCard("SA778812");
        // The user is looked up again by card because Restart left the earlier sara object behind.
        sara.Active = false;                              // a deactivated account is not offered
        Store.SaveUsers();
        var offered = new List<object>();
        using (new ScreenDriver(f =>
        {
            if (!(f is LoginForm)) return false;
            offered.AddRange(All<ComboBox>(f)[0].Items.Cast<object>());
            // Cancel ends the loop, so SignIn returns null without anyone signed in.
            f.CancelButton.PerformClick();
            return true;
        }))
            Assert.Null(LoginForm.SignIn(null));
        // Only the owner is listed, because Sara's account was switched off.
        Assert.Equal(new object[] { "Owner" }, offered);
    }

    [Fact]
    public void UsersPanelAddsEditsDeactivatesAndSetsRights()
    {
        TestShop.Fresh();
        TestShop.Owner();
        // The host form is shown so that the panel and its list are created and live while the
        // buttons are pressed.
        using (var host = new Form { Width = 1200, Height = 800 })
        {
            var panel = new UsersPanel();
            host.Controls.Add(panel);
            host.Show();
            ListView list = All<ListView>(panel)[0];

            using (new ScreenDriver(f =>
            {
                if (!(f is UserEditForm)) return false;
                var boxes = All<TextBox>(f);
                boxes[0].Text = "Sara";
                // The same password goes in both boxes, and of the checkboxes only the reports
                // right is ticked.
                boxes[1].Text = boxes[2].Text = "pw1234";
                foreach (CheckBox cb in All<CheckBox>(f)) if (cb.Text == L.T("perm_reports")) cb.Checked = true;
                Btn(f, L.T("save")).PerformClick();
                return true;
            }))
                Btn(panel, L.T("add_user")).PerformClick();
            Assert.Equal(2, list.Items.Count);
            // The role column shows the role followed by "  +1", which counts the one right given
            // beyond the cashier defaults.
            Assert.Equal(L.T("role_cashier") + "  +1", list.Items[1].SubItems[1].Text);
            // Store.Users keeps the order of creation: the owner is first and Sara is second.
            User added = Store.Users[1];
            Assert.True(Perms.Can(added, "reports"));
            Assert.True(Perms.Can(added, "sell"));            // a new cashier's defaults stay
            Assert.False(Perms.Can(added, "products"));

            // Selecting Sara's row makes reset_password open her edit form.
            list.Items[1].Selected = true;
            using (new ScreenDriver(f =>
            {
                if (!(f is UserEditForm)) return false;
                All<TextBox>(f)[0].Text = "Sara K";          // the password boxes left blank keep it
                Btn(f, L.T("save")).PerformClick();
                return true;
            }))
                Btn(panel, L.T("reset_password")).PerformClick();
            // The active toggle acts on the selected row, here Sara, and shows no dialog.
            Btn(panel, L.T("active") + " / ").PerformClick();

            list.Items[0].Selected = true;                   // the only admin cannot be switched off
            // A driver that handles no form still records the message box, and here that message
            // box is the only screen.
            using (var d = new ScreenDriver(f => false))
            {
                Btn(panel, L.T("active") + " / ").PerformClick();
                Assert.Equal(new[] { L.T("cant_delete_last_admin") }, d.Said);
            }
        }
        // After the restart, every change above is read back from disk.
        TestShop.Restart();
        User sara = Store.Users[1];
        Assert.Equal("Sara K", sara.Name);
        Assert.False(sara.Active);
        Assert.True(Store.Users[0].Active);
        // The password left blank at the edit kept the one set when the user was added.
        Assert.True(Passwords.Verify(sara, "pw1234"));
        Assert.False(Perms.Can(sara, "sell"));               // a switched-off account holds no right
        // Switching the account back on in memory shows that the reports right was kept the whole
        // time and only held back while she was inactive.
        sara.Active = true;
        Assert.True(Perms.Can(sara, "reports"));
        sara.Active = false;
        Assert.DoesNotContain(sara, Store.ActiveUsers());
    }

    [Fact]
    public void ShortcutSheetListsTheMainWindowKeys()
    {
        TestShop.Fresh();
        TestShop.Owner();
        // Track is given the window, and the sheet is built directly by HelpForm without going
        // through a key press.
        using (var main = Track(new MainForm()))
        using (Form sheet = main.HelpForm())
        {
            var texts = All<Label>(sheet).Select(l => l.Text).ToList();
            // F10 and the settings label appear together for an owner.
            Assert.Contains("F10", texts);                   // the owner's settings key
            Assert.Contains(L.T("settings"), texts);
            Assert.Contains("F1", texts);
        }
        // A second Fresh starts over, and the cashier is put into Session.Current directly rather
        // than through the login.
        TestShop.Fresh();
        User cashier = Store.CreateUser("Sara", "cashier", "pw1234");
        Session.Current = cashier;
        using (var main = Track(new MainForm()))
        using (Form sheet = main.HelpForm())
            Assert.DoesNotContain("F10", All<Label>(sheet).Select(l => l.Text));
    }

    [Fact]
    public void UpdateCheckOffersANewerVersionAndInstallsThePendingOneAtStart()
    {
        TestShop.Fresh();
        TestShop.Owner();
        // The temp folder serves as the update source. Its files are named by version, and a .txt
        // with the same name holds the notes.
        string folder = TempDir(), ran = Path.Combine(folder, "ran.txt");
        // The "setup" records the arguments it was started with.
        File.WriteAllText(Path.Combine(folder, "99.7.1.exe"), "#!/bin/sh\necho \"$@\" > '" + ran + "'\n");
        File.WriteAllText(Path.Combine(folder, "99.7.1.txt"), "Faster receipts");
        // An older setup lies next to the newer one, yet Fetch reports 99.7.1.
        File.WriteAllText(Path.Combine(folder, "1.0.exe"), "old");
        using (var feed = new UpdateFeed(folder))
        {
            // FeedUrl is stored in the brand_update_url setting, and Fetch reads it from there.
            Store.Settings.Set("brand_update_url", feed.FeedUrl);
            UpdateCheck.Info info = UpdateCheck.Fetch();
            Assert.Equal("99.7.1", info.Version);
            Assert.True(info.Newer);
            // The download address is built from the feed's BaseUrl and the file name under
            // /files.
            Assert.Equal(feed.BaseUrl + "/files/99.7.1.exe", info.Url);
            Assert.Equal("Faster receipts", info.Notes);

            string offered = null;
            using (var owner = new Form())
            using (new ScreenDriver(f =>
            {
                if (!(f is UpdateOfferForm)) return false;
                offered = All<Label>(f)[0].Text;
                // update_later closes the offer without downloading anything.
                Btn(f, L.T("update_later")).PerformClick();
                return true;
            }))
                UpdateCheck.CheckNow(owner);
            // The offer text is built from the new version, the running WebServer.Version and the
            // notes.
            Assert.Equal(L.T("update_offer", "99.7.1", WebServer.Version, "Faster receipts"), offered);

            // Auto mode: downloaded in the background, verified, and left for the next start.
            string setup = UpdateCheck.SetupPath("99.7.1");
            if (File.Exists(setup)) File.Delete(setup);
            Store.Settings.Set("update_auto", "auto");
            using (var owner = new Form())
            {
                owner.Show();
                UpdateCheck.CheckAsync(owner);                 // as the main window does when it is shown
                // Waits at most 100 × 100 ms, or 10 s, for the pending marker. DoEvents pumps the
                // form's messages so that work handed back to the UI thread can run while the test
                // waits.
                for (int i = 0; i < 100 && !File.Exists(UpdateCheck.PendingMarker); i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);
                }
            }
            // The day of the check is stored in the update_last setting in Fmt.Date form.
            Assert.Equal(Fmt.Date(DateTime.Today), Store.Settings.Get("update_last", ""));
            Assert.Equal(1, feed.Downloads);
            // The downloaded file matches the Sha256 the feed announced.
            Assert.True(UpdateCheck.Verify(setup, info.Sha256));
        }
        // (A downloaded file is not executable here as it is on Windows; the test marks it so.)
        System.Diagnostics.Process.Start("chmod", "+x " + UpdateCheck.SetupPath("99.7.1")).WaitForExit();
        // The marker from the background download is consumed and the setup is started. Passing
        // false to InstallPending gives a true return here.
        Assert.True(UpdateCheck.InstallPending(false));
        Assert.False(File.Exists(UpdateCheck.PendingMarker));
        // The setup runs on its own, so the test waits up to 50 × 100 ms, or 5 s, for the file it
        // writes.
        for (int i = 0; i < 50 && !File.Exists(ran); i++) System.Threading.Thread.Sleep(100);
        // The setup was started with exactly UpdateCheck.SilentArgs.
        Assert.Equal(UpdateCheck.SilentArgs, File.ReadAllText(ran).Trim());
        Assert.False(UpdateCheck.InstallPending(false));  // the marker is used once
        File.Delete(UpdateCheck.SetupPath("99.7.1"));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void TheNewVersionNoticeShowsOnTheMainWindowByItselfButNotOverADialog()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("users_nudge_shown", true);
        string folder = TempDir();
        File.WriteAllText(Path.Combine(folder, "99.1.0.exe"), "setup");
        using (var feed = new UpdateFeed(folder))
        {
            Store.Settings.Set("brand_update_url", feed.FeedUrl);
            typeof(UpdateWatch).GetMethod("Reset", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            // Till comes from TestUi, and the window it returns is the one the later ticks act on.
            using (MainForm main = Till())
            {
                Until(() => UpdateWatch.Latest != null);   // the check the window starts when shown
                // The window's 30-second timer, ticking once a dialog covers it and once it does not.
                Action tick = () => typeof(MainForm).GetMethod("UpdateTick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(main, null);
                Func<bool> notice = () => Application.OpenForms.OfType<UpdateToast>().Any(t => t.Visible);
                bool overDialog = true;
                // Answer shows a bare modal form over the window. While it is up, the callback
                // ticks, records whether a toast is visible and closes the dialog.
                Answer(() => new Form().ShowDialog(main), f => { tick(); overDialog = notice(); f.Close(); });
                Assert.False(overDialog);
                // With nothing covering the window, the same tick makes the toast visible.
                tick();
                Assert.True(notice());
            }
        }
    }

    [Fact]
    public void UpdateCheckRefusesAnUnsafeDownloadAndAnUnverifiedPendingSetup()
    {
        // Sixty-four 'a' characters have the shape of a hex SHA-256 digest.
        string sha = new string('a', 64);
        // https passes, and so does plain http to 127.0.0.1. Plain http to any other host fails,
        // as does a digest one character short or one made of non-hex letters.
        Assert.True(UpdateCheck.SafeDownload("https://updates.example/setup.exe", sha));
        Assert.True(UpdateCheck.SafeDownload("http://127.0.0.1:8000/setup.exe", sha));
        Assert.False(UpdateCheck.SafeDownload("http://updates.example/setup.exe", sha));
        Assert.False(UpdateCheck.SafeDownload("https://updates.example/setup.exe", sha.Substring(1)));
        Assert.False(UpdateCheck.SafeDownload("https://updates.example/setup.exe", new string('g', 64)));
        // Version parts are compared as numbers, so 10 beats 9, and a trailing .0 does not make
        // 6.9.0 newer than 6.9.
        Assert.True(UpdateCheck.Newer("6.10", "6.9"));
        Assert.False(UpdateCheck.Newer("6.9.0", "6.9"));

        TestShop.Fresh();
        TestShop.Owner();
        string folder = TempDir();
        File.WriteAllText(Path.Combine(folder, "99.8.exe"), "setup");
        using (var feed = new UpdateFeed(folder) )
        {
            feed.PublicBase = "http://updates.example";       // a plain-http download elsewhere
            Store.Settings.Set("brand_update_url", feed.FeedUrl);
            // The feed still reports a newer version even though the file sits behind plain http.
            UpdateCheck.Info info = UpdateCheck.Fetch();
            Assert.True(info.Newer);
            Assert.Equal("", info.Url);                        // only a notice, nothing to download
            using (var owner = new Form())
            using (var d = new ScreenDriver(f => false))
            {
                UpdateCheck.Offer(owner, info);
                // With no URL to fetch, Offer shows only the notice without a download link. The
                // notes are empty because no .txt file was written.
                Assert.Equal(new[] { L.T("update_available_nourl", "99.8", WebServer.Version, "") }, d.Said);
            }
            Assert.Equal(0, feed.Downloads);
        }
        // A pending setup whose file does not match its checksum is deleted, never run.
        string setup = Path.Combine(folder, "tampered.exe");
        File.WriteAllText(setup, "changed");
        // The marker line holds the version, the path and the digest separated by tabs, ending in
        // CRLF. The file does not match the 'a' digest.
        File.WriteAllText(UpdateCheck.PendingMarker, "99.8\t" + setup + "\t" + sha + "\r\n");
        // InstallPending returns false and removes both the setup and the marker.
        Assert.False(UpdateCheck.InstallPending(false));
        Assert.False(File.Exists(setup));
        Assert.False(File.Exists(UpdateCheck.PendingMarker));
        Directory.Delete(folder, true);
    }
}
