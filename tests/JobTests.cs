using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

/// <summary>The jobs desk: taking work in, its steps, the estimate, cancelling with the
/// deposit paid back, collecting at the till as a sale, the desk's papers and its settings.</summary>
public class JobTests
{
    // A fresh shop with the jobs desk on, the owner signed in and receipts rendered without a printer.
    static Customer Shop(string template)
    {
        ShopPrintingDry();
        Store.Settings.Set("feat_jobs", true);
        Store.Settings.Set("job_template", template);
        Store.Settings.Save();
        Store.Products.Add(new Product { Id = "p-shirt", Name = "Shirt", Price = 10m, Category = "Wash" });
        Store.SaveProducts();
        return Store.GetOrCreateCustomer("Mona Ali", "01001234567");
    }

    // The intake screen's job: the cart's lines, the customer, the default promised time.
    static Job Draft(Customer c, decimal qty, bool express)
    {
        JobSettings s = JobDesk.Setup;
        Job j = JobDesk.New(s);
        j.Name = c == null ? "Walk in" : c.Name;
        j.Phone = c == null ? "" : c.Phone;
        j.Due = JobRules.DueText(JobRules.DefaultDue(Host.Clock.Now, s.Days));
        j.Express = express;
        j.ExpressPct = express ? s.ExpressPct : 0;
        var cart = new List<SaleLine> { new SaleLine { ProductId = "p-shirt", Name = "Shirt", Category = "Wash", Qty = qty, Price = 10m } };
        if (qty > 0) j.Lines.AddRange(JobDesk.LinesOf(cart, express, s.ExpressPct, s.Code));
        return j;
    }

    static JobState State(string id)
    {
        JobBook b = JobDesk.Load();
        return JobDesk.StateOf(b, b.Find(id));
    }

    static DepositState Deposit(string depId)
    {
        return Deposits.Find(Deposits.States(InsDesk.DepositEvents()), depId);
    }

    [Fact]
    public void TakeAJobInWithDepositExpressTicketAndTags()
    {
        Customer c = Shop("laundry");
        Store.Settings.Set("job_shop_copy", "1");

        // A deposit above the job's price, a deposit with no customer to hold it and a job with
        // no name are refused, and use up no job number.
        Assert.Throws<InvalidOperationException>(() => JobDesk.Take(Draft(c, 2, true), c, 4000, "CASH"));
        Assert.Throws<InvalidOperationException>(() => JobDesk.Take(Draft(null, 2, true), null, 500, "CASH"));
        Job nameless = Draft(null, 2, true); nameless.Name = "";
        Assert.Throws<InvalidOperationException>(() => JobDesk.Take(nameless, null, 0, "CASH"));

        Job j = JobDesk.Take(Draft(c, 2, true), c, 1000, "CASH");
        Assert.Equal("J-0001", j.Number);
        Assert.Equal(1500, j.Lines[0].Price);              // express: 10.00 + 50 %
        Assert.Equal(new[] { "J-0001-1", "J-0001-2" }, j.Lines[0].Pieces);
        Assert.Equal("J-0002", JobDesk.Take(Draft(c, 1, false), c, 0, "CASH").Number);

        JobState st = State(j.Id);
        Assert.Equal("received", st.Job.Status);
        Assert.Equal(3000, st.Total);
        Assert.Equal(1000, st.DepositLeft);
        Assert.Equal(2000, st.Balance);
        DepositState d = Deposit(j.DepId);
        Assert.Equal(c.Id, d.Customer);
        Assert.Equal(1000, d.Left);

        // The ticket, the shop copy (with the pieces) and one tag a piece.
        ReceiptModel ticket = JobDesk.Ticket(st, false), copy = JobDesk.Ticket(st, true);
        Assert.Contains(ticket.Meta, r => r.Key == "number" && r.Value == "J-0001");
        Assert.Contains(ticket.Totals, r => r.Key == "balance" && r.Value.StartsWith("20.00"));
        Assert.Null(ticket.Footer.Signature);
        Assert.NotNull(copy.Footer.Signature);
        Assert.Equal("J-0001-1 J-0001-2", copy.Lines[0].Modifiers);
        Receipt.LastRaster = null;
        Receipt.PrintModel(copy, "Job copy " + j.Number, 1);   // as JobDesk.PrintTicket prints it
        Assert.NotNull(Receipt.LastRaster);
        Assert.Equal(new[] { "J-0001-1", "J-0001-2" }, JobDesk.Tags(st).Select(t => t.Code).ToArray());
    }

