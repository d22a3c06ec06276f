using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ZalteRio;
using Xunit;

/// <summary>Cloud mode (issue 21) against the cloud stand-ins (stubs/cloud): pairing, the bundle and
/// sign-in, selling online, selling offline and the replay, a start from the cached bundle, and two
/// local tills sharing their catalogue through a desktop sync group.</summary>
public class CloudTests : IDisposable
{
    readonly CloudStandIn _cloud = new CloudStandIn();

    public CloudTests()
    {
        // A new start of the program: the link begins online and unpaired.
        CloudLink.State = CloudLink.ConnState.Online;
        CloudLink.Identity = null;
        CloudLink.Api = null;
        CloudLink.Shift = null;
        CloudLink.ChangeId = 0;
        CloudOffline.FromCache = false;
        _cloud.AddProduct("p1", "Tea", "Drinks", 1250, 10000, 2000);
        _cloud.AddUser("u1", "Ann", "owner", "pw1234");
        _cloud.Start();
    }

    public void Dispose()
    {
        CloudLink.Stop();
        _cloud.Dispose();
        CloudLink.Identity = null;
        CloudLink.Api = null;
        CloudLink.State = CloudLink.ConnState.Online;
        Session.Current = null;
        Store.CloudMode = false;
    }

    /// <summary>A fresh machine whose owner picked cloud mode, with the server address set (as the
    /// mode picker and the pairing screen's server box leave it).</summary>
    void CloudMachine()
    {
        TestShop.Fresh();
        Store.Settings.Set("mode", "cloud");
        Store.Settings.Set("cloud_api", _cloud.Url);
        Store.Settings.Save();
        TestShop.Restart();
        Assert.True(Store.CloudMode);
    }

    /// <summary>Paired, bundle loaded and Ann signed in, as RunCloud leaves the till.</summary>
    User Ready()
    {
        CloudMachine();
        CloudLink.Pair(Store.Settings.Get("cloud_api", ""), _cloud.IssueCode(), "Till A");
        CloudLink.LoadBundle();
        User ann = Store.FindUser("u1");
        Assert.True(Store.VerifyPassword(ann, "pw1234"));
        Session.Current = ann;
        return ann;
    }

    static Sale TeaSale(decimal qty)
    {
        Product p = Store.FindById("p1");
        var s = new Sale { Tender = "CASH", Paid = 50m };
        s.Lines.Add(new SaleLine { ProductId = p.Id, Name = p.Name, Category = p.Category, Qty = qty, Price = p.Price });
        return s;
    }

    static void Wait(Func<bool> done)
    {
        DateTime until = DateTime.Now.AddSeconds(30);
        while (!done() && DateTime.Now < until) Thread.Sleep(100);
        Assert.True(done());
    }

