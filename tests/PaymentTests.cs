using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

public class PaymentTests
{
    static Product _tea;

    // A fresh shop with one product, the simulator as the card terminal and the live QR.
    static void Shop()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("pay_card_driver", "simulator");
        Store.Settings.Set("pay_qr_mode", "live");
        Store.Settings.Set("pay_qr_provider", "simulator");
        Store.Settings.Save();
        DeskPay.Restart();
        DeskPay.SimDelayMs = 0;
        DeskPay.Wait = ms => { };
        _tea = new Product { Id = Store.NewProductId(), Name = "Tea", Price = 10m, Stock = 10, Par = 5 };
        Store.Products.Add(_tea);
        Store.SaveProducts();
    }

    // The cart as MainForm.BuildSale makes it, about to be paid by card.
    static Sale Cart(decimal qty, decimal price)
    {
        var s = new Sale { Time = DateTime.Now, Tender = "CARD" };
        s.Lines.Add(new SaleLine { ProductId = _tea.Id, Name = _tea.Name, Price = price, Qty = qty });
        s.Paid = s.Due;
        return s;
    }

    // What MainForm.CommitPaid does with a payment taken: the sale stored, the journal told.
    static void Commit(Sale s, PayTake take)
    {
        s.Pay.AddRange(take.Pay);
        s.Cashier = Session.Name;
        s.ReceiptNo = Store.NextReceiptNo();
        Store.AppendSale(s);
        Store.ApplyStock(s, 1);
        DeskPay.Committed(take, s);
    }

    // Presses a button of the open payment window once it shows and the window is ready (the cashier's click).
    static System.Windows.Forms.Timer Press<T>(Func<string> text, Action<T> first = null, Func<T, bool> ready = null) where T : Form
    {
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += delegate
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!(f is T) || (ready != null && !ready((T)f))) continue;
                Button b = All(f).OfType<Button>().FirstOrDefault(x => x.Visible && x.Enabled && x.Text == text());
                if (b == null) continue;
                t.Stop();
                if (first != null) first((T)f);
                b.PerformClick();
            }
        };
        t.Start();
        return t;
    }

    [Fact]
    public void CardPaidOnTheSimulatorTerminalLandsOnTheSaleAndItsReceipt()
    {
        Shop();
        Sale s = Cart(2, 10m);
        string key = DeskPay.NewSaleKey();

        PayTake take = DeskPay.TakeCard(null, s.Due, key, DeskPay.CartOf(s, 0, false), true);

        Assert.True(take.Ok);
        Assert.True(take.Journalled);
        SalePayment p = Assert.Single(take.Pay);
        Assert.Equal(SalePayment.Terminal, p.Kind);
        Assert.Equal("simulator", p.Driver);
        Assert.Equal(20m, p.Amount);
        Assert.Equal("4242", p.Last4);
        Assert.Matches("^[0-9]{6}$", p.AuthCode);
        Assert.True(p.Verified);
        Assert.Single(DeskPay.Engine.Pending());

        Commit(s, take);
        Assert.Empty(DeskPay.Engine.Pending());
        Assert.Equal(s.ReceiptNo.ToString(), DeskPay.Engine.Journal.Find(take.PayKey).Committed);
        ReceiptModel m = Receipt.Model(Store.LoadSales(DateTime.Today, DateTime.Today).Single(), false);
        Assert.Equal("•••• 4242", m.Find("pay_card").Value.Split(new[] { ' ' }, 2)[1]);
        Assert.Equal(p.AuthCode, m.Find("pay_auth").Value);
    }

    [Fact]
    public void DeclinedCardTakesNothingAndALostAnswerIsAskedForAgain()
    {
        Shop();
        // 10.51: the simulator declines; the cashier reads it and closes the window.
        Sale declined = Cart(1, 10.51m);
        using (Press<CardTerminalForm>(() => L.T("ok")))
        {
            PayTake no = DeskPay.TakeCard(null, declined.Due, DeskPay.NewSaleKey(), DeskPay.CartOf(declined, 0, false), true);
            Assert.False(no.Ok);
            Assert.Empty(no.Pay);
        }
        PaymentJournalEntry e = DeskPay.Engine.Journal.All().Single();
        Assert.Equal(AttemptState.Declined, e.State);
        Assert.True(e.Closed);

        // 10.52: approved at the terminal but the answer is lost; the till asks and gets it.
        Sale lost = Cart(1, 10.52m);
        PayTake yes = DeskPay.TakeCard(null, lost.Due, DeskPay.NewSaleKey(), DeskPay.CartOf(lost, 0, false), true);
        Assert.True(yes.Ok);
        Assert.Equal(10.52m, yes.Pay.Single().Amount);
        Assert.Equal(AttemptState.Approved, DeskPay.Engine.Journal.Find(yes.PayKey).State);

        // 10.53: the terminal cannot say either; the cashier reads the slip and says yes.
        Sale unknown = Cart(1, 10.53m);
        using (Press<CardTerminalForm>(() => L.T("pay_ask_yes")))
        {
            PayTake slip = DeskPay.TakeCard(null, unknown.Due, DeskPay.NewSaleKey(), DeskPay.CartOf(unknown, 0, false), true);
            Assert.True(slip.Ok);
            Assert.False(slip.Pay.Single().Verified);
            Assert.Equal("Owner", DeskPay.Engine.Journal.Find(slip.PayKey).ConfirmedBy);
        }

        // 10.54: the terminal cannot be reached; the window offers to take the slip by hand.
        Sale away = Cart(1, 10.54m);
        bool byHand = false;
        using (Press<CardTerminalForm>(() => L.T("ok"), f => byHand = Find(f, L.T("pdk_confirm_by_hand")) != null))
            Assert.False(DeskPay.TakeCard(null, away.Due, DeskPay.NewSaleKey(), DeskPay.CartOf(away, 0, false), true).Ok);
        Assert.True(byHand);
    }

    [Fact]
    public void ACardChargeInFlightWhenTheTillStopsIsStoredAtTheNextStart()
    {
        Shop();
        Sale s = Cart(3, 10m);
        string key = DeskPay.NewSaleKey();
        string cart = DeskPay.CartOf(s, 0, false);
        // The terminal takes the card and the till stops before its answer comes back.
        // (Waited for: the card at the terminal, the charge on its books; not just the journal's line,
        // or the next start may come before the terminal has recorded the charge.)
        var never = new ManualResetEvent(false);
        var atTerminal = new ManualResetEvent(false);
        DeskPay.SimDelayMs = 1;
        DeskPay.Wait = ms => { atTerminal.Set(); never.WaitOne(); };
        var charge = PayMoney.Request(DeskPay.Engine.NextKey(key, PaymentKind.Sale), s.Due, key);
        try
        {
            ICardTerminal t = DeskPay.Terminal();
            new Thread(() => DeskPay.Engine.Card(t, charge, key, cart)) { IsBackground = true }.Start();
            Until(() => atTerminal.WaitOne(0));
            Assert.Equal(AttemptState.Running, DeskPay.Engine.Journal.Find(charge.Key).State);
        }
        finally
        {
            // The next start: the store and the payment engine read their files again, and the
            // terminal's pause no longer waits for ever (for this test's later steps and the tests after).
            DeskPay.Restart();
            DeskPay.SimDelayMs = 0;
            DeskPay.Wait = ms => { };
        }
        TestShop.Restart();
        string note = DeskPay.RecoverAtStart(null);

        Sale stored = Store.LoadSales(DateTime.Today, DateTime.Today).Single();
        Assert.Equal(L.T("pay_recovered", stored.DisplayNo), note);
        Assert.Equal(30m, stored.Total);
        Assert.Equal(charge.Key, stored.Pay.Single().Key);
        Assert.Equal(7m, Store.FindById(_tea.Id).Stock);
        Assert.Empty(DeskPay.Engine.Pending());
        // A second start finds nothing more to do.
        DeskPay.Restart();
        Assert.Equal("", DeskPay.RecoverAtStart(null));
        Assert.Single(Store.LoadSales(DateTime.Today, DateTime.Today));
    }

    [Fact]
    public void QrPaidOnTheSimulatorLivesItsMinutesAndIsTakenOnce()
    {
        Shop();
        Store.Settings.Set("pay_qr_expiry_min", "2");
        Sale s = Cart(1, 15m);
        Assert.True(DeskPay.QrLive);
        // The customer pays on the simulator (its window's Pay button).
        // Pressed once the provider has started the QR (before that the simulator's buttons do nothing).
        using (Press<QrPayForm>(() => L.T("pdk_sim_pay"), ready: f => f.Result.Attempt != null))
        {
            PayTake take = DeskPay.TakeQr(null, s.Due, DeskPay.NewSaleKey(), DeskPay.CartOf(s, 0, false));
            Assert.True(take.Ok);
            Assert.True(take.Qr);
            SalePayment p = take.Pay.Single();
            Assert.Equal(SalePayment.Qr, p.Kind);
            Assert.Equal(15m, p.Amount);
            PaymentJournalEntry e = DeskPay.Engine.Journal.Find(take.PayKey);
            Assert.StartsWith("SIMQR:", e.QrPayload);
            // pay_qr_expiry_min is minutes: the code lives two minutes.
            double life = (e.ExpiresAtOr(DateTimeOffset.MinValue) - DateTimeOffset.Parse(e.Created)).TotalSeconds;
            Assert.InRange(life, 119, 121);
            Commit(s, take);
        }
        Assert.Empty(DeskPay.Engine.Pending());
        Assert.Equal("QR · " + L.T("pay_prov_simulator"), Receipt.Model(s, false).Find("pay").Label);

        // A QR the customer never pays is cancelled at the provider: nothing is taken.
        Sale unpaid = Cart(1, 15m);
        using (Press<QrPayForm>(() => L.T("pay_qr_cancel"), ready: f => f.Result.Attempt != null))
        {
            PayTake none = DeskPay.TakeQr(null, unpaid.Due, DeskPay.NewSaleKey(), DeskPay.CartOf(unpaid, 0, false));
            Assert.False(none.Ok);
        }
        PaymentJournalEntry cancelled = DeskPay.Engine.Journal.All().Single(x => x.State != AttemptState.Approved);
        Assert.Equal(AttemptState.Cancelled, cancelled.State);
        Assert.True(cancelled.Closed);
    }

    [Fact]
    public void CardByHandKeepsOnlyTheSlipsLastFourAndApprovalCode()
    {
        Shop();
        Store.Settings.Set("pay_card_driver", "manual");
        Store.Settings.Set("pay_card_ask_last4", "1");
        Assert.Null(DeskPay.Terminal());
        PayTake take;
        using (Press<CardConfirmForm>(() => L.T("pay_card_approved_btn"), f =>
        {
            TextBox[] boxes = All(f).OfType<TextBox>().ToArray();
            boxes[0].Text = "4111 1111 1111 9876";
            boxes[1].Text = "ab-12 34";
        }))
            take = DeskPay.TakeCard(null, 20m, "", "", true);
        Assert.True(take.Ok);
        Assert.False(take.Journalled);
        SalePayment p = take.Pay.Single();
        Assert.Equal(SalePayment.Hand, p.Kind);
        Assert.Equal("9876", p.Last4);
        Assert.Equal("AB1234", p.AuthCode);
        Assert.False(p.Verified);
        Sale s = Cart(2, 10m);
        Commit(s, take);
        ReceiptModel m = Receipt.Model(s, false);
        Assert.Equal(L.T("pay_ln_hand"), m.Find("pay").Label);
        Assert.Equal(L.T("pay_ln_unverified"), m.Find("pay_unverified").Label);

        // Declined on the slip: nothing is taken.
        using (Press<CardConfirmForm>(() => L.T("pay_card_declined_btn")))
            Assert.False(DeskPay.TakeCard(null, 20m, "", "", true).Ok);
    }

    [Fact]
    public void StaticQrShowsTheShopsPictureAndTheCashierConfirms()
    {
        Shop();
        Store.Settings.Set("pay_qr_mode", "static");
        Store.Settings.Set("feat_pay_qr", true);
        Store.Settings.Set("pay_qr_receipt", true);
        Store.Settings.Set("pay_qr_label", "Scan to pay");
        string picture = System.IO.Path.Combine(Store.DataDir, "wallet-qr.png");
        using (var b = new System.Drawing.Bitmap(40, 40)) b.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
        PayQr.SetFrom(picture);
        try
        {
            Assert.True(DeskPay.QrButton);
            Assert.False(DeskPay.QrLive);
            PayTake take;
            bool shown = false;
            using (Press<StaticQrForm>(() => L.T("ptl_static_yes"), f => shown = All(f).OfType<QrBox>().Single().Image != null))
                take = DeskPay.TakeQr(null, 15m, "", "");
            Assert.True(shown);
            Assert.True(take.Ok);
            Assert.True(take.Qr);
            Assert.Equal(DeskPay.StaticNote, take.Pay.Single().Note);
            Assert.Equal(15m, take.Pay.Single().Amount);
            Sale s = Cart(1, 15m);
            Commit(s, take);
            // The shop's QR prints under the receipt with its caption.
            Assert.Equal("Scan to pay", Receipt.Model(s, false).Footer.PayQrLabel);
            using (Press<StaticQrForm>(() => L.T("ptl_static_no")))
                Assert.False(DeskPay.TakeQr(null, 15m, "", "").Ok);
        }
        finally { PayQr.Reset(); }
    }

    [Fact]
    public void DynamicQrThroughTheCloudApi_PaidOnTheCustomersDisplayOrCancelled()
    {
        using (var cloud = new CloudStandIn())
        {
            cloud.AddUser("u1", "Ann", "owner", "pw1234");
            // The provider's keys are kept at the cloud; the till picks the same live provider.
            cloud.SetSetting("pay_qr_provider", "instapay");
            cloud.Start();
            TestShop.Fresh();
            Store.Settings.Set("mode", "cloud");
            Store.Settings.Set("cloud_api", cloud.Url);
            Store.Settings.Save();
            TestShop.Restart();
            try
            {
                CloudLink.Pair(cloud.Url, cloud.IssueCode(), "Till A");
                CloudLink.LoadBundle();
                Session.Current = Store.FindUser("u1");
                Store.Settings.Set("pay_qr_mode", "live");
                Store.Settings.Set("pay_qr_provider", "instapay");
                Store.Settings.Set("feat_cust_display", true);
                Store.Settings.Set("cust_screen", 1);
                DeskPay.Restart();
                CustomerDisplay.Apply();
                Assert.True(DeskPay.QrLive);

                // The QR shows on the till and on the customer's screen; the customer pays it in the bank's app.
                bool onDisplay = false;
                PayTake take;
                using (Poll(() => Application.OpenForms.OfType<QrPayForm>().Any(f => All(f).OfType<QrBox>().Single().Image != null), () =>
                {
                    Form shown = Application.OpenForms.Cast<Form>().Single(x => x.Text == L.T("cust_display_type"));
                    onDisplay = CustomerDisplay.Mode == "payment" && All(shown).OfType<PictureBox>().Any(b => b.Visible && b.Image != null);
                    cloud.PayQr(cloud.QrKeys.Single());
                }))
                    take = DeskPay.TakeQr(null, 25m, DeskPay.NewSaleKey(), "");
                Assert.True(onDisplay);
                Assert.True(take.Ok);
                SalePayment p = take.Pay.Single();
                Assert.Equal((SalePayment.Qr, "instapay", 25m), (p.Kind, p.Driver, p.Amount));
                Assert.StartsWith("CLOUDPAY|", DeskPay.Engine.Journal.Find(take.PayKey).QrPayload);
                var sale = new Sale { Tender = "CARD" };
                sale.Pay.AddRange(take.Pay);
                Assert.Equal("QR · InstaPay", Receipt.Model(sale, false).Find("pay").Label);

                // A second QR the customer never pays: the cashier cancels it and the server holds it cancelled.
                using (Poll(() => Application.OpenForms.OfType<QrPayForm>().Any(f => All(f).OfType<QrBox>().Single().Image != null), () =>
                    All(Application.OpenForms.OfType<QrPayForm>().Single()).OfType<Button>().Single(b => b.Text == L.T("pay_qr_cancel")).PerformClick()))
                    Assert.False(DeskPay.TakeQr(null, 30m, DeskPay.NewSaleKey(), "").Ok);
                Assert.Equal("cancelled", cloud.QrState(cloud.QrKeys[1]));
            }
            finally
            {
                CustomerDisplay.CloseDisplay();
                CloudLink.Stop();
                CloudLink.Identity = null;
                CloudLink.Api = null;
                Session.Current = null;
                Store.CloudMode = false;
            }
        }
    }

    // Runs an action once, on the window's thread, as soon as a condition holds.
    static System.Windows.Forms.Timer Poll(Func<bool> ready, Action act)
    {
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += delegate
        {
            if (!ready()) return;
            t.Stop();
            act();
        };
        t.Start();
        return t;
    }
}
