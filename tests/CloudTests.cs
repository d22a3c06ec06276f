using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

/// <summary>Cloud mode against the cloud stand-ins (stubs/cloud): pairing, the switch back
/// to local mode, the bundle and sign-in, selling, voiding and returning online, customers and their
/// points, selling offline and the replay, a start from the cached bundle, a server change arriving
/// on the live feed, the portal's commands, and two local tills sharing their catalogue through a
/// desktop sync group.</summary>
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
        Until(() => CloudOffline.Pending == 0 && !CloudOffline.Replaying);
        // The link is back: the catch-up that follows the replay reads the changes.
        Until(() => CloudLink.Online && _cloud.Served("/v1/changes") > 0);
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
    public void SwitchBackToLocalModeFromSettingsCloud_TheQueueAndPairingStayOnDisk()
    {
        Ready();
        _cloud.Stop();
        CloudLink.Sell(TeaSale(1), null);
        Assert.Equal(1, CloudOffline.Pending);
        var said = new List<string>();
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (o, e) =>
        {
            // The confirmation and the "restart" note: plain message windows, answered with their default.
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.GetType() == typeof(Form) && x.AcceptButton != null);
            if (box == null) return;
            said.AddRange(All(box).OfType<Label>().Select(l => l.Text));
            box.AcceptButton.PerformClick();
        };
        t.Start();
        var f = new SettingsForm(SettingsForm.TabCloud);
        try
        {
            f.Show();
            Application.DoEvents();
            All(f).OfType<Button>().Single(b => b.Text == CT.T("mode_switch_local")).PerformClick();
        }
        finally { t.Stop(); t.Dispose(); f.Dispose(); }

        Assert.Contains(said, x => x.Contains(CT.T("mode_local_pending", 1)));
        Assert.Contains(CT.T("mode_restart"), said);
        CloudLink.Stop();
        CloudLink.Identity = null;
        CloudLink.Api = null;
        TestShop.Restart();
        Assert.False(Store.CloudMode);
        Assert.True(File.Exists(Path.Combine(Store.DataDir, "cloud.txt")));
        Assert.True(File.Exists(Path.Combine(Store.DataDir, "queue.tsv")));
    }

    [Fact]
    public void VoidAndReturnAgainstTheCloud()
    {
        Ready();
        Sale sold = TeaSale(2), other = TeaSale(3);
        CloudLink.Sell(sold, null);
        CloudLink.Sell(other, null);
        Assert.Equal(5m, Store.FindById("p1").Stock);

        // One tea of the first sale comes back, through the return screen's call.
        Sale back = Store.ReturnSale(sold, new List<SaleLine> { new SaleLine { ProductId = "p1", Name = "Tea", Qty = 1, Price = 12.5m } }, "CASH");
        Assert.Equal((1003, "RETURN", 1001, -12.5m), (back.ReceiptNo, back.Kind, back.RefNo, back.Total));
        Assert.Equal(6m, Store.FindById("p1").Stock);
        // The server holds what is left to return, and a sale with a return is not voided.
        CloudException more = Assert.Throws<CloudException>(() => Store.ReturnSale(sold,
            new List<SaleLine> { new SaleLine { ProductId = "p1", Name = "Tea", Qty = 2, Price = 12.5m } }, "CASH"));
        Assert.Equal("validation", more.Code);
        Assert.Equal("has_returns", Assert.Throws<CloudException>(() => Store.VoidSale(sold)).Code);

        Store.VoidSale(other);
        Assert.Equal(9m, Store.FindById("p1").Stock);
        Assert.Equal(9000, _cloud.StockOf("p1"));
        Assert.Equal("already_void", Assert.Throws<CloudException>(() => Store.VoidSale(other)).Code);
        Assert.True(CloudLink.Online);
    }

    [Fact]
    public void CustomersAndLoyaltyPointsLiveOnTheCloud()
    {
        // The shop's rule on the server: a point for every 10.00.
        _cloud.SetSetting("loyalty_enabled", "true");
        _cloud.SetSetting("loyalty_earn_per", "10");
        _cloud.SetSetting("loyalty_earn_points", "1");
        Ready();
        Customer mona = Store.GetOrCreateCustomer("Mona", "0100111222");
        Assert.Equal("c1", mona.Id);
        Assert.Same(mona, Store.GetOrCreateCustomer("Mona", ""));

        Sale s = TeaSale(4);
        s.CustomerId = mona.Id;
        s.CustomerName = mona.Name;
        CloudLink.Sell(s, null);
        Assert.Equal((5L, 5L), ((long)s.PointsEarned, (long)mona.Points));

        PointsEntry gift = Store.AdjustPoints(mona, -2, "Gift wrap");
        Assert.Equal(("Gift wrap", "Ann"), (gift.Note, gift.By));
        Assert.Equal("validation", Assert.Throws<CloudException>(() => Store.AdjustPoints(mona, -4, "Too many")).Code);
        Assert.Equal(3, mona.Points);
        Assert.Equal(new[] { "EARN", "ADJUST" }, Store.PointsHistory(mona.Id).Select(e => e.Type));
        Loyalty.Member m = Store.PointsMembers().Single();
        Assert.Equal(("c1", 3L, 5L, 2L), (m.Id, (long)m.Balance, (long)m.Earned, (long)m.Redeemed));
        Assert.Equal(3, _cloud.PointsOf("c1"));
    }

    [Fact]
    public void AChangeMadeOnTheServerReachesTheTillThroughTheLiveFeed()
    {
        Ready();
        Until(() => CloudLink.SocketConnected && _cloud.Feeds == 1);
        _cloud.EditProduct("p1", "Green tea", 1500);
        Until(() => Store.FindById("p1").Price == 15m);
        Assert.Equal("Green tea", Store.FindById("p1").Name);
        // It came on the feed, not from a catch-up read.
        Assert.Equal(0, _cloud.Served("/v1/changes"));
    }

    [Fact]
    public void ThePortalAsksForTheSettingsAndHearsTheAnswer()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("brand_portal_url", _cloud.Url + "/portal?v=1");
        Store.Settings.Set("shop_name", "Corner Shop");
        Store.Settings.Save();
        string id = _cloud.PortalCommand(License.RequestCode(), "upload_settings");

        PhoneHome.SendAsync("ping");
        // The command is applied, its result goes up with the follow-up ping and is acknowledged.
        Until(() => _cloud.PortalState(id) == "applied");
        Until(() => PortalLink.Pending().Count == 0);
        SettingsMove.Package sent = SettingsMove.Parse(_cloud.Uploaded(id));
        Assert.Equal("Corner Shop", sent.SourceShop);
        Assert.Contains("Owner", sent.Text("users.txt"));
    }

    [Fact]
    public void PushProductsPicturesAndSettingsFromTheTill()
    {
        Ready();
        // The product editor saves: a changed price and a new product go up.
        Store.FindById("p1").Price = 13m;
        var cake = new Product { Name = "Cake", Category = "Sweets", Price = 30m, Stock = 5m };
        Store.Products.Add(cake);
        Store.SaveProducts();
        Assert.Equal(1300L, _cloud.ProductRow("p1")["price"]);
        Assert.Equal(("Cake", 5000L), ((string)_cloud.ProductRow(cake.Id)["name"], (long)_cloud.ProductRow(cake.Id)["stock"]));

        // Its picture follows and comes back as the cloud's copy, fetched into the picture cache.
        Directory.CreateDirectory(Path.Combine(Store.DataDir, "images"));
        using (var b = new System.Drawing.Bitmap(30, 30)) b.Save(Path.Combine(Store.DataDir, "images", "cake.png"), System.Drawing.Imaging.ImageFormat.Png);
        cake.Image = "cake.png";
        CloudLink.NotePicture(cake.Id);
        Store.SaveProducts();
        string key = (string)_cloud.ProductRow(cake.Id)["img"];
        Until(() => cake.Image == CloudLink.PictureName(key));

        // Taken off at the till, deleted at the cloud; shop settings go up when saved.
        Store.Products.Remove(cake);
        Store.SaveProducts();
        Assert.Null(_cloud.ProductRow(cake.Id));
        Store.Settings.Set("receipt_footer", "Thank you");
        // A bundle read before the save keeps the edit that waits to go up.
        CloudLink.RefreshBundle();
        Assert.Equal("Thank you", Store.Settings.Get("receipt_footer", ""));
        Store.Settings.Save();
        Assert.Equal("Thank you", _cloud.Setting("receipt_footer"));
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
