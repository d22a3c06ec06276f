/*
 * Two modal dialogs for HR records: one edits an existing staff member's employee file, the other
 * edits one document owned by an employee or by "shop". Each opens through a static Edit that
 * shows the dialog and returns Saved, which only a successful Save sets before closing. HrFileForm
 * builds a four-column table of label/control pairs and fills it from the file HrDesk.FileOf
 * returns. On save it writes the fields onto a JSON round-trip copy of that file, checks amounts
 * and device code clashes, and hands the copy to HrDesk.PutEmployee. HrDocForm refills its type
 * list whenever the owner changes and saves through HrDesk.PutDoc. A non-empty string returned by
 * either Put call is used as a text key for an error and keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio;

/// The employee file — the job, the person, the pay and the log — in one place.
///
/// It only edits people already on the staff list; it never adds or removes one.
/// The gratuity line is shown as an estimate only.
public class HrFileForm : Form
{
    /// <summary>
    /// Set to true only by Save, after PutEmployee returns an empty note; Edit returns it once the
    /// dialog has closed.
    /// </summary>
    public bool Saved;

    /// Opens a file. True when the owner saves; false on closing, cancelling or
    /// Escape.
    public static bool Edit(IWin32Window? owner, StaffMember m)
    {
        using HrFileForm f = new HrFileForm(m);

        // ShowDialog blocks until the form closes, so Saved is read after Save or Cancel has run;
        // the using then disposes the form.
        f.ShowDialog(owner);
        return f.Saved;
    }

    private readonly StaffMember _m;
    /// <summary>
    /// Loaded once in the constructor. Fill reads it and AddNote appends to its Log, but Save
    /// writes onto a copy, so field edits reach the store only through PutEmployee.
    /// </summary>
    private readonly HrEmployee _f;
    /// <summary>
    /// Read once when the form is created; it decides whether the pay section is built, whether
    /// Save reads the pay fields, and is passed on to PutEmployee.
    /// </summary>
    private readonly bool _pay = HrDesk.Pay;
    /// <summary>
    /// Taken from the settings pack's Wps flag; it gates both the WPS row on screen and the WPS
    /// fields written by Save.
    /// </summary>
    private readonly bool _ae;

    private readonly TextBox _title = HrUi.Box();
    private readonly TextBox _dept = HrUi.Box();
    private readonly TextBox _leftReason = HrUi.Box();
    private readonly TextBox _code = HrUi.Num();
    private readonly TextBox _nat = HrUi.Box();
    private readonly TextBox _phone = HrUi.Num();
    private readonly TextBox _email = HrUi.Num();
    private readonly TextBox _emName = HrUi.Box();
    private readonly TextBox _emPhone = HrUi.Num();
    private readonly TextBox _notes = HrUi.Box();
    private readonly TextBox _bank = HrUi.Box();
    private readonly TextBox _iban = HrUi.Num();
    private readonly TextBox _account = HrUi.Num();
    private readonly TextBox _wpsId = HrUi.Num();
    private readonly TextBox _wpsRouting = HrUi.Num();
    private readonly TextBox _basic = HrUi.Num();
    private readonly TextBox _housing = HrUi.Num();
    private readonly TextBox _transport = HrUi.Num();
    private readonly TextBox _other = HrUi.Num();
    private readonly TextBox _hourly = HrUi.Num();
    private readonly TextBox _daily = HrUi.Num();
    private readonly TextBox _piece = HrUi.Num();
    private readonly TextBox _cashPart = HrUi.Num();

    private readonly ComboBox _type = HrUi.Combo();
    private readonly ComboBox _status = HrUi.Combo();
    private readonly ComboBox _method = HrUi.Combo();
    private readonly ComboBox _basis = HrUi.Combo();

    private readonly DateTimePicker _joined = HrUi.Date(true);
    private readonly DateTimePicker _probation = HrUi.Date(true);
    private readonly DateTimePicker _leftOn = HrUi.Date(true);
    private readonly DateTimePicker _dob = HrUi.Date(true);

    private readonly Label _err = HrUi.Err();
    private readonly Label _logText = new Label();

    public HrFileForm(StaffMember m)
    {
        _m = m;
        _f = HrDesk.FileOf(m.Id);
        _ae = HrDesk.Settings().Pack.Wps;

        HrUi.Dialog(this, L.T("hr_file") + " · " + m.Name, 1000, 690);

        // One column, four rows: heading, scrolling body, error line and buttons.
        TableLayoutPanel page = Ui.Table(1, 4);
        Ui.Rows(page, 38, -100, 28, 60);

        Label head = Ui.Lbl(L.T("hr_file") + "  ·  " + m.Name, 14, true);

        head.AutoEllipsis = true;
        page.Controls.Add(head, 0, 0);

        Panel flow = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

        TableLayoutPanel t = Ui.Table(4, 1);

        Ui.Cols(t, -20, -30, -20, -30);

        // rows holds each body row's height in the order rows are added, and r is the next free
        // row index. The section and pair lambdas capture both and advance them together, because
        // the table's row styles are built from rows at the end.
        List<int> rows = [];
        int r = 0;

        // --- the job ---------------------------------------------------------
        Action<string> section = key =>
        {
            // A section heading spans all four columns and takes a 34-pixel row.
            Label l = HrUi.Head(L.T(key));

            t.Controls.Add(l, 0, r);
            t.SetColumnSpan(l, 4);
            rows.Add(34);
            r++;
        };

        Action<string, Control, string, Control?> pair = (l1, c1, l2, c2) =>
        {
            // Places up to two label/control pairs in row r; when c2 is null the right-hand pair
            // stays empty.
            HrUi.Pair(t, r, l1, c1, l2, c2);
            rows.Add(HrUi.HS(46));
            r++;
        };

        section("hr_job");
        pair("hr_f_title", _title, "hr_f_dept", _dept);
        pair("hr_f_type", _type, "hr_f_status", _status);
        pair("hr_f_joined", _joined, "hr_f_probation", _probation);
        pair("hr_f_left_on", _leftOn, "hr_f_left_reason", _leftReason);
        pair("att_col_code", _code, null, null);

        // --- personal ------------------------------------------------------
        section("hr_personal");
        pair("hr_f_nat", _nat, "hr_f_dob", _dob);
        pair("hr_f_phone", _phone, "hr_f_email", _email);
        pair("hr_f_em_name", _emName, "hr_f_em_phone", _emPhone);
        pair("hr_f_notes", _notes, null, null);
        // The notes row has no second pair, so the notes box spans three columns to use the free
        // space.
        t.SetColumnSpan(_notes, 3);

        // --- the log, read-only ----------------------------------------------
        section("hr_log");
        // Filled by ShowLog with up to three recent entries; it is display only and cannot be
        // edited here.
        _logText.Dock = DockStyle.Fill;
        _logText.Font = Ui.F(10f, false);
        _logText.AutoEllipsis = true;
        _logText.ForeColor = Ui.Gray;
        t.Controls.Add(_logText, 0, r);
        t.SetColumnSpan(_logText, 4);
        rows.Add(58);
        r++;

        // --- pay and gratuity; a locked build shows the padlock instead.
        if (_pay)
        {
            section("hr_r_hr_payroll");
            pair("hr_f_pay_method", _method, "hr_f_pay_basis", _basis);
            pair("hr_f_bank", _bank, "hr_col_iban", _iban);
            pair("hr_col_account", _account, "hr_f_cash_part", _cashPart);

            // When WPS is off, _wpsId and _wpsRouting are still filled but never shown, and Save
            // leaves WpsPersonId and WpsRouting as they were in the copy.
            if (_ae)
            {
                pair("hr_f_wps_id", _wpsId, "hr_f_wps_routing", _wpsRouting);
            }

            pair("hr_f_basic", _basic, "hr_f_housing", _housing);
            pair("hr_f_transport", _transport, "hr_f_other", _other);
            pair("hr_f_hourly", _hourly, "hr_f_daily", _daily);
            pair("hr_f_piece", _piece, null, null);

            // The estimate is worked out from the stored file when the dialog opens; editing Basic
            // does not refresh it until the file is reopened.
            if (HrDesk.Settings().Pack.Gratuity)
            {
                Label gr = HrUi.Note(GratuityText(m, _f));

                gr.ForeColor = Ui.Blue;
                t.Controls.Add(gr, 0, r);
                t.SetColumnSpan(gr, 4);
                rows.Add(64);
                r++;
            }
        }
        else
        {
            Label locked = HrUi.Note("🔒 " + License.LockedText("staff_pay"));

            locked.ForeColor = Ui.Red;
            t.Controls.Add(locked, 0, r);
            t.SetColumnSpan(locked, 4);
            rows.Add(40);
            r++;
        }

        // Row count equals the heights collected. For example, with pay, WPS and gratuity all on,
        // that is 6 job + 5 personal + 2 log + 9 pay + 1 gratuity = 23 rows; a locked build has 6
        // + 5 + 2 + 1 = 14.
        t.RowCount = rows.Count;

        float[] heights = new float[rows.Count];
        int total = 0;

        for (int i = 0; i < rows.Count; i++)
        {
            heights[i] = rows[i];
            total += rows[i];
        }

        Ui.Rows(t, heights);
        t.Dock = DockStyle.Top;
        // Docked to the top at a fixed height of the summed rows plus 4, so the AutoScroll panel
        // scrolls when the file is taller than the dialog.
        t.Height = total + 4;
        flow.Controls.Add(t);

        page.Controls.Add(flow, 0, 1);
        page.Controls.Add(_err, 0, 2);

        Button cancel = StaffUi.Btn("cancel", Ui.Gray, (_, _) => Close());

        page.Controls.Add(HrUi.Buttons(StaffUi.Btn("save", Ui.Green, (_, _) => Save()),
            StaffUi.Btn("hr_note_add", Ui.Blue, (_, _) => AddNote()), cancel), 0, 3);
        Controls.Add(page);
        // Escape clicks Cancel, which closes without setting Saved.
        CancelButton = cancel;

        // Runs after every control is in place, because it fills combos and pickers that the
        // layout already holds.
        Fill();
    }

    /// What the file says about service pay, in one line.
    public static string GratuityText(StaffMember m, HrEmployee f)
    {
        // Computed before the checks, but only used once Basic is positive and the result is
        // eligible.
        GratuityResult g = HrDesk.GratuityOf(m, f);

        // A missing or zero basic salary gives the no-salary warning whatever the eligibility.
        if (f.Basic <= 0)
        {
            return L.T("hr_gr_amount") + ": " + L.T("hr_warn_no_salary");
        }

        if (!g.Eligible)
        {
            return L.T("hr_gr_amount") + ": " + L.T("hr_gr_not_yet");
        }

        // Years uses invariant "0.##", so 3.5 shows as "3.5", 2 as "2" and 4.256 as "4.26". A
        // capped result adds the capped marker, and the estimate line always follows on a new
        // line.
        return L.T("hr_gr_amount") + ": " + HrUi.M(g.Amount) + "   ·   "
            + L.T("hr_gr_years", g.Years.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
            + (g.Capped ? "   ·   " + L.T("hr_gr_capped") : "") + "\n" + L.T("hr_gr_estimate");
    }

    private void Fill()
    {
        // Each item pairs a fixed id, which Save stores, with a translated label.
        foreach (string t in new[] { "full", "part", "hourly" })
        {
            _type.Items.Add(new HrItem(t, L.T("hr_type_" + t)));
        }

        foreach (string s in new[] { "active", "leave", "left" })
        {
            _status.Items.Add(new HrItem(s, HrUi.Status(s)));
        }

        foreach (string method in new[] { "bank", "cash", "mixed" })
        {
            _method.Items.Add(new HrItem(method, L.T("hr_pay_" + method)));
        }

        // This first basis item has an empty id. Its label names the basis implied by the employee
        // type at opening: "hourly" for hourly staff, otherwise "monthly".
        _basis.Items.Add(new HrItem("", L.T("hr_basis_" + (_f.EmpType == "hourly" ? "hourly" : "monthly"))));

        foreach (string b in new[] { "monthly", "weekly", "daily", "hourly", "piece" })
        {
            _basis.Items.Add(new HrItem(b, L.T("hr_basis_" + b)));
        }

        // An empty job title falls back to the staff member's role, and an empty joined date falls
        // back to their start date.
        _title.Text = _f.JobTitle.Length > 0 ? _f.JobTitle : _m.Role;
        _dept.Text = _f.Department;
        HrItem.Pick(_type, _f.EmpType);
        HrItem.Pick(_status, _f.Status);
        HrUi.SetDay(_joined, _f.Joined.Length > 0 ? _f.Joined : _m.Start);
        HrUi.SetDay(_probation, _f.ProbationEnd);
        HrUi.SetDay(_leftOn, _f.LeftOn);
        HrUi.SetDay(_dob, _f.Dob);
        _leftReason.Text = _f.LeftReason;
        _code.Text = _f.DeviceCode;
        _nat.Text = _f.Nationality;
        _phone.Text = _f.Phone;
        _email.Text = _f.Email;
        _emName.Text = _f.EmergencyName;
        _emPhone.Text = _f.EmergencyPhone;
        _notes.Text = _f.Notes;
        HrItem.Pick(_method, _f.PayMethod);
        HrItem.Pick(_basis, _f.PayBasisSet);
        _bank.Text = _f.BankName;
        _iban.Text = _f.Iban;
        _account.Text = _f.AccountNo;
        _wpsId.Text = _f.WpsPersonId;
        _wpsRouting.Text = _f.WpsRouting;
        _basic.Text = HrUi.MoneyText(_f.Basic);
        _housing.Text = HrUi.MoneyText(_f.Housing);
        _transport.Text = HrUi.MoneyText(_f.Transport);
        _other.Text = HrUi.MoneyText(_f.Other);
        _hourly.Text = HrUi.MoneyText(_f.HourlyRate);
        _daily.Text = HrUi.MoneyText(_f.DailyRate);
        _piece.Text = HrUi.MoneyText(_f.PieceRate);
        _cashPart.Text = HrUi.MoneyText(_f.CashPart);
        ShowLog();
    }

    private void ShowLog()
    {
        List<string> done = [];

        // Walks from the end of the log backwards and stops after three entries, so the newest
        // comes first; with five entries it shows indexes 4, 3 and 2.
        for (int i = _f.Log.Count - 1; i >= 0 && done.Count < 3; i--)
        {
            HrNote n = _f.Log[i];
            // An At value that fails to parse gives an empty date, leaving only the spacing before
            // the text.
            string d = Stamps.TryParseIso(n.At, out DateTimeOffset at) ? StaffUi.D(at.Date) : "";

            done.Add(d + "  " + (n.Kind == "warning" ? "⚠ " : "") + n.Text
                + (n.By.Length > 0 ? "  — " + n.By : ""));
        }

        // An empty log shows the translated empty text instead of a blank label.
        _logText.Text = done.Count == 0 ? L.T("hr_log_empty") : string.Join("\n", done.ToArray());
    }

    /// One note, dated and attributed, added to the log.
    private void AddNote()
    {
        // Empty or whitespace-only input cancels without adding anything.
        string text = TextPrompt.Ask(this, L.T("hr_note_add"), "");

        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The note goes onto the loaded file's log straight away, but it is stored only when Save
        // copies that log into the file it writes.
        _f.Log.Add(new HrNote
        {
            Id = Ids.New(),
            Kind = "note",
            At = HrDesk.NowIso,
            By = StaffDesk.Who(),
            Text = HrKeys.Cut(text.Trim(), 1000)
        });

        ShowLog();
    }

    /// <summary>
    /// A negative result from HrUi.Minor counts as invalid; zero is accepted. On failure it sets
    /// the amount error, focuses the box and returns false.
    /// </summary>
    private bool Money(TextBox t, out long v)
    {
        v = HrUi.Minor(t);

        if (v >= 0)
        {
            return true;
        }

        _err.Text = L.T("hr_err_amount");
        t.Focus();
        return false;
    }

    /// The field values, written onto a copy of the file so that what this form
    /// does not show is kept.
    private void Save()
    {
        // Round-tripping through JSON gives a separate copy, so fields this form does not edit are
        // kept and _f stays untouched if the save fails. If FromJson yields null, a new file with
        // only the StaffId is used.
        HrEmployee f = HrEmployee.FromJson(JsonText.Parse(JsonText.Write(_f.ToJson(true))))
            ?? new HrEmployee { StaffId = _m.Id };

        f.JobTitle = HrKeys.Cut(_title.Text.Trim(), 60);
        f.Department = HrKeys.Cut(_dept.Text.Trim(), 60);
        f.EmpType = HrItem.IdOf(_type);
        f.Status = HrItem.IdOf(_status);
        f.Joined = HrUi.DayOf(_joined);
        f.ProbationEnd = HrUi.DayOf(_probation);
        f.LeftOn = HrUi.DayOf(_leftOn);
        f.Dob = HrUi.DayOf(_dob);
        f.LeftReason = HrKeys.Cut(_leftReason.Text.Trim(), 200);
        f.DeviceCode = RawPunch.CleanCode(_code.Text);
        f.Nationality = HrKeys.Cut(_nat.Text.Trim(), 40);
        f.Phone = HrKeys.Cut(_phone.Text.Trim(), 32);
        f.Email = HrKeys.Cut(_email.Text.Trim(), 120);
        f.EmergencyName = HrKeys.Cut(_emName.Text.Trim(), 60);
        f.EmergencyPhone = HrKeys.Cut(_emPhone.Text.Trim(), 32);
        f.Notes = HrKeys.Cut(_notes.Text.Trim(), 2000);
        // The copy's log is replaced with _f.Log so that notes added in this dialog are saved too.
        f.Log.Clear();
        f.Log.AddRange(_f.Log);

        if (_pay)
        {
            // The chain stops at the first invalid amount, leaving focus there; nothing is stored
            // and the dialog stays open.
            if (!Money(_basic, out long basic) || !Money(_housing, out long housing)
                || !Money(_transport, out long transport) || !Money(_other, out long other)
                || !Money(_hourly, out long hourly) || !Money(_daily, out long daily)
                || !Money(_piece, out long piece) || !Money(_cashPart, out long cashPart))
            {
                return;
            }

            f.Basic = basic;
            f.Housing = housing;
            f.Transport = transport;
            f.Other = other;
            f.HourlyRate = hourly;
            f.DailyRate = daily;
            f.PieceRate = piece;
            f.CashPart = cashPart;
            f.PayMethod = HrItem.IdOf(_method);
            f.PayBasisSet = HrItem.IdOf(_basis);
            f.BankName = HrKeys.Cut(_bank.Text.Trim(), 60);
            f.Iban = Wps.CleanAccount(_iban.Text);
            f.AccountNo = HrKeys.Cut(_account.Text.Trim(), 40);

            if (_ae)
            {
                // The id is cut to 35 characters before spaces are removed, so the stored value
                // can be shorter than 35.
                f.WpsPersonId = HrKeys.Cut(_wpsId.Text.Trim(), 35).Replace(" ", "");
                f.WpsRouting = HrKeys.Cut(_wpsRouting.Text.Trim(), 9);
            }
        }

        // A device code belongs to one employee only.
        if (f.DeviceCode.Length > 0)
        {
            // Every other employee's code goes through the same CleanCode before comparing, so two
            // codes that clean to the same value count as a clash. The file's own record is
            // skipped by StaffId.
            foreach (HrEmployee n in HrDesk.Employees())
            {
                if (n.StaffId != f.StaffId && n.DeviceCode.Length > 0
                    && RawPunch.CleanCode(n.DeviceCode) == f.DeviceCode)
                {
                    _err.Text = L.T("att_err_code_taken");
                    _code.Focus();
                    return;
                }
            }
        }

        string note;

        try
        {
            // Exceptions are logged and their message shown in the error line; the dialog stays
            // open and Saved stays false.
            note = HrDesk.PutEmployee(f, _pay);
        }
        catch (Exception ex)
        {
            Store.Log(ex);
            _err.Text = ex.Message;
            return;
        }

        // A non-empty note is a text key for an error message, and the dialog stays open.
        if (note.Length > 0)
        {
            _err.Text = L.T(note);
            return;
        }

        Saved = true;
        Close();
    }
}

/// One document, and where it belongs — the employee's or the shop's.
public class HrDocForm : Form
{
    /// <summary>
    /// Set to true only by Save, after PutDoc returns an empty note.
    /// </summary>
    public bool Saved;

    /// Opens a document. True when the owner saves; false on closing, cancelling or
    /// Escape. `d` null for a new one; `ownerId` names the employee, or "shop".
    public static bool Edit(IWin32Window? owner, HrDocument? d, string ownerId)
    {
        using HrDocForm f = new HrDocForm(d, ownerId);

        f.ShowDialog(owner);
        return f.Saved;
    }

    private readonly HrDocument _d;

    private readonly ComboBox _owner = HrUi.Combo();
    private readonly ComboBox _type = HrUi.Combo();
    private readonly TextBox _name = HrUi.Box();
    private readonly TextBox _number = HrUi.Num();
    private readonly TextBox _notes = HrUi.Box();
    private readonly DateTimePicker _issued = HrUi.Date(true);
    private readonly DateTimePicker _expires = HrUi.Date(true);
    private readonly CheckBox _archived = new CheckBox();
    private readonly Label _err = HrUi.Err();

    public HrDocForm(HrDocument? d, string ownerId)
    {
        // With no document passed, a new one is created, owned by ownerId or by "shop" when
        // ownerId is null or empty.
        _d = d ?? new HrDocument { Owner = string.IsNullOrEmpty(ownerId) ? "shop" : ownerId };

        HrUi.Dialog(this, L.T(d == null ? "hr_doc_add" : "hr_col_doc"), 780, 560);

        TableLayoutPanel t = Ui.Table(2, 10);

        Ui.Cols(t, -32, -68);
        // Header, seven field rows, a row for the archive flag and error, and the button row.
        Ui.Rows(t, 38, 46, 46, 46, 46, 46, 46, 46, -100, 60);

        Label head = Ui.Lbl(L.T(d == null ? "hr_doc_add" : "hr_col_doc"), 14, true);

        head.AutoEllipsis = true;
        t.Controls.Add(head, 0, 0);
        t.SetColumnSpan(head, 2);

        // "shop" always comes first, followed by each staff member from StaffDesk.Load with their
        // id as the item id.
        _owner.Items.Add(new HrItem("shop", L.T("hr_the_shop")));

        foreach (StaffMember m in StaffDesk.Load())
        {
            _owner.Items.Add(new HrItem(m.Id, m.Name));
        }

        HrItem.Pick(_owner, _d.Owner);
        // Subscribed after the first Pick, so the owner selection made during construction does
        // not trigger a rebuild; Types is called explicitly further down.
        _owner.SelectedIndexChanged += (_, _) => Types();
        // The owner can be chosen only for a new document.
        _owner.Enabled = d == null;

        Row(t, 1, "hr_col_owner", _owner);
        Row(t, 2, "hr_col_type", _type);
        Row(t, 3, "hr_doc_name", _name);
        Row(t, 4, "hr_col_number", _number);
        Row(t, 5, "hr_col_issued", _issued);
        Row(t, 6, "hr_col_expires", _expires);
        Row(t, 7, "hr_f_notes", _notes);

        _archived.Text = L.T("hr_archive");
        _archived.Font = Ui.F(11f, false);
        _archived.Dock = DockStyle.Top;
        _archived.AutoEllipsis = true;
        _archived.Height = 36;

        Panel flags = new Panel { Dock = DockStyle.Fill };

        // The error sits at the bottom of the flags panel, under the archive checkbox.
        _err.Dock = DockStyle.Bottom;
        _err.Height = 26;
        flags.Controls.Add(_archived);
        flags.Controls.Add(_err);
        t.Controls.Add(flags, 0, 8);
        t.SetColumnSpan(flags, 2);

        Button cancel = StaffUi.Btn("cancel", Ui.Gray, (_, _) => Close());
        TableLayoutPanel buttons = HrUi.Buttons(StaffUi.Btn("save", Ui.Green, (_, _) => Save()), cancel);

        t.Controls.Add(buttons, 0, 9);
        t.SetColumnSpan(buttons, 2);
        Controls.Add(t);
        CancelButton = cancel;

        // The type list has to exist before the stored type can be picked.
        Types();
        HrItem.Pick(_type, _d.Type);
        _name.Text = _d.Name;
        _number.Text = _d.Number;
        _notes.Text = _d.Notes;
        _archived.Checked = _d.Archived;
        HrUi.SetDay(_issued, _d.Issued);
        HrUi.SetDay(_expires, _d.Expires);
    }

    private static void Row(TableLayoutPanel t, int row, string key, Control c)
    {
        t.Controls.Add(HrUi.Lbl(key), 0, row);
        c.Dock = DockStyle.Fill;
        t.Controls.Add(c, 1, row);
    }

    /// The list of document types kept to the chosen employee or to the shop.
    private void Types()
    {
        // The current type id is kept across the rebuild and picked again if the new list offers
        // it.
        string keep = HrItem.IdOf(_type);

        _type.Items.Clear();

        // DocTypes gets true when the owner is the shop, so the list matches the chosen owner.
        foreach (string type in HrDesk.DocTypes(HrItem.IdOf(_owner) == "shop"))
        {
            _type.Items.Add(new HrItem(type, L.T(HrDocTypes.NameKey(type))));
        }

        HrItem.Pick(_type, keep);
    }

    private void Save()
    {
        _d.Owner = HrItem.IdOf(_owner);
        _d.Type = HrItem.IdOf(_type);
        // Name and number are cut to 60 characters and notes to 500.
        _d.Name = HrKeys.Cut(_name.Text.Trim(), 60);
        _d.Number = HrKeys.Cut(_number.Text.Trim(), 60);
        _d.Notes = HrKeys.Cut(_notes.Text.Trim(), 500);
        _d.Issued = HrUi.DayOf(_issued);
        _d.Expires = HrUi.DayOf(_expires);
        _d.Archived = _archived.Checked;

        string note;

        try
        {
            // Follows the same pattern as the employee save: an exception is logged and its
            // message shown, a non-empty note is a text key, and either keeps the dialog open.
            note = HrDesk.PutDoc(_d);
        }
        catch (Exception ex)
        {
            Store.Log(ex);
            _err.Text = ex.Message;
            return;
        }

        if (note.Length > 0)
        {
            _err.Text = L.T(note);
            return;
        }

        Saved = true;
        Close();
    }
}
