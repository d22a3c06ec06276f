using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalteRio;
using Xunit;

/// <summary>Issue 23: the main window's other jobs, driven through its own buttons as a cashier
/// drives them (card, on account, hold and resume, void last, reprint, open drawer); each window an
/// action opens is answered as the cashier would.</summary>
public class TillTests
{
    static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
    }

    static string Texts(Form f)
    {
        var box = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        return f.GetType().Name + ": " + (box != null ? box.GetValue(f) + " | " : "")
            + string.Join(" | ", All(f).OfType<Label>().Select(l => l.Text).Where(x => x.Length > 0));
    }

    static Button Btn(Control root, string key) { return All(root).OfType<Button>().First(b => b.Text == L.T(key) && b.Visible); }

    /// <summary>As SellingTests.Drive: runs <paramref name="act"/> and answers each modal window it
    /// opens with the first handler that matches; a modal window none matches fails the test.</summary>
    static List<string> Drive(Action act, params KeyValuePair<Func<Form, bool>, Action<Form>>[] handlers)
    {
        var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        var order = new List<string>();
        var stray = new List<string>();
        var t = new Timer { Interval = 60 };
        t.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (seen.Contains(f) || !f.Visible || !f.Modal) continue;
                seen.Add(f);
                var h = handlers.FirstOrDefault(x => x.Key(f));
                if (h.Value == null) { stray.Add(Texts(f)); f.DialogResult = DialogResult.Cancel; continue; }
                order.Add(f.GetType().Name);
                Form target = f;
                f.BeginInvoke(new Action(() => h.Value(target)));
            }
        };
        t.Start();
        try { act(); } finally { t.Stop(); t.Dispose(); }
        Assert.Empty(stray);
        return order;
    }

    static KeyValuePair<Func<Form, bool>, Action<Form>> On(Func<Form, bool> match, Action<Form> step)
    {
        return new KeyValuePair<Func<Form, bool>, Action<Form>>(match, step);
    }

    static bool Says(Form f, string key, params object[] args)
    {
        string text = L.T(key, args);
        return Texts(f).Contains(text);
    }

    static Action<Form> Pad(string digits)
    {
        return f =>
        {
            foreach (char c in digits) All(f).OfType<Button>().First(b => b.Text == c.ToString()).PerformClick();
            Btn(f, "ok").PerformClick();
        };
    }

    static Product Shelf(string name, decimal price, decimal stock)
    {
        var p = new Product { Id = Store.NewProductId(), Name = name, Category = "Drinks", Price = price, Cost = price / 2, Stock = stock, Par = 1m };
        Store.AddInCategory(p);
        Store.SaveProducts();
        return p;
    }

    static void Shop()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("users_nudge_shown", true);
    }

    static MainForm Till()
    {
        var main = new MainForm();
        main.Show();
        Application.DoEvents();
        return main;
    }

    static void Tap(MainForm main, Product p) { All(main).OfType<Button>().First(b => b.Tag == p).PerformClick(); }

    static void PayCash(MainForm main, string given)
    {
        Drive(() => Btn(main, "pay").PerformClick(),
            On(f => f is NumPad, Pad(given)),
            On(f => f.GetType().Name == "ChangeForm", f => Btn(f, "ok").PerformClick()));
    }

    static string Status(MainForm main)
    {
        var field = typeof(MainForm).GetField("_status", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        return ((Control)field.GetValue(main)).Text;
    }

    [Fact]
    public void CardOnTheSimulatorTerminalPaysTheCartAndVoidLastReversesIt()
    {
        Shop();
        Store.Settings.Set("pay_card_driver", "simulator");
        Store.Settings.Save();
        DeskPay.Restart();
        DeskPay.SimDelayMs = 0;
        DeskPay.Wait = ms => { };
        Product tea = Shelf("Mint tea", 12.5m, 10m);
        using (MainForm main = Till())
        {
            Tap(main, tea);
            Tap(main, tea);
            // The terminal's window follows the charge and closes itself once it is approved.
            Assert.Equal(new[] { "CardTerminalForm" }, Drive(() => Btn(main, "pay_card").PerformClick(), On(f => f is CardTerminalForm, f => { })));
            Sale sale = Store.LoadSales(DateTime.Today, DateTime.Today).Single();
            Assert.Equal(new object[] { "CARD", 25m, "4242", "simulator" },
                new object[] { sale.Tender, sale.Total, sale.Pay.Single().Last4, sale.Pay.Single().Driver });
            Assert.Equal(8m, Store.FindById(tea.Id).Stock);
            Assert.Empty(DeskPay.Engine.Pending());
            Assert.Equal(L.T("card_paid", sale.DisplayNo), Status(main));

            // Void last: the cashier says yes; the card is refunded on the terminal, the stock comes back.
            Drive(() => Btn(main, "void_last").PerformClick(),
                On(f => Says(f, "confirm_void", sale.DisplayNo, Fmt.MoneyCur(25m)), f => Btn(f, "yes").PerformClick()),
                On(f => Says(f, "pay_refund_through", Fmt.MoneyCur(25m), L.T("pay_prov_simulator")), f => Btn(f, "yes").PerformClick()),
                On(f => f is CardTerminalForm, f => { }),
                On(f => Texts(f).Contains(L.T("pay_refund_done", Fmt.MoneyCur(25m), "\u0001").Split('\u0001')[0]), f => Btn(f, "ok").PerformClick()));
            Assert.Equal(L.T("voided", sale.DisplayNo), Status(main));
            Assert.Equal(10m, Store.FindById(tea.Id).Stock);
            Assert.Empty(DeskPay.Engine.Pending());
            Assert.Contains(DeskPay.Engine.Journal.All(), e => e.Kind != PaymentKind.Sale && e.State == AttemptState.Approved && e.AmountMinor == 2500);
            // Nothing is left to void.
            Btn(main, "void_last").PerformClick();
            Assert.Equal(L.T("no_last"), Status(main));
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
                    All(f).OfType<ComboBox>().Single().Text = "Amal";
                    Btn(f, "ok").PerformClick();
                }));
            Sale sale = Store.LoadSales(DateTime.Today, DateTime.Today).Single();
            Assert.Equal(new object[] { "CREDIT", amal.Id, 12.5m, 0m }, new object[] { sale.Tender, sale.CustomerId, sale.Total, sale.Paid });
            Assert.Equal(12.5m, Store.CustomerBalance(amal.Id));
            Assert.Equal(L.T("charged_to", "Amal", Fmt.MoneyCur(12.5m)), Status(main));
            // Cancelling the pick charges nobody.
            Tap(main, tea);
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
            Button held = All(main).OfType<Button>().First(b => b.Text == L.T("held_count", 1));
            Drive(() => held.PerformClick(), On(f => f is TablesForm, f =>
            {
                All(f).OfType<ListView>().Single().Items[0].Selected = true;
                Btn(f, "resume").PerformClick();
            }));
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
                Assert.Equal(new byte[] { 0x1B, 0x70, 0, 25, 250, 0x1B, 0x70, 1, 25, 250 }, box.Jobs[0]);
                // A box that is not there shows on the status line.
                Store.Settings.Set("drawer_tcp_port", 1);
                Btn(main, "open_drawer").PerformClick();
                Assert.StartsWith(L.T("drawer_error", "").Trim(), Status(main));
            }
            finally { Environment.SetEnvironmentVariable("WINSPOOL_QUEUES", null); }
        }
    }
}
