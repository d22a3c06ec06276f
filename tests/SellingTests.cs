/*
 * Runs the till end to end as a cashier would, through the built executable's self-test and
 * through Program.Main, the main window, the reports, the return screen and the shift calls. Each
 * test starts from TestShop.Fresh. Drive performs an action and answers, with the matching On
 * handler, each window that action opens. It returns the opened windows' type names in order,
 * which the tests compare against the expected sequence. Store and its settings are the shared
 * state that each test checks after the windows close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

/// <summary>The program starts and sells. Program.Main, the main window, the reports and
/// the return screen run here under Xvfb, driven as a cashier drives them: each window an action
/// opens is answered as the cashier would.</summary>
public class SellingTests
{
    [Fact]
    public void SelfTestRunsItsChecksAndExitsWithTheirResult()
    {
        string output, errors;
        // Launches the built executable in its self-test mode and captures both output streams
        // separately.
        int exit = Exec(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalteRio.exe"), "--selftest", 60, out output, out errors);
        // The error stream is appended so that the failure message and the Contains checks see
        // everything the process wrote.
        output += errors;
        Assert.True(exit == 0, "exit " + exit + ": " + output);
        Assert.Contains(" 0 failed", output);
        Assert.Contains("ok    sale money", output);
    }

    [Fact]
    public void ACashSaleOnTheMainWindowShowsInTheReportsAndComesBackThroughAReturn()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("feat_returns", true);   // Settings → Features → Returns
        // The nudge to make a user per cashier shows once the machine's trial is 3 days old; seen.
        Store.Settings.Set("users_nudge_shown", true);
        // Price 12.5 and stock 10: two taps sell 2 × 12.5 = 25, which leaves the stock at 8.
        Product tea = Shelf("Mint tea", 12.5m, 10m);
        // A second product gives the main window a tile that must not be picked; the tile is found
        // by its Tag being the tea object itself.
        Shelf("Coffee", 30m, 10m);

        using (var main = Track(new MainForm()))
        {
            main.Show();
            Application.DoEvents();
            // A tile tapped twice is one line of two; the pay key asks what was handed over and
            // shows the change.
            Button tile = All(main).OfType<Button>().First(b => b.Tag == tea);
            tile.PerformClick();
            tile.PerformClick();
            string change = null;
            // Paying 50 against a total of 25 should produce a change screen showing 25. The
            // sequence also proves that exactly a number pad and then the change window opened.
            Assert.Equal(new[] { "NumPad", "ChangeForm" }, Drive(() => Btn(main, "pay").PerformClick(),
                On(f => f is NumPad, Pad("50")),
                On(f => f.GetType().Name == "ChangeForm", f => { change = Texts(f); Btn(f, "ok").PerformClick(); })));
            Assert.Contains(L.T("change") + "  " + Fmt.MoneyCur(25m), change);
            // Exit asks for confirmation first; answering yes hides the window, which the next
            // assertion checks.
            Drive(() => Btn(main, "exit").PerformClick(), On(f => HasText(f, "confirm_exit"), f => Btn(f, "yes").PerformClick()));
            Assert.False(main.Visible);
        }

        // Single holds because the fresh shop has no other sale today. That sale's single line
        // carries quantity 2, confirming that two taps merged into one line.
        Sale sale = Store.LoadSales(DateTime.Today, DateTime.Today).Single();
        Assert.Equal(new object[] { "SALE", 1, "CASH", 25m, 50m, 2m, "Owner" },
            new object[] { sale.Kind, sale.ReceiptNo, sale.Tender, sale.Total, sale.Paid, sale.Lines.Single().Qty, sale.Cashier });
        Assert.Equal(8m, Store.FindById(tea.Id).Stock);

        // Opens directly on the receipts tab so that today's total and the receipt list are
        // already built after one DoEvents.
        using (var reports = new ReportsForm(ReportsForm.TabReceipts))
        {
            reports.Show();
            Application.DoEvents();
            Assert.Contains(All(reports).OfType<Label>(), l => l.Text == Fmt.MoneyCur(25m));   // today's total
            // The receipts list is the one whose rows are tagged with Sale objects; other list
            // views on the form are skipped.
            ListView receipts = All(reports).OfType<ListView>().First(lv => lv.Items.Cast<ListViewItem>().Any(i => i.Tag is Sale));
            ListViewItem row = receipts.Items.Cast<ListViewItem>().Single(i => ((Sale)i.Tag).ReceiptNo == 1);
            row.Selected = true;
            // Return (F8): the return screen takes one of the two teas back in cash.
            string shown = null;
            // Expected order: the return screen, a number pad for the quantity, then two plain
            // forms. These are the confirmation of 12.5 for one item and the success message
            // naming the return's receipt number 2.
            Assert.Equal(new[] { "ReturnForm", "NumPad", "Form", "Form" }, Drive(() => Btn(reports, "return_btn").PerformClick(),
                On(f => f is ReturnForm, f =>
                {
                    // A line must be selected before the quantity button, or there is nothing to
                    // take back.
                    All(f).OfType<ListView>().Single().Items[0].Selected = true;
                    Btn(f, "return_qty").PerformClick();
                    // The screen's text is read before confirming, while it still shows the refund
                    // of 12.5.
                    shown = Texts(f);
                    Btn(f, "return_confirm").PerformClick();
                }),
                On(f => f is NumPad, Pad("1")),
                On(f => HasText(f, "return_confirm_msg", Fmt.MoneyCur(12.5m), 1), f => Btn(f, "yes").PerformClick()),
                On(f => HasText(f, "returned_ok", 2, Fmt.MoneyCur(12.5m)), f => Btn(f, "ok").PerformClick())));
            Assert.Contains(Fmt.MoneyCur(12.5m), shown);
        }

        Sale back = Store.LoadSales(DateTime.Today, DateTime.Today).Single(s => s.Kind == "RETURN");
        // The return refers back to receipt 1 and takes the next number, 2. Its total is negative:
        // −12.5 for one tea at 12.5.
        Assert.Equal(new object[] { 1, 2, -12.5m, "CASH" }, new object[] { back.RefNo, back.ReceiptNo, back.Total, back.Tender });
        // One tea comes back onto the shelf: 8 + 1 = 9.
        Assert.Equal(9m, Store.FindById(tea.Id).Stock);
        ShiftSummary day = Shifts.Summarize(null, false);
        // The day summary counts the sale and the return separately: sales 25, refunds 12.5.
        Assert.Equal(new object[] { 1, 1, 25m, 12.5m }, new object[] { day.Receipts, day.Returns, day.Sales, day.Refunds });
    }

    [Fact]
    public void TheReceiptsTabPrintsTheThermalInvoiceOnTheReceiptPrinterAndTheA4OneOnTheA4Printer()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("feat_invoice", true);   // Settings → Features → Invoices
        Store.Settings.Set("invoice_format", "thermal");
        // The sale is written straight to the store, without the main window, so the test
        // exercises only printing from the receipts tab.
        var sale = new Sale { Time = DateTime.Now, Cashier = "Owner", Tender = "CASH", Paid = 30m };
        sale.Lines.Add(new SaleLine { ProductId = "x", Name = "Mint tea", Price = 12.5m, Qty = 2m });
        sale.ReceiptNo = Store.NextReceiptNo();
        Store.AppendSale(sale);
        using (var printer = new RawTcpPrinter())
        {
            string table = Path.Combine(Store.DataDir, "queues.tsv");
            // The queue table maps the queue name "Shop receipt" to a text-only driver at the
            // local raw TCP listener's port. The environment variable on the next line makes the
            // program read this table.
            File.WriteAllText(table, "Shop receipt\tGeneric / Text Only\t127.0.0.1:" + printer.Port + "\n");
            Environment.SetEnvironmentVariable("WINSPOOL_QUEUES", table);
            try
            {
                Store.Settings.Set("printer", "Shop receipt");
                using (var reports = new ReportsForm(ReportsForm.TabReceipts))
                {
                    reports.Show();
                    Application.DoEvents();
                    All(reports).OfType<ListView>().First(lv => lv.Items.Cast<ListViewItem>().Any(i => i.Tag is Sale)).Items[0].Selected = true;
                    Btn(reports, "invoice_thermal").PerformClick();
                    Assert.True(printer.WaitFor(1));
                    // The bytes the listener received must equal the raster job built from the
                    // same sale's receipt model.
                    Assert.Equal(Receipt.RasterOfModel(Receipt.Model(sale, true)).Job, printer.Jobs[0]);
                }
                // On A4 it goes to the A4 printer (here none is set, and this machine has no queue: the
                // failure is shown). The A4 page itself: PrintingTests.
                Store.Settings.Set("invoice_format", "a4");
                using (var reports = new ReportsForm(ReportsForm.TabReceipts))
                {
                    reports.Show();
                    Application.DoEvents();
                    All(reports).OfType<ListView>().First(lv => lv.Items.Cast<ListViewItem>().Any(i => i.Tag is Sale)).Items[0].Selected = true;
                    Drive(() => Btn(reports, "invoice_a4").PerformClick(),
                        On(f => HasText(f, "print_error", L.T("no_printer")), f => Btn(f, "ok").PerformClick()));
                }
                // Still one job: the A4 attempt failed with the no-printer message and sent
                // nothing to the receipt printer.
                Assert.Single(printer.Jobs);
            }
            finally { Environment.SetEnvironmentVariable("WINSPOOL_QUEUES", null); }
        }
    }

    [Fact]
    public void AShiftOpensWithAFloatTakesCashInAndOutAndClosesWithItsZReport()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("feat_shifts", true);
        Assert.Null(Shifts.Current());
        bool opened = false;
        // With shifts enabled and none open, EnsureOpen asks for the opening float on a number
        // pad; 200 is entered.
        Drive(() => opened = Shifts.EnsureOpen(null), On(f => f is NumPad, Pad("200")));
        Assert.True(opened);
        Assert.Equal(200m, Shifts.Current().Float);
        Assert.True(Shifts.EnsureOpen(null));   // an open shift asks nothing

        var s = new Sale { Time = DateTime.Now, Cashier = "Owner", Tender = "CASH", Paid = 40m };
        s.Lines.Add(new SaleLine { ProductId = "x", Name = "Tea", Price = 20m, Qty = 2m });
        s.ReceiptNo = Store.NextReceiptNo();
        Store.AppendSale(s);
        Shifts.CashIn(50m, "change from the bank");
        Shifts.CashOut(15m, "milk");

        ShiftSummary x = Shifts.Summarize(Shifts.Current());
        Assert.Equal(275m, x.Expected);   // 200 + 40 + 50 - 15
        Receipt.DocModel xr = Shifts.Report(x, false, 0m);
        Assert.Equal(L.T("x_report"), xr.Title);
        // Cash out appears as a row with its reason and a negated amount, formatted as "- 15.00".
        Assert.Contains(xr.Rows, r => r.Left.EndsWith(L.T("cash_out") + " - milk") && r.Right == "- 15.00");
        Assert.Equal(Fmt.MoneyCur(275m), xr.TotalValue);

        // Counted 270 against the expected 275; closing clears the current shift.
        Shifts.Close(270m, x.Expected);
        Assert.Null(Shifts.Current());
        // The Z report is built from the earlier summary x, with the counted amount. Its total is
        // the difference, 270 − 275 = −5.
        Receipt.DocModel z = Shifts.Report(x, true, 270m);
        Assert.Equal(L.T("z_report"), z.Title);
        Assert.Equal(Fmt.MoneyCur(-5m), z.TotalValue);   // five short
        Assert.True(z.Signature);
        // The next sale asks for a new float.
        Drive(() => opened = Shifts.EnsureOpen(null), On(f => f is NumPad, f => Btn(f, "cancel").PerformClick()));
        Assert.False(opened);
    }

    [Fact]
    public void ProgramMainTakesANewInstallationThroughItsFirstStartToTheMainWindow()
    {
        TestShop.Fresh();
        // Removes the folder that Fresh prepared, so Main sees no data at all.
        Directory.Delete(Store.DataDir, true);   // a new installation: no data folder yet
        // The handlers are built ahead so they can be passed to Drive in any order. The one for
        // the main window checks that the session belongs to the owner just created, then asks to
        // exit.
        var exit = On(f => f is MainForm, f =>
        {
            Track((MainForm)f);
            Assert.Equal("Owner", Session.Name);
            Btn(f, "exit").PerformClick();
        });
        var yesExit = On(f => HasText(f, "confirm_exit"), f => Btn(f, "yes").PerformClick());
        // Run from under the temp folder (as a test build may be), the program warns first.
        var fromTemp = On(f => Texts(f).Contains("Continue anyway?"),
            f => All(f).OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes").PerformClick());
        // Answers each first-start window in turn: the temp-folder warning, local mode, owner name
        // and password twice, grocery as the store type, closing the printer help, the store-type
        // confirmation, and declining the catalogue offer.
        List<string> first = Drive(() => Program.Main(new string[0]), fromTemp,
            On(f => f is ModePickForm, f => All(f).OfType<Button>().Single(b => b.Name == "mode_pick_local").PerformClick()),
            On(f => f is FirstRunForm, f =>
            {
                TextBox[] boxes = All(f).OfType<TextBox>().ToArray();
                boxes[0].Text = "Owner";
                boxes[1].Text = "secret12";
                boxes[2].Text = "secret12";
                Btn(f, "ok").PerformClick();
            }),
            On(f => f is StoreTypePickForm, f =>
            {
                // A click on the grocery card.
                Label card = All(f).OfType<Label>().First(l => l.Text == L.T("store_grocery"));
                // A Label has no PerformClick, so its protected OnClick is invoked through
                // reflection to fire the card's click handler.
                typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(card, new object[] { EventArgs.Empty });
            }),
            On(f => f is PrinterHelpForm, f => f.Close()),
            On(f => HasText(f, "store_type_applied", L.T("store_grocery"), ""), f => Btn(f, "ok").PerformClick()),
            On(f => HasText(f, "catalog_offer"), f => Btn(f, "no").PerformClick()),   // the catalogue offer, with or without a count
            exit, yesExit);
        // List.Remove drops only the first "MessageBoxForm", so the first three remaining names
        // can be checked as the pick, first-run and store-type windows.
        first.Remove("MessageBoxForm");
        Assert.Equal(new[] { "ModePickForm", "FirstRunForm", "StoreTypePickForm" }, first.Take(3));
        // MainForm is second to last because the exit confirmation opens after it.
        Assert.Equal("MainForm", first[first.Count - 2]);
        Assert.Equal("local", Store.Settings.Get("mode", ""));
        Assert.Equal("grocery", Store.Settings.Get("store_type", ""));
        // The owner's password was stored so that "secret12" verifies against it.
        Assert.True(Store.VerifyPassword(Store.FindUserByName("Owner"), "secret12"));
        // (The next start's login window: StartTests.LoginSignsInByPasswordOrCardAndRefusesAWrongPassword.)
    }
}
