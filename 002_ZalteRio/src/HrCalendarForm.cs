/*
 * Shows one month as a list of days, each with its holiday or weekend label and the names of staff
 * on leave, and has buttons that step the month back and forward. The constructor lays out the
 * header, the day list and a close button, then calls Fill. PrevMonth and NextMonth move _first by
 * one month and call Fill again. Fill rebuilds every row from HrLeave.Calendar for the span from
 * _first to the month's last day.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Who is off, day by day — for picking a date without ringing round.</summary>
    public class HrCalendarForm : Form
    {
        readonly ListView _days = Ui.BigList(10.5f, 26);
        readonly Label _month = new Label();
        /// <summary>
        /// First day of the month on show. It is set to day 1 here, and AddMonths on a day 1 always
        /// lands on day 1, so stepping through months never drifts.
        /// </summary>
        DateTime _first;

        public HrCalendarForm()
        {
            _first = new DateTime(HrDesk.Today.Year, HrDesk.Today.Month, 1);

            HrUi.Dialog(this, L.T("hr_calendar"), 920, 660);
            TableLayoutPanel t = Ui.Table(1, 3);
            Ui.Rows(t, 50, -100, HrUi.BtnRow);

            TableLayoutPanel head = StaffUi.Line(3);
            Ui.Cols(head, -20, -60, -20);
            head.Controls.Add(StaffUi.Btn("hr_dk_prev", Ui.Gray, PrevMonth), 0, 0);
            _month.Dock = DockStyle.Fill;
            _month.Font = Ui.F(13, true); _month.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            _month.AutoEllipsis = true;
            head.Controls.Add(_month, 1, 0);
            head.Controls.Add(StaffUi.Btn("hr_dk_next", Ui.Gray, NextMonth), 2, 0);
            t.Controls.Add(head, 0, 0);

            foreach (string k in new string[] { "stf_day", "hr_holidays", "hr_dk_who_off" })
                _days.Columns.Add(L.T(k), 200);
            StaffUi.Spread(_days, 22, 30, 48);
            t.Controls.Add(_days, 0, 1);

            Button close = StaffUi.Btn("close", Ui.Gray, CloseClicked);
            t.Controls.Add(close, 0, 2);
            CancelButton = close;

            Controls.Add(t);
            Fill();
        }

        void Fill()
        {
            // The month's last day is found by going one month on and one day back. For example, 1
            // Feb goes to 1 Mar and then back to 28 or 29 Feb, so leap years need no special case.
            _month.Text = HrUi.Range(HrKeys.Day(_first), HrKeys.Day(_first.AddMonths(1).AddDays(-1).Date));
            HrSettings s = HrDesk.Settings();

            // Every row is cleared and rebuilt on each call, and BeginUpdate/EndUpdate keep the
            // list from redrawing once per added row.
            _days.BeginUpdate(); _days.Items.Clear();
            foreach (HrLeave.CalendarDay d in HrLeave.Calendar(
                HrDesk.Leave(), s, _first, _first.AddMonths(1).AddDays(-1).Date))
            {
                ListViewItem li = new ListViewItem(StaffEditForm.DayName((int)d.Date.DayOfWeek)
                    + "  " + StaffUi.D(d.Date));
                // A holiday's name takes precedence over the weekend label, and an estimated
                // holiday date gets " ~" after its name.
                li.SubItems.Add(d.Holiday != null ? d.Holiday.NameIn(HrDesk.Locale)
                    + (d.Holiday.Approx ? " ~" : "") : d.Weekend ? L.T("hr_weekend") : "");
                List<string> off = new List<string>();
                foreach (LeaveRequest r in d.Off)
                    off.Add(r.Name + (r.Status == "pending"
                        ? " (" + L.T("hr_ls_pending") + ")" : ""));
                li.SubItems.Add(string.Join(", ", off.ToArray()));
                if (d.Holiday != null || d.Weekend) li.ForeColor = Ui.Gray;
                // This colour is set after the grey, so a day on which someone is off shows orange
                // even when it is a holiday or weekend.
                if (off.Count > 0) li.ForeColor = Ui.Orange;
                _days.Items.Add(li);
            }
            _days.EndUpdate();
        }

        void PrevMonth(object sender, EventArgs e)
        {
            _first = _first.AddMonths(-1);
            Fill();
        }

        void NextMonth(object sender, EventArgs e)
        {
            _first = _first.AddMonths(1);
            Fill();
        }

        void CloseClicked(object sender, EventArgs e)
        {
            Close();
        }
    }
}
