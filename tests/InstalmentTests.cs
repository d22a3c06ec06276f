/*
 * Covers selling on an instalment plan, managing plans and deposits, and the instalment settings
 * screen, with prices as decimals and plan amounts in minor units (30000 is 300.00). Shop builds a
 * fresh shop with one product. CreditSale and Ask build a credit sale and a plan request. Sell
 * replays the till's credit payment in its fixed order: receipt notes, receipt number, the stored
 * sale, the account charge, then the plan and its slip. Screen tests answer each window through
 * Dialogs handlers, and slip printing is checked by clearing Receipt.LastRaster and expecting it
 * set again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

/// <summary>Instalments and deposits: selling on a plan, the desk, collecting and
/// rescheduling, deposits with their VAT, the one-time question and the settings screen.</summary>
public class InstalmentTests
{
    // A fresh shop with instalments on, the owner signed in, slips rendered without a printer.
    static Customer Shop(bool vat)
    {
        // Slips are rendered without a printer, so a test can check that a slip was produced.
        ShopPrintingDry();
        Store.Settings.Set("feat_instal", true);
        Store.Settings.Set("ins_markup", true);
        // With VAT on, the tax settings and their confirmation are all stored, so the one-time VAT
        // question is treated as already answered.
        if (vat)
        {
            Store.Settings.Set("country", "EG");
            Store.Settings.Set("vat_percent", "14");
            Store.Settings.Set("dvt_on", "true");
            Store.Settings.Set("dvt_confirmed", "2024-01-01");
        }
        // Settings are saved before the product and customer are created, so everything that
        // follows reads the instalment switches.
        Store.Settings.Save();
        Store.Products.Add(new Product { Id = "p-tv", Name = "TV", Price = 300m });
        Store.SaveProducts();
        return Store.GetOrCreateCustomer("Omar Said", "01011112222");
    }

    /// <summary>
    /// A sale on account with nothing paid; the VAT fields are copied from the store's current
    /// settings so the sale carries the shop's tax rules.
    /// </summary>
    static Sale CreditSale(Customer c, decimal price)
    {
        var s = new Sale { Time = Host.Clock.Now, Tender = "CREDIT", Paid = 0m, CustomerId = c.Id, CustomerName = c.Name,
            VatPercent = Store.VatPercent(), VatAdded = Store.VatAdded() };
        s.Lines.Add(new SaleLine { ProductId = "p-tv", Name = "TV", Qty = 1, Price = price });
        return s;
    }

    // What the till's credit payment does with the plan screen's answer (MainForm.PayCredit):
    // the receipt's notes, the credit sale saved and charged, then the plan and its slip.
    static InsPlan Sell(Sale s, InsDesk.SaleAsk ask)
    {
        // The notes go on first so the receipt being numbered and stored already carries them; the
        // account is charged only after the sale is on file.
        InsDesk.NoteReceipt(s, ask);
        s.ReceiptNo = Store.NextReceiptNo();
        Store.AppendSale(s);
        Store.ChargeCreditSale(s);
        // AfterSale returns null when the request has no instalments, as in the deposit test, and
        // then no slip is printed.
        InsPlan plan = InsDesk.AfterSale(s, ask);
        if (plan != null) Print(InsText.PlanSlip(plan, InsDesk.Words, InsDesk.D));
        return plan;
    }

    // As InsDesk.Print prints a slip, without turning a failure into a message window.
    static void Print(InsSlip slip) { Receipt.PrintDoc(slip.Title, InsDesk.Doc(slip)); }

    /// <summary>
    /// Each request gets a new plan id and the "pending" token the plan screen would give it; the
    /// first due date is passed as formatted text.
    /// </summary>
    static InsDesk.SaleAsk Ask(long total, long down, int count, string every, DateTime first)
    {
        return new InsDesk.SaleAsk { Total = total, Ask = new InsAsk { PlanId = Ids.New(), Token = "pending", Down = down,
            Count = count, Every = every, First = Fmt.Date(first) } };
    }

    /// <summary>
    /// Fills in the plan screen: 60.00 down and 10 % mark-up on a 300.00 TV in 3 instalments.
    /// Worked through: 240.00 is financed, so the mark-up is 24.00. The total of 264.00 split three
    /// ways is 88.00 per instalment.
    /// </summary>
    [Fact]
    public void SellOnInstalmentsThroughThePlanScreen()
    {
        Customer c = Shop(false);
        Sale sale = CreditSale(c, 300m);
        int previewRows = -1;
        InsDesk.SaleAsk ask;
        using (new Dialogs(f =>
        {
            // Only the plan screen is handled here.
            if (!(f is InsPayForm)) return false;
            List<Control> all = All(f).ToList();
            List<TextBox> boxes = Boxes(f);   // down, fixed mark-up, mark-up %
            boxes[0].Text = "60";
            boxes[2].Text = "10";
            all.OfType<NumericUpDown>().First().Value = 3;
            // The preview is read before confirming, so it shows what the screen lists for the
            // values just entered.
            previewRows = all.OfType<ListView>().First().Items.Count;
            return ClickLater(f, L.T("ins_confirm"));
        }))
            ask = InsPayForm.Ask(null, c, 300m);

        Assert.NotNull(ask);
        Assert.Equal(4, previewRows);                      // three instalments and the mark-up
        // Cleared so that only the slip printed by Sell can set it again.
        Receipt.LastRaster = null;
        InsPlan plan = Sell(sale, ask);
        Assert.NotNull(Receipt.LastRaster);                // the plan slip
        Assert.Equal(2400, plan.Fee);                      // 10 % of the 240.00 financed
        Assert.Equal(new long[] { 8800, 8800, 8800 }, plan.Items.Select(i => i.Amount).ToArray());
        // No first date was entered, so the plan starts on the default date one month on, and each
        // later instalment is a month after the one before.
        DateTime first = InsMath.DefaultFirst(Host.Clock.Today, "month");
        Assert.Equal(new[] { first, first.AddMonths(1), first.AddMonths(2) }, plan.Items.Select(i => i.DueDate).ToArray());

        // Single also proves that exactly one plan was stored for the sale.
        InsPlan saved = InsDesk.Plans().Single();
        Assert.Equal(sale.ReceiptNo, saved.ReceiptNo);
        InsCustomerState st = InsDesk.StateOf(c.Id);
        Assert.Equal(26400, st.Balance);                   // 300 + 24 mark-up - 60 down
        Assert.Equal(26400, st.PlansLeft);
        Assert.Equal(first, st.Next.Item.DueDate);

        // A void of the sale cancels the plan and takes the mark-up off the account.
        Store.VoidSale(sale);
        Assert.True(InsDesk.Plans().Single().IsVoid);
        Assert.Equal(-6000, InsDesk.StateOf(c.Id).Balance);   // the down payment is the customer's credit
    }

    [Fact]
    public void PlanRulesRefuseBadAsks()
    {
        // Every check runs against a total of 100.00 and a limit of 12 instalments. The markup
        // argument is true only when no mark-up percentage is asked for.
        DateTime today = new DateTime(2024, 5, 10);
        Func<long, long, int, string, string, long, string> check = (down, dep, n, every, first, pct) =>
        {
            var a = new InsAsk { Down = down, Count = n, Every = every, First = first, FeePct = pct };
            if (dep > 0) a.Deposits.Add(new KeyValuePair<string, long>("d1", dep));
            return InsMath.Check(a, 10000, today, pct == 0, 12);
        };
        // 10.00 down and three monthly instalments starting after today pass with an empty error
        // code.
        Assert.Equal("", check(1000, 0, 3, "month", "2024-06-10", 0));
        Assert.Equal("", check(4000, 6000, 0, "month", "", 0));                    // paid in full: no plan
        // 50.00 down plus a 60.00 deposit is more than the 100.00 total.
        Assert.Equal("ins_err_too_much", check(5000, 6000, 3, "month", "2024-06-10", 0));
        // 40.00 plus 60.00 covers the whole total, so there is nothing left to spread over the 2
        // instalments asked for.
        Assert.Equal("ins_err_nothing_left", check(4000, 6000, 2, "month", "2024-06-10", 0));
        // 13 instalments is over the limit of 12.
        Assert.Equal("ins_err_count", check(0, 0, 13, "month", "2024-06-10", 0));
        // The first due date is a day before today.
        Assert.Equal("ins_err_first", check(0, 0, 3, "month", "2024-05-09", 0));
        Assert.Equal("ins_err_every", check(0, 0, 3, "day", "2024-06-10", 0));
        Assert.Equal("ins_err_down", check(-1, 0, 3, "month", "2024-06-10", 0));
        // The asked mark-up percentage is refused with the mark-up-off code.
        Assert.Equal("ins_err_markup_off", check(0, 0, 3, "month", "2024-06-10", 500));
        // 120 % is out of range, so ParsePct returns -1.
        Assert.Equal(-1, InsMath.ParsePct("120"));

        // Instalments are whole units and the last takes the rest; weekly dues are 7 days apart.
        Assert.Equal(new long[] { 3300, 3300, 3401 }, InsMath.Split(10001, 3, 2));
        InsPlan p = InsMath.Make(new InsAsk { Count = 2, Every = "week", First = "2024-05-13" }, 5000, "c", "C", "", "", 1,
            DateTimeOffset.Now, "", "", 2);
        // Weekly dues are 7 days apart, so the second is one week after the first.
        Assert.Equal(new DateTime(2024, 5, 20), p.Items[1].DueDate);
    }

    [Fact]
    public void DeskListsDueCustomersDepositsAndReportAfterTheOneTimeQuestion()
    {
        Customer c = Shop(false);
        // Turning on VAT without the confirmation settings leaves the deposit VAT question
        // unanswered.
        Store.Settings.Set("country", "EG");
        Store.Settings.Set("vat_percent", "14");
        Store.Settings.Save();
        // 300.00 in three weekly instalments, the first due in 3 days, with nothing down.
        Sell(CreditSale(c, 300m), Ask(30000, 0, 3, "week", Host.Clock.Today.AddDays(3)));
        InsDesk.TakeDeposit(c, 5000, "CASH", "order 7", "");
        Assert.True(InsDesk.Dvt.NeedsConfirm);             // deposits were taken before the question

        // The instalments button is found either on the main screen or among the texts of its top
        // "more" list.
        using (var main = Track(new MainForm()))
            Assert.Contains(L.T("ins_btn"), All(main).OfType<Button>().Select(x => x.Text).Concat(main.TopMoreTexts()));

        int due = -1, plans = -1, deps = -1; string report = "";
        // The handlers run in order: they answer yes to the one-time VAT question, close the
        // "saved" notice, and then read the desk's three lists and its report before closing it.
        using (new Dialogs(
            f => ClickLater(f, L.T("dvt_prompt_yes")),
            f => { f.DialogResult = DialogResult.OK; return true; },     // "saved"
            f =>
            {
                if (!(f is InstalmentsForm)) return false;
                List<ListView> lists = All(f).OfType<ListView>().ToList();
                // The lists are, in order: customers due, plans, and deposits.
                due = lists[0].Items.Count; plans = lists[1].Items.Count; deps = lists[2].Items.Count;
                report = All(f).OfType<TextBox>().First(t => t.Multiline).Text;
                f.Close();
                return true;
            }))
            InstalmentsForm.Open(null);

        Assert.Equal(1, due);                              // the first weekly instalment, in 3 days
        Assert.Equal(1, plans);
        Assert.Equal(1, deps);
        Assert.Contains("50.00", report);                  // the deposit the shop holds
        // Answering yes confirms the policy: it now charges VAT, and the mark-up's tax is handled
        // as "cbe".
        DvtPolicy pol = InsDesk.Dvt;
        Assert.False(pol.NeedsConfirm);
        Assert.True(pol.Charges);
        Assert.Equal("cbe", pol.MarkupTaxNow);
    }

    [Fact]
    public void CollectRescheduleAndStatement()
    {
        Customer c = Shop(false);
        // 300.00 in three monthly instalments of 100.00, the first due in ten days.
        InsPlan plan = Sell(CreditSale(c, 300m), Ask(30000, 0, 3, "month", Host.Clock.Today.AddDays(10)));

        // The 100.00 payment covers instalment 1, so 200.00 is left and instalment 2 is the next
        // one due.
        InsCustomerState now = InsDesk.Pay(c, 10000, "CASH", "");
        Assert.Equal(20000, now.Balance);
        Assert.Equal(2, now.Next.Item.No);
        Receipt.LastRaster = null;
        Print(InsText.PaymentSlip(c.Name, 10000, "CASH", Host.Clock.NowOffset, now, InsDesk.Words, InsDesk.D));
        Assert.NotNull(Receipt.LastRaster);

        string why;
        // A count of zero is refused: no plan is returned, and the reason comes back through the
        // out parameter.
        Assert.Null(InsDesk.Reschedule(plan, 0, "month", Fmt.Date(Host.Clock.Today.AddDays(5)), out why));
        Assert.Equal("ins_err_count", why);
        // The paid first instalment stays as it was, and the remaining 200.00 is spread over 4 new
        // instalments of 50.00.
        InsPlan again = InsDesk.Reschedule(plan, 4, "month", Fmt.Date(Host.Clock.Today.AddDays(5)), out why);
        Assert.Equal("", why);
        Assert.Equal(new long[] { 10000, 5000, 5000, 5000, 5000 }, again.Items.Select(i => i.Amount).ToArray());
        // The rescheduled plan is what is stored now, so the stored revision matches the one
        // returned.
        Assert.Equal(again.Rev, InsDesk.Plans().Single().Rev);

        // The statement the desk prints: the account, its ledger and the plan's instalments.
        InsCustomerState st = InsDesk.StateOf(c.Id);
        // The statement is built from the customer's credit ledger and state; there are no
        // deposits, so the deposit list is empty.
        List<TaxSection> statement = InsText.Statement(c.Name, c.Phone, Store.CreditFor(c.Id), st, new List<DepositState>(),
            InsDesk.Words, InsDesk.D, Ledgers.Describe);
        Assert.Equal(new[] { "customer", "ledger", "plans" }, statement.Select(s => s.Key).ToArray());
        // The plans section has one row per instalment: the paid one and the four rescheduled
        // ones.
        Assert.Equal(5, statement[2].Rows.Count);
        Receipt.LastRaster = null;
        Receipt.PrintDoc("Statement", InsDesk.Doc("Statement", statement));
        Assert.NotNull(Receipt.LastRaster);
    }

    [Fact]
    public void DepositTakenUsedRefundedAndKeptWithItsVat()
    {
        // 14 % VAT is on and confirmed, so a deposit taken now is an advance that carries VAT.
        Customer c = Shop(true);
        InsDeposit take = InsDesk.TakeDeposit(c, 11400, "CASH", "order 9", "");
        Assert.Equal("adv", take.VatMode);
        // The VAT is included in the amount: 11400 × 14 / 114 = 1400.
        Assert.Equal(1400, take.Vat);                      // 14 % inside 114.00
        Assert.Equal("AV-000001", take.Doc);
        // A taxed advance gets a numbered document, and a printable document can be built for it.
        Assert.NotNull(InsDesk.Document(take));

        // Half of it used in a sale (the plan screen's "use deposit", no instalments).
        Sale sale = CreditSale(c, 57m);
        // Count 0 means no plan at all: half of the deposit (57.00) pays the whole sale.
        var ask = new InsDesk.SaleAsk { Total = 5700, Ask = new InsAsk { PlanId = Ids.New(), Token = "pending", Count = 0 } };
        ask.Ask.Deposits.Add(new KeyValuePair<string, long>(take.Id, 5700));
        Assert.Null(Sell(sale, ask));
        // Using the deposit puts tax notes on the sale.
        Assert.NotNull(InsDesk.TaxNotesOf(sale));
        DepositState d = Deposits.Find(Deposits.States(InsDesk.DepositEvents()), take.Id);
        // What is left of the deposit is 57.00, carrying its share of VAT: 5700 × 14 / 114 = 700.
        Assert.Equal(5700, d.Left);
        Assert.Equal(700, d.VatLeft);
        // The sale was fully covered by the deposit, so the credit account stays at zero.
        Assert.Equal(0m, Store.CustomerBalance(c.Id));

        // 60.00 is more than the 57.00 left, so the refund is refused with an exception.
        Assert.Throws<InvalidOperationException>(() => InsDesk.RefundDeposit(take.Id, 6000, "CASH", ""));
        // Refunding half of what is left, 28.50, returns 350 of VAT and gets its own numbered
        // document.
        InsDeposit back = InsDesk.RefundDeposit(take.Id, 2850, "CASH", "");
        Assert.Equal("CN-000001", back.Doc);
        Assert.Equal(350, back.Vat);
        // An amount of 0 forfeits all that remains (28.50 with 350 of VAT), and the deposit is
        // then closed.
        InsDeposit kept = InsDesk.ForfeitDeposit(take.Id, 0, "not collected");
        Assert.Equal(2850, kept.Amount);
        Assert.Equal(350, kept.Vat);
        Assert.False(Deposits.Find(Deposits.States(InsDesk.DepositEvents()), take.Id).Open);

        // The tax declaration: VAT at the take, back at the use and the refund; the kept part stays.
        List<TaxAdvance> adv = InsDesk.TaxAdvances();
        // Worked through: 1400 charged at the take, minus 700 at the use and minus 350 at the
        // refund, leaves 350. That is the VAT on the forfeited part.
        Assert.Equal(350, adv.Sum(a => a.Back ? -a.Vat : a.Vat));

        // A refundable security deposit carries no VAT and no document number.
        InsDeposit sec = InsDesk.TakeDeposit(c, 1000, "CARD", "", "", true);
        Assert.Equal("sec", sec.VatMode);
        Assert.Equal(0, sec.Vat);
        Assert.Equal("", sec.Doc);
    }

    [Fact]
    public void SettingsScreenKeepsMarkupCountAndTheExemptAcknowledgement()
    {
        // The dialog handlers run in order. The first entry has a CBE rate of 150, which is out of
        // range, so the range message is answered and the screen comes back. The rate is then
        // entered as 27.25, and the exempt acknowledgement is answered Yes.
        Shop(true);
        using (new Dialogs(
            f =>
            {
                if (!(f is InsSettingsForm)) return false;
                List<Control> all = All(f).ToList();
                all.OfType<CheckBox>().First().Checked = false;                 // no mark-up
                all.OfType<NumericUpDown>().First().Value = 12;
                // Index 1 in the mark-up tax list is the exempt choice.
                all.OfType<ComboBox>().First().SelectedIndex = 1;               // exempt
                Boxes(f).First().Text = "150";                     // a CBE rate out of range
                ClickLater(f, L.T("ok"));
                return true;
            },
            f => { f.DialogResult = DialogResult.OK; return true; },            // "0–100"
            f =>
            {
                if (!(f is InsSettingsForm)) return false;
                Boxes(f).First().Text = "27.25";
                ClickLater(f, L.T("ok"));
                return true;
            },
            f => { f.DialogResult = DialogResult.Yes; return true; }))          // the acknowledgement
            InsSettingsForm.Open(null);

        // The default of true proves the unchecked box was actually saved as false.
        Assert.False(Store.Settings.GetBool("ins_markup", true));
        Assert.Equal(12, InsDesk.Max);
        DvtPolicy pol = InsDesk.Dvt;
        Assert.Equal("exempt", pol.MarkupTax);
        // The rate is stored in hundredths: 27.25 becomes 2725.
        Assert.Equal(2725, pol.CbeRateH);
        // The acknowledgement is stored as today's date, then a bar, then whatever follows it.
        Assert.StartsWith(Host.Clock.Today.ToString("yyyy-MM-dd") + "|", pol.ExemptAck);
    }
}
