using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ZalteRio;
using Xunit;

/// <summary>
/// The licence, trial and activation checks, as the program calls them (License.Current at start and
/// before each sale). Every test keeps the trial out of this machine's registry (License.NoRegistry)
/// and gives the program's clock back, so the machine's own trial is never moved.
/// </summary>
public class LicenceTests : IDisposable
{
    static readonly DateTime Day0 = DateTime.Now;
    readonly ShiftedClock _clock = new ShiftedClock();

    public LicenceTests()
    {
        // A fresh start keeps the trial out of this machine's registry (TestShop sets License.NoRegistry).
        // The trial starts by this test's clock: under License's state lock, so that a licence read of an
        // earlier test's thread (a main window's background work) cannot start it by the machine's clock.
        lock (StateGate) TestShop.Fresh(_clock);
        License.ForgetTier();
    }

    public void Dispose()
    {
        Host.Clock = null;
        License.ForgetTier();
        // The moved trial goes with its data folder, under License's own state lock, so a licence
        // read still under way on another thread (a timer of the main window) finishes first and
        // nothing later finds the moved dates.
        lock (StateGate) TestShop.Fresh();
    }

    static readonly object StateGate = typeof(License).GetField("StateGate", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    sealed class ShiftedClock : IClock
    {
        public TimeSpan By;
        public DateTime Now { get { return Day0 + By; } }
        public DateTime Today { get { return Now.Date; } }
        public DateTimeOffset NowOffset { get { return new DateTimeOffset(Now); } }
    }

    /// <summary>MainForm's gate before a sale, park or hold: closes the licence screen it may open.</summary>
    static bool SaleGate(out Form shown)
    {
        TestShop.Owner();
        Form seen = null;
        var t = new Timer { Interval = 300 };
        t.Tick += delegate
        {
            foreach (Form f in new System.Collections.ArrayList(Application.OpenForms))
                if (f is ActivationForm) { seen = f; f.Close(); }
        };
        using (var main = TestUi.Track(new MainForm()))
        {
            t.Start();
            var check = typeof(MainForm).GetMethod("CheckLicense", BindingFlags.Instance | BindingFlags.NonPublic);
            bool ok = (bool)check.Invoke(main, new object[] { false });
            t.Stop();
            shown = seen;
            return ok;
        }
    }

    [Fact]
    public void FreshDataFolderIsAFourteenDayTrialThatSells()
    {
        LicenseStatus st = License.Current();
        Assert.Equal(LicenseMode.Trial, st.Mode);
        Assert.Equal(14, st.DaysLeft);
        Assert.Equal(st.FirstRun.AddDays(14), st.TrialEnd);
        Assert.False(License.Blocked());
        Assert.True(License.Allows("link"));          // the trial has every package's features
        Assert.True(File.Exists(Path.Combine(Store.DataDir, "license.dat")));
        Form shown;
        Assert.True(SaleGate(out shown));
        Assert.Null(shown);
    }

    [Fact]
    public void TrialStartedFifteenDaysAgoIsExpiredAndTheSaleGateRefuses()
    {
        _clock.By = TimeSpan.FromDays(-15);
        License.Current();                            // the trial's start is stored 15 days back
        _clock.By = TimeSpan.Zero;
        LicenseStatus st = License.Current();
        Assert.Equal(LicenseMode.Expired, st.Mode);
        Assert.Equal(LicenseMode.RevertedTrial, st.Mode);   // the name Program's start gate reads
        Assert.Equal(0, st.DaysLeft);
        Form shown;
        Assert.False(SaleGate(out shown));
        Assert.NotNull(shown);                        // the activation screen opened as the gate
    }

    [Fact]
    public void TurningTheClockBackGivesNoDaysBack()
    {
        Assert.Equal(14, License.Current().DaysLeft);
        _clock.By = TimeSpan.FromDays(5);
        Assert.Equal(9, License.Current().DaysLeft);
        _clock.By = TimeSpan.Zero;                    // the clock set back to the first day
        LicenseStatus st = License.Current();
        Assert.Equal(9, st.DaysLeft);
        Assert.Equal(Day0.AddDays(5), st.SeenAt);
        TestShop.Restart();                           // and a new start reads the same from the data folder
        Assert.Equal(9, License.Current().DaysLeft);
    }

    [Fact]
    public void KeyCardAndExtensionCodeAreRefused()
    {
        using (var server = new LicenceServer())
        {
            Store.Settings.Set("brand_api_url", server.BaseUrl);

            Assert.False(License.Activate("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY"));
            Assert.False(License.ValidateKey(License.KeyFor(License.RequestCode())));
            Assert.False(MasterKey.MatchesTyped("open sesame master"));

            CardOutcome card = LicenceCardClient.Redeem("ABCD-EFGH-JKLM-NPQR-STUV");
            Assert.False(card.Ok);
            Assert.Equal("This licence card is not known.", card.Message);
            Assert.Equal(L.T("lic_card_short"), LicenceCardClient.Redeem("ABCD-EFGH").Message);

            ExtensionOutcome ext = TrialExtensionClient.Submit("1234-5678-9012");
            Assert.False(ext.Ok);
            Assert.Equal("This extension code is not known.", ext.Message);
            Assert.Equal(L.T("lic_ext_bad_format"), TrialExtensionClient.Submit("12-34").Message);
            // A pasted token that no vendor signature backs is refused too.
            ExtensionOutcome token = TrialExtensionClient.Submit("XT1.eyJkYXlzIjozMH0abcd.c2lnbmF0dXJlAAAA");
            Assert.Equal(L.T("lic_ext_token_bad"), token.Message);

            Assert.Equal(2, server.Seen.Count);        // the card and the code went to the server
            Assert.Contains(License.RequestCode(), server.Seen[0].Value);
            LicenseStatus st = License.Current();
            Assert.Equal(LicenseMode.Trial, st.Mode);
            Assert.False(st.Extended);
            Assert.Equal("", License.ActivatedKey());
        }
    }
}
