/*
 * Two modal dialogs change one roster week. One places or clears a shift in a single cell (one
 * person, or the open shift, on one day), and the other repeats a days-on, days-off pattern for
 * one person. Each constructor builds a two-column table of labelled inputs and keeps the week and
 * its target in readonly fields. Save hands the chosen ids and parsed times to HrDesk. A non-empty
 * reply is a text key shown in the error label with the dialog left open, and an empty reply
 * closes it.
 */
using ValnoLix.Pos;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Put a shift on the board, or clear a cell. One cell is one person, or an open shift,
    /// on one day of the shown week.</summary>
    public class HrCellForm : Form
    {
        /// <summary>
        /// Puts the translated label in column 0 and the control in column 1; the rows must already
        /// be sized by the Ui.Rows call, so adding a row means changing both places.
        /// </summary>
        private static void Row(TableLayoutPanel t, int row, string key, Control c)
        {
            t.Controls.Add(HrUi.Lbl(key), 0, row);
            t.Controls.Add(c, 1, row);
        }

        private readonly RosterWeek _w;
        private readonly bool _remove;
        /// <summary>
        /// Entries are HrItem pairs of an id and the shown text; Save reads the id of each
        /// selection back with HrItem.IdOf.
        /// </summary>
        private readonly ComboBox _who = HrUi.Combo(), _day = HrUi.Combo(), _shift = HrUi.Combo();
        private readonly TextBox _start = HrUi.Num(), _end = HrUi.Num(), _note = HrUi.Box();
        private readonly Label _err = HrUi.Err();

        /// <summary>
        /// remove switches to the shorter clear form: 5 table rows and 340px instead of 9 rows and
        /// 500px, with no shift, time or note rows.
        /// </summary>
        public HrCellForm(RosterWeek w, string staffId, bool remove)
        {
            _w = w;
            _remove = remove;
            string verb = L.T(remove ? "hr_roster_remove" : "hr_roster_place");
            HrUi.Dialog(this, verb, 720, remove ? 340 : 500);
            TableLayoutPanel body = Ui.Table(2, remove ? 5 : 9);
            Ui.Cols(body, -34f, -66f);
            if (remove) Ui.Rows(body, 38, 46f, 46f, -100f, 60f);
            else Ui.Rows(body, 38, 46f, 46f, 46f, 46f, 46f, 46f, -100f, 60f);
            Label title = Ui.Lbl(verb, 14f, true, ContentAlignment.MiddleLeft);
            title.AutoEllipsis = true;
            body.Controls.Add(title, 0, 0);
            body.SetColumnSpan(title, 2);

            _who.Items.Add(new HrItem("", L.T("hr_roster_open")));      // an open shift nobody has taken yet
            // Only active staff are listed, so an inactive person named by staffId has no entry to
            // pick.
            foreach (StaffMember m in StaffDesk.Load())
                if (m.Active) _who.Items.Add(new HrItem(m.Id, m.Name));
            // A null staffId becomes an empty id, which matches the open-shift entry added first.
            HrItem.Pick(_who, staffId ?? "");
            // Seven entries, WeekStart plus 0 to 6 days; each id is the HrKeys.Day text of the
            // date, which Save turns back into a DateTime with HrKeys.ParseDay.
            for (int i = 0; i < 7; i++)
            {
                DateTime dt = w.WeekStart.AddDays(i);
                // (int)DayOfWeek counts Sunday as 0 and Saturday as 6; that number is what DayName
                // receives.
                _day.Items.Add(new HrItem(HrKeys.Day(dt), StaffEditForm.DayName((int)dt.DayOfWeek) + "  " + StaffUi.D(dt)));
            }
            // The first day of the shown week, or today when it falls in that week.
            HrItem.Pick(_day, HrKeys.Day(HrDesk.Today >= w.WeekStart && HrDesk.Today <= w.WeekEnd ? HrDesk.Today : w.WeekStart));
            Row(body, 1, "hr_col_name", _who);
            Row(body, 2, "stf_day", _day);
            // next is the error label's row: 3 in the clear form and 7 once the four shift rows
            // are in, with the buttons on the row after it.
            int next = 3;
            if (!remove)
            {
                // This entry has an empty id; choosing it sends an empty template id to
                // HrDesk.Place along with the typed times.
                _shift.Items.Add(new HrItem("", L.T("hr_dk_own_times")));
                foreach (ShiftTemplate s in HrDesk.Shifts())
                    if (s.Active) _shift.Items.Add(new HrItem(s.Id, s.Name + "  " + s.Times));
                // Index 1 is the first active template when any exists; with none, only the
                // empty-id entry at index 0 remains.
                _shift.SelectedIndex = _shift.Items.Count > 1 ? 1 : 0;
                _start.Text = "09:00"; _end.Text = "17:00";
                Row(body, 3, "hr_col_shift", _shift);
                Row(body, 4, "hr_shift_start", _start);
                Row(body, 5, "hr_shift_end", _end);
                Row(body, 6, "hr_f_notes", _note);
                next = 7;
            }
            body.Controls.Add(_err, 0, next);
            body.SetColumnSpan(_err, 2);
            Button cancel = StaffUi.Btn("cancel", Ui.Gray, delegate { Close(); });
            TableLayoutPanel btns = HrUi.Buttons(StaffUi.Btn(remove ? "hr_roster_remove" : "hr_roster_place",
                                                             remove ? Ui.Orange : Ui.Green, delegate { Save(); }), cancel);
            body.Controls.Add(btns, 0, next + 1);
            body.SetColumnSpan(btns, 2);
            Controls.Add(body);
            CancelButton = cancel;
        }

        /// <summary>
        /// Clearing needs only the person and the day, and it closes without checking any reply;
        /// placing adds the template id, both times and the trimmed note.
        /// </summary>
        private void Save()
        {
            DateTime day = HrKeys.ParseDay(HrItem.IdOf(_day));
            if (_remove) { HrDesk.Unplace(_w, HrItem.IdOf(_who), day); Close(); return; }
            string template = HrItem.IdOf(_shift);
            string error = HrDesk.Place(_w, HrItem.IdOf(_who), day, template, ScheduleDay.ParseHm(_start.Text),
                                        ScheduleDay.ParseHm(_end.Text), _note.Text.Trim());
            // The reply is a translation key; the dialog stays open so the desk can correct the
            // input and press again.
            if (error.Length > 0) { _err.Text = L.T(error); return; }
            Close();
        }
    }

    /// <summary>Repeat a person's pattern of days on and days off, such as 6-1, with one shift template
    /// from an anchor date.</summary>
    public class HrPatternForm : Form
    {
        private readonly RosterWeek _w;
        private readonly StaffMember _m;
        private readonly TextBox _pattern = HrUi.Num();
        private readonly ComboBox _shift = HrUi.Combo();
        private readonly DateTimePicker _anchor = HrUi.Date(false);
        private readonly Label _err = HrUi.Err();

        /// <summary>
        /// Only m.Id and m.Name are read; the anchor starts on the week's first day and the pattern
        /// box starts at 6-1.
        /// </summary>
        public HrPatternForm(RosterWeek w, StaffMember m)
        {
            _w = w;
            _m = m;
            HrUi.Dialog(this, L.T("hr_roster_pattern"), 760, 440);
            TableLayoutPanel body = Ui.Table(2, 7);
            Ui.Cols(body, -34f, -66f);
            Ui.Rows(body, 38, 46f, 46f, 46f, 50f, -100f, 60f);
            Label title = Ui.Lbl(L.T("hr_roster_pattern") + "  ·  " + m.Name, 14f, true, ContentAlignment.MiddleLeft);
            title.AutoEllipsis = true;
            body.Controls.Add(title, 0, 0);
            body.SetColumnSpan(title, 2);

            foreach (ShiftTemplate s in HrDesk.Shifts())
                if (s.Active) _shift.Items.Add(new HrItem(s.Id, s.Name + "  " + s.Times));
            // With no active template nothing is selected.
            if (_shift.Items.Count > 0) _shift.SelectedIndex = 0;
            _pattern.Text = "6-1";
            _anchor.Value = w.WeekStart;
            body.Controls.Add(StaffUi.Lbl("hr_roster_pattern"), 0, 1);
            body.Controls.Add(_pattern, 1, 1);
            body.Controls.Add(StaffUi.Lbl("hr_col_shift"), 0, 2);
            body.Controls.Add(_shift, 1, 2);
            body.Controls.Add(StaffUi.Lbl("hr_roster_anchor"), 0, 3);
            body.Controls.Add(_anchor, 1, 3);
            Label help = HrUi.Note(L.T("hr_roster_pattern_help"));
            help.Dock = DockStyle.Fill;
            help.AutoEllipsis = true;
            body.Controls.Add(help, 0, 4);
            body.SetColumnSpan(help, 2);
            body.Controls.Add(_err, 0, 5);
            body.SetColumnSpan(_err, 2);
            Button cancel = StaffUi.Btn("cancel", Ui.Gray, delegate { Close(); });
            TableLayoutPanel btns = HrUi.Buttons(StaffUi.Btn("hr_roster_apply", Ui.Green, delegate { Save(); }), cancel);
            body.Controls.Add(btns, 0, 6);
            body.SetColumnSpan(btns, 2);
            Controls.Add(body);
            CancelButton = cancel;
        }

        private void Save()
        {
            // The pattern text is passed trimmed but unparsed, so HrDesk.Pattern decides what form
            // it takes; .Date drops the picker's time of day.
            string error = HrDesk.Pattern(_w, _m.Id, _pattern.Text.Trim(), HrItem.IdOf(_shift), _anchor.Value.Date);
            if (error.Length > 0) { _err.Text = L.T(error); return; }
            Close();
        }
    }
}
