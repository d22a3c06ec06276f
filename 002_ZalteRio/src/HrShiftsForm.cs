/*
 * Two dialogs for shift templates: a list of the active ones and an editor for one. The list fills
 * a ListView from HrDesk.Shifts() and tags each row with its ShiftTemplate. Add opens the editor
 * with null, and Edit (the button or a double-click) opens it with the selected template; the list
 * is refilled only when the editor reports Saved. The editor writes into the template it was
 * given, or into a new one seeded with 09:00 to 17:00 and a 60-minute break, and hands it to
 * HrDesk.PutShift.
 */
using ValnoLix.Pos;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Manage saved shift templates.</summary>
    public class HrShiftsForm : Form
    {
        private readonly ListView _list = Ui.BigList(11f, 30);

        public HrShiftsForm()
        {
            HrUi.Dialog(this, L.T("hr_shift_title"), 860, 600);
            TableLayoutPanel body = Ui.Table(1, 4);
            Ui.Rows(body, 38, HrUi.Tall ? 84f : 48f, -100f, 60f);

            Label title = Ui.Lbl(L.T("hr_shift_title"), 14f, true, ContentAlignment.MiddleLeft);
            title.AutoEllipsis = true;
            body.Controls.Add(title, 0, 0);
            Label note = HrUi.Note(L.T("hr_shift_help"));
            note.Dock = DockStyle.Fill;                    // help wrapped past the 860px dialog edge
            body.Controls.Add(note, 0, 1);
            // Six columns, in the order Fill adds the name and its five sub-items; the six Spread
            // weights follow this order and add up to 100.
            foreach (string c in new[] { "hr_shift_name", "hr_shift_start", "hr_shift_end", "hr_shift_break", "hr_shift_paid_min", "hr_shift_role" })
                _list.Columns.Add(L.T(c), 120);
            _list.DoubleClick += delegate { Edit(); };
            StaffUi.Spread(_list, 24f, 13f, 13f, 14f, 14f, 22f); // fills the card, no blank tail
            body.Controls.Add(_list, 0, 2);
            Button close = StaffUi.Btn("close", Ui.Gray, delegate { Close(); });
            // Passing null makes the editor start a new template.
            body.Controls.Add(HrUi.Buttons(StaffUi.Btn("hr_shift_add", Ui.Green, delegate { if (HrShiftForm.Edit(this, null)) Fill(); }),
                                           StaffUi.Btn("edit", Ui.Blue, delegate { Edit(); }), close), 0, 3);
            Controls.Add(body);
            CancelButton = close;
            Fill();
        }

        /// <summary>Only the templates still offered to rosters; retired ones are skipped.</summary>
        private void Fill()
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (ShiftTemplate s in HrDesk.Shifts())
            {
                if (!s.Active) continue;
                ListViewItem it = new ListViewItem(s.Name);
                it.SubItems.Add(ScheduleDay.Hm(s.Start));
                it.SubItems.Add(ScheduleDay.Hm(s.End));
                // The minutes, with a check mark when the break is paid, e.g. "30 ✓".
                it.SubItems.Add(s.BreakMin.ToString(Fmt.Inv) + (s.BreakPaid ? " ✓" : ""));
                it.SubItems.Add(s.Paid.ToString(Fmt.Inv));
                it.SubItems.Add(s.Role);
                // Edit reads the template back from the selected row and casts it to
                // ShiftTemplate.
                it.Tag = s;
                _list.Items.Add(it);
            }
            // The placeholder row has no ShiftTemplate tag, so choosing it for editing leads to
            // the pick-a-row message.
            if (_list.Items.Count == 0) _list.Items.Add(new ListViewItem(L.T("hr_roster_none")));
            _list.EndUpdate();
        }

        private void Edit()
        {
            ShiftTemplate s = HrUi.Sel(_list) as ShiftTemplate;
            // Reached with nothing selected or with the placeholder row.
            if (s == null) { BigMsg.Info(this, L.T("hr_dk_pick")); return; }
            if (HrShiftForm.Edit(this, s)) Fill();
        }
    }

    /// <summary>One shift template — a name, a start, an end, a break and a role.</summary>
    public class HrShiftForm : Form
    {
        private readonly TextBox _name = HrUi.Box(), _start = HrUi.Num(), _end = HrUi.Num(), _break = HrUi.Num(), _role = HrUi.Box();
        private readonly CheckBox _paid = new CheckBox(), _retire = new CheckBox();
        private readonly Label _err = HrUi.Err();
        private readonly ShiftTemplate _s;
        /// <summary>
        /// True only after PutShift accepts; Edit returns it.
        /// </summary>
        public bool Saved;

        public static bool Edit(IWin32Window owner, ShiftTemplate s)
        {
            using (HrShiftForm f = new HrShiftForm(s)) { f.ShowDialog(owner); return f.Saved; }
        }

        public HrShiftForm(ShiftTemplate s)
        {
            // Save writes into _s, so a template passed in is changed in place even when PutShift
            // then refuses it.
            _s = s ?? new ShiftTemplate { Start = 9 * 60, End = 17 * 60, BreakMin = 60 };
            HrUi.Dialog(this, L.T(s == null ? "hr_shift_add" : "hr_shift_title"), 720, 480);
            TableLayoutPanel body = Ui.Table(2, 9);
            Ui.Cols(body, -36f, -64f);
            Ui.Rows(body, 38, 46f, 46f, 46f, 46f, 40f, 46f, -100f, 60f);
            Label title = Ui.Lbl(L.T(s == null ? "hr_shift_add" : "hr_shift_title"), 14f, true, ContentAlignment.MiddleLeft);
            title.AutoEllipsis = true;
            body.Controls.Add(title, 0, 0);
            body.SetColumnSpan(title, 2);
            Row(body, 1, "hr_shift_name", _name);
            Row(body, 2, "hr_shift_start", _start);
            Row(body, 3, "hr_shift_end", _end);
            Row(body, 4, "hr_shift_break", _break);
            // Whether the break is paid is chosen per shift.
            _paid.Text = L.T("hr_shift_break_paid"); _paid.Font = Ui.F(11f, false); _paid.Dock = DockStyle.Fill; _paid.AutoEllipsis = true;
            // Only in column 1, under the boxes, with no label of its own.
            body.Controls.Add(_paid, 1, 5);
            Row(body, 6, "hr_shift_role", _role);
            _retire.Text = L.T("hr_shift_drop"); _retire.Font = Ui.F(11f, false); _retire.Dock = DockStyle.Top; _retire.Height = 34;
            _retire.Visible = s != null;             // nothing retired about one still being made
            // The retire box docks to the top and the error label to the bottom of one panel, so
            // both fit in the stretching row 7.
            Panel foot = new Panel { Dock = DockStyle.Fill };
            _err.Dock = DockStyle.Bottom; _err.Height = 26;
            foot.Controls.Add(_retire);
            foot.Controls.Add(_err);
            body.Controls.Add(foot, 0, 7);
            body.SetColumnSpan(foot, 2);
            Button cancel = StaffUi.Btn("cancel", Ui.Gray, delegate { Close(); });
            TableLayoutPanel btns = HrUi.Buttons(StaffUi.Btn("save", Ui.Green, delegate { Save(); }), cancel);
            body.Controls.Add(btns, 0, 8);
            body.SetColumnSpan(btns, 2);
            Controls.Add(body);
            CancelButton = cancel;

            // Filled last from _s, so a new template shows 09:00, 17:00 and 60.
            _name.Text = _s.Name;
            _start.Text = ScheduleDay.Hm(_s.Start);
            _end.Text = ScheduleDay.Hm(_s.End);
            _break.Text = _s.BreakMin.ToString(Fmt.Inv);
            _paid.Checked = _s.BreakPaid;
            _role.Text = _s.Role;
        }

        private static void Row(TableLayoutPanel t, int row, string key, Control c)
        {
            t.Controls.Add(HrUi.Lbl(key), 0, row);
            t.Controls.Add(c, 1, row);
        }

        private void Save()
        {
            // Each time is checked only for being readable; no order between start and end is
            // checked here.
            int start = ScheduleDay.ParseHm(_start.Text), end = ScheduleDay.ParseHm(_end.Text);
            if (start < 0 || end < 0) { _err.Text = L.T("hr_err_time"); return; }
            int breakMin;
            // Blank is 0, for a shift with no break; anything else must be a whole number.
            if (!int.TryParse(_break.Text.Trim().Length == 0 ? "0" : _break.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out breakMin))
            { _err.Text = L.T("hr_err_shift_break"); return; }
            // Name and role are trimmed and cut to 40 by HrKeys.Cut; Active follows the retire
            // box, which is hidden and so unticked for a new template.
            _s.Name = HrKeys.Cut(_name.Text.Trim(), 40); _s.Start = start; _s.End = end; _s.BreakMin = breakMin;
            _s.BreakPaid = _paid.Checked; _s.Role = HrKeys.Cut(_role.Text.Trim(), 40); _s.Active = !_retire.Checked;
            string error = HrDesk.PutShift(_s);
            // The reply is a translation key; the form stays open with the edits in _s.
            if (error.Length > 0) { _err.Text = L.T(error); return; }
            Saved = true; Close();
        }
    }
}
