/*
 * Runs the HR desk's jobs end to end through its windows, one job per test: employee files and
 * documents, leave, payroll with two-person approval, attendance from a ZkDevice on a local port
 * and from a CSV file, rosters, timesheet locks, records and the labour report. Each test starts a
 * fresh shop with StartHr, files staff with Filed where pay matters, and reaches the desk through
 * AtTheDesk, which opens it from the staff screen. Dialogs are answered through Answer, which
 * takes a click and then one handler per window that click raises. After the windows close, each
 * test checks the stored results through HrDesk and StaffDesk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static StaffTests;
using static TestUi;

/// <summary>The HR desk's jobs, reached from the staff screen's HR button and driven
/// through its tabs and dialogs (the screen helpers live in StaffTests).</summary>
public class HrTests
{
    /// <summary>
    /// Tab indices for HrForm.ShowTab. They follow the desk's tab order, so a change to that order
    /// must be matched here.
    /// </summary>
    const int People = 0, Docs = 1, Leave = 2, Pay = 3, Devices = 4, Roster = 5, Times = 6, Records = 7, Labour = 8;

    /// <summary>A fresh shop in the Emirates with staff and HR switched on.</summary>
    static User StartHr()
    {
        // Settings are saved after HR and the country are set, so that screens reading stored
        // settings see both.
        User owner = StaffTests.Start();
        Store.Settings.Set("feat_hr", true);
        Store.Settings.Set("country", "AE");
        Store.Settings.Save();
        return owner;
    }

    /// <summary>Opens the staff screen, presses its HR button and does the job on the HR desk.</summary>
    static void AtTheDesk(Action<HrForm> job)
    {
        // The staff form is disposed by the using block. The finally below closes the desk even
        // when an assertion inside the job throws.
        using (var staff = new StaffForm(true))
        {
            staff.Show();
            Answer(() => Click(staff, L.T("hr_nav")), desk =>
            {
                try { job((HrForm)desk); }
                finally { desk.Close(); }
            });
        }
    }

    /// <summary>
    /// Files a staff member with a basic pay in minor units (300000 is shown as 3000), a fixed join
    /// date and an optional device code. An empty string from PutEmployee means the file was
    /// accepted.
    /// </summary>
    static HrEmployee Filed(StaffMember m, long basic, string code = "")
    {
        HrEmployee f = HrDesk.FileOf(m.Id);
        f.Basic = basic;
        f.Joined = "2023-01-01";
        f.DeviceCode = code;
        Assert.Equal("", HrDesk.PutEmployee(f, true));
        return f;
    }

    /// <summary>
    /// Ticks the picker's check box when it has one, because a picker showing a check box counts as
    /// unset until it is ticked, whatever its value.
    /// </summary>
    static void Day(DateTimePicker p, DateTime d)
    {
        p.Value = d;
        if (p.ShowCheckBox) p.Checked = true;
    }

    /// <summary>The first day from this one that is neither a weekend nor a public holiday.</summary>
    static DateTime WorkDay(DateTime from)
    {
        // Steps forward one day at a time until the desk's settings report a day that is neither a
        // weekend day nor a holiday. On a working day it returns the same date.
        HrSettings s = HrDesk.Settings();
        DateTime d = from;
        while (s.Weekend(d) || s.HolidayOn(d) != null) d = d.AddDays(1);
        return d;
    }

    static List<ListViewItem> Rows(Control scope)
    {
        // Only visible list views are read, so rows left on hidden tabs or panels are not counted.
        return All(scope).OfType<ListView>().Where(l => l.Visible).SelectMany(l => l.Items.Cast<ListViewItem>()).ToList();
    }

    // ---- the jobs -------------------------------------------------------------------------------

    [Fact]
    public void AnEmployeeFileTakesPayAndADocumentWithItsScan()
    {
        StartHr();
        StaffMember ali = Person("Ali"), sara = Person("Sara");
        // Sara holds device code 1001, so Ali's later attempt to take that code is refused as
        // taken.
        Filed(sara, 0, "1001");
        // without feat_hr the staff screen has no HR button
        Store.Settings.Set("feat_hr", false);
        using (var staff = new StaffForm(true))
            Assert.DoesNotContain(All(staff).OfType<Button>(), b => b.Text == L.T("hr_nav"));
        Store.Settings.Set("feat_hr", true);
        string png = NewFile(".png"), txt = NewFile(".txt");
        // A 4×4 PNG is enough to count as an image scan. The text file is used to check that
        // non-image files are refused.
        using (var bmp = new Bitmap(4, 4)) bmp.Save(png, ImageFormat.Png);
        File.WriteAllText(txt, "not a scan");

        AtTheDesk(hr =>
        {
            hr.ShowTab(People);
            Select(hr, x => x is StaffMember m && m.Id == ali.Id);
            Answer(() => Click(hr, L.T("hr_open_file")), file =>
            {
                Fill(file, "hr_f_title", "Waiter");
                // A negative basic is refused with the amount error, and the form stays open for
                // the next entries.
                Fill(file, "hr_f_basic", "-5");
                Click(file, L.T("save"));
                Says(file, L.T("hr_err_amount"));
                Fill(file, "hr_f_basic", "3000");
                Fill(file, "hr_f_housing", "1000");
                // The IBAN is typed with spaces. The assertions below expect it stored with the
                // spaces removed.
                Fill(file, "hr_col_iban", "AE07 0331 2345 6789 0123 456");
                Fill(file, "att_col_code", "1001");
                Click(file, L.T("save"));
                Says(file, L.T("att_err_code_taken"));
                // The code 0012 is accepted and stored as "12", with its leading zeros dropped.
                Fill(file, "att_col_code", "0012");
                Click(file, L.T("save"));
            });
            HrEmployee f = HrDesk.FileOf(ali.Id);
            Assert.Equal("Waiter", f.JobTitle);
            // Amounts typed in major units are stored in minor units: 3000 becomes 300000 and 1000
            // becomes 100000.
            Assert.Equal(300000L, f.Basic);
            Assert.Equal(100000L, f.Housing);
            Assert.Equal("AE070331234567890123456", f.Iban);
            Assert.Equal("12", f.DeviceCode);
            Assert.Contains(Rows(hr), it => it.Tag is StaffMember && ((StaffMember)it.Tag).Id == ali.Id && it.SubItems[1].Text == "Waiter");

            // saving the file reloaded the list: pick Ali again, the new document is his
            Select(hr, x => x is StaffMember m && m.Id == ali.Id);
            hr.ShowTab(Docs);
            // An expiry 20 days ahead should be shown in the list as 20 days left.
            DateTime expires = DateTime.Today.AddDays(20);
            Answer(() => Click(hr, L.T("hr_doc_add")), doc =>
            {
                // The owner box is pre-filled with the person selected on the People tab.
                Assert.Equal("Ali", Field<ComboBox>(doc, "hr_col_owner").Text);
                Choose(Field<ComboBox>(doc, "hr_col_type"), L.T(HrDocTypes.NameKey("passport")));
                Fill(doc, "hr_col_number", "P1234567");
                Day(Field<DateTimePicker>(doc, "hr_col_expires"), expires);
                Click(doc, L.T("save"));
            });
            HrDocument d = HrDesk.Docs().Single();
            Assert.Equal(ali.Id, d.Owner);
            Assert.Equal("passport", d.Type);
            Assert.Equal(HrKeys.Day(expires), d.Expires);
            Assert.Contains(Rows(hr), it => it.Tag is HrDocument && it.SubItems[4].Text == L.T("hr_days_left", 20));

            Select(hr, x => x is HrDocument);
            // The text file is refused with a scan-type message. A second attach with the PNG then
            // stores it.
            Answer(() => Click(hr, L.T("hr_dk_attach")), open => FileAt(open, txt), msg => { Says(msg, L.T("hr_err_scan_type")); Ok(msg); });
            Select(hr, x => x is HrDocument);
            Answer(() => Click(hr, L.T("hr_dk_attach")), open => FileAt(open, png));
            d = HrDesk.Docs().Single();
            Assert.Equal("image/png", d.FileType);
            // The stored scan must be byte for byte the file that was attached, with its type
            // recorded as image/png.
            Assert.Equal(File.ReadAllBytes(png), HrDesk.GetScan(d.Id, d.File));
            Select(hr, x => x is HrDocument);
            Answer(() => Click(hr, L.T("hr_view_scan")), view =>
            {
                Assert.NotNull(All(view).OfType<PictureBox>().Single().Image);
                view.Close();
            });
        });
    }

    [Fact]
    public void LeaveIsFiledApprovedAndTakenFromTheBalance()
    {
        StartHr();
        StaffMember ali = Person("Ali");
        Filed(ali, 300000);
        HrSettings s = HrDesk.Settings();
        // In the second half of December the day is taken 40 days back rather than 7 ahead, so it
        // stays in today's year. WorkDay may then move it forward past weekends and holidays.
        DateTime day = WorkDay(DateTime.Today.Month == 12 && DateTime.Today.Day > 15 ? DateTime.Today.AddDays(-40) : DateTime.Today.AddDays(7));
        LeaveType annual = s.Type("annual");

        AtTheDesk(hr =>
        {
            hr.ShowTab(Leave);
            // Files one day of annual leave for Ali. When an error key is expected, the form must
            // show it and is then cancelled.
            Action<string> file = expect => Answer(() => Click(hr, L.T("hr_leave_new")), form =>
            {
                Choose(Field<ComboBox>(form, "hr_col_name"), "Ali");
                Choose(Field<ComboBox>(form, "hr_col_type"), HrLeave.TypeName(annual, HrDesk.Locale));
                Day(Field<DateTimePicker>(form, "hr_from"), day);
                Day(Field<DateTimePicker>(form, "hr_to"), day);
                Fill(form, "hr_reason", "family");
                Click(form, L.T("hr_leave_file"));
                if (expect != null) { Says(form, L.T(expect)); Click(form, L.T("cancel")); }
            });
            file(null);
            // The second filing covers the same day as the first, so it is refused as overlapping
            // and only one request stays on file.
            file("hr_err_leave_overlap");
            LeaveRequest r = HrDesk.Leave().Single();
            Assert.Equal("pending", r.Status);
            Assert.Equal(1m, r.Days);

            Select(hr, x => x is LeaveRequest);
            Click(hr, L.T("hr_approve"));
            Assert.Equal("approved", HrDesk.Leave().Single().Status);
            Select(hr, x => x is LeaveRequest);
            ListViewItem bal = Rows(hr).First(it => it.Text == HrLeave.TypeName(annual, HrDesk.Locale));
            // After approval, the fifth column of the annual-leave balance row shows the 1 day
            // taken.
            Assert.Equal("1", bal.SubItems[4].Text);
            // a decided request is not decided again
            Answer(() => Click(hr, L.T("hr_approve")), msg => { Says(msg, L.T("hr_err_leave_state")); Ok(msg); });
        });
        // The balance is worked out again outside the desk, for the leave day's year. What is left
        // equals the entitlement plus the carried days, minus the 1 day taken.
        LeaveBalance b = HrLeave.Balance(annual, ali, HrDesk.FileOf(ali.Id), HrDesk.Leave(), day.Year, day, HrDesk.Settings());
        Assert.Equal(1m, b.Taken);
        Assert.Equal(b.Entitled + b.Carried - 1m, b.LeftYear);
    }

    [Fact]
    public void APayrollRunIsApprovedByASecondPersonFinalisedAndGivesPayslipAndSalaryFile()
    {
        User owner = StartHr();
        // Mona is a second admin, so that with hr_two_person set, the approval comes from someone
        // other than the owner who reviewed the run.
        User second = Store.CreateUser("Mona", "admin", "mona1234");
        Store.Settings.Set("hr_two_person", "1");
        StaffMember ali = Person("Ali");
        // Gross expected below: basic 300000, plus housing 100000, plus the 500 bonus added in the
        // run (50000) makes 450000 minor units.
        HrEmployee f = Filed(ali, 300000);
        f.Housing = 100000;
        f.Iban = "AE070331234567890123456";
        f.WpsPersonId = "12345678901234";
        f.WpsRouting = "123456789";
        Assert.Equal("", HrDesk.PutEmployee(f, true));
        string sif = NewFile(".sif");

        AtTheDesk(hr =>
        {
            hr.ShowTab(Pay);
            // Creating a run raises two windows that are acknowledged, then the run window itself.
            Answer(() => Click(hr, L.T("hr_run_new")), Ok, Ok, run =>
            {
                Select(run, x => x is PayLine);
                Answer(() => Click(run, L.T("hr_adj_add_btn")), adj =>
                {
                    Fill(adj, "hr_adj_label", "Eid bonus");
                    Fill(adj, "hr_col_amount", "500");
                    Click(adj, L.T("hr_adj_add_btn"));
                });
                // Finalising before the run is approved is confirmed and then refused with the
                // not-approved error.
                Answer(() => Click(run, L.T("hr_finalise")), Yes, Ok, msg => { Says(msg, L.T("hr_err_not_approved")); Ok(msg); });
                Click(run, L.T("hr_step_review"));
                // The same user who reviewed may not also approve. Switching the session to Mona
                // lets the approval through.
                Answer(() => Click(run, L.T("hr_step_approve")), msg => { Says(msg, L.T("hr_err_same_person")); Ok(msg); });
                Session.Current = second;
                Click(run, L.T("hr_step_approve"));
                // The finalise dialog asks for the pay day, which is set to yesterday. The
                // salaries expense below is expected on that date.
                Answer(() => Click(run, L.T("hr_finalise")), Yes, pick => { Boxes(pick)[0].Text = Fmt.Date(DateTime.Today.AddDays(-1)); Ok(pick); }, Ok);

                // the salary file needs the employer's WPS numbers first
                Answer(() => Click(run, L.T("hr_wps_file")), msg => { Assert.Contains(All(msg).OfType<Label>(), l => l.Text.Contains(L.T("hr_sif_employer"))); Ok(msg); });
                Store.Settings.Set("hr_wps_employer", "1234567890123");
                Store.Settings.Set("hr_wps_routing", "987654321");
                // With the employer's numbers set, the salary file is written to the chosen path.
                // Two acknowledgement windows follow.
                Answer(() => Click(run, L.T("hr_wps_file")), save => FileAt(save, sif), Ok, Ok);
                // the payslip goes to the A4 printer, which this machine lacks: it says so
                Select(run, x => x is PayLine);
                Answer(() => Click(run, L.T("hr_payslip")), msg => { Says(msg, L.T("no_printer")); Ok(msg); });
                run.Close();
            });
        });
        // The session is set back to the owner because the run was approved under Mona.
        Session.Current = owner;
        HrRun done = HrDesk.Runs().Single();
        Assert.True(done.Locked);
        PayLine line = done.LineOf(ali.Id);
        Assert.Equal(450000L, line.Gross);
        // Net equals gross because no deductions were added in this run.
        Assert.Equal(450000L, line.Net);
        string slip = string.Join("\n", HrDesk.PayslipSections(done, line).SelectMany(sec => sec.Rows.Cast<object[]>()).Select(r => string.Join(" ", r)));
        Assert.Contains("Eid bonus", slip);
        string[] lines = File.ReadAllLines(sif);
        // The first line carries Ali's WPS person id, his routing code and his IBAN. The last line
        // carries the employer's WPS number and routing code.
        Assert.StartsWith("EDR,12345678901234,123456789,AE070331234567890123456", lines[0]);
        Assert.StartsWith("SCR,1234567890123,987654321", lines.Last());
        // finalising paid the salaries out as an expense of the pay day
        Assert.Contains(Store.LoadExpenses(), x => x.Category == "salaries" && x.Amount == 4500m && x.Time.Date == DateTime.Today.AddDays(-1));
        // a finalised run is not changed again
        Assert.Equal("hr_err_locked", HrDesk.Adjust(done, ali.Id, new PayAdjust { Kind = "bonus", Amount = 100 }, null));
    }

    [Fact]
    public void PunchesAreReadFromAnAttendanceDeviceAndAnUnknownCodeIsMapped()
    {
        StartHr();
        StaffMember ali = Person("Ali"), sara = Person("Sara");
        // Only Ali has a device code, so the punch for code 2002 matches no one and is held for
        // mapping.
        Filed(ali, 300000, "1001");
        DateTime day = DateTime.Today.AddDays(-1);
        using (var zk = new ZkDevice())
        {
            zk.Add("1001", day.AddHours(9), 0);
            zk.Add("1001", day.AddHours(17), 1);
            zk.Add("2002", day.AddHours(8), 0);
            zk.People.Add(new ZkDevice.Person { Code = "1001", Name = "Ali Hassan" });
            zk.People.Add(new ZkDevice.Person { Code = "2002", Name = "Sara K" });
            // The device's comm key is 4321 while the form first saves 1111, so the first
            // connection test must fail.
            zk.CommKey = 4321;
            zk.PacketMax = 64;   // the log comes in several packets, as a full device sends it

            AtTheDesk(hr =>
            {
                Answer(() => Click(hr, L.T("hr_settings")), setup =>
                {
                    // Attendance has to be switched on in the HR settings before devices take
                    // part. The assertion after the dialog checks that it was saved.
                    All(setup).OfType<CheckBox>().First(c => c.Text == L.T("att_switch_label")).Checked = true;
                    Click(setup, L.T("save"));
                });
                Assert.True(HrDesk.Att().On);
                hr.ShowTab(Devices);
                Answer(() => Click(hr, L.T("att_add_device")), dev =>
                {
                    Fill(dev, "att_f_name", "Door");
                    Choose(Field<ComboBox>(dev, "att_f_brand"), "ZKTeco");
                    All(dev).OfType<CheckBox>().First(c => c.Text == L.T("att_f_trusted")).Checked = true;
                    Choose(Field<ComboBox>(dev, "hr_dk_protocol"), L.T("att_br_brand_zk"));
                    Fill(dev, "att_br_host", "127.0.0.1");
                    Fill(dev, "att_br_port", zk.Port.ToString());
                    Fill(dev, "att_br_key", "1111");
                    All(dev).OfType<CheckBox>().First(c => c.Text == L.T("att_br_enabled")).Checked = true;
                    Click(dev, L.T("save"));
                });
                Select(hr, x => x is AttDevice);
                Answer(() => Click(hr, L.T("att_br_test")), msg => { Assert.Contains(All(msg).OfType<Label>(), l => l.Text.StartsWith(L.T("att_br_failed"))); Ok(msg); });
                Answer(() => Click(hr, L.T("edit")), dev =>
                {
                    // the stored key shows as kept until the field is entered
                    TextBox key = Field<TextBox>(dev, "att_br_key");
                    Assert.Equal(L.T("att_br_kept"), key.Text);
                    // The field is focused before typing, so the new key replaces the placeholder
                    // rather than being kept as it was.
                    key.Focus();
                    key.Text = "4321";
                    Click(dev, L.T("save"));
                });
                // a port out of range is refused, but the name saved with it shows on the list
                Select(hr, x => x is AttDevice);
                Answer(() => Click(hr, L.T("edit")), dev =>
                {
                    Fill(dev, "att_f_name", "Front door");
                    // 99999 is above the highest TCP port, 65535.
                    Fill(dev, "att_br_port", "99999");
                    Click(dev, L.T("save"));
                    Click(dev, L.T("cancel"));
                });
                Assert.Contains(All<ListView>(hr).SelectMany(l => l.Items.Cast<ListViewItem>()), i => i.Text == "Front door");
                Select(hr, x => x is AttDevice);
                // With the matching key, the test message reports the device's serial.
                Answer(() => Click(hr, L.T("att_br_test")), msg => { Assert.Contains(All(msg).OfType<Label>(), l => l.Text.Contains(zk.Serial)); Ok(msg); });

                Select(hr, x => x is AttDevice);
                // Three log records are read: Ali's in and out, and the unmatched 2002 punch.
                Answer(() => Click(hr, L.T("att_br_poll")), msg => { Says(msg, L.T("hr_dk_read_ok", 3)); Ok(msg); });
                Assert.Equal(new[] { "in", "out" }, StaffDesk.Punches().Where(p => p.Staff == ali.Id).Select(p => p.Kind));
                // Ali's punches at 09:00 and 17:00 make 480 minutes worked.
                Assert.Equal(480, StaffDesk.Sheet(ali, null, day, day).Worked);
                Assert.Equal("2002", HrDesk.Holding().Single().Code);

                // The map button's caption carries the count of held punches, here 1.
                Answer(() => Click(hr, L.T("att_tab_map") + " (1)"), holding =>
                {
                    Select(holding, x => x is AttHolding);
                    Choose(All(holding).OfType<ComboBox>().Single(), "Sara");
                    // Mapping the held code to Sara turns its punch into a punch for her and
                    // empties the holding list.
                    Answer(() => Click(holding, L.T("att_map")), Ok);
                    holding.Close();
                });
                Assert.Empty(HrDesk.Holding());
                Assert.Equal("in", StaffDesk.Punches().Single(p => p.Staff == sara.Id).Kind);

                // the next poll reads on from where the last one stopped
                Select(hr, x => x is AttDevice);
                // The second poll reads 0 new records, and the punch count stays at 3.
                Answer(() => Click(hr, L.T("att_br_poll")), msg => { Says(msg, L.T("hr_dk_read_ok", 0)); Ok(msg); });
                Assert.Equal(3, StaffDesk.Punches().Count);
            });
        }
    }

    [Fact]
    public void AnAttendanceFileFilledInTheTemplateIsImported()
    {
        StartHr();
        // Attendance is switched on directly through the setting here, instead of through the
        // settings dialog.
        Store.Settings.Set("att_on", "1");
        StaffMember ali = Person("Ali");
        Filed(ali, 300000, "1001");
        DateTime day = DateTime.Today.AddDays(-1);
        string template = NewFile(".csv"), punches = NewFile(".csv");

        AtTheDesk(hr =>
        {
            hr.ShowTab(Devices);
            Answer(() => Click(hr, L.T("att_template")), save => FileAt(save, template), Ok);
            // The byte-order mark is trimmed from the template's header line before it is reused
            // as the header of the file to import.
            string header = File.ReadAllLines(template)[0].TrimStart('\uFEFF');
            // Ali's punches at 08:58 and 17:04 are 486 minutes apart, which is the worked time
            // asserted below.
            File.WriteAllText(punches, header + "\r\n1001,Ali," + HrKeys.Day(day) + ",08:58,in\r\n1001,Ali," + HrKeys.Day(day) + ",17:04,out\r\n");

            Answer(() => Click(hr, L.T("att_add_device")), dev =>
            {
                Fill(dev, "att_f_name", "Back door");
                // This device takes its punches from a file rather than over the network, so no
                // host, port or key is entered.
                Choose(Field<ComboBox>(dev, "att_f_route"), L.T("att_route_file"));
                All(dev).OfType<CheckBox>().First(c => c.Text == L.T("att_f_trusted")).Checked = true;
                Click(dev, L.T("save"));
            });
            Action import = () =>
            {
                Select(hr, x => x is AttDevice);
                Answer(() => Click(hr, L.T("hr_dk_import")), form =>
                {
                    Answer(() => Click(form, L.T("hr_dk_choose_file")), open => FileAt(open, punches));
                    // The preview lists both rows, each resolved to Ali through his device code
                    // 1001.
                    Assert.Equal(new[] { "Ali", "Ali" }, Rows(form).Select(it => it.SubItems[1].Text));
                    // The run button's caption carries the number of rows to import, here 2.
                    Click(form, L.T("att_run", 2));
                    form.Close();
                });
            };
            import();
            Assert.Equal(486, StaffDesk.Sheet(ali, null, day, day).Worked);
            // the same file again adds nothing
            import();
        });
        // Only two punches exist after two imports of the same file, so the second import added
        // none.
        Assert.Equal(2, StaffDesk.Punches().Count);
    }

    [Fact]
    public void ARosterWeekIsLaidFromAShiftAndPublished()
    {
        StartHr();
        StaffMember ali = Person("Ali");
        // The roster is laid for the week after the current one. The desk is moved to it with its
        // next-week button.
        DateTime week = HrDesk.WeekOf(DateTime.Today).AddDays(7);

        AtTheDesk(hr =>
        {
            hr.ShowTab(Roster);
            Answer(() => Click(hr, L.T("hr_shift_title")), shifts =>
            {
                Answer(() => Click(shifts, L.T("hr_shift_add")), shift =>
                {
                    Fill(shift, "hr_shift_name", "Day");
                    // An end of 25:00 is refused with the time error before proper times are
                    // entered.
                    Fill(shift, "hr_shift_end", "25:00");
                    Click(shift, L.T("save"));
                    Says(shift, L.T("hr_err_time"));
                    Fill(shift, "hr_shift_start", "09:00");
                    Fill(shift, "hr_shift_end", "17:00");
                    // The break is given as 60 in the break field.
                    Fill(shift, "hr_shift_break", "60");
                    Click(shift, L.T("save"));
                });
                shifts.Close();
            });
            ShiftTemplate shiftDay = HrDesk.Shifts().Single();
            Click(hr, L.T("hr_dk_next_week"));
            Select(hr, x => x is StaffMember && ((StaffMember)x).Id == ali.Id);
            Answer(() => Click(hr, L.T("hr_roster_place")), cell =>
            {
                // With only one shift defined, the placing dialog offers it first, shown as its
                // name, two spaces and its times.
                Assert.Equal(shiftDay.Name + "  " + shiftDay.Times, Field<ComboBox>(cell, "hr_col_shift").Text);
                Click(cell, L.T("hr_roster_place"));
            });
            // The row whose Id is empty holds shifts placed for no one, which the roster treats as
            // open.
            Select(hr, x => x is StaffMember && ((StaffMember)x).Id == "");
            Answer(() => Click(hr, L.T("hr_roster_place")), cell =>
            {
                Choose(Field<ComboBox>(cell, "hr_col_shift"), L.T("hr_dk_own_times"));
                // The own-times cell goes on the day after the week's first day, picked by its
                // weekday name and date.
                Choose(Field<ComboBox>(cell, "stf_day"), StaffEditForm.DayName((int)week.AddDays(1).DayOfWeek) + "  " + StaffUi.D(week.AddDays(1)));
                Fill(cell, "hr_shift_start", "12:00");
                Fill(cell, "hr_shift_end", "16:00");
                Click(cell, L.T("hr_roster_place"));
            });
            Assert.Contains(All(hr).OfType<Label>(), l => l.Visible && l.Text.StartsWith(L.T("hr_roster_conflicts")));
            Click(hr, L.T("hr_dk_publish"));
            Assert.Contains(All(hr).OfType<Label>(), l => l.Visible && l.Text.EndsWith(L.T("hr_roster_published")));
        });
        RosterWeek w = HrDesk.Week(week);
        Assert.True(w.Published);
        RosterWeek.Cell mine = w.Cells.Single(c => c.Staff == ali.Id);
        Assert.Equal(week, mine.Day);
        Assert.Equal(HrDesk.Shifts().Single().Id, mine.Shift);
        RosterWeek.Cell open = w.Cells.Single(c => c.Staff == "");
        // The open cell's start of 12:00 is stored as 720 minutes from midnight.
        Assert.Equal(720, open.Start);
        // The open, unassigned cell is reported as a conflict, which is why the conflicts label
        // showed before publishing.
        Assert.Contains(HrDesk.Conflicts(w), c => c.Key == "hr_roster_c_open");
    }

    [Fact]
    public void ATimesheetPeriodIsEvaluatedLockedAndReopened()
    {
        StartHr();
        StaffMember ali = Person("Ali");
        // Nine days back, moved to a working day, gives a period that is over and so can be
        // approved.
        DateTime day = WorkDay(DateTime.Today.AddDays(-9));
        // The schedule runs from 540 to 1020 minutes, 09:00 to 17:00. The punch in at 09:40 makes
        // 40 minutes late.
        ali.Schedule.Add(new ScheduleDay { Day = (int)day.DayOfWeek, From = 540, To = 1020 });
        StaffDesk.Put(ali);
        StaffDesk.AppendPunch(new Punch { Staff = ali.Id, Name = "Ali", Kind = "in", Via = "pin", Moment = new DateTimeOffset(day.AddHours(9).AddMinutes(40)) });
        StaffDesk.AppendPunch(new Punch { Staff = ali.Id, Name = "Ali", Kind = "out", Via = "pin", Moment = new DateTimeOffset(day.AddHours(17)) });

        // The staff form is driven directly here, because the test moves between the desk and the
        // staff screen's correction button.
        using (var staff = new StaffForm(true))
        {
            staff.Show();
            Answer(() => Click(staff, L.T("hr_nav")), desk =>
            {
                var hr = (HrForm)desk;
                hr.ShowTab(Times);
                Choose(All(hr).OfType<ComboBox>().First(c => c.Visible), "Ali");
                All(hr).OfType<StaffPeriodBar>().First(b => b.Visible).Set(day, day);
                ListViewItem row = Rows(hr).Single();
                Assert.Equal("09:00–17:00", row.SubItems[1].Text);
                // The fifth column shows 40, the minutes between the scheduled 09:00 and the punch
                // in at 09:40.
                Assert.Equal("40", row.SubItems[4].Text);
                Answer(() => Click(hr, L.T("hr_ts_approve")), Yes);
                // CheckLock returns the locked key for a day in an approved period, and an empty
                // string once it is reopened.
                Assert.Equal("hr_ts_locked", HrDesk.CheckLock(day));
                Assert.Contains(All(hr).OfType<Label>(), l => l.Visible && l.Text.StartsWith("🔒"));
                hr.Close();
            });
            // the staff screen refuses to correct a locked day
            staff.ShowTab(1);
            All(staff).OfType<StaffPeriodBar>().First(b => b.Visible).Set(day, day);
            Answer(() => Click(staff, L.T("stf_correct")), msg => { Says(msg, L.T("hr_ts_locked")); Ok(msg); });

            Answer(() => Click(staff, L.T("hr_nav")), desk =>
            {
                var hr = (HrForm)desk;
                hr.ShowTab(Times);
                All(hr).OfType<StaffPeriodBar>().First(b => b.Visible).Set(day, day);
                Answer(() => Click(hr, L.T("hr_dk_ts_reopen")), why =>
                {
                    // Reopening without a reason is refused. The reason is then given and saved.
                    Click(why, L.T("save"));
                    Says(why, L.T("hr_err_reason"));
                    Fill(why, "hr_reason", "late punch found");
                    Click(why, L.T("save"));
                });
                hr.Close();
            });
            Assert.Equal("", HrDesk.CheckLock(day));
            // Once the day is reopened, the correction button opens a CorrectionForm instead of
            // the locked message.
            Answer(() => Click(staff, L.T("stf_correct")), fix => { Assert.IsType<CorrectionForm>(fix); fix.Close(); });
        }
        // a period not yet over cannot be approved
        Assert.Equal("hr_ts_future", HrDesk.ApproveTimesheets(DateTime.Today, DateTime.Today.AddDays(1)));
    }

    [Fact]
    public void RecordsKeepALetterAnAssetAReviewAndAWarning()
    {
        StartHr();
        StaffMember ali = Person("Ali");
        Filed(ali, 300000);

        AtTheDesk(hr =>
        {
            hr.ShowTab(People);
            // Selecting Ali on the People tab first sets the person that the record dialogs below
            // start with.
            Select(hr, x => x is StaffMember);
            hr.ShowTab(Records);
            // ShowRecords picks a section of the Records tab by index: 0 letters, 2 assets, 3
            // reviews and 4 warnings in this test.
            hr.ShowRecords(0);
            Answer(() => Click(hr, L.T("hr_letter_write")), letter =>
            {
                Assert.Equal("Ali", Field<ComboBox>(letter, "hr_col_name").Text);
                Fill(letter, "hr_letter_to", "The Embassy");
                Click(letter, L.T("hr_letter_write"));
            }, Ok, printFailed => Ok(printFailed));
            HrLetterRecord written = HrDesk.Letters().Single();
            Assert.Contains("Ali", written.Body);
            Assert.Contains("The Embassy", written.Body);

            hr.ShowRecords(2);
            Answer(() => Click(hr, L.T("add")), asset =>
            {
                Choose(Field<ComboBox>(asset, "hr_col_type"), L.T("hr_as_phone"));
                Fill(asset, "hr_as_name", "Shop phone");
                Fill(asset, "hr_as_value", "800");
                Click(asset, L.T("save"));
            });
            Select(hr, x => x is HrAsset);
            // Issuing the asset ties it to the selected staff member and sets its status to
            // issued.
            Answer(() => Click(hr, L.T("hr_as_issue")), issue => { Fill(issue, "hr_as_condition", "new"); Click(issue, L.T("hr_as_issue")); });
            HrAsset a = HrDesk.Assets().Single();
            Assert.Equal("issued", a.Status);
            Assert.Equal(ali.Id, a.Staff);
            Select(hr, x => x is HrAsset);
            // Deleting an issued asset is confirmed, then refused, and the asset stays on file.
            Answer(() => Click(hr, L.T("delete")), Yes, msg => { Says(msg, L.T("hr_as_err_issued")); Ok(msg); });
            Assert.Single(HrDesk.Assets());

            hr.ShowRecords(3);
            Answer(() => Click(hr, L.T("hr_rv_new")), cycle => { Fill(cycle, "hr_rv_name", "Spring review"); Click(cycle, L.T("save")); });
            Select(hr, x => x is ReviewCycle);
            // Goals are entered as one line separated by semicolons and stored as two separate
            // goals.
            Answer(() => Click(hr, L.T("hr_rv_add_all")), add => { Fill(add, "hr_rv_goals", "serve faster;smile"); Click(add, L.T("hr_rv_add_all")); });
            Select(hr, x => x is ReviewEntry);
            Answer(() => Click(hr, L.T("hr_rv_one")), review =>
            {
                ComboBox rating = Field<ComboBox>(review, "hr_rv_rating");
                // The last rating in the list is chosen. The test checks only that the entry is
                // marked done.
                rating.SelectedIndex = rating.Items.Count - 1;
                All(review).OfType<CheckBox>().First(c => c.Text == L.T("hr_rv_mark_done")).Checked = true;
                Click(review, L.T("save"));
            });
            ReviewEntry e = HrDesk.ReviewEntries().Single();
            Assert.Equal("done", e.Status);
            Assert.Equal(new[] { "serve faster", "smile" }, e.Goals.Select(g => g.Text));

            hr.ShowRecords(4);
            Answer(() => Click(hr, L.T("hr_warn_add")), warn =>
            {
                // The warning text goes into the dialog's first multiline box.
                All(warn).OfType<TextBox>().First(t => t.Multiline).Text = "Late three times in May";
                Click(warn, L.T("save"));
            });
            Select(hr, x => x is HrWarning);
            // The warning letter is written, then its printing fails for want of a printer, which
            // is acknowledged.
            Answer(() => Click(hr, L.T("hr_warn_letter")), printFailed => Ok(printFailed));
        });
        HrWarning w = HrDesk.Warnings().Single();
        Assert.Equal(ali.Id, w.Staff);
        // A second letter now exists, so it is found by its warning kind and must be the one the
        // warning points to.
        HrLetterRecord warningLetter = HrDesk.Letters().Single(l => l.Kind == "warning");
        Assert.Equal(w.Letter, warningLetter.Id);
        Assert.Contains("Late three times in May", warningLetter.Body);
    }

    [Fact]
    public void TheLabourReportSetsHoursAndCostAgainstSales()
    {
        StartHr();
        StaffMember ali = Person("Ali");
        Filed(ali, 300000);
        DateTime day = DateTime.Today.AddDays(-1);
        // Ali's 09:00 to 17:00 punches yesterday give 480 minutes. The 10.00 tea sale gives 100000
        // minor units of sales on that day.
        StaffDesk.AppendPunch(new Punch { Staff = ali.Id, Name = "Ali", Kind = "in", Via = "pin", Moment = new DateTimeOffset(day.AddHours(9)) });
        StaffDesk.AppendPunch(new Punch { Staff = ali.Id, Name = "Ali", Kind = "out", Via = "pin", Moment = new DateTimeOffset(day.AddHours(17)) });
        var sale = new Sale { Kind = "SALE", Time = day.AddHours(12), Cashier = Session.Name, ReceiptNo = Store.NextReceiptNo() };
        sale.Lines.Add(new SaleLine { ProductId = "p1", Name = "Tea", Qty = 1, Price = 1000m });
        Store.AppendSale(sale);
        string csv = NewFile(".csv");

        AtTheDesk(hr =>
        {
            hr.ShowTab(Labour);
            // The day's row is found by its text ending in the date. A separate row with the text
            // Ali carries his hours.
            ListViewItem row = Rows(hr).First(it => it.Text.EndsWith(StaffUi.D(day)));
            Assert.Equal(Attendance.Hours(480), row.SubItems[2].Text);
            // The fifth column shows 100000 minor units, the same figure LabourDays reports below
            // as Sales. The fourth column, checked next, must not be zero.
            Assert.Equal(Minor(100000), row.SubItems[4].Text);
            Assert.NotEqual(Minor(0), row.SubItems[3].Text);
            Assert.Contains(Rows(hr), it => it.Text == "Ali" && it.SubItems[2].Text == Attendance.Hours(480));
            Answer(() => Click(hr, L.T("stf_csv")), save => FileAt(save, csv));
            Answer(() => Click(hr, L.T("hr_labour_tab_staffing")), staffing => staffing.Close());
        });
        string text = File.ReadAllText(csv);
        Assert.Contains(Attendance.Hours(480), text);
        HrDesk.LabourLoad load;
        // The day is worked out again outside the screen. With a salary on file and hours worked,
        // both the cost and the labour percentage must be above zero.
        LabourDay d = HrDesk.LabourDays(day, day, true, out load).Single();
        Assert.Equal(100000L, d.Sales);
        Assert.True(d.Cost > 0 && d.LabourPct > 0);
    }

    /// <summary>An amount in minor units as the screens show it.</summary>
    static string Minor(long minor) { return Fmt.Money(Money.FromMinor(minor)); }
}
