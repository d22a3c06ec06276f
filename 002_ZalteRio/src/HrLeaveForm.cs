/*
 * Dialog that files one time-off request. It collects an active staff member, leave type, date
 * range, half-day flag and reason. Any change to the first five controls reruns Info, which builds
 * a LeaveRequest from the controls and shows the day count, colleagues off at the same time, and
 * what is left of the allowance. Save passes the same kind of request to HrDesk.FileLeave and
 * closes only when that returns an empty string. Ask reports the outcome through Saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Files a time-off request for one staff member, against the leave types that are set up.
    /// </summary>
    public class HrLeaveForm : Form
    {
        /// <summary>
        /// Becomes true only in Save, after a successful filing. Ask reads it once the dialog has
        /// closed.
        /// </summary>
        public bool Saved;

        public static bool Ask(IWin32Window owner, string staffId)
        {
            using (HrLeaveForm form = new HrLeaveForm(staffId))
            {
                form.ShowDialog(owner);
                return form.Saved;
            }
        }

        readonly ComboBox _who = HrUi.Combo();
        readonly ComboBox _type = HrUi.Combo();
        readonly DateTimePicker _from = HrUi.Date(false);
        readonly DateTimePicker _to = HrUi.Date(false);
        readonly CheckBox _half = new CheckBox();
        readonly TextBox _reason = HrUi.Box();
        /// <summary>How many days the request costs, who else is off then, and
        /// what is left of the allowance.</summary>
        readonly Label _info = new Label();
        readonly Label _err = HrUi.Err();

        /// <summary>
        /// Staff and settings are loaded once when the form is built, and Info and Save both use
        /// this snapshot. Existing leave, by contrast, is reread on every Info call.
        /// </summary>
        readonly List<StaffMember> _staff = StaffDesk.Load();
        readonly HrSettings _s = HrDesk.Settings();

        public HrLeaveForm(string staffId)
        {
            HrUi.Dialog(this, L.T("hr_leave_new"), 780, 540);

            TableLayoutPanel t = Ui.Table(2, 9);
            Ui.Cols(t, -30, -70);
            Ui.Rows(t, 38, 46, 46, 46, 46,
                    40, 46, -100, 60);

            Label head = Ui.Lbl(L.T("hr_leave_new"), 14, true);
            head.AutoEllipsis = true;
            t.Controls.Add(head, 0, 0); t.SetColumnSpan(head, 2);

            foreach (StaffMember s in _staff)
            {
                // Only active staff are offered.
                if (s.Active) _who.Items.Add(new HrItem(s.Id, s.Name));
            }
            HrItem.Pick(_who, staffId);

            foreach (LeaveType lt in _s.Leave)
            {
                _type.Items.Add(new HrItem(lt.Code, HrLeave.TypeName(lt, HrDesk.Locale)));
            }
            // The first leave type is preselected when any exist.
            if (_type.Items.Count > 0) _type.SelectedIndex = 0;

            _from.Value = HrDesk.Today;
            _to.Value = HrDesk.Today;

            AddRow(t, 1, "hr_col_name", _who);
            AddRow(t, 2, "hr_col_type", _type);
            AddRow(t, 3, "hr_from", _from);
            AddRow(t, 4, "hr_to", _to);

            _half.Text = L.T("hr_half_day"); _half.Font = Ui.F(11);
            _half.Dock = DockStyle.Fill;
            _half.AutoEllipsis = true;
            t.Controls.Add(_half, 1, 5);

            AddRow(t, 6, "hr_reason", _reason);

            _info.Dock = DockStyle.Fill;
            _info.Font = Ui.F(10.5f); _info.ForeColor = Ui.Gray;
            _info.AutoEllipsis = true;
            Panel foot = new Panel { Dock = DockStyle.Fill };
            _err.Dock = DockStyle.Bottom; _err.Height = 26;
            foot.Controls.Add(_info); foot.Controls.Add(_err);
            t.Controls.Add(foot, 0, 7); t.SetColumnSpan(foot, 2);

            Button cancel = StaffUi.Btn("cancel", Ui.Gray,
                delegate { Close(); });
            TableLayoutPanel line = HrUi.Buttons(
                StaffUi.Btn("hr_leave_file", Ui.Green, delegate { Save(); }), cancel);
            t.Controls.Add(line, 0, 8); t.SetColumnSpan(line, 2);

            Controls.Add(t);
            CancelButton = cancel;

            // The handlers are attached only after the initial values are set, so the setup itself
            // triggers no Info calls. The explicit call below fills the label once.
            EventHandler changed = delegate { Info(); };
            _who.SelectedIndexChanged += changed;
            _type.SelectedIndexChanged += changed;
            _from.ValueChanged += changed;
            _to.ValueChanged += changed;
            _half.CheckedChanged += changed;
            Info();
        }

        static void AddRow(TableLayoutPanel t, int row, string key, Control c)
        {
            t.Controls.Add(HrUi.Lbl(key), 0, row);
            c.Dock = DockStyle.Fill;
            t.Controls.Add(c, 1, row);
        }

        /// <summary>
        /// Builds a request from the current control values. Dates are reduced to their day part,
        /// and the reason is trimmed and cut to 300 characters.
        /// </summary>
        LeaveRequest Request()
        {
            return new LeaveRequest
            {
                Staff = HrItem.IdOf(_who),
                Type = HrItem.IdOf(_type),
                From = HrKeys.Day(_from.Value.Date),
                To = HrKeys.Day(_to.Value.Date),
                Half = _half.Checked,
                Reason = HrKeys.Cut(_reason.Text.Trim(), 300)
            };
        }

        void Info()
        {
            StaffMember s = StaffMember.Find(_staff, HrItem.IdOf(_who));
            // With no staff member chosen, the info label is left empty.
            if (s == null) { _info.Text = ""; return; }
            LeaveRequest r = Request();
            List<LeaveRequest> leave = HrDesk.Leave();

            // The day count is formatted with at most one decimal: 2.5 shows "2.5" and 3 shows
            // "3".
            decimal days = HrLeave.CountDays(r.FromDay, r.ToDay, r.Half, s, _s);
            List<string> lines = new List<string>
            {
                L.T("hr_col_days") + ": " + days.ToString("0.#", CultureInfo.InvariantCulture)
            };
            List<string> mates = new List<string>();
            // A colleague with several clashing requests is named only once.
            foreach (LeaveRequest clash in HrLeave.Team(leave, r))
                if (!mates.Contains(clash.Name)) mates.Add(clash.Name);
            if (mates.Count > 0)
                lines.Add(L.T("hr_also_off", string.Join(", ", mates.ToArray())));

            LeaveType lt = _s.Type(r.Type);
            // The balance is shown only for types with a yearly allowance above zero. It is worked
            // out for the year of the start date.
            if (lt != null && lt.Days > 0)
            {
                LeaveBalance b = HrLeave.Balance(lt, s, HrDesk.FileOf(s.Id), leave,
                    r.FromDay.Year, r.FromDay, _s);
                lines.Add(L.T("hr_col_left") + ": "
                    + b.LeftYear.ToString("0.##", CultureInfo.InvariantCulture)
                    + (days > b.LeftYear ? "  ⚠ " + L.T("hr_leave_filed_over") : ""));
            }
            _info.Text = string.Join("\n", lines.ToArray());
        }

        void Save()
        {
            StaffMember s = StaffMember.Find(_staff, HrItem.IdOf(_who));
            if (s == null) { _err.Text = L.T("hr_dk_pick"); return; }

            string why;
            // A thrown error is logged and its message shown, and the dialog stays open.
            try { why = HrDesk.FileLeave(Request(), s, _s); }
            catch (Exception ex) { Store.Log(ex); _err.Text = ex.Message; return; }
            // A non-empty result is a text key. It is translated and shown, and the dialog stays
            // open.
            if (why.Length > 0) { _err.Text = L.T(why); return; }
            Saved = true;
            Close();
        }
    }
}
