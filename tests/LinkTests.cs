/*
 * Runs the till's built-in web server on a free loopback port and calls it over HTTP, covering the
 * manager's cookie sign-in, its form token, price-checker pairing and the signed link routes. The
 * two-till tests start a second copy of the program as the main till in a separate AppDomain, so
 * its static Store and web server are separate from this domain's, which acts as the secondary
 * till. MainTill is reached through a remoting proxy and exposes just what the tests need. Drain
 * pushes the secondary's queue to the main till. Shut must run in every finally block so the
 * domain is unloaded and its copied folder removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using ZalteRio;
using Xunit;

/// <summary>
/// The till's own web server as WebServer.ApplySettings starts it from the web_* settings: the
/// manager's sign-in, dashboard and phone pages, the price checker, and the till link's routes.
/// </summary>
public class LinkTests : IDisposable
{
    /// <summary>
    /// This test instance's server port. It is set by Shop and used by Call to build the URL.
    /// </summary>
    int _port;

    /// <summary>
    /// Called after every test, so no web server is left running into the next test.
    /// </summary>
    public void Dispose() { WebServer.Stop(); }

    static int FreePort() { return StandInHttp.FreePort(); }

    /// <summary>A shop with the owner, one product and one sale today, its web server on.</summary>
    void Shop()
    {
        // The one sale of 2 × 25.00 makes today's total 50.00, which the report test looks for.
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("shop_name", "Corner Shop");
        Store.Products.Add(new Product { Id = "p1", Name = "Tea 100g", Barcode = "6221000000017", Price = 25m, Category = "Drinks" });
        Store.SaveProducts();
        var sale = new Sale { Time = DateTime.Now, Cashier = "Owner", ReceiptNo = Store.NextReceiptNo() };
        sale.Lines.Add(new SaleLine { ProductId = "p1", Name = "Tea 100g", Qty = 2, Price = 25m });
        Store.AppendSale(sale);
        _port = FreePort();
        Store.Settings.Set("web_enabled", true);
        Store.Settings.Set("web_port", _port);
        // Binds to loopback only; the port was just checked to be free.
        Store.Settings.Set("web_bind", "127.0.0.1");
        Store.Settings.Save();
        WebServer.ApplySettings();
        // If the server failed to start, the assertion message shows its last error.
        Assert.True(WebServer.Running, WebServer.LastError);
    }

    sealed class Answer
    {
        public int Status;
        public string Body = "";
        public WebHeaderCollection Headers;
    }

    /// <summary>
    /// Auto-redirect is off so tests can see 302 responses and their Location header. The proxy is
    /// cleared so requests go straight to loopback.
    /// </summary>
    Answer Call(string method, string path, string form = null, string cookie = null, Dictionary<string, string> headers = null)
    {
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + _port + path);
        req.Method = method;
        req.AllowAutoRedirect = false;
        req.Proxy = null;
        // The manager session travels in a cookie named "pm".
        if (cookie != null) req.Headers["Cookie"] = "pm=" + cookie;
        if (headers != null) foreach (var h in headers) req.Headers[h.Key] = h.Value;
        if (form != null)
        {
            byte[] b = Encoding.UTF8.GetBytes(form);
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = b.Length;
            using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        HttpWebResponse resp;
        // HttpWebRequest throws for 4xx and 5xx responses. Those carry a response, which is read
        // like any other so the status can be checked. Failures with no response still throw.
        try { resp = (HttpWebResponse)req.GetResponse(); }
        catch (WebException ex) when (ex.Response != null) { resp = (HttpWebResponse)ex.Response; }
        using (resp)
        using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return new Answer { Status = (int)resp.StatusCode, Body = r.ReadToEnd(), Headers = resp.Headers };
    }

    /// <summary>
    /// Returns the session cookie only when the sign-in redirects (302) and sets a hexadecimal "pm"
    /// value; otherwise null.
    /// </summary>
    string SignIn(string user, string pass)
    {
        Answer a = Call("POST", "/login", "user=" + Uri.EscapeDataString(user) + "&pass=" + Uri.EscapeDataString(pass));
        Match m = Regex.Match(a.Headers["Set-Cookie"] ?? "", "pm=([0-9a-f]+)");
        return a.Status == 302 && m.Success ? m.Groups[1].Value : null;
    }

    [Fact]
    public void DashboardSignsInAManagerAndShowsTheDay()
    {
        Shop();
        // Ping needs no sign-in and answers with the server's version.
        Assert.Equal("pong " + WebServer.Version, Call("GET", "/ping").Body);
        Assert.Equal(401, Call("GET", "/api/dashboard").Status);
        Answer home = Call("GET", "/");
        // Without a session, the home page redirects to the relative "login" page.
        Assert.Equal(302, home.Status);
        Assert.Equal("login", home.Headers["Location"]);

        Assert.Null(SignIn("Owner", "wrong"));
        // Signing in works for this cashier, but without the reports right the dashboard API still
        // answers 401.
        Store.CreateUser("Sara", "cashier", "pw1234");     // a cashier without the reports right
        string sara = SignIn("Sara", "pw1234");
        Assert.Equal(401, Call("GET", "/api/dashboard", cookie: sara).Status);

        string pm = SignIn("Owner", "secret12");
        Assert.NotNull(pm);
        Assert.Contains("<html", Call("GET", "/", cookie: pm).Body);
        object day = JsonText.Parse(Call("GET", "/api/dashboard", cookie: pm).Body);
        Assert.Equal("Corner Shop", JsonText.Str(day, "shop"));
        Assert.Equal(Fmt.Date(DateTime.Today), JsonText.Str(day, "date"));
        Assert.Contains("Tea 100g", JsonText.Write(JsonText.Get(day, "receipts")));

        // After logout, the same cookie no longer opens the API.
        Assert.Equal(302, Call("GET", "/logout", cookie: pm).Status);
        Assert.Equal(401, Call("GET", "/api/dashboard", cookie: pm).Status);
    }

    [Fact]
    public void ManagerPagesShowTheReportAndTakeAnExpenseWithTheirToken()
    {
        Shop();
        Store.Settings.Set("feat_payables", true);
        string pm = SignIn("Owner", "secret12");
        string page = Call("GET", "/manage", cookie: pm).Body;
        // The page is served with its token placeholder filled in.
        Assert.DoesNotContain("__PM_CSRF__", page);
        string day = Fmt.Date(DateTime.Today);
        // Today's report includes the one 50.00 sale.
        object report = JsonText.Parse(Call("GET", "/api/report?from=" + day + "&to=" + day, cookie: pm).Body);
        Assert.Contains("50", JsonText.Write(report));

        // The form token is taken as the first 32-hex-character run on the page.
        string csrf = Regex.Match(page, "[0-9a-f]{32}").Value;
        // A post with no token, or with a well-formed but wrong one, is refused with 403 even with
        // a valid session.
        Assert.Equal(403, Call("POST", "/api/expense", "category=Rent&amount=120", pm).Status);
        Assert.Equal(403, Call("POST", "/api/expense", "category=Rent&amount=120&_csrf=" + new string('0', 32), pm).Status);
        Answer ok = Call("POST", "/api/expense", "category=Rent&amount=120&note=May&_csrf=" + csrf, pm);
        Assert.Equal(200, ok.Status);
        Assert.True(JsonText.Bool(JsonText.Parse(ok.Body), "ok"), ok.Body);
        Expense e = Store.LoadExpenses().Find(x => x.Category == "Rent");
        Assert.Equal(120m, e.Amount);
        // A zero amount gets through the token check but is refused in the answer's "ok" field.
        Assert.False(JsonText.Bool(JsonText.Parse(Call("POST", "/api/expense", "category=Rent&amount=0&_csrf=" + csrf, pm).Body), "ok"));
    }

    [Fact]
    public void PriceCheckerPairsAHandheldAndAnswersABarcode()
    {
        Shop();
        // While the checker is off, its page is not found.
        Assert.Equal(404, Call("GET", "/checker/").Status);    // switched off
        PriceChecker.SetEnabled(true);
        Assert.Contains("<html", Call("GET", "/checker/").Body);

        string code;
        // Registers a handheld and gives back the pairing code it would show.
        PriceChecker.Add("Aisle 3", out code);
        Assert.Equal(401, Call("POST", "/api/checker/lookup", "code=6221000000017").Status);
        // A code that was never issued is a bad request.
        Assert.Equal(400, Call("POST", "/api/checker/pair", "code=000000").Status);
        var cross = new Dictionary<string, string> { { "Origin", "http://evil.example" } };
        // A pair request from another Origin is refused even with the right code.
        Assert.Equal(403, Call("POST", "/api/checker/pair", "code=" + code, headers: cross).Status);
        Answer paired = Call("POST", "/api/checker/pair", "code=" + code);
        Assert.Equal(200, paired.Status);
        string token = JsonText.Str(JsonText.Parse(paired.Body), "token");
        // Pairing used up the code, so a second pair with it is a bad request.
        Assert.Equal(400, Call("POST", "/api/checker/pair", "code=" + code).Status);   // a code pairs once

        // Lookups are authorised by the token from pairing, sent in this header.
        var auth = new Dictionary<string, string> { { "X-Checker-Token", token } };
        Answer tea = Call("POST", "/api/checker/lookup", "code=6221000000017", headers: auth);
        Assert.Equal(200, tea.Status);
        Assert.Contains("Tea 100g", tea.Body);
        Assert.Equal(Fmt.Money(25m), JsonText.Str(JsonText.Parse(tea.Body), "price"));
        // An unknown barcode gets an answer with no product name in it.
        Assert.DoesNotContain("Tea", Call("POST", "/api/checker/lookup", "code=999", headers: auth).Body);
        Assert.True(PriceChecker.Devices()[0].Paired);
    }

    [Fact]
    public void LinkRoutesRefuseAnUnsignedOrWronglySignedTill()
    {
        Shop();
        Store.Settings.Set("till_mode", "primary");
        // This till is the primary, holding a 32-byte cluster key that signed link requests are
        // checked against.
        Store.Settings.Set("link_cluster_key", Convert.ToBase64String(new byte[32]));
        Answer unsigned = Call("GET", "/api/link/next");
        Assert.Equal(401, unsigned.Status);
        Assert.Contains("unsigned", unsigned.Body);

        int ts = TillLink.UnixNow();
        // Signed with different key bytes, so the signature does not match the cluster key.
        Dictionary<string, string> wrong = TillLink.SignHeaders(new byte[32] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 },
            "till2", "GET", "/api/link/next", new byte[0], ts, "0123456789abcdef0123");
        Answer bad = Call("GET", "/api/link/next", headers: wrong);
        Assert.Equal(401, bad.Status);
        Assert.Contains("bad signature", bad.Body);

        // A timestamp 600 seconds old is refused for skew. Every request here uses its own nonce,
        // so replay detection does not get in the way of the other checks.
        Dictionary<string, string> old = TillLink.SignHeaders(new byte[32], "till2", "GET", "/api/link/next", new byte[0], ts - 600, "0123456789abcdef0124");
        Assert.Contains("clock skew", Call("GET", "/api/link/next", headers: old).Body);

        int before = Store.PeekReceiptNo();
        // Signed with the same 32 bytes the cluster key was set from.
        Dictionary<string, string> good = TillLink.SignHeaders(new byte[32], "till2", "GET", "/api/link/next", new byte[0], ts, "0123456789abcdef0125");
        Answer next = Call("GET", "/api/link/next", headers: good);
        Assert.Equal(200, next.Status);
        // The answer is the receipt number that peeking showed.
        Assert.Equal(before, JsonText.Int(JsonText.Parse(next.Body), "no"));
        // The headers, and so the nonce, are the same as the accepted request, so the server
        // refuses them as a replay.
        Assert.Contains("replay", Call("GET", "/api/link/next", headers: good).Body);   // the same nonce again
        // A correctly signed request records the calling till's name as a peer.
        Assert.Contains("till2", TillLink.PeerNames());
    }

    /// <summary>The main till: a second program instance in its own application domain, with its
    /// own data folder (beside its own copy of the program) and its own web port.</summary>
    public sealed class MainTill : MarshalByRefObject
    {
        /// <summary>
        /// Returns the port when the web server runs, otherwise -1. The test restarts it on the
        /// same port, and the HasUsers check keeps the restart from creating the user a second
        /// time.
        /// </summary>
        public int Start(int port)
        {
            // The harness marker is set for the process before anything in this domain starts.
            Environment.SetEnvironmentVariable(HarnessGuard.Variable, "1");
            // As TestShop does for the first till: this till's trial stays out of the machine's registry.
            typeof(License).GetField("NoRegistry", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, true);
            // Store and L are initialised here because static state is per AppDomain.
            Store.Init();
            L.Init();
            if (!Store.HasUsers()) Store.CreateUser("Boss", "admin", "boss1234");
            Store.Settings.Set("shop_name", "Main Shop");
            Store.Settings.Set("till_mode", "primary");
            Store.Settings.Set("web_enabled", true);
            Store.Settings.Set("web_port", port);
            Store.Settings.Set("web_bind", "127.0.0.1");
            Store.Settings.Set("link_port", FreePort());
            Store.Settings.Save();
            WebServer.ApplySettings();
            return WebServer.Running ? port : -1;
        }

        public void Stop() { WebServer.Stop(); }

        /// <summary>
        /// The latest pairing code shown by the link, filled in by the OnPairCode handler.
        /// </summary>
        string _code = "";

        /// <summary>The link listener on, with this certificate (what the till's own enrolment would make).</summary>
        public bool StartLink(string pfx, string password)
        {
            // The certificate's password is stored protected, as the settings keep it.
            Store.Settings.Set("web_cert_file", pfx);
            Store.Settings.Set("web_cert_pass", Certs.Protect(password));
            Store.Settings.Save();
            // Captures the pairing code so the test can type it in on the other till, as a person
            // would read it off the main screen.
            TillLink.OnPairCode = (code, till) => _code = code;   // what the main till's screen shows
            WebServer.ApplySettings();
            return WebServer.LinkRunning;
        }

        public string PairCode { get { return _code; } }

        /// <summary>The beacon line this till sends on the LAN for the address.</summary>
        public string Beacon(string ip) { return TillLink.BeaconLine(ip); }

        public string[] Peers() { return TillLink.PeerNames().ToArray(); }

        /// <summary>
        /// Each backup goes in its own new temporary folder. The caller deletes that folder.
        /// </summary>
        public string Backup() { return ZalteRio.Backup.Create(Path.Combine(Path.GetTempPath(), "zr-backups-" + Guid.NewGuid().ToString("N"))); }

        /// <summary>Restores the sales of a backup, as the backup screen does.</summary>
        public void RestoreSales(string backup) { ZalteRio.Backup.Restore(backup, false, false, false, false, true); }

        public void GivePoints(string cid, string name, long points)
        {
            Store.EnsureCustomer(cid, name, "", "", "", false);
            // Earned points are recorded so the other till can later hold them for a redemption.
            Store.AppendPoints(new PointsEntry { Time = DateTime.Now, Type = "EARN", CustomerId = cid, CustomerName = name, Points = points, By = "Boss" }, null);
        }

        /// <summary>Credit for a customer up to this limit (minor units), the credit book on.</summary>
        public void CreditLimit(string cid, string name, long limit)
        {
            Store.Settings.Set("feat_remind", true);
            Store.Settings.Save();
            Store.EnsureCustomer(cid, name, "", "", "", false);
            // Sets the credit limit on the customer's profile; 30 is passed as the second limit
            // value.
            CreditBookDesk.SaveLimits(CreditBookDesk.Load().Profile(cid), limit, 30);
        }

        /// <summary>The holds list a manager sees, read this many minutes from now.</summary>
        public string[] Listed(int minutesOn)
        {
            // Shifts this domain's hold clock forward through a private static field, so holds can
            // look overdue without waiting.
            typeof(Store).GetField("HoldClockShift", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .SetValue(null, TimeSpan.FromMinutes(minutesOn));
            var l = new List<string>();
            // Each hold is listed as "id=amount".
            foreach (LinkHold h in Store.HoldExceptions()) l.Add(h.Id + "=" + h.Amount);
            return l.ToArray();
        }

        public string ManagerRelease(string id)
        {
            // The release is done as the admin user, who is set as the current session first.
            Session.Current = Store.FindUserByName("Boss");
            return Store.ManagerReleaseHold(id, "customer left");
        }

        /// <summary>
        /// Reads the next receipt number without using it up, as the link tests show.
        /// </summary>
        public int Peek() { return Store.PeekReceiptNo(); }

        /// <summary>Today's receipts on file here: "number@till".</summary>
        public string[] Receipts()
        {
            var l = new List<string>();
            foreach (Sale s in Store.LoadSales(DateTime.Today, DateTime.Today)) l.Add(s.ReceiptNo + "@" + s.Till);
            return l.ToArray();
        }
    }

    static MainTill StartMainTill(out AppDomain domain, out int port)
    {
        // The main till gets a copy of the program files and its language folder in a new
        // temporary folder. Its data then lives beside that copy, not this till's.
        string dir = Path.Combine(Path.GetTempPath(), "zr-main-till-" + Guid.NewGuid().ToString("N"));
        string from = AppDomain.CurrentDomain.BaseDirectory;
        Directory.CreateDirectory(dir);
        foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        Directory.CreateDirectory(Path.Combine(dir, "lang"));
        foreach (string f in Directory.GetFiles(Path.Combine(from, "lang"))) File.Copy(f, Path.Combine(dir, "lang", Path.GetFileName(f)));
        // The domain loads from the copy and uses the copied config file.
        domain = AppDomain.CreateDomain("main till", null, new AppDomainSetup { ApplicationBase = dir, ConfigurationFile = Path.Combine(dir, "ZalteRio.exe.config") });
        // MainTill is a MarshalByRefObject, so this is a proxy: every call runs inside the main
        // till's domain.
        var main = (MainTill)domain.CreateInstanceAndUnwrap(typeof(MainTill).Assembly.FullName, typeof(MainTill).FullName);
        port = main.Start(FreePort());
        Assert.True(port > 0);
        return main;
    }

    static void Shut(MainTill main, AppDomain domain)
    {
        main.Stop();
        // The folder is read before unloading, because the domain object cannot be used after
        // that.
        string dir = domain.BaseDirectory;
        AppDomain.Unload(domain);
        // Files can still be locked after unloading; the temporary folder is then left behind.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    /// <summary>Sends the queue as the link's watcher does, until it is empty or the main refuses; what is left.</summary>
    static int Drain()
    {
        // Tries up to 30 rounds, 100 ms apart, so this waits at most about 3 seconds for a main
        // till that does not answer.
        for (int i = 0; i < 30 && TillLink.Pending() > 0; i++)
        {
            TillLink.SendQueue();
            if (TillLink.Pending() > 0) System.Threading.Thread.Sleep(100);
        }
        return TillLink.Pending();
    }

    /// <summary>A sale of one tea stored at this till; its receipt number.</summary>
    static int Sell()
    {
        // On a linked till, NextReceiptNo is where the number comes from: the main till's
        // sequence, or this till's own block when the main is away.
        var s = new Sale { Time = DateTime.Now, Cashier = "Owner", ReceiptNo = Store.NextReceiptNo() };
        s.Lines.Add(new SaleLine { ProductId = "p1", Name = "Tea", Qty = 1, Price = 25m });
        Store.AppendSale(s);
        return s.ReceiptNo;
    }

    [Fact]
    public void SecondaryTakesItsNumbersFromTheMainTillAndItsOwnBlockWhenTheMainIsAway()
    {
        AppDomain domain;
        int mainPort;
        MainTill main = StartMainTill(out domain, out mainPort);
        try
        {
            // This domain becomes the secondary till, pointed at the main till's port.
            Secondary(mainPort);
            Assert.Contains("pong", TillLink.Test());

            int first = main.Peek();
            int no1 = Sell();
            // The secondary's first sale used the main till's next number, and the main's sequence
            // moved on by one.
            Assert.Equal(first, no1);                          // the main till's number
            Assert.Equal(first + 1, main.Peek());
            Assert.Equal(0, Drain());                         // the sale goes up at once
            Assert.Contains(no1 + "@T2", main.Receipts());

            main.Stop();                                       // the main till is away
            int no2 = Sell();
            // With the main till away, numbers come from till 2's own offline block and count up
            // from its start.
            Assert.Equal(2000001, no2);                        // till 2's own offline block
            Assert.Equal(2000002, Sell());
            // The two offline sales stay queued until they can be sent.
            Assert.Equal(2, Drain());                         // kept until the main is back

            // Restarting on the same port lets the secondary's saved address reach the main till
            // again.
            Assert.Equal(mainPort, main.Start(mainPort));
            Assert.Equal(0, Drain());
            Assert.Contains("2000001@T2", main.Receipts());
            Assert.Contains("2000002@T2", main.Receipts());
            // The number after the first sale comes from the main till again, since the offline
            // sales did not use the main's sequence.
            Assert.Equal(first + 1, Sell());                   // and numbers come from the main again
        }
        finally
        {
            Shut(main, domain);
        }
    }

    /// <summary>A secondary till with the main till at this port, linked the way the Till page sets it.</summary>
    static void Secondary(int mainPort)
    {
        // A fresh local shop set up as the secondary, signing in to the main till as its admin
        // user with the password stored protected.
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("till_mode", "secondary");
        Store.Settings.Set("till_name", "T2");
        Store.Settings.Set("till_primary", "127.0.0.1");
        Store.Settings.Set("till_primary_port", mainPort);
        Store.Settings.Set("till_primary_https", false);
        Store.Settings.Set("till_user", "Boss");
        Store.Settings.Set("till_pass", Certs.Protect("boss1234"));
        Store.Settings.Save();
    }

    [Fact]
    public void PointsHoldsAcrossTheTillsAndTheMainTillsListAndRelease()
    {
        AppDomain domain;
        int mainPort;
        MainTill main = StartMainTill(out domain, out mainPort);
        try
        {
            // The customer has 100 points on the main till before the secondary redeems any.
            main.GivePoints("c1", "Mona", 100);
            Secondary(mainPort);
            // PointsGate asks the main till to hold the points and throws LinkHoldRefused when too
            // few are left.
            Func<long, Sale> redeem = pts =>
            {
                var sale = new Sale { Time = DateTime.Now, CustomerId = "c1", CustomerName = "Mona", PointsRedeemed = pts };
                TillHoldDesk.PointsGate(sale);                // before the charge, as the payment screen does
                return sale;
            };
            Sale first = redeem(80);
            // 80 of the 100 points are held, so only 20 are free for a 50-point redemption.
            var refused = Assert.Throws<LinkHoldRefused>(() => redeem(50));
            Assert.Equal(L.T("hold_points_short", "Mona", 20), refused.Message);
            Assert.Empty(main.Listed(0));                      // not overdue yet
            // Sixteen minutes on, the held sale is listed as overdue, keyed by its sale key and
            // holding 80 points.
            Assert.Equal(new[] { LinkNumbers.SaleKey(first) + "=80" }, main.Listed(16));

            TillHoldDesk.Release(first);                       // the sale was abandoned on this till
            // The release reaches the main till a little later, so the test polls for up to 5
            // seconds.
            for (int i = 0; i < 50 && main.Listed(16).Length > 0; i++) System.Threading.Thread.Sleep(100);
            Assert.Empty(main.Listed(16));
            Sale second = redeem(50);

            // A manager can release the second hold on the main till directly.
            Assert.Equal("released", main.ManagerRelease(LinkNumbers.SaleKey(second)));
            // Both holds are gone, so all 100 points can be held.
            redeem(100);                                       // everything is free again

            // Credit: what two sales on account hold together is measured against the limit.
            main.CreditLimit("c2", "Omar", 10000);
            var omar = new Customer { Id = "c2", Name = "Omar" };
            Func<decimal, bool, HoldReply> onAccount = (amount, goOn) =>
                TillHoldDesk.AskCredit(new Sale { Time = DateTime.Now, CustomerId = "c2", CustomerName = "Omar" }, omar, amount, goOn);
            Assert.True(onAccount(70m, false).Allowed);
            HoldReply over = onAccount(40m, false);
            Assert.False(over.Allowed);
            Assert.Equal(7000, over.Used);
            Assert.Equal(10000, over.Limit);
        }
        finally
        {
            Shut(main, domain);
        }
    }

    [Fact]
    public void PairsByCodeWithThePinnedCertificateThenUnpairsAndPromotes()
    {
        AppDomain domain;
        int mainPort;
        MainTill main = StartMainTill(out domain, out mainPort);
        string certs = Path.Combine(Path.GetTempPath(), "zr-cert-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The main till's link listener starts with a certificate just made for it.
            Assert.True(main.StartLink(TillCertificate.Make(certs, "main", "pfx-pass"), "pfx-pass"));
            TestShop.Fresh();
            TestShop.Owner();
            Store.Settings.Set("till_name", "T2");
            // The beacon carries the main till's certificate fingerprint, 64 characters long,
            // which pairing pins.
            TillLink.Found found = TillLink.ParseBeacon(main.Beacon("127.0.0.1"), "127.0.0.1");
            Assert.Equal(64, found.Fp.Length);

            // A wrong code fails pairing with the wrong-code message and leaves the till unpaired.
            Assert.Equal(L.T("pair_failed", L.T("pair_wrong_code")), TillLink.Pair(found, () => "000000"));
            Assert.False(TillLink.Paired);
            // The code is read from the main till only when Pair asks for it.
            string done = TillLink.Pair(found, () => main.PairCode);
            Assert.True(TillLink.Paired, done);
            Assert.True(TillLink.IsSecondary);
            Assert.Equal(found.Fp, Store.Settings.Get("till_peer_fp", ""));
            Assert.Contains("T2", main.Peers());

            int no = main.Peek();
            // The receipt number comes from the main till over the pinned https link.
            Assert.Equal(no, Store.NextReceiptNo());           // a signed request over the pinned https link
            Assert.Contains("pong", TillLink.Test());
            // Once the stored fingerprint no longer matches the main till's certificate, the link
            // test fails; the real fingerprint is then put back.
            Store.Settings.Set("till_peer_fp", new string('a', 64));   // another certificate would not be trusted
            Assert.Contains(L.T("link_failed", "").Trim(), TillLink.Test());
            Store.Settings.Set("till_peer_fp", found.Fp);

            main.Stop();                                       // the main till is gone for good
            // Promotion makes this till primary in epoch 2, and its receipt numbers start at its
            // own block for that epoch.
            TillLink.Promote("test: the main till is gone");
            Assert.True(TillLink.IsPrimary);
            Assert.Equal(2, TillLink.Epoch);
            Assert.Equal(LinkNumbers.BlockStart(2, TillLink.TillNo), Store.NextReceiptNo());

            // Unpairing clears the peer list.
            TillLink.Unpair();
            Assert.False(TillLink.Paired);
            Assert.Equal("", Store.Settings.Get("till_peers", ""));
        }
        finally
        {
            Shut(main, domain);
            // This domain's web server is stopped here as well.
            WebServer.Stop();
            if (Directory.Exists(certs)) Directory.Delete(certs, true);
        }
    }

    [Fact]
    public void AfterTheMainTillRestoresABackupTheSecondarySendsWhatIsMissingAgain()
    {
        AppDomain domain;
        int mainPort;
        MainTill main = StartMainTill(out domain, out mainPort);
        try
        {
            Secondary(mainPort);
            int before = Sell();
            Assert.Equal(0, Drain());
            // The second sleep puts the sales that follow in a later second than the backup.
            System.Threading.Thread.Sleep(1100);               // the backup is named to the second
            string backup = main.Backup();
            System.Threading.Thread.Sleep(1100);
            int a = Sell(), b = Sell();
            Assert.Equal(0, Drain());
            Assert.Contains(b + "@T2", main.Receipts());

            // Only the sales are restored. The sales after the backup drop off the main till, and
            // the earlier one stays.
            main.RestoreSales(backup);                         // the main till goes back to the backup
            Assert.DoesNotContain(a + "@T2", main.Receipts());
            Assert.Contains(before + "@T2", main.Receipts());

            // The secondary compares its sales with the main till's, finds the two that went
            // missing, and sends them again. Afterwards the check comes back clean.
            TillLink.RestorePreview p = TillLink.CheckRestore();
            Assert.Equal("", p.Error);
            Assert.Equal(new[] { a, b }, p.Receipts.Select(x => x.ReceiptNo).OrderBy(x => x).ToArray());
            TillLink.RestoreReport rep = TillLink.SendAgain(p);
            Assert.Equal(2, rep.SentCount);
            Assert.Contains(a + "@T2", main.Receipts());
            Assert.Contains(b + "@T2", main.Receipts());
            Assert.True(TillLink.CheckRestore().Clean);
            // Removes the backup's temporary folder.
            Directory.Delete(Path.GetDirectoryName(backup), true);
        }
        finally
        {
            Shut(main, domain);
        }
    }
}