    [Fact]
    public void StepsEstimateApprovalDeclineAndHandOver()
    {
        Customer c = Shop("repair");
        Job draft = Draft(c, 0, false);
        draft.Fields["device"] = "Phone"; draft.Fields["fault"] = "No power";
        Job j = JobDesk.Take(draft, c, 0, "CASH");
        Assert.Equal(90, j.WarrantyDays);

        // With no estimate the approval step is skipped and may not be chosen.
        Assert.Equal("diagnosis", JobDesk.NextStep(j, JobDesk.Setup));
        Assert.Equal("", JobDesk.Move(j.Id, "diagnosis", null));
        Assert.Equal("job_err_no_estimate", JobDesk.Move(j.Id, "approval", null));
        Assert.Equal("job_err_collect_at_till", JobDesk.Move(j.Id, "collected", null));

        // An estimate waits for the customer: nothing past approval until the yes.
        Assert.Equal("", JobDesk.Estimate(j.Id, 25000));
        Assert.Equal("approval", State(j.Id).Job.Status);
        Assert.Equal("job_err_approval_pending", JobDesk.Move(j.Id, "repairing", null));
        Assert.Equal("", JobDesk.Approve(j.Id, true, "phone"));
        Assert.Equal("job_err_approval_done", JobDesk.Approve(j.Id, false, ""));
        JobState st = State(j.Id);
        Assert.Equal("repairing", st.Job.Status);
        Assert.Equal(25000, st.Total);
        Assert.Equal("", JobDesk.Move(j.Id, "ready", "A3"));
        Assert.Equal("A3", State(j.Id).Job.Rack);
        // Something is owed, so it goes through the till, not the hand-over.
        Assert.Equal("job_err_paid", JobDesk.HandOver(j.Id));

        // A declined repair goes back to the customer and owes nothing.
        Job tablet = Draft(c, 0, false);
        tablet.Fields["device"] = "Tablet";
        Job k = JobDesk.Take(tablet, c, 0, "CASH");
        JobDesk.Estimate(k.Id, 9000);
        Assert.Equal("", JobDesk.Approve(k.Id, false, "too dear"));
        Assert.Equal("ready", JobDesk.NextStep(State(k.Id).Job, JobDesk.Setup));
        Assert.Equal("job_err_declined", JobDesk.Move(k.Id, "repairing", null));
        Assert.Equal("", JobDesk.Move(k.Id, "ready", null));
        Assert.Equal("", JobDesk.HandOver(k.Id));
        Assert.Equal("collected", State(k.Id).Job.Status);
        Assert.Equal("job_err_closed", JobDesk.HandOver(k.Id));
    }

