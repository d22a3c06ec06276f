/*
 * Lists the public holidays held in settings and offers add, edit, delete and reset. Each change
 * builds a new list from _days and passes it to HrDesk.SaveHolidays, and Fill then rereads the
 * settings so the list shows what was stored. Reset passes null to SaveHolidays after a
 * confirmation. DayForm is public and static, so it can build the edit dialog without this form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Public holidays for the country in use. A "~" on a date marks one that is
    /// only an estimate.
    /// </summary>
    public class HrHolidaysForm : HrListForm
    {
        public static void Edit(IWin32Window owner)
        {
            using (HrHolidaysForm f = new HrHolidaysForm()) f.ShowDialog(owner);
        }

        /// <summary>
        /// Snapshot of the holidays taken by the last Fill. Change and Remove work from copies of
        /// it.
        /// </summary>
        List<Holiday> _days;

        public HrHolidaysForm()
            : base(L.T("hr_holidays"), L.T("hr_holidays_help"), false,
                new string[] { "hr_col_date", "hr_col_name", "hr_col_name_ar", "hr_dk_estimate" },
                new float[] { 18, 36, 34, 12 })
        {
            // If the clicked row's Sel() value is not a Holiday, `as` gives null and Change opens
            // the form for a new holiday.
            List.DoubleClick += delegate { Change(Sel() as Holiday); };
            SetButtons(
                StaffUi.Btn("add", Ui.Green, delegate { Change(null); }),
                StaffUi.Btn("edit", Ui.Blue, delegate { object h; if (Pick(out h)) Change((Holiday)h); }),
                StaffUi.Btn("delete", Ui.Gray, delegate { Remove(); }),
                StaffUi.Btn("hr_dk_reset_country", Ui.Orange, delegate
                {
                    if (BigMsg.Confirm(this, L.T("hr_dk_reset_confirm")))
                    { Say(HrDesk.SaveHolidays(null)); Fill(); }
                }));
            Fill();
        }

        void Fill()
        {
            _days = new List<Holiday>(HrDesk.Settings().Holidays);
            List.BeginUpdate(); List.Items.Clear();
            foreach (Holiday h in _days)
            {
                ListViewItem li = new ListViewItem(StaffUi.D(h.Date));
                li.SubItems.Add(h.NameEn); li.SubItems.Add(h.NameAr);
                li.SubItems.Add(h.Approx ? "~" : "");
                // Holidays already past are greyed but still listed.
                if (h.Date < HrDesk.Today) li.ForeColor = Ui.Gray;
                li.Tag = h;
                List.Items.Add(li);
            }
            // This placeholder row has no Tag, so it carries no holiday.
            if (_days.Count == 0) List.Items.Add(new ListViewItem(L.T("hr_dk_no_holidays")));
            List.EndUpdate();
        }

        /// <summary>For adding or changing a holiday.</summary>
        public static HrAskForm DayForm(Holiday had, List<Holiday> all)
        {
            // A new holiday starts on today's date. Editing works on the same Holiday object that
            // is already in the list.
            Holiday h = had ?? new Holiday { Date = HrDesk.Today };
            HrAskForm f = new HrAskForm(L.T("hr_holidays"), 760);
            DateTimePicker day = f.Add<DateTimePicker>("hr_col_date", HrUi.Date(false));
            day.Value = h.Date;
            TextBox en = f.Add<TextBox>("hr_col_name", HrUi.Box());
            TextBox ar = f.Add<TextBox>("hr_col_name_ar", HrUi.Box());
            en.Text = h.NameEn; ar.Text = h.NameAr;
            ar.RightToLeft = RightToLeft.Yes;
            CheckBox approx = f.Tick("hr_dk_estimate_label", h.Approx);

            return f.Finish("save", delegate
            {
                // At least one of the two names is required. The returned text key is reported
                // instead of saving.
                if (en.Text.Trim().Length == 0 && ar.Text.Trim().Length == 0) return "hr_err_label";
                List<Holiday> list = new List<Holiday>(all);
                // A new holiday is added to the copy before its fields are set. Since the list
                // holds the reference, it sees the assignments below.
                if (had == null) list.Add(h);
                h.Date = day.Value.Date;
                // Each name falls back to the other when left blank, and both are cut to 60
                // characters. For example, English "Eid" with Arabic blank stores "Eid" in both.
                h.NameEn = HrKeys.Cut(en.Text.Trim().Length > 0 ? en.Text.Trim() : ar.Text.Trim(), 60);
                h.NameAr = HrKeys.Cut(ar.Text.Trim().Length > 0 ? ar.Text.Trim() : en.Text.Trim(), 60);
                h.Approx = approx.Checked;
                return HrDesk.SaveHolidays(list);
            });
        }

        void Change(Holiday h)
        {
            // The list is refilled only when the dialog reports a save.
            if (DayForm(h, _days).Ask(this)) Fill();
        }

        void Remove()
        {
            object h;
            if (!Pick(out h)) return;
            if (!BigMsg.Confirm(this, L.T("hr_dk_remove_confirm"))) return;
            // The picked object is removed from a copy of the snapshot, and the result of the save
            // is shown with Say.
            List<Holiday> list = new List<Holiday>(_days);
            list.Remove((Holiday)h);
            Say(HrDesk.SaveHolidays(list));
            Fill();
        }
    }
}
