/*
 * Shows, hour by hour for the coming week, likely sales, the staff that implies, the staff
 * scheduled and the gap. The rows come from HrDesk.Staffing with a count of four weeks and the
 * settings' Splh target. Fill runs once from the constructor and also totals the hours over and
 * under for the summary label. With no target set, it shows only a note and leaves the list empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Likely need by hour, against who is down — from how this shop has sold before.</summary>
    public class HrStaffingForm : Form
    {
        readonly ListView _list = Ui.BigList(10.5f, 26);
        readonly Label _how = new Label();

        public HrStaffingForm()
        {
            HrUi.Dialog(this, L.T("hr_labour_tab_staffing"), 1000, 690);
            TableLayoutPanel t = Ui.Table(1, 4);
            // The explanation row is taller when HrUi.Tall is set.
            Ui.Rows(t, 40, HrUi.Tall ? 118 : 60, -100, HrUi.BtnRow);

            Label title = Ui.Lbl(L.T("hr_labour_tab_staffing"), 14, true);
            title.AutoEllipsis = true;
            t.Controls.Add(title, 0, 0);
            _how.Dock = DockStyle.Fill;
            _how.Font = Ui.F(10); _how.ForeColor = Ui.Gray;
            t.Controls.Add(_how, 0, 1);

            foreach (string k in new string[] { "stf_day", "hr_col_time", "hr_staff_avg_sales", "hr_staff_need", "hr_staff_scheduled", "hr_staff_gap" })
                _list.Columns.Add(L.T(k), 120);
            StaffUi.Spread(_list, 24, 12, 18, 14, 16, 16);
            t.Controls.Add(_list, 0, 2);

            Button close = StaffUi.Btn("close", Ui.Red, delegate { Close(); });
            t.Controls.Add(HrUi.Buttons(close), 0, 3);
            CancelButton = close;

            Controls.Add(t);
            Fill();
        }

        void Fill()
        {
            HrSettings s = HrDesk.Settings();
            int weeks = 4;
            // The first day shown is seven days after HrDesk.WeekOf(Today). Row index d is the day
            // offset from it.
            DateTime coming = HrDesk.WeekOf(HrDesk.Today).AddDays(7);

            // Without a positive target there is nothing to compare against, so only the note is
            // shown.
            if (s.Splh <= 0)
            {
                _how.Text = L.T("hr_staff_no_target") + "  " + L.T("hr_staff_note");
                return;
            }

            bool enough;
            List<StaffingHour[]> rows = HrDesk.Staffing(coming, weeks, s.Splh, out enough);
            int under = 0, over = 0;

            _list.BeginUpdate(); _list.Items.Clear();
            for (int d = 0; d < rows.Count; d++)
            {
                DateTime on = coming.AddDays(d);
                bool worked = false;
                foreach (StaffingHour h in rows[d])
                {
                    // Hours with no need and nobody scheduled are skipped.
                    if (h.Need == 0 && h.Scheduled == 0) continue;
                    worked = true;
                    // Positive gaps add to over, and negative ones are subtracted from under so it
                    // stays a positive total. For example, gaps of +2, -1 and -3 give over 2 and
                    // under 4.
                    if (h.Gap > 0) over += h.Gap; else under -= h.Gap;

                    ListViewItem li = new ListViewItem(StaffEditForm.DayName((int)on.DayOfWeek) + " " + StaffUi.D(on));
                    li.SubItems.Add(h.Hour.ToString("00", Fmt.Inv) + ":00");
                    li.SubItems.Add(HrUi.M(h.AvgSales));
                    li.SubItems.Add(h.Need.ToString(Fmt.Inv));
                    li.SubItems.Add(h.Scheduled.ToString(Fmt.Inv));
                    // Positive gaps get an explicit "+", while negative ones already carry their
                    // "-".
                    li.SubItems.Add(h.Gap > 0 ? "+" + h.Gap.ToString(Fmt.Inv) : h.Gap.ToString(Fmt.Inv));
                    // Red marks too few staff and orange marks too many.
                    if (h.Gap < 0) li.ForeColor = Ui.Red;
                    else if (h.Gap > 0) li.ForeColor = Ui.Orange;
                    _list.Items.Add(li);
                }
                // A day with no shown hour gets a single grey "closed" row, so every day of the
                // range appears.
                if (!worked)
                {
                    ListViewItem li = new ListViewItem(StaffEditForm.DayName((int)on.DayOfWeek) + " " + StaffUi.D(on));
                    li.SubItems.Add(L.T("hr_staff_closed"));
                    li.ForeColor = Ui.Gray;
                    _list.Items.Add(li);
                }
            }
            _list.EndUpdate();

            // The summary repeats the week count and target, then the over and under totals, then
            // the general note.
            _how.Text = L.T("hr_staff_how", weeks.ToString(CultureInfo.InvariantCulture), HrUi.M(s.Splh))
                + "  " + L.T("hr_staff_over") + ": " + over.ToString(Fmt.Inv)
                + " · " + L.T("hr_staff_under") + ": " + under.ToString(Fmt.Inv)
                + "  " + L.T("hr_staff_note");
        }
    }
}
