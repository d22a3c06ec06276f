/*
 * Runs the main window as a cashier would, on a fresh store for each test, and answers each window
 * an action opens through TestUi's Drive and On. Results are checked in four places: the sales
 * Store saved for today, product stock, the DeskPay engine's pending list and journal, and the
 * private status line, which is read by reflection. The card tests change the static DeskPay
 * setup: the driver is saved before DeskPay.Restart, and the simulator delay and wait are set
 * after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

/// <summary>The main window's other jobs, driven through its own buttons as a cashier
/// drives them (card, on account, hold and resume, void last, reprint, open drawer); each window an
/// action opens is answered as the cashier would.</summary>
public class TillTests
{
    /// <summary>
    /// Each till test starts from a fresh store with an owner, and users_nudge_shown is set before
    /// any MainForm is built.
    /// </summary>
    static void Shop()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("users_nudge_shown", true);
    }

    /// <summary>The shop, its cards paid on the simulator terminal (whose window stays up while it talks
    /// to the bank, long enough to be seen), and the tea on its shelf.</summary>
    static Product CardShop(bool split = false)
    {
        Shop();
        if (split) Store.Settings.Set("feat_split", true);   // Settings → Features → Split payment
        // The driver is set and saved before DeskPay.Restart, so the restarted engine charges
        // through the simulator.
        Store.Settings.Set("pay_card_driver", "simulator");
        Store.Settings.Save();
        DeskPay.Restart();
        DeskPay.SimDelayMs = 300;
        // Wait becomes a real sleep, so the 300 ms delay passes on the test thread.
        DeskPay.Wait = ms => System.Threading.Thread.Sleep(ms);
        // Priced 12.5 with 10 in stock, so two taps make a 25 cart and leave 8 on the shelf.
        return Shelf("Mint tea", 12.5m, 10m);
    }

    static MainForm Till()
    {
        // Showing the form and pumping messages once lets it build its buttons before tests look
        // them up.
        var main = Track(new MainForm());
        main.Show();
        Application.DoEvents();
        return main;
    }

    /// <summary>
    /// A product's button is the one whose Tag is that Product object; First throws if the grid has
    /// none.
    /// </summary>
    static void Tap(MainForm main, Product p) { All(main).OfType<Button>().First(b => b.Tag == p).PerformClick(); }

    static void PayCash(MainForm main, string given)
    {
        // Pay opens the number pad, which is given the amount; the change window that follows is
        // closed with ok.
        Drive(() => Btn(main, "pay").PerformClick(),
            On(f => f is NumPad, Pad(given)),
            On(f => f.GetType().Name == "ChangeForm", f => Btn(f, "ok").PerformClick()));
    }

    static string Status(MainForm main)
    {
        // The status line is a private field, so renaming _status breaks every status check here.
        var field = typeof(MainForm).GetField("_status", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        return ((Control)field.GetValue(main)).Text;
    }

    /// <summary>
    /// The refund-done message is matched only up to its second argument: the text is formatted
    /// with a marker character and cut there.
    /// </summary>
    [Fact]
    public void CardOnTheSimulatorTerminalPaysTheCartAndVoidLastReversesIt()
    {
        Product tea = CardShop();
        using (MainForm main = Till())
        {
            Tap(main, tea);
            Tap(main, tea);
            // The terminal's window follows the charge and closes itself once it is approved.
            Assert.Equal(new[] { "CardTerminalForm" }, Drive(() => Btn(main, "pay_card").PerformClick(), On(f => f is CardTerminalForm, f => { })));
            // Single also proves that exactly one sale was saved today.
            Sale sale = Store.LoadSales(DateTime.Today, DateTime.Today).Single();
            // 25 is 2 × 12.5; 4242 and simulator are what the simulator terminal records for the
            // payment.
            Assert.Equal(new object[] { "CARD", 25m, "4242", "simulator" },
                new object[] { sale.Tender, sale.Total, sale.Pay.Single().Last4, sale.Pay.Single().Driver });
            Assert.Equal(8m, Store.FindById(tea.Id).Stock);
            // An approved charge leaves no pending attempt behind.
            Assert.Empty(DeskPay.Engine.Pending());
            Assert.Equal(L.T("card_paid", sale.DisplayNo), Status(main));

            // Void last: the cashier says yes; the card is refunded on the terminal, the stock comes back.
            Drive(() => Btn(main, "void_last").PerformClick(),
                On(f => HasText(f, "confirm_void", sale.DisplayNo, Fmt.MoneyCur(25m)), f => Btn(f, "yes").PerformClick()),
                On(f => HasText(f, "pay_refund_through", Fmt.MoneyCur(25m), L.T("pay_prov_simulator")), f => Btn(f, "yes").PerformClick()),
                On(f => f is CardTerminalForm, f => { }),
                On(f => Texts(f).Contains(L.T("pay_refund_done", Fmt.MoneyCur(25m), "\u0001").Split('\u0001')[0]), f => Btn(f, "ok").PerformClick()));
            Assert.Equal(L.T("voided", sale.DisplayNo), Status(main));
            Assert.Equal(10m, Store.FindById(tea.Id).Stock);
            Assert.Empty(DeskPay.Engine.Pending());
            // The refund shows in the journal as an approved non-sale attempt of 2500 minor units,
            // that is 25.00.
            Assert.Contains(DeskPay.Engine.Journal.All(), e => e.Kind != PaymentKind.Sale && e.State == AttemptState.Approved && e.AmountMinor == 2500);
            // Nothing is left to void.
            Btn(main, "void_last").PerformClick();
            // After the void there is no last sale, so a second void only sets the status line.
            Assert.Equal(L.T("no_last"), Status(main));
        }
    }

    [Fact]
    public void SplitPaymentTakesPartInCashAndTheRestOnTheCard()
    {
        Product tea = CardShop(split: true);
        using (MainForm main = Till())
        {
            Tap(main, tea);
            Tap(main, tea);
            // 10 in cash; the card box takes the rest, and the terminal charges it.
            Assert.Equal(new[] { "SplitPayForm", "CardTerminalForm" }, Drive(() => Btn(main, "split_pay").PerformClick(),
                On(f => f is SplitPayForm, f =>
                {
                    All(f).OfType<TextBox>().First().Text = "10";
                    // With 10 in cash on a 25 cart, the card box already shows the remaining 15.
                    Assert.Equal(Fmt.Money(15m), All(f).OfType<TextBox>().Last().Text);
                    Btn(f, "ok").PerformClick();
                }),
                On(f => f is CardTerminalForm, f => { })));
            Sale sale = Store.LoadSales(DateTime.Today, DateTime.Today).Single();
            // Only the card part goes through the terminal, so the journal holds a single entry of
            // 1500 minor units.
            Assert.Equal(new object[] { "SPLIT", 25m, 10m, 15m, 1500L },
                new object[] { sale.Tender, sale.Total, sale.PaidCash, sale.PaidCard, DeskPay.Engine.Journal.All().Single().AmountMinor });
            Assert.Equal(L.T("split_paid", Fmt.MoneyCur(10m), Fmt.MoneyCur(15m), sale.DisplayNo), Status(main));
            // More on the card than is owed is refused on the form; cancelled, nothing is sold.
            Tap(main, tea);
            Drive(() => Btn(main, "split_pay").PerformClick(),
                On(f => f is SplitPayForm, f =>
                {
                    // 20 on the card is more than the 12.5 owed, so ok brings up the
                    // split_card_too_big message and cancel then closes the form.
                    All(f).OfType<TextBox>().Last().Text = "20";
                    Btn(f, "ok").PerformClick();
                    Btn(f, "cancel").PerformClick();
                }),
                On(f => HasText(f, "split_card_too_big"), f => Btn(f, "ok").PerformClick()));
            // The cancelled second cart adds no sale, so the first one is still the only one.
            Assert.Single(Store.LoadSales(DateTime.Today, DateTime.Today));
        }
    }

    [Fact]
    public void OnAccountChargesTheCustomerPickedAndAddsToTheirBalance()
    {
        Shop();
        Product tea = Shelf("Mint tea", 12.5m, 10m);
        Customer amal = Store.GetOrCreateCustomer("Amal", "0100");
        using (MainForm main = Till())
        {
            Tap(main, tea);
            Drive(() => Btn(main, "credit_pay_btn").PerformClick(),
                On(f => f is CustomerPickForm, f =>
                {
                    // The customer is chosen by typing the name into the combo box.
                    All(f).OfType<ComboBox>().Single().Text = "Amal";
                    Btn(f, "ok").PerformClick();
                }));
            Sale sale = Store.LoadSales(DateTime.Today, DateTime.Today).Single();
            // An on-account sale takes no money at the till: Paid is 0 and the full 12.5 is added
            // to the customer's balance.
            Assert.Equal(new object[] { "CREDIT", amal.Id, 12.5m, 0m }, new object[] { sale.Tender, sale.CustomerId, sale.Total, sale.Paid });
            Assert.Equal(12.5m, Store.CustomerBalance(amal.Id));
            Assert.Equal(L.T("charged_to", "Amal", Fmt.MoneyCur(12.5m)), Status(main));
            // Cancelling the pick charges nobody.
            Tap(main, tea);
            // Cancelling the pick leaves the sale count at one.
            Drive(() => Btn(main, "credit_pay_btn").PerformClick(), On(f => f is CustomerPickForm, f => Btn(f, "cancel").PerformClick()));
            Assert.Single(Store.LoadSales(DateTime.Today, DateTime.Today));
        }
    }

    [Fact]
    public void HoldParksTheCartAndResumeBringsItBackToBePaid()
    {
        Shop();
        Product tea = Shelf("Mint tea", 12.5m, 10m);
        Product coffee = Shelf("Coffee", 30m, 10m);
        using (MainForm main = Till())
        {
            Btn(main, "hold").PerformClick();   // an empty cart has nothing parked
            Assert.Equal(L.T("held_empty"), Status(main));
            Tap(main, tea);
            Tap(main, coffee);
            Btn(main, "hold").PerformClick();
            Assert.Equal(1, Store.ParkedCount());
            // Once a cart is parked, the hold counter is its own button, found by the held_count
            // text for 1.
            Button held = All(main).OfType<Button>().First(b => b.Text == L.T("held_count", 1));
            Drive(() => held.PerformClick(), On(f => f is TablesForm, f =>
            {
                // The parked cart is chosen by selecting its row before resuming.
                All(f).OfType<ListView>().Single().Items[0].Selected = true;
                Btn(f, "resume").PerformClick();
            }));
            // 50 covers the resumed 42.5, which is 12.5 tea plus 30 coffee.
            PayCash(main, "50");
            Sale sale = Store.LoadSales(DateTime.Today, DateTime.Today).Single();
            Assert.Equal(new[] { "Mint tea", "Coffee" }, sale.Lines.Select(l => l.Name));
            Assert.Equal(42.5m, sale.Total);
            Assert.Equal(0, Store.ParkedCount());
        }
    }

    [Fact]
    public void ReprintSendsTheLastReceiptAgainAndOpenDrawerKicksTheBox()
    {
        Shop();
        Product tea = Shelf("Mint tea", 12.5m, 10m);
        using (var printer = new RawTcpPrinter())
        using (var box = new RawTcpPrinter())
        using (MainForm main = Till())
        {
            // The queue table is tab-separated (name, driver, host and port) and sends the Shop
            // receipt queue to the local listener; the environment variable is cleared in finally
            // so later tests do not see it.
            string table = Path.Combine(Store.DataDir, "queues.tsv");
            File.WriteAllText(table, "Shop receipt\tGeneric / Text Only\t127.0.0.1:" + printer.Port + "\n");
            Environment.SetEnvironmentVariable("WINSPOOL_QUEUES", table);
            try
            {
                Store.Settings.Set("printer", "Shop receipt");
                Btn(main, "reprint").PerformClick();   // no sale yet
                Assert.Equal(L.T("no_last"), Status(main));
                Tap(main, tea);
                PayCash(main, "20");
                Sale sale = Store.LoadSales(DateTime.Today, DateTime.Today).Single();

                Btn(main, "reprint").PerformClick();
                Assert.True(printer.WaitFor(1));
                // The reprinted job must match, byte for byte, the last raster Receipt built.
                Assert.Equal(Receipt.LastRaster.Job, printer.Jobs[0]);
                Assert.Equal(L.T("receipt_printed", sale.DisplayNo), Status(main));

                Store.Settings.Set("drawer_mode", "none");
                Btn(main, "open_drawer").PerformClick();
                Assert.Equal(L.T("drawer_none"), Status(main));
                Store.Settings.Set("drawer_mode", "net");
                Store.Settings.Set("drawer_host", "127.0.0.1");
                Store.Settings.Set("drawer_tcp_port", box.Port);
                Btn(main, "open_drawer").PerformClick();
                Assert.True(box.WaitFor(1));
                // The exact bytes the listener received are compared, so any change to the drawer
                // command fails here.
                Assert.Equal(new byte[] { 0x1B, 0x70, 0, 25, 250, 0x1B, 0x70, 1, 25, 250 }, box.Jobs[0]);
                // A box that is not there shows on the status line.
                Store.Settings.Set("drawer_tcp_port", 1);
                // Nothing listens on port 1, so the connection fails.
                Btn(main, "open_drawer").PerformClick();
                // Filling drawer_error with an empty detail and trimming gives its fixed lead-in,
                // so the check holds whatever the error says, as long as the detail comes at the
                // end of the text.
                Assert.StartsWith(L.T("drawer_error", "").Trim(), Status(main));
            }
            finally { Environment.SetEnvironmentVariable("WINSPOOL_QUEUES", null); }
        }
    }
}
