/*
 * Tests the staff features through their own screens: the clock screen with PIN pad and card
 * reader, the staff list and staff card, timesheet corrections, seller commissions, the staff
 * ledger and the staff settings. Each test starts a fresh shop with staff switched on and builds
 * its people with Person or StaffDesk.Put. It drives windows through TestUi's Answer, Fill, Click
 * and Says, then checks what StaffDesk stored. Money is asserted in hundredths, so 3000 on screen
 * is 300000 stored. Start, Person and Sell are shared with HrTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

/// <summary>The staff jobs, driven through the clock, staff, seller and settings
/// screens as a cashier or a manager uses them (TestUi drives the screens). The helpers at the
/// top serve HrTests too.</summary>
public class StaffTests
{
    // ---- the shop ------------------------------------------------------------------------------

    /// <summary>A fresh shop with the owner signed in and the staff feature switched on, as
    /// Settings page 5 leaves it.</summary>
    internal static User Start()
    {
        TestShop.Fresh();
        User owner = TestShop.Owner();
        Store.Settings.Set("feat_staff", true);
        Store.Settings.Save();
        // Clears any seller picked earlier, so a sale does not inherit one from another test.
        StaffDesk.ClearPick();
        return owner;
    }

    /// <summary>The clock screen, with a card reader's keystrokes fed to it as the reader types them.</summary>
    sealed class ClockScreen : ClockForm
    {
        public void Swipe(string card)
        {
            // Each character goes through OnKeyPress, as a reader typing the card number would
            // send it.
            foreach (char c in card) OnKeyPress(new KeyPressEventArgs(c));
            var m = new Message();
            // Return is sent through ProcessCmdKey with an empty Message, which ends the swipe as
            // the reader's Enter key would.
            ProcessCmdKey(ref m, System.Windows.Forms.Keys.Return);
        }
    }

    internal static StaffMember Person(string name, string pin = null)
    {
        var m = new StaffMember { Id = Ids.New(), Name = name };
        // The PIN is set only when one is given, so a person made without it has none.
        if (pin != null) m.SetPin(pin);
        StaffDesk.Put(m);
        return m;
    }

    static List<Punch> PunchesOf(StaffMember m) { return StaffDesk.Punches().Where(p => p.Staff == m.Id).ToList(); }

    /// <summary>
    /// Builds a one-line sale of quantity 1 under a fixed product id, numbered by the store, and
    /// appends it; the caller passes any category.
    /// </summary>
    internal static Sale Sell(decimal price, string category = "")
    {
        var s = new Sale { Kind = "SALE", Time = DateTime.Now, Cashier = Session.Name, ReceiptNo = Store.NextReceiptNo() };
        s.Lines.Add(new SaleLine { ProductId = "p1", Name = "Tea", Category = category, Qty = 1, Price = price });
        Store.AppendSale(s);
        return s;
    }

    // ---- the jobs -------------------------------------------------------------------------------

    [Fact]
    public void TheTopBarOffersTheClockAndTheStaffScreenWhenStaffIsOn()
    {
        // The blank-caption count covers visible buttons and the texts in the top bar's "more"
        // list, since the staff buttons may sit in either.
        Start();
        // The clock and staff buttons carry no caption of their own (L.T("") in MainForm.AddStaffButtons).
        Func<MainForm, int> blank = main => All(main).OfType<Button>().Select(b => b.Text).Concat(main.TopMoreTexts()).Count(t => t == "");
        int withStaff;
        using (var main = Track(new MainForm())) withStaff = blank(main);
        Store.Settings.Set("feat_staff", false);
        // Turning staff off must remove at least the two staff buttons. The comparison is >= so
        // other blank captions do not break it.
        using (var main = Track(new MainForm())) Assert.True(withStaff >= blank(main) + 2);
    }

    [Fact]
    public void ClockInBreakAndOutByPinAndByCardWhileAWrongPinIsRefused()
    {
        Start();
        StaffMember ali = Person("Ali", "1234");
        var sara = new StaffMember { Id = Ids.New(), Name = "Sara", CardHash = StaffMember.CardHashOf("desk", "0012345678") };
        StaffDesk.Put(sara);

        using (var clock = new ClockScreen())
        {
            clock.Show();
            Func<string, Button> tile = name => All(clock).OfType<Button>().First(b => b.Visible && b.Text.StartsWith(name + "\n"));

            // A wrong PIN shows the refusal and records no punch.
            Answer(() => tile("Ali").PerformClick(), pad => OnPad(pad, "9999"));
            Says(clock, L.T("stf_pin_wrong"));
            Assert.Empty(PunchesOf(ali));

            Answer(() => tile("Ali").PerformClick(), pad => OnPad(pad, "1234"));
            Click(clock, L.T("stf_do_in"));
            Answer(() => tile("Ali").PerformClick(), pad => OnPad(pad, "1234"));
            Click(clock, L.T("stf_do_break"));
            Answer(() => tile("Ali").PerformClick(), pad => OnPad(pad, "1234"));
            Click(clock, L.T("stf_do_out"));
            // Each PIN entry is followed by one action, so the punches come out in, break, out
            // order, all made by PIN.
            Assert.Equal(new[] { "in", "break", "out" }, PunchesOf(ali).Select(p => p.Kind));
            Assert.All(PunchesOf(ali), p => Assert.Equal("pin", p.Via));

            // Sara's card hash was made from the same number, so her swipe finds her and records a
            // card punch.
            clock.Swipe("0012345678");
            Click(clock, L.T("stf_do_in"));
            Assert.Equal("card", PunchesOf(sara).Single().Via);
            DateTime since;
            Assert.Equal("in", StaffDesk.StateOf(sara, StaffDesk.Punches(), out since));

            // Five wrong PINs in a row lock the person out: the pad is not offered again.
            for (int i = 0; i < 5; i++) Answer(() => tile("Ali").PerformClick(), pad => OnPad(pad, "0000"));
            // After five wrong PINs in a row, tapping Ali opens no pad; only the locked message
            // with the count 5 is shown.
            Answer(() => tile("Ali").PerformClick());
            Says(clock, L.T("stf_locked", 5));
            // The failed tries added nothing to Ali's three punches.
            Assert.Equal(3, PunchesOf(ali).Count);
        }
        // A punch that does not follow the person's state is refused.
        Assert.Equal("stf_err_state", StaffDesk.Clock(sara, "in", "pin"));
    }

    [Fact]
    public void AStaffCardIsAddedAndEditedFromTheStaffScreen()
    {
        Start();
        User login = Store.CreateUser("Ali", "cashier", "ali12345");
        // The Monday label comes from DayName, so the schedule row is found in any language.
        string monday = StaffEditForm.DayName((int)DayOfWeek.Monday);

        Answer(() => StaffForm.Open(null), staff =>
        {
            Answer(() => Click(staff, L.T("add")), card =>
            {
                Fill(card, "name", "Ali Hassan");
                Fill(card, "role", "waiter");
                // Links the card to the "Ali" login created above; the saved member carries that
                // user's id.
                Choose(Field<ComboBox>(card, "stf_user"), "Ali");
                Fill(card, "stf_salary", "3000");
                Fill(card, "stf_own_pct", "2.5");
                // Columns 1 and 2 beside the day name hold the start and end times.
                Beside<TextBox>(card, monday, 1).Text = "09:00";
                Beside<TextBox>(card, monday, 2).Text = "17:00";
                // The PIN pad is answered twice with the same digits, entry and confirmation.
                Answer(() => Click(Field<Control>(card, "stf_pin"), L.T("stf_set")), pad => OnPad(pad, "4321"), pad => OnPad(pad, "4321"));
                Click(card, L.T("save"));
            });
            StaffMember m = StaffDesk.Load().Single();
            Assert.Equal("Ali Hassan", m.Name);
            Assert.Equal("waiter", m.Role);
            Assert.Equal(login.Id, m.UserId);
            // 3000 is stored as 300000 in hundredths, and 2.5 percent is kept as a decimal.
            Assert.Equal(300000L, m.Salary);
            Assert.Equal(2.5m, m.Commission);
            // 09:00 is 540 minutes from midnight and 17:00 is 1020; Monday is the only schedule
            // day filled in.
            Assert.Equal(540, m.Schedule.Single(d => d.Day == (int)DayOfWeek.Monday).From);
            Assert.Equal(1020, m.Schedule.Single().To);
            Assert.True(m.CheckPin("4321"));

            Select(staff, x => x is StaffMember);
            Answer(() => Click(staff, L.T("edit")), card =>
            {
                // On edit, the salary shows again as money formatted from the stored 300000.
                Assert.Equal(Fmt.Money(3000m), Field<TextBox>(card, "stf_salary").Text);
                Fill(card, "role", "head waiter");
                Click(Field<Control>(card, "stf_pin"), L.T("stf_clear"));
                Click(card, L.T("save"));
            });
            m = StaffDesk.Load().Single();
            Assert.Equal("head waiter", m.Role);
            // Clearing the PIN removes it; the salary is still 300000 after the second save.
            Assert.False(m.HasPin);
            Assert.Equal(300000L, m.Salary);
            // The staff list's second column shows the new role after saving.
            Assert.Contains(All(staff).OfType<ListView>().First().Items.Cast<ListViewItem>(), it => it.SubItems[1].Text == "head waiter");
            staff.Close();
        });
    }

    [Fact]
    public void TheStaffCardRefusesWhatCannotBeSaved()
    {
        Start();
        User login = Store.CreateUser("Ali", "cashier", "ali12345");
        // An existing member already holds the "Ali" login, so another card cannot take it.
        StaffDesk.Put(new StaffMember { Id = Ids.New(), Name = "Ali", UserId = login.Id });
        string monday = StaffEditForm.DayName((int)DayOfWeek.Monday);

        using (var staff = new StaffForm(true))
        {
            staff.Show();
            Answer(() => Click(staff, L.T("add")), card =>
            {
                // Each failed save shows its message and keeps the card open, so the next field
                // can be tried in the same window.
                Click(card, L.T("save"));
                Says(card, L.T("name_needed"));
                Fill(card, "name", "Omar");
                Choose(Field<ComboBox>(card, "stf_user"), "Ali");
                Click(card, L.T("save"));
                Says(card, L.T("stf_err_user_taken", "Ali"));
                Choose(Field<ComboBox>(card, "stf_user"), L.T("stf_none"));
                // 25:00 is not a valid time, so the schedule error names Monday.
                Beside<TextBox>(card, monday, 1).Text = "25:00";
                Beside<TextBox>(card, monday, 2).Text = "17:00";
                Click(card, L.T("save"));
                Says(card, L.T("stf_err_schedule", monday));
                // Both Monday boxes are emptied so the schedule check passes again before the
                // percentage is tried.
                Beside<TextBox>(card, monday, 1).Text = "";
                Beside<TextBox>(card, monday, 2).Text = "";
                // A commission of 150 percent is refused.
                Fill(card, "stf_own_pct", "150");
                Click(card, L.T("save"));
                Says(card, L.T("stf_err_pct"));
                Fill(card, "stf_own_pct", "");
                // Two different PIN entries are refused as not matching.
                Answer(() => Click(Field<Control>(card, "stf_pin"), L.T("stf_set")), pad => OnPad(pad, "1111"), pad => OnPad(pad, "2222"));
                Says(card, L.T("stf_pin_differ"));
                // The two-digit PIN "12" breaks the PIN rule and is refused.
                Answer(() => Click(Field<Control>(card, "stf_pin"), L.T("stf_set")), pad => OnPad(pad, "12"));
                Says(card, L.T("stf_pin_rule"));
                Click(card, L.T("cancel"));
            });
        }
        // Cancelling after all the refusals leaves only the first member.
        Assert.Equal("Ali", StaffDesk.Load().Single().Name);
    }

    [Fact]
    public void AManagerCorrectsADayAndTheTimesheetIsExported()
    {
        Start();
        StaffMember ali = Person("Ali");
        DateTime day = DateTime.Today.AddDays(-2);
        string csv = NewFile(".csv");

        using (var staff = new StaffForm(true))
        {
            staff.Show();
            // Tab 1 is used here for the timesheet view, where corrections are made.
            staff.ShowTab(1);
            // one day shown: with no day picked, a correction is for the last day of the period
            All(staff).OfType<StaffPeriodBar>().First(b => b.Visible).Set(day, day);
            // The first try has no reason and must be refused; the same entry is then added with
            // one.
            Action<string, string, string> add = (kind, time, reason) =>
            {
                Answer(() => Click(staff, L.T("stf_correct")), fix =>
                {
                    Choose(Field<ComboBox>(fix, "stf_entry"), L.T("stf_kind_p_" + kind));
                    Fill(fix, "stf_time", time);
                    Click(fix, L.T("stf_fix_add"));
                    Says(fix, L.T("stf_err_reason"));
                    Fill(fix, "stf_reason", reason);
                    Click(fix, L.T("stf_fix_add"));
                });
            };
            add("in", "09:00", "forgot to clock in");
            add("out", "17:00", "forgot to clock out");
            // 09:00 to 17:00 is 480 minutes worked.
            Assert.Equal(480, StaffDesk.Sheet(ali, null, day, day).Worked);

            // the clock-in was really at 08:30: fix that punch
            Select(staff, x => x is TimesheetDay && ((TimesheetDay)x).Date == day);
            Answer(() => Click(staff, L.T("stf_correct")), fix =>
            {
                // Inside the correction window, the existing clock-in punch is selected and its
                // time changed.
                Select(fix, x => x is Punch && ((Punch)x).Kind == "in");
                Fill(fix, "stf_time", "08:30");
                Fill(fix, "stf_reason", "came early");
                Click(fix, L.T("stf_fix_time"));
            });
            Timesheet ts = StaffDesk.Sheet(ali, null, day, day);
            // Moving the clock-in to 08:30 adds 30 minutes, giving 510, and the punch count stays
            // at 2, so the punch was edited and not added.
            Assert.Equal(510, ts.Worked);
            Assert.Equal(2, StaffDesk.Punches().Count(p => p.Staff == ali.Id));
            // The visible list's fifth column shows the worked hours as Attendance.Hours formats
            // 510 minutes.
            Assert.Contains(All(staff).OfType<ListView>().First(l => l.Visible).Items.Cast<ListViewItem>(),
                it => it.SubItems[4].Text == Attendance.Hours(510));

            // The save dialog is pointed at the temporary file, and the export is read back from
            // it.
            Answer(() => Click(staff, L.T("stf_csv")), save => FileAt(save, csv));
            string text = File.ReadAllText(csv);
            Assert.Contains("Ali", text);
            Assert.Contains(Attendance.Hours(510), text);

            // There is no printer on this machine: printing says so and nothing breaks.
            Answer(() => Click(staff, L.T("stf_print")), msg => { Says(msg, L.T("no_printer")); Ok(msg); });
        }
    }

    [Fact]
    public void TheSellerPickedAtTheTillEarnsTheCommissionWhichIsPostedOnce()
    {
        Start();
        // A flat 5 percent rule, stored as the JSON the rules serialise to.
        Store.Settings.Set("stf_seller", true);
        Store.Settings.Set("stf_comm", new CommissionRules { Pct = 5m }.ToJson());
        StaffMember sara = Person("Sara");
        Assert.True(StaffDesk.SellerOn);

        StaffMember picked = null;
        // Ask returns true for both choices; picking "no seller" sets the pick to none.
        Answer(() => Assert.True(SellerPickForm.Ask(null, out picked)), pick => Click(pick, "Sara"));
        StaffDesk.SetPick(picked);
        Sell(100m);
        Answer(() => Assert.True(SellerPickForm.Ask(null, out picked)), pick => Click(pick, L.T("stf_seller_none")));
        StaffDesk.SetPick(picked);
        Sell(40m);
        List<Sale> sold = Store.LoadSales(DateTime.Today, DateTime.Today);
        // The first sale carries Sara's id; the second has an empty seller.
        Assert.Equal(new[] { sara.Id, "" }, sold.Select(s => s.Seller));

        using (var staff = new StaffForm(true))
        {
            staff.Show();
            staff.ShowTab(2);
            Select(staff, x => x is CommissionRow && ((CommissionRow)x).Staff == sara.Id);
            CommissionRow row = (CommissionRow)All(staff).OfType<ListView>().First(l => l.Visible).SelectedItems[0].Tag;
            // Only the 100 sale is Sara's: 10000 in hundredths, and 5 percent of it is 500.
            Assert.Equal(10000L, row.Sales);
            Assert.Equal(500L, row.Commission);

            // Posting is confirmed with Yes and adds one commission entry for Sara of 500.
            Answer(() => Click(staff, L.T("stf_post")), Yes);
            StaffEntry posted = StaffDesk.Entries().Single();
            Assert.Equal("commission", posted.Kind);
            Assert.Equal(500L, posted.Amount);
            Assert.Equal(sara.Id, posted.Staff);
            // Posting the same commission again is refused with a message, and no second entry is
            // added.
            Answer(() => Click(staff, L.T("stf_post")), msg => { Says(msg, L.T("stf_err_posted")); Ok(msg); });
            Assert.Single(StaffDesk.Entries());
        }
        // The ledger balance comes from the entries, here the single 500 commission.
        Assert.Equal(500L, StaffLedger.Of(sara.Id, "Sara", StaffDesk.Entries()).Balance);
    }

    [Fact]
    public void TheLedgerTakesAnAdvanceADeductionAndASettlementToABalance()
    {
        Start();
        StaffMember ali = Person("Ali");
        string csv = NewFile(".csv");

        using (var staff = new StaffForm(true))
        {
            staff.Show();
            staff.ShowTab(3);
            // Each entry kind has its own button; the window takes an amount and a note, and the
            // caller may fill more before OK.
            Action<string, string, Action<Form>> entry = (kind, amount, more) =>
                Answer(() => Click(staff, L.T("stf_kind_" + kind)), form =>
                {
                    Fill(form, "stf_amount", amount);
                    Fill(form, "stf_note", kind);
                    if (more != null) more(form);
                    Click(form, L.T("ok"));
                });
            entry("adjustment", "100", null);
            entry("advance", "30", null);
            entry("deduction", "10", null);
            // 100 − 30 − 10 = 60, stored as 6000.
            Assert.Equal(6000L, StaffLedger.Of(ali.Id, "Ali", StaffDesk.Entries()).Balance);
            entry("settle", "60", null);
            // Settling 60 brings the balance to zero.
            Assert.Equal(0L, StaffLedger.Of(ali.Id, "Ali", StaffDesk.Entries()).Balance);
            Assert.Equal(new[] { "adjustment", "advance", "deduction", "settle" }, StaffDesk.Entries().Select(e => e.Kind));
            // the advance and the settlement left the drawer; the deduction did not
            Assert.Equal(new[] { false, true, false, true }, StaffDesk.Entries().Select(e => e.Drawer));

            Answer(() => Click(staff, L.T("stf_kind_advance")), form =>
            {
                Fill(form, "stf_amount", "0");
                Click(form, L.T("ok"));
                // A zero amount is refused.
                Says(form, L.T("stf_err_amount"));
                Click(form, L.T("cancel"));
            });
            // With shifts on, money cannot leave a drawer no shift has open.
            Store.Settings.Set("feat_shifts", true);
            Answer(() => Click(staff, L.T("stf_kind_advance")), form =>
            {
                Fill(form, "stf_amount", "5");
                Click(form, L.T("ok"));
                Says(form, L.T("shift_none"));
                Click(form, L.T("cancel"));
            });
            // Neither refused try added an entry.
            Assert.Equal(4, StaffDesk.Entries().Count);

            Answer(() => Click(staff, L.T("stf_csv")), save => FileAt(save, csv));
            string text = File.ReadAllText(csv);
            Assert.Contains("Ali", text);
            Assert.Contains(L.T("stf_kind_advance"), text);
        }
    }

    [Fact]
    public void StaffSettingsSetOvertimeGraceAndCommissionRules()
    {
        Start();
        StaffMember ali = Person("Ali");

        Answer(() => StaffSetupForm.Open(null), setup =>
        {
            // A grace of 500 is refused; it is then set to 10 alongside a daily overtime of 9
            // hours.
            Fill(setup, "stf_grace", "500");
            Click(setup, L.T("save"));
            Says(setup, L.T("stf_err_grace"));
            Fill(setup, "stf_ot_daily", "9");
            Fill(setup, "stf_grace", "10");
            // A base commission of 150 percent is refused, then 2 is accepted.
            Fill(setup, "stf_base_pct", "150");
            Click(setup, L.T("save"));
            Says(setup, L.T("stf_err_pct"));
            Fill(setup, "stf_base_pct", "2");
            All(setup).OfType<CheckBox>().First(c => c.Text.StartsWith(L.T("stf_seller_switch"))).Checked = true;
            DataGridView[] grids = All(setup).OfType<DataGridView>().ToArray();
            // The first grid holds category rates, Drinks at 10 percent; the second holds sales
            // tiers, 1000 at 4 percent.
            grids[0].Rows.Add("Drinks", "10");
            grids[1].Rows.Add("1000", "4");
            Click(setup, L.T("save"));
        });

        // The options are read back through the same settings getter the program uses.
        var o = Attendance.Options.From((k, d) => Store.Settings.Get(k, d), true);
        Assert.Equal(9m, o.OvertimeHours);
        Assert.Equal(10, o.Grace);
        Assert.True(StaffDesk.SellerOn);
        CommissionRules rules = StaffDesk.Rules();
        Assert.Equal(2m, rules.Pct);
        // A line in "drinks" gets 10 percent although the row says "Drinks", so the category match
        // ignores case here.
        Assert.Equal(10m, rules.LinePct("x", "drinks", 2m));
        // The 1000 tier is 100000 in hundredths: reaching it gives 4 percent, and 99999 falls back
        // to the base 2.
        Assert.Equal(4m, rules.PctFor(null, 100000));
        Assert.Equal(2m, rules.PctFor(null, 99999));

        // the overtime rule is what the timesheet counts: ten hours on the clock, one over nine
        DateTime day = DateTime.Today.AddDays(-1);
        // Punches are written straight to the store for yesterday, in at 08:00 and out at 18:00.
        foreach (var p in new[] { Tuple.Create("in", 8), Tuple.Create("out", 18) })
            StaffDesk.AppendPunch(new Punch { Staff = ali.Id, Name = "Ali", Kind = p.Item1, Via = "pin",
                Moment = new DateTimeOffset(day.AddHours(p.Item2)) });
        TimesheetDay d1 = StaffDesk.Sheet(ali, null, day, day).Days.Single();
        Assert.Equal(600, d1.Worked);
        // 600 minutes worked against a nine-hour day (540 minutes) leaves 60 minutes of overtime.
        Assert.Equal(60, d1.Overtime);
    }
}