    static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
    }

    [Fact]
    public void PairThisTillByCodeOnThePairingScreen_AWrongCodeIsRefused()
    {
        CloudMachine();
        Assert.False(CloudLink.Init());
        string code = _cloud.IssueCode();
        string refusal = null;
        bool stayedOpen = false;
        var answer = PairForm.StartAnswer.Quit;
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        bool done = false;
        t.Tick += (s, e) =>
        {
            // Should pairing not close the screen, the mode picker that follows is cancelled.
            Form back = Application.OpenForms.OfType<ModePickForm>().FirstOrDefault(x => x.Visible);
            if (back != null) back.DialogResult = DialogResult.Cancel;
            Form f = Application.OpenForms.OfType<PairForm>().FirstOrDefault(x => x.Visible);
            if (f == null || done) return;
            done = true;
            TextBox box = All(f).OfType<TextBox>().First();
            Button pair = All(f).OfType<Button>().First(b => b.Text == CT.T("pair_btn"));
            box.Text = "ZZZ999";
            pair.PerformClick();
            refusal = string.Join("|", All(f).OfType<Label>().Select(l => l.Text));
            stayedOpen = f.DialogResult == DialogResult.None;
            box.Text = code.ToLowerInvariant();
            pair.PerformClick();
            if (f.DialogResult == DialogResult.None) f.DialogResult = DialogResult.Abort;
        };
        t.Start();
        try { answer = PairForm.AtStart(); } finally { t.Stop(); t.Dispose(); }

        Assert.True(stayedOpen);
        Assert.Contains("not valid", refusal);
        Assert.Equal(PairForm.StartAnswer.Paired, answer);
        string device = CloudLink.Identity.Device;
        Assert.Equal(_cloud.Url, Store.Settings.Get("cloud_api", ""));
        // The pairing is on disk: the next start finds it.
        CloudLink.Identity = null;
        Assert.True(CloudLink.Init());
        Assert.Equal(device, CloudLink.Identity.Device);
        Assert.True(CloudLink.Api.Health());
    }

    [Fact]
    public void LoadTheBundleAndSignIn()
    {
        CloudMachine();
        CloudLink.Pair(_cloud.Url, _cloud.IssueCode(), "Till A");
        CloudLink.LoadBundle();
        Product tea = Store.FindById("p1");
        Assert.Equal(12.50m, tea.Price);
        Assert.Equal(10m, tea.Stock);
        Assert.Equal("Cloud Shop", Store.Settings.Get("shop_name", ""));
        User ann = Store.FindUser("u1");
        Assert.Equal("admin", ann.Role);
        Assert.False(Store.VerifyPassword(ann, "wrong"));
        Assert.True(Store.VerifyPassword(ann, "pw1234"));
        Assert.NotEqual("", CloudLink.Api.Session);
    }

    [Fact]
    public void SellOnline_TheSaleGetsItsNumberAndMovesStock()
    {
        Ready();
        Sale s = TeaSale(2);
        CloudSaleResult r = CloudLink.Sell(s, null);
        Assert.Equal(1001, s.ReceiptNo);
        Assert.Equal("Ann", s.Cashier);
        Assert.Equal("", s.Provisional);
        Assert.Equal(25m, r.Total);
        Assert.Equal(8m, Store.FindById("p1").Stock);
        Assert.Equal(8000, _cloud.StockOf("p1"));
    }

    [Fact]
    public void SellOffline_ProvisionalNumbersQueued_ReplayedOnceTheServerIsBack()
    {
        Ready();
        // The server books the sale but its answer is lost (a 504 from the gateway): the till queues it.
        _cloud.LoseNextAnswer = true;
        Sale lost = TeaSale(1);
        CloudSaleResult r1 = CloudLink.Sell(lost, null);
        _cloud.Stop();
        Assert.Equal(0, r1.No);
        Assert.False(CloudLink.Online);
        Sale offline = TeaSale(2);
        CloudLink.Sell(offline, null);
        Assert.Equal(0, offline.ReceiptNo);
        Assert.NotEqual("", lost.Provisional);
        Assert.NotEqual(lost.Provisional, offline.Provisional);
        Assert.Equal(2, CloudOffline.Pending);
        Assert.Equal(7m, Store.FindById("p1").Stock);
        Assert.Equal(2, CloudLink.Sales(DateTime.Today, DateTime.Today).Count);

        _cloud.Start();
        CloudOffline.Replay();
        Wait(() => CloudOffline.Pending == 0 && !CloudOffline.Replaying);
        // The link is back: the catch-up that follows the replay reads the changes.
        Wait(() => CloudLink.Online && _cloud.Served("/v1/changes") > 0);
        // The lost sale's key was booked once: its replay is answered with the stored number.
        Assert.Equal(2, _cloud.Booked);
        Assert.Equal(7000, _cloud.StockOf("p1"));
        CloudOffline.Resolve(lost);
        CloudOffline.Resolve(offline);
        Assert.Equal(1001, lost.ReceiptNo);
        Assert.Equal(1002, offline.ReceiptNo);
        Assert.Equal("", offline.Provisional);
        Assert.Equal(7m, Store.FindById("p1").Stock);
    }

    [Fact]
    public void StartFromTheCachedBundleWhenTheServerIsDown()
    {
        User ann = Ready();
        CloudLink.Sell(TeaSale(3), null);
        CloudLink.Stop();
        _cloud.Stop();
        Assert.True(File.Exists(Path.Combine(Store.DataDir, "bundle.bin")));

        // The next start, as RunCloud goes: the pairing is read, the bundle fails, the cache opens.
        CloudLink.Identity = null;
        CloudLink.Api = null;
        Session.Current = null;
        TestShop.Restart();
        Store.Products = new List<Product>();
        Assert.True(CloudLink.Init());
        CloudException ex = Assert.Throws<CloudException>(() => CloudLink.LoadBundle());
        Assert.True(ex.Network);
        Assert.True(CloudLink.LoadBundleFromCache());
        Assert.True(CloudOffline.FromCache);
        Assert.Equal(7m, Store.FindById("p1").Stock);
        Assert.Equal("Cloud Shop", Store.Settings.Get("shop_name", ""));
        // Signing in checks the cached accounts.
        User cached = Store.FindUser(ann.Id);
        Assert.False(Store.VerifyPassword(cached, "wrong"));
        Assert.True(Store.VerifyPassword(cached, "pw1234"));
    }

    /// <summary>A fresh local till with its owner, these products and the sync server's address.</summary>
    static void LocalTill(SyncGroupStandIn sync, params Product[] products)
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("sync_api", sync.Url);
        Store.Settings.Save();
        Store.Products.AddRange(products);
        Store.SaveProducts();
    }

    /// <summary>This till's sync member, built as SyncService.Client builds it.</summary>
    static SyncClient Member()
    {
        return new SyncClient(new HttpCloudTransport(), new DesktopSyncStore(), new DesktopSyncFiles(),
            Store.Settings.Get("sync_api", CloudLink.DefaultApi));
    }

    [Fact]
    public void DesktopSyncGroup_TwoLocalTillsShareTheCatalogue()
    {
        string data = Path.Combine(Store.AppDir, "data"), parked = data + "-till-a";
        if (Directory.Exists(parked)) Directory.Delete(parked, true);
        using (var sync = new SyncGroupStandIn())
        {
            sync.Start();
            // Till A starts the group; its catalogue becomes the group's.
            LocalTill(sync, new Product { Id = "a1", Name = "Tea", Barcode = "111", Price = 10m, Stock = 50m },
                new Product { Id = "a2", Name = "Coffee", Barcode = "222", Price = 20m });
            SyncClient a = Member();
            string code = JsonText.Str(a.Start("Shop A", SyncService.TierCode()), "code");
            Assert.True(a.Run(), a.LastError);
            Directory.Move(data, parked);
            try
            {
                // Till B joins: its tea (same barcode) takes the group's, its sugar stays and goes up.
                LocalTill(sync, new Product { Id = "b1", Name = "Tea bags", Barcode = "111", Price = 9m, Stock = 3m },
                    new Product { Id = "b2", Name = "Sugar", Barcode = "333", Price = 5m });
                SyncClient b = Member();
                Assert.Equal("bad_code", Assert.Throws<CloudException>(() => b.Join("WRONG123", "Shop B")).Code);
                b.Join(code, "Shop B");
                Product tea = Store.Products.Single(p => p.Barcode == "111");
                Assert.Equal(("a1", "Tea", 10m, 50m), (tea.Id, tea.Name, tea.Price, tea.Stock));
                Assert.Equal(3, Store.Products.Count);
                Store.Products.Single(p => p.Barcode == "222").Price = 21m;
                Store.SaveProducts();
                Assert.True(b.Run(), b.LastError);

                // Back on till A: B's price and B's own product arrive.
                Directory.Delete(data, true);
                Directory.Move(parked, data);
                TestShop.Restart();
                Assert.True(a.Run(), a.LastError);
                Assert.Equal(21m, Store.Products.Single(p => p.Barcode == "222").Price);
                Assert.Equal("Sugar", Store.Products.Single(p => p.Barcode == "333").Name);
            }
            finally { if (Directory.Exists(parked)) Directory.Delete(parked, true); }
        }
    }
}
