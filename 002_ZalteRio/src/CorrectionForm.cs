/*
 * Shows one person's recorded punches for a day and builds a correction from them. Picking a row
 * copies its kind, date and time into the editors below. Each button then calls Apply with its add
 * or remove flag. Apply checks the input through Attendance, builds a correction punch and appends
 * it. The form closes only after a successful append; after a failed check or an exception it
 * stays open and shows the reason in the red label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio {
    // Corrects one person's day. You can fix or remove an entry from the day, or add a
    // missed one, and each needs a reason. Every correction is appended as a new entry
    // and the earlier entries are not rewritten. The person who made the correction is
    // the login at this counter.
    public class CorrectionForm : Form {
        /// <summary>
        /// Falls back to a member with empty Id and Name when none is given, so the heading and the
        /// correction never read a null member.
        /// </summary>
        private readonly StaffMember _m;
        private readonly ListView _lv = Ui.BigList(11f, 32);
        private readonly ComboBox _kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly DateTimePicker _date = new DateTimePicker {
            Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", RightToLeft = RightToLeft.No
        };
        private readonly TextBox _time = new TextBox();
        private readonly TextBox _reason = new TextBox();
        private readonly Label _err = new Label();

        public CorrectionForm(StaffMember m, DateTime day, List<Punch> punches) {
            _m = m ?? new StaffMember { Id = "", Name = "" };
            Ui.Setup(this, false);
            Text = L.T("stf_correct");
            BackColor = Ui.Panel;
            ClientSize = new Size(760, 580);
            Padding = new Padding(12);

            TableLayoutPanel t = Ui.Table(1, 7);
            Ui.Rows(t, 40, -100f, 50, 50, 26, 58, 0);
            Label head = Ui.Lbl(_m.Name + "   ·   " + StaffUi.D(day), 14f, true, ContentAlignment.MiddleLeft);
            head.AutoEllipsis = true;
            t.Controls.Add(head, 0, 0);
            foreach (string h in new[] { "stf_entry", "stf_when", "stf_via", "stf_note" }) _lv.Columns.Add(L.T(h), 170);
            _lv.SelectedIndexChanged += (a, b) => Picked();
            StaffUi.Spread(_lv, 20, 26, 16, 38);
            // Each row keeps its Punch in Tag, where Sel reads it back. The moment is shown in
            // local time, and an empty Via is shown as a PIN entry.
            foreach (Punch p in punches ?? new List<Punch>()) {
                DateTime l = Stamps.Local(TimeZoneInfo.ConvertTime(p.Moment, TimeZoneInfo.Local));
                ListViewItem it = new ListViewItem(L.T("stf_kind_p_" + p.Kind));
                it.SubItems.Add(Fmt.Ltr(StaffUi.D(l) + " " + Fmt.Time(l)));
                it.SubItems.Add(L.T("stf_via_" + (p.Via.Length > 0 ? p.Via : "pin")));
                it.SubItems.Add(p.IsCorrection ? L.T("stf_flag_corrected") + ": " + p.Reason : "");
                it.Tag = p;
                _lv.Items.Add(it);
            }
            // The placeholder row has no Tag, so selecting it makes Sel return null and the fix
            // buttons report that no entry is chosen.
            if (_lv.Items.Count == 0) _lv.Items.Add(new ListViewItem(L.T("stf_no_punches")));
            t.Controls.Add(_lv, 0, 1);

            foreach (string k in Punch.Kinds) _kind.Items.Add(L.T("stf_kind_p_" + k));
            _kind.SelectedIndex = 0;
            // A day of DateTime.MinValue means no day was given, so today's date is used.
            _date.Value = day == DateTime.MinValue ? Host.Clock.Now.Date : day;
            _time.Text = "09:00";
            _time.RightToLeft = RightToLeft.No;
            _time.TextAlign = HorizontalAlignment.Center;
            TableLayoutPanel row = StaffUi.Line(6);
            Ui.Cols(row, -14f, -22f, -12f, -22f, -10f, -20f);
            AddCell(row, 0, StaffUi.Lbl("stf_entry"));
            AddCell(row, 1, _kind);
            AddCell(row, 2, StaffUi.Lbl("stf_day"));
            AddCell(row, 3, _date);
            AddCell(row, 4, StaffUi.Lbl("stf_time"));
            AddCell(row, 5, _time);
            t.Controls.Add(row, 0, 2);
            TableLayoutPanel why = StaffUi.Line(2);
            Ui.Cols(why, -20f, -80f);
            AddCell(why, 0, StaffUi.Lbl("stf_reason"));
            AddCell(why, 1, _reason);
            t.Controls.Add(why, 0, 3);
            _err.Dock = DockStyle.Fill; _err.ForeColor = Ui.Red;
            _err.Font = Ui.F(10.5f, true);
            _err.AutoEllipsis = true;
            t.Controls.Add(_err, 0, 4);

            Button close = StaffUi.Btn("close", Ui.Gray, (a, b) => Close());
            TableLayoutPanel buttons = StaffUi.Line(4);
            Ui.Cols(buttons, -25f, -25f, -25f, -25f);
            buttons.Controls.Add(StaffUi.Btn("stf_fix_time", Ui.Blue, (a, b) => Apply(false, false)), 0, 0);
            buttons.Controls.Add(StaffUi.Btn("stf_fix_remove", Ui.Red, (a, b) => Apply(false, true)), 1, 0);
            buttons.Controls.Add(StaffUi.Btn("stf_fix_add", Ui.Green, (a, b) => Apply(true, false)), 2, 0);
            buttons.Controls.Add(close, 3, 0);
            t.Controls.Add(buttons, 0, 5);
            Controls.Add(t);
            CancelButton = close;
        }

        private static void AddCell(TableLayoutPanel t, int col, Control c) {
            c.Dock = DockStyle.Fill;
            if (c is TextBox || c is ComboBox || c is DateTimePicker) { c.Font = Ui.F(12f, false); c.Margin = new Padding(3, 10, 3, 6); }
            t.Controls.Add(c, col, 0);
        }

        /// <summary>
        /// Returns null when nothing is selected, or when the selected row carries no Punch.
        /// </summary>
        private Punch Sel() {
            return _lv.SelectedItems.Count == 0 ? null : _lv.SelectedItems[0].Tag as Punch;
        }

        private void Picked() {
            Punch p = Sel();
            if (p == null) return;
            DateTime l = Stamps.Local(TimeZoneInfo.ConvertTime(p.Moment, TimeZoneInfo.Local));
            // A kind missing from Punch.Kinds gives IndexOf -1, which Math.Max turns into the
            // first kind.
            _kind.SelectedIndex = Math.Max(0, Array.IndexOf(Punch.Kinds, p.Kind));
            _date.Value = l.Date;
            _time.Text = Fmt.Time(l);
        }

        private void Apply(bool add, bool remove) {
            // Adding needs no target, but fixing or removing needs a selected punch, and this is
            // checked before anything else.
            Punch target = add ? null : Sel();
            if (!add && target == null) { _err.Text = L.T("stf_err_punch"); return; }
            // An unselected combo (-1) falls back to the first kind.
            string kind = Punch.Kinds[Math.Max(0, _kind.SelectedIndex)];
            int minutes = ScheduleDay.ParseHm(_time.Text);
            // The parsed value is added as minutes after midnight, so 540 stamps 09:00 on the
            // chosen date. A negative result leaves the stamp empty for CheckCorrection to judge.
            string at = minutes < 0 ? "" : Stamps.IsoAt(_date.Value.Date.AddMinutes(minutes), TimeZoneInfo.Local);
            // CheckCorrection returns a text key, which is empty when the correction may go ahead.
            string bad = Attendance.CheckCorrection(target, kind, at, remove, _reason.Text);
            if (bad.Length > 0) { _err.Text = L.T(bad); return; }
            // The reason is cut to 200 characters, and the correction is credited to the desk
            // login from StaffDesk.Who, with the current time.
            Punch fix = Attendance.Correction(target, _m.Id, _m.Name, kind, at, remove,
                StaffMember.Cut(_reason.Text, 200), StaffDesk.Who(), Host.Clock.NowOffset);
            // The log line is written only after the append succeeds. A failure is logged and
            // shown in the label, and the form stays open.
            try {
                StaffDesk.AppendPunch(fix);
                Store.Log("staff: correction of " + _m.Name + " by " + StaffDesk.Who() + ": " + fix.Reason);
            } catch (Exception ex) {
                Store.Log(ex);
                _err.Text = ex.Message;
                return;
            }
            Close();
        }
    }
}