    [Fact]
    public void ChangeThenCancelWithTheDepositPaidBack()
    {
        Customer c = Shop("laundry");
        Job j = JobDesk.Take(Draft(c, 2, false), c, 1500, "CASH");

        Job changed = State(j.Id).Job;
        changed.Rack = "B1"; changed.Lines[0].Qty = 3000;
        JobDesk.Change(changed);
        JobState st = State(j.Id);
        Assert.Equal("B1", st.Job.Rack);
        Assert.Equal(3000, st.Total);

        // More than the deposit holds is refused and the job stays open.
        Assert.Equal("job_err_deposit", JobDesk.Cancel(j.Id, "changed mind", 2000, "CASH"));
        Assert.Equal("received", State(j.Id).Job.Status);
        Assert.Equal("", JobDesk.Cancel(j.Id, "changed mind", 1500, "CASH"));
        st = State(j.Id);
        Assert.Equal("cancelled", st.Job.Status);
        Assert.Equal("changed mind", st.Job.CancelWhy);
        Assert.Equal(0, st.DepositLeft);
        Assert.Contains(InsDesk.DepositEvents(), e => e.Kind == "refund" && e.Dep == j.DepId && e.Amount == 1500);
        Assert.Equal("job_err_closed", JobDesk.Cancel(j.Id, "again", 0, "CASH"));
    }

    [Fact]
    public void CollectPartThenTheRestAtTheTillWithTheDepositAndVoidIt()
    {
        Customer c = Shop("laundry");
        Job j = JobDesk.Take(Draft(c, 3, false), c, 1500, "CASH");
        JobDesk.Move(j.Id, "ready", "C2");

        var main = Track(new MainForm());
        // The till offers the desk in its top bar and taking in and collecting beside the cart.
        List<string> buttons = All(main).OfType<Button>().Select(x => x.Text).Concat(main.TopMoreTexts()).ToList();
        Assert.Contains(L.T("job_nav"), buttons);
        Assert.Contains(L.T("job_new"), buttons);
        Assert.Contains(L.T("job_collect_find"), buttons);
        MethodInfo collect = typeof(MainForm).GetMethod("CollectJobWith", BindingFlags.Instance | BindingFlags.NonPublic);
        Func<Dictionary<int, long>, string, bool> take = (picks, tender) =>
        {
            JobState now = State(j.Id);
            JobCollectPlan p = JobRules.Plan(now, picks);
            Assert.Equal("", p.Error);
            using (new NoWindows())
                return (bool)collect.Invoke(main, new object[] { main, now, p, tender, p.Pay });
        };
        try
        {
            // A repair-only rule does not apply to laundry; too many pieces is refused.
            Assert.Equal("job_err_qty", JobRules.Plan(State(j.Id), new Dictionary<int, long> { { 0, 4000 } }).Error);

            // One shirt now: 10.00, all of it from the deposit.
            Assert.True(take(new Dictionary<int, long> { { 0, 1000 } }, "CASH"));
            JobState st = State(j.Id);
            Assert.Equal("ready", st.Job.Status);
            Assert.Equal(2000, st.Left(0));
            Assert.Equal(500, st.DepositLeft);

            // The other two: 20.00, 5.00 from the deposit, 15.00 in cash; the job is collected.
            Assert.True(take(new Dictionary<int, long> { { 0, 2000 } }, "CASH"));
            st = State(j.Id);
            Assert.Equal("collected", st.Job.Status);
            Assert.Equal(0, st.DepositLeft);
            Assert.Equal(2, st.Collections.Count);
            List<Sale> sales = Store.LoadSales(Host.Clock.Today, Host.Clock.Today);
            Sale last = sales.First(s => s.ReceiptNo.ToString() == st.Collections[1].Receipt);
            Assert.Equal(20m, last.Total);
            Assert.Equal("CREDIT", last.Tender);
            Assert.Equal(0m, Store.CustomerBalance(c.Id));

            // Voiding that receipt puts the two pieces back and gives the deposit its 5.00 again.
            Store.VoidSale(last);
            st = State(j.Id);
            Assert.Equal("ready", st.Job.Status);
            Assert.Equal(2000, st.Left(0));
            Assert.Equal(500, st.DepositLeft);
        }
        finally { main.Dispose(); }
    }

