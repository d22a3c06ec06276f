/*
 * A modal editor for the work rules that timesheets are read with. The form loads HrDesk.Rules()
 * into _r, Fill copies _r into the boxes, and the reset button swaps _r for the country's defaults
 * and fills again without saving. Save parses each box with the invariant culture and stops at the
 * first bad one. It then writes every value into _r and sends _r to HrDesk.SaveRules. Only an
 * empty reply sets Saved and closes, and Edit passes Saved back to the caller.
 */
using ValnoLix.Pos;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>The pay rules that read a timesheet: grace minutes for late and early, clock rounding,
    /// daily and weekly overtime and its daily ceiling, the rates for overtime, night overtime, rest days
    /// and holidays, the night window, the minimum break and when it is due, and time off in lieu.</summary>
    public class HrRulesForm : Form
    {
        /// <summary>
        /// Set only once HrDesk.SaveRules accepts; false after Cancel, closing the window, or a
        /// refused save.
        /// </summary>
        public bool Saved;
        /// <summary>
        /// The object being edited; Save writes into it before SaveRules answers, so after a
        /// refusal it holds the refused values.
        /// </summary>
        private WorkRules _r = HrDesk.Rules();
        private readonly TextBox _grace = HrUi.Num(), _early = HrUi.Num(), _round = HrUi.Num();
        private readonly TextBox _otDay = HrUi.Num(), _otWeek = HrUi.Num(), _otMax = HrUi.Num();
        private readonly TextBox _rate = HrUi.Num(), _night = HrUi.Num(), _rest = HrUi.Num(), _holiday = HrUi.Num();
        private readonly TextBox _nightFrom = HrUi.Num(), _nightTo = HrUi.Num();
        private readonly TextBox _minBreak = HrUi.Num(), _breakAfter = HrUi.Num();
        private readonly TextBox _autoBreak = HrUi.Num(), _autoAfter = HrUi.Num();
        private readonly CheckBox _toil = new CheckBox();
        private readonly Label _err = HrUi.Err();

        /// <summary>
        /// Saved is read inside the using block, before the form is disposed.
        /// </summary>
        public static bool Edit(IWin32Window owner)
        {
            using (HrRulesForm f = new HrRulesForm()) { f.ShowDialog(owner); return f.Saved; }
        }

        public HrRulesForm()
        {
            HrUi.Dialog(this, L.T("hr_rules_title"), 1000, 680);
            // Four columns hold two label-and-box pairs per row; the 12 rows are title, help,
            // three pair rows, the rates heading, three more pair rows, the break line, the TOIL
            // and error row, and the buttons.
            TableLayoutPanel body = Ui.Table(4, 12);
            Ui.Cols(body, -40f, -10f, -40f, -10f);
            Ui.Rows(body, 38, HrUi.Tall ? 78f : 60f, HrUi.H(56f), HrUi.H(56f), HrUi.H(56f), 34,
                    48, 48, 48, 44, HrUi.Tall ? 40f : 28f, 60);
            Label title = Ui.Lbl(L.T("hr_rules_title"), 14f, true, ContentAlignment.MiddleLeft);
            title.AutoEllipsis = true;
            body.Controls.Add(title, 0, 0);
            body.SetColumnSpan(title, 4);
            Label note = HrUi.Note(L.T("hr_rules_help"));
            note.Dock = DockStyle.Fill;
            body.Controls.Add(note, 0, 1);
            body.SetColumnSpan(note, 4);
            HrUi.Pair(body, 2, "hr_r_grace", _grace, "hr_r_early", _early);
            HrUi.Pair(body, 3, "hr_r_round", _round, "hr_r_ot_daily", _otDay);
            HrUi.Pair(body, 4, "hr_r_ot_weekly", _otWeek, "hr_r_ot_max", _otMax);
            Label pay = HrUi.Head(L.T("hr_r_rates"));
            body.Controls.Add(pay, 0, 5);
            body.SetColumnSpan(pay, 4);
            HrUi.Pair(body, 6, "hr_r_ot_rate", _rate, "hr_r_ot_night_rate", _night);
            HrUi.Pair(body, 7, "hr_r_rest_rate", _rest, "hr_r_holiday_rate", _holiday);
            HrUi.Pair(body, 8, "hr_dk_night_from", _nightFrom, "hr_dk_night_to", _nightTo);
            // The break pair gets its own four-column line with the body's column weights,
            // spanning all four body columns.
            TableLayoutPanel brk = StaffUi.Line(4);
            Ui.Cols(brk, -40f, -10f, -40f, -10f);
            brk.Controls.Add(StaffUi.Lbl("hr_dk_min_break"), 0, 0);
            brk.Controls.Add(_minBreak, 1, 0);
            brk.Controls.Add(StaffUi.Lbl("hr_dk_break_after"), 2, 0);
            brk.Controls.Add(_breakAfter, 3, 0);
            body.Controls.Add(brk, 0, 9);
            body.SetColumnSpan(brk, 4);
            _toil.Text = L.T("hr_r_toil");
            _toil.Font = Ui.F(HrUi.Tall ? 9.0f : 10.5f, false);
            _toil.Dock = DockStyle.Fill;
            _toil.AutoEllipsis = true;
            // The TOIL box and the error label share row 10, two columns each.
            body.Controls.Add(_toil, 0, 10);
            body.SetColumnSpan(_toil, 2);
            body.Controls.Add(_err, 2, 10);
            body.SetColumnSpan(_err, 2);
            Button cancel = StaffUi.Btn("cancel", Ui.Gray, delegate { Close(); });
            TableLayoutPanel btns = HrUi.Buttons(
                StaffUi.Btn("save", Ui.Green, delegate { Save(); }),
                StaffUi.Btn("hr_rules_reset", Ui.Orange, delegate
                {
                    _r = WorkRules.Defaults(HrDesk.Country); // the country's defaults
                    Fill();
                }),
                cancel);
            body.Controls.Add(btns, 0, 11);
            body.SetColumnSpan(btns, 4);
            Controls.Add(body);
            CancelButton = cancel;
            // Runs last, once every control is in place, so the boxes show the loaded rules.
            Fill();
        }

        private static string N(int v) { return v.ToString(Fmt.Inv); }
        /// <summary>
        /// Invariant, with at most two decimals: 2.00 shows as "2" and 1.75 as "1.75"; a rate with
        /// more places shows rounded, and saving writes that rounded value back.
        /// </summary>
        private static string D(decimal v) { return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }

        private void Fill()
        {
            _grace.Text = N(_r.Grace);
            _early.Text = N(_r.EarlyGrace);
            _round.Text = N(_r.RoundTo);
            _otDay.Text = N(_r.DailyOtAfterMin);
            _otWeek.Text = N(_r.WeeklyOtAfterMin);
            _otMax.Text = N(_r.MaxOtDailyMin);
            _rate.Text = D(_r.OtRate);       // 0.##: the rate reads as the multiple it is — 1.5, not 1.50
            _night.Text = D(_r.OtNightRate);
            _rest.Text = D(_r.RestDayRate);
            _holiday.Text = D(_r.HolidayRate);
            // The night window is held as minutes of the day, the unit ShiftTemplate.Start also
            // uses (9 * 60 for 09:00), and shown as HH:mm.
            _nightFrom.Text = ScheduleDay.Hm(_r.NightFrom);
            _nightTo.Text = ScheduleDay.Hm(_r.NightTo);
            _minBreak.Text = N(_r.MinBreakMin);
            _breakAfter.Text = N(_r.MinBreakAfterMin);
            _toil.Checked = _r.Toil;
        }

        /// <summary>Culture-invariant, so a setting reads the same whatever the thread's culture.</summary>
        private bool Int(TextBox t, out int v)
        {
            // NumberStyles.None takes digits only, with no sign or separators, so "-5" and "1,000"
            // are refused and no negative value can be entered.
            if (int.TryParse(t.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out v)) return true;
            // Focus goes to the bad box so the desk can retype it at once.
            _err.Text = L.T("hr_bad_setting"); t.Focus(); return false;
        }

        private bool Dec(TextBox t, out decimal v)
        {
            // NumberStyles.Number under the invariant culture takes '.' as the decimal point and
            // ',' as a group separator, so "1.5" reads as 1.5 but "1,5" reads as 15; a leading
            // sign is allowed.
            if (decimal.TryParse(t.Text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out v)) return true;
            _err.Text = L.T("hr_bad_setting"); t.Focus(); return false;
        }

        private void Save()
        {
            int grace, early, round, otDay, otWeek, otMax, minBreak, breakAfter;
            // || stops at the first failure, so only that box gets the message and focus, and
            // nothing reaches _r until every number has parsed.
            if (!Int(_grace, out grace) || !Int(_early, out early) || !Int(_round, out round)
                || !Int(_otDay, out otDay) || !Int(_otWeek, out otWeek) || !Int(_otMax, out otMax)
                || !Int(_minBreak, out minBreak) || !Int(_breakAfter, out breakAfter)) return;
            decimal rate, night, rest, holiday;
            if (!Dec(_rate, out rate) || !Dec(_night, out night) || !Dec(_rest, out rest) || !Dec(_holiday, out holiday)) return;
            int nfrom = ScheduleDay.ParseHm(_nightFrom.Text), nto = ScheduleDay.ParseHm(_nightTo.Text);
            // ParseHm marks an unreadable time with a negative result; either bound failing stops
            // the save.
            if (nfrom < 0 || nto < 0) { _err.Text = L.T("hr_err_time"); return; }
            _r.Grace = grace; _r.EarlyGrace = early; _r.RoundTo = round;
            _r.DailyOtAfterMin = otDay; _r.WeeklyOtAfterMin = otWeek; _r.MaxOtDailyMin = otMax;
            _r.MinBreakMin = minBreak; _r.MinBreakAfterMin = breakAfter;
            _r.OtRate = rate; _r.OtNightRate = night; _r.RestDayRate = rest; _r.HolidayRate = holiday;
            _r.NightFrom = nfrom; _r.NightTo = nto; _r.Toil = _toil.Checked;
            // SaveRules makes the final checks; its answer is shown so the desk sees why a value was refused.
            string error = HrDesk.SaveRules(_r);
            // The prefix is translated, but SaveRules' reply is appended as it comes.
            if (error.Length > 0) { _err.Text = L.T("hr_bad_setting") + " " + error; return; }
            Saved = true;
            Close();
        }
    }
}
