/*
 * Drives the purchasing screens end to end the way a user would, then checks the outcome in the
 * store. For each window the code under test opens, the test queues an answer, then clicks buttons
 * found by their translated text. Each test starts from a fresh shop with an owner, switches
 * purchasing on through Purchasing, and builds its products and staff with the helpers below. The
 * flows covered are two-step approval of a request into an order, partial and full receiving,
 * invoice matching, supplier ageing and payments, request limits and budgets, and the reorder
 * builder. Answers are queued before the click that opens their windows, because those windows
 * open and close inside the click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

public class ProcurementTests
{
    /// <summary>
    /// Each test begins with StopAnswers, so no answers queued by an earlier test are still
    /// waiting.
    /// </summary>
    public ProcurementTests() { StopAnswers(); }

    // ── driving the screens ──

    /// <summary>Types a number on the number pad and presses OK.</summary>
    static (Type, Action<Form>) Pad(string number)
    {
        // C is pressed first so the typed number replaces what the pad shows. Each character is
        // then a key whose text is that character, the decimal point included: "5.5" presses 5, .
        // and 5.
        return (typeof(NumPad), f =>
        {
            Find(f, "C").PerformClick();
            foreach (char c in number) Find(f, c.ToString()).PerformClick();
            Find(f, L.T("ok")).PerformClick();
        });
    }

    /// <summary>
    /// Typed as Form, so it serves for any message or screen whose only step is to be closed.
    /// </summary>
    static readonly (Type, Action<Form>) Dismiss = (typeof(Form), f => f.Close());

    static (Type, Action<Form>) Note(string text)
    {
        // The prompt must hold exactly one text box; Single throws if it has none or several, and
        // that fails the test.
        return (typeof(TextPrompt), f => { All<TextBox>(f).Single().Text = text; Find(f, L.T("ok")).PerformClick(); });
    }

    /// <summary>A double click on a list row (the lists open their rows only that way).</summary>
    static void DoubleClick(ListView lv, int row)
    {
        // The row is selected first so the list's handler has an item to open. OnDoubleClick is
        // not public, so it is reached by reflection and raises the same event a real double click
        // would.
        lv.Items[row].Selected = true;
        typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(lv, new object[] { EventArgs.Empty });
    }

    static T Shown<T>(T f) where T : Form
    {
        // The size is set after Show so layout runs at a fixed 1366×768. DoEvents lets the form
        // finish building its buttons before the test looks for them.
        f.Show(); f.Size = new System.Drawing.Size(1366, 768);
        Application.DoEvents();
        return f;
    }

    // ── the shop ──

    static User Staff(string name, string perms)
    {
        // Every staff member is made as a cashier with the same password, and the rights string
        // adds only the right it names. For example, "+proc_request" lets a user send requests,
        // but approving them is refused with "rights".
        User u = Store.CreateUser(name, "cashier", "secret12");
        u.Perms = perms;
        Store.SaveUsers();
        return u;
    }

    static Product Stocked(string name, decimal cost, decimal stock)
    {
        // The price is twice the cost and the par is 10, so a stock of 2 leaves 8 to reorder. The
        // category "Dry" is the one the budget rule in the request test counts against.
        Product p = new Product { Id = Store.NewProductId(), Name = name, Category = "Dry", Price = cost * 2, Cost = cost, Stock = stock, Par = 10 };
        Store.Products.Add(p);
        Store.SaveProducts();
        return p;
    }

    static Supplier Purchasing()
    {
        // All three purchasing switches are saved before the supplier is fetched or made, so the
        // screens opened afterwards find the features on.
        Store.Settings.Set("feat_purchasing", true);
        Store.Settings.Set("feat_proc", true);
        Store.Settings.Set("feat_payables", true);
        Store.Settings.Save();
        return Store.GetOrCreateSupplier("Acme", "0100 222 3333");
    }

    /// <summary>
    /// A request over the two-step limit needs two different approvers, and the approved request
    /// then becomes a purchase order carrying its lines.
    /// </summary>
    [Fact]
    public void RequestApprovedInTwoStepsBecomesAPurchaseOrder()
    {
        TestShop.Fresh(); User owner = TestShop.Owner();
        Supplier acme = Purchasing();
        Product beans = Stocked("Beans", 5m, 2m);
        ProcSettings rules = new ProcSettings();
        // Totals are in minor units. TwoStepAbove 1000 means 10.00, so a request for 4 at 5.00
        // (2000) needs two approvals.
        rules.Rules["*"] = new ProcBranchRule { TwoStepAbove = 1000 };
        // SaveSettings, like every ProcDesk call in these tests, returns an empty string on
        // success and a reason code otherwise.
        Assert.Equal("", ProcDesk.SaveSettings(rules));
        User rana = Staff("Rana", "+proc_request"), hadi = Staff("Hadi", "+proc_approve");

        // Rana asks for 4 beans at 5.00 from Acme.
        Session.Current = rana;
        // The answers fill the request editor: search for the product, open its row (quantity pad,
        // then cost pad), choose the suggested supplier in the picker, then send and close the
        // result message.
        using (ProcHomeForm home = Shown(new ProcHomeForm(null)))
        {
            Answer((typeof(ProcRequestEditForm), f =>
                {
                    All<TextBox>(f).First().Text = "Beans";
                    DoubleClick(All<ListView>(f).First(), 0);
                    Find(f, b => b.Text.StartsWith(L.T("pcd_supplier_suggested"))).PerformClick();
                    Find(f, L.T("pcd_send")).PerformClick();
                }),
                Pad("4"), Pad("5"),
                (typeof(SupplierPickForm), f => { All<ComboBox>(f).Single().Text = "Acme"; Find(f, L.T("ok")).PerformClick(); }),
                Dismiss);
            Find(home, L.T("pcd_new_request")).PerformClick();
        }
        DeskReq req = ProcDesk.Requests().Single();
        // The total is 4 × 500 = 2000 minor units, which is above the limit of 1000, so the
        // request needs 2 steps and waits as pending.
        Assert.Equal(("pending", 2, 2000L, "Acme"), (req.State, req.Steps, req.Total, req.SupplierName));

        // First step by Hadi, who may not sign the second as well; the owner (a manager) signs it.
        Session.Current = hadi;
        Approve(req);
        // The user who signed the first step is refused the second with "twice".
        Assert.Equal("twice", ProcDesk.Decide(ProcDesk.Request(req.Id), "approve", ""));
        Session.Current = owner;
        // The request is read again before each step, so the screen sees the state the first
        // approval left.
        Approve(ProcDesk.Request(req.Id));
        Assert.Equal("approved", ProcDesk.Request(req.Id).State);

        // The approved request becomes the order to Acme.
        using (ProcRequestForm view = Shown(new ProcRequestForm(ProcDesk.Request(req.Id))))
        {
            // Saving the order editor raises a question that is answered No, and the final message
            // is closed.
            Answer((typeof(PurchaseOrderEditForm), f => Find(f, L.T("po_save")).PerformClick()),
                (typeof(Form), f => Find(f, L.T("no")).PerformClick()),
                Dismiss);
            Find(view, L.T("pcd_make_order")).PerformClick();
        }
        PurchaseOrder po = Store.LoadPurchaseOrders().Single();
        Assert.Equal(acme.Id, po.SupplierId);
        // The order line carries the requested quantity and cost unchanged: 4 at 5.00.
        Assert.Equal((beans.Id, 4m, 5m), (po.Lines.Single().ProductId, po.Lines.Single().Qty, po.Lines.Single().UnitCost));
        DeskReq ordered = ProcDesk.Request(req.Id);
        Assert.Equal("ordered", ordered.State);
        // The request now points at the order it made and has moved to "ordered".
        Assert.Equal(po.Id, ordered.Orders.Single().Id);
    }

    static void Approve(DeskReq r)
    {
        // Approving through the request screen: the note prompt is left empty, since approving
        // needs no note (unlike returning), and the result message is closed.
        using (ProcRequestForm view = Shown(new ProcRequestForm(r)))
        {
            Answer(Note(""), Dismiss);
            Find(view, L.T("pcd_approve")).PerformClick();
        }
    }

    /// <summary>
    /// An order keyed on its screen is received in two deliveries. Stock, order status, receiving
    /// entries and the supplier balance follow each delivery, and they are still there after a
    /// restart.
    /// </summary>
    [Fact]
    public void PurchaseOrderKeyedThenReceivedInPartAndInFullPutsTheStockUp()
    {
        TestShop.Fresh(); TestShop.Owner();
        Supplier acme = Purchasing();
        Product beans = Stocked("Beans", 5m, 2m);

        using (PurchaseOrdersForm orders = Shown(new PurchaseOrdersForm()))
        {
            Answer((typeof(PurchaseOrderEditForm), f =>
                {
                    All<TextBox>(f).First().Text = "Beans";
                    DoubleClick(All<ListView>(f).First(), 0);
                    // The supplier button's text begins with the translated "supplier" and a
                    // colon; clicking it opens the supplier picker.
                    Find(f, b => b.Text.StartsWith(L.T("supplier") + ":")).PerformClick();
                    Find(f, L.T("po_save")).PerformClick();
                }),
                Pad("10"), Pad("5"),
                (typeof(SupplierPickForm), f => { All<ComboBox>(f).Single().Text = "Acme"; Find(f, L.T("ok")).PerformClick(); }),
                (typeof(Form), f => Find(f, L.T("no")).PerformClick()));
            // The pads give 10 at 5.00, so the order is worth 50.00.
            Find(orders, L.T("po_new")).PerformClick();

            // 4 come first, at the ordered cost; the rest later.
            ListView list = All<ListView>(orders).Single();
            // The new order is the only row, and it must be selected before Receive, which acts on
            // the selected order.
            list.Items[0].Selected = true;
            Answer((typeof(PoReceiveForm), f =>
                {
                    // Typing one line opens a receive dialog for its quantity, and 4 of the 10 are
                    // booked.
                    All<ListView>(f).Single().Items[0].Selected = true;
                    Find(f, L.T("po_type_line")).PerformClick();
                    Find(f, L.T("po_book_delivery")).PerformClick();
                }),
                (typeof(ReceiveDialog), f => { All<TextBox>(f).First().Text = "4"; Find(f, L.T("receive")).PerformClick(); }),
                Dismiss);
            Find(orders, L.T("po_receive")).PerformClick();
            // With 4 of 10 in, the order is PARTIAL and stock goes 2 + 4 = 6.
            Assert.Equal("PARTIAL", Store.LoadPurchaseOrders().Single().Status);
            Assert.Equal(6m, Store.FindById(beans.Id).Stock);

            list.Items[0].Selected = true;
            Answer((typeof(PoReceiveForm), f =>
                {
                    // All outstanding fills in the remaining 6 with no dialog.
                    Find(f, L.T("po_all_outstanding")).PerformClick();
                    Find(f, L.T("po_book_delivery")).PerformClick();
                }),
                Dismiss);
            Find(orders, L.T("po_receive")).PerformClick();
        }
        PurchaseOrder po = Store.LoadPurchaseOrders().Single();
        Assert.Equal("CLOSED", po.Status);
        Assert.Equal(10m, po.Lines.Single().Received);
        // The checks after TestShop.Restart show the results outlast a restart: stock 2 + 4 + 6 =
        // 12, receipts of 4 then 6, and 10 × 5.00 = 50.00 owed to the supplier.
        TestShop.Restart();
        Assert.Equal(12m, Store.FindById(beans.Id).Stock);
        Assert.Equal(new[] { 4m, 6m }, Store.LoadReceiving().Select(r => r.Qty));
        Assert.Equal(50m, Store.SupplierBalances()[acme.Id]);
    }

    /// <summary>An order of 10 at 5.00 to the supplier, all received (what the order screens do).</summary>
    static PurchaseOrder Received(Supplier sup, Product p)
    {
        // Goes straight through the store with no screens: an order of one line, 10 at 5.00, then
        // one delivery of all 10 at that cost. This leaves 50.00 on the supplier's account.
        PurchaseOrder po = Store.NewPurchaseOrder(sup, new List<PoLine> { PurchaseOrders.LineFor(p, 10m, 0, 5m) }, "", DateTime.MinValue, "Owner");
        Store.ReceivePurchaseOrder(po, new List<PoDelivery> { new PoDelivery { ProductId = p.Id, Qty = 10m, UnitCost = 5m } }, "Owner");
        return po;
    }

    /// <summary>
    /// An invoice priced above the order is held as an exception, accepted with a note, and posted.
    /// Only the difference is added to what the supplier is owed.
    /// </summary>
    [Fact]
    public void SupplierInvoiceAboveTheOrderPriceIsQueuedAcceptedAndPostedToTheSuppliersAccount()
    {
        TestShop.Fresh(); TestShop.Owner();
        Supplier acme = Purchasing();
        PurchaseOrder po = Received(acme, Stocked("Beans", 5m, 0m));
        // Receiving alone books 10 × 5.00 = 50.00 on the supplier's account.
        Assert.Equal(50m, Store.SupplierBalances()[acme.Id]);

        using (ProcHomeForm home = Shown(new ProcHomeForm(null)))
        {
            // The new-invoice button first asks which order the invoice is for, and the only order
            // is chosen.
            Answer((typeof(ProcOrderPickForm), f =>
                {
                    All<ListView>(f).Single().Items[0].Selected = true;
                    Find(f, L.T("pcd_choose")).PerformClick();
                }),
                (typeof(ProcInvoiceForm), f =>
                {
                    // After the invoice number is entered, the order's line is typed over as 10 at
                    // 5.50 on the two pads, then matched and saved, and a message is closed.
                    All<TextBox>(f).First().Text = "INV-77";
                    All<ListView>(f).Single().Items[0].Selected = true;
                    Find(f, L.T("pcd_type_line")).PerformClick();
                    Find(f, L.T("pcd_match_save")).PerformClick();
                }),
                Pad("10"), Pad("5.5"), Dismiss,
                (typeof(ProcMatchForm), f =>
                {
                    // At 5.50 against the ordered 5.00 the invoice fails to match, so it is
                    // already an exception when the match screen opens.
                    Assert.Equal("exception", ProcDesk.Invoices().Single().State);
                    // Accept and Post consume the note prompt and the two messages queued after
                    // this step.
                    Find(f, L.T("pcd_accept")).PerformClick();
                    Find(f, L.T("pcd_post")).PerformClick();
                    f.Close();
                }),
                Note("price agreed by phone"), Dismiss, Dismiss);
            Find(home, L.T("pcd_new_invoice")).PerformClick();
        }
        DeskInv inv = ProcDesk.Invoices().Single();
        // The gross is 10 × 5.50 = 55.00 (5500). Only the 5.00 above what receiving booked is
        // posted (500), so the balance goes from 50 to 55, and the invoice records a price
        // mismatch.
        Assert.Equal(("posted", po.Id, 5500L, 500L), (inv.State, inv.PoId, inv.Gross, inv.PostedAmount));
        Assert.Contains("price", inv.Kinds);
        Assert.Equal(55m, Store.SupplierBalances()[acme.Id]);
    }

    /// <summary>
    /// The match rules are called directly on ProcDesk: a clean match, a duplicate number, an
    /// over-billed invoice, a credit request and a return of goods.
    /// </summary>
    [Fact]
    public void InvoiceMatchRulesDuplicatesCleanPostingCreditAndReturnedGoods()
    {
        TestShop.Fresh(); TestShop.Owner();
        Supplier acme = Purchasing();
        Product beans = Stocked("Beans", 5m, 0m);
        PurchaseOrder po = Received(acme, beans);
        // Builds an invoice from plain numbers, with no VAT, quantity in thousandths and price in
        // minor units. For example, Bill("A-1", 4, 5) is 4000 × 500.
        DeskInv Bill(string no, decimal qty, decimal price)
        {
            DeskInv i = new DeskInv { Number = no, Date = Fmt.Date(DateTime.Today), VatMode = "none", Supplier = acme.Id, SupplierName = acme.Name };
            i.Lines.Add(new InvLine { Pid = beans.Id, Name = beans.Name, Qty = Money.ToThousandths(qty), Price = Money.ToMinor(price) });
            return i;
        }
        bool posted; string note;

        // What was received at the order's price matches and is posted at once, adding nothing.
        DeskInv clean = Bill("A-1", 4m, 5m);
        // 4 at 5.00 is within what was received and at the order price, so it matches and posts at
        // once. It adds 0, because receiving already booked those goods.
        Assert.Equal("", ProcDesk.Record(clean, po, out posted, out note));
        Assert.True(posted);
        Assert.Equal(("posted", 0L), (ProcDesk.Invoice(clean.Id).State, ProcDesk.Invoice(clean.Id).PostedAmount));
        // Invoice numbers are compared without regard to case, so "a-1" is refused as a duplicate
        // of "A-1".
        Assert.Equal("duplicate", ProcDesk.Record(Bill("a-1", 1m, 5m), po, out posted, out note));

        // Billing more than is left unbilled is an exception; a credit is asked once, then goods go back.
        DeskInv over = Bill("A-2", 8m, 5m);
        Assert.Equal("", ProcDesk.Record(over, po, out posted, out note));
        Assert.False(posted);
        Assert.Equal("exception", over.State);
        Assert.Equal("", ProcDesk.AskCredit(over, "2 too many"));
        // A credit can be asked for only once on an invoice; the second ask returns
        // "credit_asked".
        Assert.Equal("credit_asked", ProcDesk.AskCredit(ProcDesk.Invoice(over.Id), "again"));
        // Returning goods needs a note. With one, 2 go back: stock becomes 10 − 2 = 8 and the
        // balance 50 − 2 × 5.00 = 40.
        Assert.Equal("note", ProcDesk.ReturnGoods(ProcDesk.Invoice(over.Id), new Dictionary<string, decimal> { { beans.Id, 2m } }, ""));
        Assert.Equal("", ProcDesk.ReturnGoods(ProcDesk.Invoice(over.Id), new Dictionary<string, decimal> { { beans.Id, 2m } }, "damaged"));
        Assert.Equal("returned", ProcDesk.Invoice(over.Id).State);
        Assert.Equal(8m, Store.FindById(beans.Id).Stock);
        Assert.Equal(40m, Store.SupplierBalances()[acme.Id]);
        // The in-memory invoice is behind the saved one after the return, so posting it is refused
        // as stale.
        Assert.Equal("stale", ProcDesk.Post(over, out note));
    }

    /// <summary>
    /// Moves the program's clock back by a fixed number of days, so entries keyed while it is set
    /// carry an older date.
    /// </summary>
    sealed class DaysAgo : IClock
    {
        readonly TimeSpan _back;
        public DaysAgo(int days) { _back = TimeSpan.FromDays(days); }
        /// <summary>
        /// Now and NowOffset read the real clock each time and subtract the same span, so time
        /// keeps moving while this clock is set.
        /// </summary>
        public DateTime Now { get { return DateTime.Now - _back; } }
        public DateTime Today { get { return Now.Date; } }
        public DateTimeOffset NowOffset { get { return DateTimeOffset.Now - _back; } }
    }

    /// <summary>
    /// The account buttons ask for an amount on the pad and then a note, so both answers are queued
    /// before the click.
    /// </summary>
    static void KeyOnAccount(SupplierAccountForm account, string button, string amount, string note)
    {
        Answer(Pad(amount), Note(note));
        Find(account, L.T(button)).PerformClick();
    }

    /// <summary>
    /// Supplier invoices are aged against their payment terms, a payment settles the oldest debt
    /// first, and an expense appears on its screen and in the day's total.
    /// </summary>
    [Fact]
    public void SupplierAgeingAndAccountAPaymentSettlesTheOldestAndExpensesAreListed()
    {
        TestShop.Fresh(); TestShop.Owner();
        Supplier acme = Purchasing();
        // Terms of 30 days give each supplier invoice its due date.
        ProcDesk.SaveSettings(new ProcSettings { TermsDays = 30 });
        try
        {
            // The first invoice is keyed 50 days back. The clock is restored in finally, so a
            // failure leaves the rest of the run on real time.
            Host.Clock = new DaysAgo(50);
            using (SupplierAccountForm account = Shown(new SupplierAccountForm(acme)))
                KeyOnAccount(account, "supplier_invoice", "100", "B-1");
        }
        finally { Host.Clock = null; }
        using (SupplierAccountForm account = Shown(new SupplierAccountForm(acme)))
            KeyOnAccount(account, "supplier_invoice", "50", "B-2");

        // 100 is 20 days past its 30 days' terms, 50 is not due yet.
        using (ProcAgeingForm ageing = Shown(new ProcAgeingForm()))
        {
            ListViewItem row = All<ListView>(ageing).Single().Items[0];
            // After the name come the 50 not yet due, the 100 that is 50 − 30 = 20 days overdue,
            // three empty bands, and the total of 150.
            Assert.Equal(new[] { "Acme", "50.00", "100.00", "-", "-", "-", "150.00" }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text));
            row.Selected = true;
            Answer((typeof(SupplierAccountForm), f =>
            {
                // A payment of 120 settles the oldest first: all of the 100, then 20 of the 50,
                // which leaves 30 not yet due.
                KeyOnAccount((SupplierAccountForm)f, "supplier_payment", "120", "cash");
                f.Close();
            }));
            // The account opens from the selected ageing row, and the list read afterwards shows
            // the ageing refreshed after the payment.
            Find(ageing, L.T("supplier_account")).PerformClick();
            Assert.Equal(new[] { "Acme", "30.00", "-", "-", "-", "-", "30.00" },
                All<ListView>(ageing).Single().Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text));
        }
        Assert.Equal(30m, Store.SupplierBalances()[acme.Id]);

        using (ExpensesForm expenses = Shown(new ExpensesForm()))
        {
            // Adding an expense asks for a category, an amount and a note, in that order; the row
            // shows them in columns 1 to 3.
            Answer((typeof(ListPick), f => Find(f, ExpensesForm.Categories[0]).PerformClick()), Pad("750"), Note("March"));
            Find(expenses, L.T("add_expense")).PerformClick();
            ListViewItem row = All<ListView>(expenses).Single().Items.Cast<ListViewItem>().Single();
            Assert.Equal((ExpensesForm.Categories[0], "750.00", "March"), (row.SubItems[1].Text, row.SubItems[2].Text, row.SubItems[3].Text));
        }
        // The range runs from today to tomorrow, so today's 750 is counted.
        Assert.Equal(750m, Store.ExpensesBetween(DateTime.Today, DateTime.Today.AddDays(1)));
    }

    /// <summary>
    /// ProcDesk.Send and Decide apply the request rules: automatic approval under a limit, a hard
    /// monthly budget, the approve right, a return that needs a note, resending, rejection, and a
    /// stale copy.
    /// </summary>
    [Fact]
    public void RequestRulesAutomaticLimitFirmBudgetReturnResendAndReject()
    {
        TestShop.Fresh(); User owner = TestShop.Owner();
        Purchasing();
        Product beans = Stocked("Beans", 5m, 0m);
        ProcSettings rules = new ProcSettings();
        // AutoBelow 1500 approves anything under 15.00 with no approver. The hard Dry budget of
        // 40.00 (4000) refuses a request that would take the month's total past it.
        rules.Rules["*"] = new ProcBranchRule { AutoBelow = 1500 };
        rules.Budgets.Add(new ProcBudget { Cat = "Dry", Amount = 4000, Hard = true });
        Assert.Equal("", ProcDesk.SaveSettings(rules));
        User rana = Staff("Rana", "+proc_request"), hadi = Staff("Hadi", "+proc_approve");
        DeskReq Ask(decimal qty)
        {
            DeskReq r = new DeskReq();
            // Every line costs 500 minor units a unit, with quantity in thousandths, so Ask(2)
            // comes to 2 × 5.00 = 10.00.
            r.Lines.Add(new ReqLine { Pid = beans.Id, Name = beans.Name, Cat = beans.Category, Qty = Money.ToThousandths(qty), Cost = 500 });
            return r;
        }

        Session.Current = rana;
        DeskReq small = Ask(2m);
        Assert.Equal("", ProcDesk.Send(small));
        Assert.Equal("approved", small.State);                      // 10.00, under the automatic limit
        DeskReq big = Ask(8m);
        // The refusal comes before a number is given, so No stays 0.
        Assert.Equal("budget_hard", ProcDesk.Send(big));           // 10 + 40 passes the month's 40.00
        Assert.Equal(0, big.No);
        big = Ask(4m);
        Assert.Equal("", ProcDesk.Send(big));
        // 4 × 5.00 = 20.00 is above the automatic limit, and 10 + 20 = 30 is within budget, so the
        // request waits as pending with number 2.
        Assert.Equal(("pending", 2), (big.State, big.No));
        // The requester lacks the approve right, so the approval is refused with "rights".
        Assert.Equal("rights", ProcDesk.Decide(big, "approve", ""));

        Session.Current = hadi;
        // A return with no note is refused with "note".
        Assert.Equal("note", ProcDesk.Decide(big, "return", ""));
        Assert.Equal("", ProcDesk.Decide(big, "return", "only 3"));
        Session.Current = rana;
        DeskReq back = ProcDesk.Request(big.Id);
        Assert.Equal("returned", back.State);
        // 3000 thousandths is 3. The returned request is edited and sent again, and it keeps its
        // number.
        back.Lines[0].Qty = 3000;
        Assert.Equal("", ProcDesk.Send(back));
        Assert.Equal(("pending", 2), (ProcDesk.Request(big.Id).State, ProcDesk.Request(big.Id).No));

        Session.Current = hadi;
        Assert.Equal("", ProcDesk.Decide(ProcDesk.Request(big.Id), "reject", "not this month"));
        Assert.Equal("rejected", ProcDesk.Request(big.Id).State);
        // back was read before the rejection, so a decision on it is refused as stale.
        Assert.Equal("stale", ProcDesk.Decide(back, "approve", ""));
        // Every step adds a history entry, and the second send is recorded as "resent".
        Assert.Equal(new[] { "sent", "returned", "resent", "rejected" }, ProcDesk.Request(big.Id).History.Select(e => e.What));
    }

    /// <summary>
    /// The reorder builder turns a product below par into a purchase order for the shortfall and
    /// logs that the order went out on WhatsApp.
    /// </summary>
    [Fact]
    public void ReorderBuilderMakesThePurchaseOrderAndSendsItOnWhatsApp()
    {
        TestShop.Fresh(); TestShop.Owner();
        Supplier acme = Purchasing();
        Product beans = Stocked("Beans", 5m, 0m);
        // Stock 0 + 2 delivered = 2 against a par of 10, so the order is for 8.
        Store.ReceiveDelivery(beans, 2m, 5m, acme, DateTime.MinValue, "", "", "Owner");   // Acme delivers beans; 2 of par 10 left
        RstSettings set = RstDesk.Settings();
        set.Reorder = true;
        RstDesk.Save(set);

        // The desk's reorder button opens the builder; the user picks Acme's line, makes the orders, sends on WhatsApp.
        Answer((typeof(RstReorderForm), f =>
        {
            All<ListView>(f).Single().Items[0].Selected = true;
            Find(f, L.T("rst_d_make_pos")).PerformClick();
            Find(f, L.T("rst_d_whatsapp")).PerformClick();
            f.Close();
        }));
        // Buttons gives label and handler pairs; the reorder handler is called directly with no
        // sender and empty arguments.
        RstDesk.Buttons(null).Single(b => b.Key == L.T("rst_d_reorder")).Value(null, EventArgs.Empty);

        PurchaseOrder po = Store.LoadPurchaseOrders().Single();
        Assert.Equal((acme.Id, beans.Id, 8m), (po.SupplierId, po.Lines.Single().ProductId, po.Lines.Single().Qty));
        // The send is written to the data folder's log with the order number and the supplier
        // name.
        Assert.Contains("purchase order " + po.Number + " sent on WhatsApp to Acme", File.ReadAllText(Path.Combine(Store.DataDir, "log.txt")));
        // The link is built from the supplier's phone and the order text. Its message part is
        // URL-escaped, so the product line is looked for in escaped form.
        string link = RstText.WhatsAppLink(acme.Phone, RstText.OrderText(po, Store.Settings.Get("shop_name", Brand.Name), L.Locale), Host.Country);
        Assert.StartsWith("https://wa.me/", link);
        Assert.Contains(Uri.EscapeDataString("- Beans: " + RstText.Num(8m)), link);
    }
}