    [Fact]
    public void BoardListAndPeriodReportExported()
    {
        Customer c = Shop("laundry");
        Job a = JobDesk.Take(Draft(c, 2, false), c, 500, "CASH");
        Job b = JobDesk.Take(Draft(c, 1, false), c, 0, "CASH");
        JobDesk.Move(b.Id, "ready", "R9");
        JobDesk.Cancel(a.Id, "no", 500, "CASH");

        using (var desk = new JobsForm(null))
            Assert.Equal(3, desk.TabCount);

        JobBook book = JobDesk.Load();
        List<JobState> states = JobDesk.States(book);
        JobReport r = JobDesk.Report(book, Host.Clock.Today.AddDays(-1), Host.Clock.Today);
        Assert.Equal(2, r.Taken);
        Assert.Equal(3000, r.TakenValue);
        Assert.Equal(500, r.DepositsTaken);
        Assert.Equal(1, r.Cancelled);
        var sections = JobText.ReportSections(r, JobDesk.Words, Host.Clock.Today.AddDays(-1), Host.Clock.Today, JobDesk.DateText);
        sections.Add(JobText.UncollectedSection(states, JobDesk.Setup, JobDesk.Words, JobDesk.DateText, Host.Clock.NowOffset));
        TaxSection list = JobText.ListSection(states, JobDesk.Setup, JobDesk.Words, JobDesk.DateText, Host.Clock.NowOffset);
        Assert.Equal(2, list.Rows.Count);
        sections.Add(list);

        string csv = Encoding.UTF8.GetString(TaxExport.Csv(sections, "Jobs"));
        Assert.Contains(b.Number, csv);
        Assert.Contains("R9", csv);
        string json = Encoding.UTF8.GetString(CsvFormatExport.Convert(TaxExport.Csv(sections, "Jobs"), "jobs.json", "json", false));
        Assert.Contains(b.Number, json);
        using (var zip = new ZipArchive(new MemoryStream(TaxExport.Excel(sections, "Jobs", false))))
        {
            string all = string.Concat(zip.Entries.Where(e => e.FullName.EndsWith(".xml"))
                .Select(e => new StreamReader(e.Open()).ReadToEnd()));
            Assert.Contains(b.Number, all);
        }
    }

    [Fact]
    public void SettingsScreenSavesTemplateStepsDaysAndExpress()
    {
        Shop("laundry");
        using (var f = new JobSettingsForm())
        {
            f.Show();
            var all = All(f).ToList();
            var nums = all.OfType<NumericUpDown>().ToList();   // days, express %, warranty
            nums[0].Value = 4; nums[1].Value = 25;
            // The washing step switched off (ironing stays).
            all.OfType<CheckBox>().Where(x => x.Text == L.T("job_set_step_on") && x.Enabled).First().Checked = false;
            using (new NoWindows())
                all.OfType<Button>().First(x => x.Text == L.T("ok")).PerformClick();
            Assert.Equal(DialogResult.OK, f.DialogResult);
        }
        JobSettings s = JobDesk.Setup;
        Assert.Equal(4, s.Days);
        Assert.Equal(25, s.ExpressPct);
        Assert.Equal(new[] { "received", "ironing", "ready" }, s.Flow.ToArray());
        Assert.Equal(1250, JobDesk.LinesOf(new[] { new SaleLine { ProductId = "p-shirt", Name = "Shirt", Qty = 1, Price = 10m } }, true, s.ExpressPct)[0].Price);

        // Switching to repair starts from repair's own steps and days; the express percent stays.
        using (var f = new JobSettingsForm())
        {
            f.Show();
            var all = All(f).ToList();
            all.OfType<ComboBox>().First().SelectedIndex = Array.IndexOf(JobKeys.Templates, "repair");
            using (new NoWindows())
                all.OfType<Button>().First(x => x.Text == L.T("ok")).PerformClick();
        }
        s = JobDesk.Setup;
        Assert.Equal("repair", s.Code);
        Assert.Equal(new[] { "received", "diagnosis", "approval", "repairing", "ready" }, s.Flow.ToArray());
        Assert.Equal(3, s.Days);
        Assert.Equal(25, s.ExpressPct);
    }
}
