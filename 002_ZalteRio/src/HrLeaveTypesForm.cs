/*
 * Lists the configured leave types with their name, code, yearly days, pay, accrual and
 * carry-over, and offers add, edit, delete and reset. TypeForm checks the numbers in invariant
 * culture and gives new types a code from HrDesk.CodeFor. It then saves a fresh copy of the list
 * through HrDesk.SaveLeaveTypes. Fill rereads the settings after every change so the list matches
 * what was stored. Reset passes null to SaveLeaveTypes after a confirmation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Sick, annual, compassionate — and whatever a shop needs that isn't there.
    /// "Reset to country's defaults" brings the country's own types back.
    /// </summary>
    public class HrLeaveTypesForm : HrListForm
    {
        public static void Edit(IWin32Window owner)
        {
            using (HrLeaveTypesForm f = new HrLeaveTypesForm()) f.ShowDialog(owner);
        }

        /// <summary>
        /// Snapshot from the last Fill. TypeForm, Change and Remove copy it rather than editing it.
        /// </summary>
        List<LeaveType> _types;

        public HrLeaveTypesForm()
            : base(L.T("hr_leave_types"), L.T("hr_leave_types_help"), false,
                new string[] { "hr_lt_name", "hr_lt_code", "hr_lt_days", "hr_lt_paid", "hr_lt_accrues", "hr_lt_carry" },
                new float[] { 28, 16, 12, 16, 14, 14 })
        {
            List.DoubleClick += delegate { Change(Sel() as LeaveType); };
            SetButtons(
                StaffUi.Btn("add", Ui.Green, delegate { Change(null); }),
                StaffUi.Btn("edit", Ui.Blue, delegate { object lt; if (Pick(out lt)) Change((LeaveType)lt); }),
                StaffUi.Btn("delete", Ui.Gray, delegate { Remove(); }),
                StaffUi.Btn("hr_dk_reset_country", Ui.Orange, delegate
                {
                    if (BigMsg.Confirm(this, L.T("hr_dk_reset_confirm")))
                    { Say(HrDesk.SaveLeaveTypes(null)); Fill(); }
                }));
            Fill();
        }

        void Fill()
        {
            _types = new List<LeaveType>(HrDesk.Settings().Leave);
            List.BeginUpdate(); List.Items.Clear();
            foreach (LeaveType lt in _types)
            {
                ListViewItem li = new ListViewItem(HrLeave.TypeName(lt, HrDesk.Locale));
                li.SubItems.Add(lt.Code);
                // A type with no day allowance shows a dash, and zero carry-over shows blank.
                li.SubItems.Add(lt.Days > 0 ? lt.Days.ToString("0.#", CultureInfo.InvariantCulture) : "—");
                // The pay value forms the text key, so "half" looks up "hr_paid_half".
                li.SubItems.Add(L.T("hr_paid_" + lt.Paid));
                li.SubItems.Add(lt.Accrues ? "✓" : "");
                li.SubItems.Add(lt.Carry > 0 ? lt.Carry.ToString("0.#", CultureInfo.InvariantCulture) : "");
                li.Tag = lt;
                List.Items.Add(li);
            }
            List.EndUpdate();
        }

        public static HrAskForm TypeForm(LeaveType had, List<LeaveType> all)
        {
            LeaveType lt = had ?? new LeaveType();
            HrAskForm f = new HrAskForm(L.T("hr_leave_types") + (had == null ? "" : " · " + HrLeave.TypeName(had, HrDesk.Locale)), 760);
            TextBox name = f.Add<TextBox>("hr_lt_name", HrUi.Box());
            TextBox days = f.Add<TextBox>("hr_lt_days", HrUi.Num());
            TextBox carry = f.Add<TextBox>("hr_lt_carry", HrUi.Num());
            // An existing type shows its displayed name, which may be the translated built-in
            // name.
            name.Text = had == null ? "" : HrLeave.TypeName(had, HrDesk.Locale);
            days.Text = lt.Days.ToString("0.#", CultureInfo.InvariantCulture);
            carry.Text = lt.Carry.ToString("0.#", CultureInfo.InvariantCulture);
            // The array alternates each stored value with its label key: full, half and unpaid.
            ComboBox paid = f.Add<ComboBox>("hr_lt_paid", HrAskForm.Choice(lt.Paid, new string[] { "full", "hr_paid_full", "half", "hr_paid_half", "unpaid", "hr_paid_unpaid" }));
            CheckBox accrues = f.Tick("hr_lt_accrues", lt.Accrues);

            return f.Finish("save", delegate
            {
                decimal d;
                // A blank field counts as 0. Values are parsed in invariant culture with '.' as
                // the decimal point and must lie between 0 and 366 inclusive.
                if (!decimal.TryParse(days.Text.Trim().Length == 0 ? "0" : days.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out d) || d < 0 || d > 366) return "hr_err_field";
                decimal c;
                if (!decimal.TryParse(carry.Text.Trim().Length == 0 ? "0" : carry.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out c) || c < 0 || c > 366) return "hr_err_field";
                // The name is checked after the numbers, so a bad number is reported first.
                if (name.Text.Trim().Length == 0) return "hr_err_label";

                List<LeaveType> list = new List<LeaveType>(all);
                // Only a new type gets a code, chosen from its name against the current list. An
                // existing type keeps its code, which also selects its translated name key below.
                if (had == null) { lt.Code = HrDesk.CodeFor(name.Text, list); list.Add(lt); }
                // A built-in keeps its translated name only while it isn't changed.
                string shipped = L.T("hr_lt_" + lt.Code);
                // If the field still holds exactly the translated text for "hr_lt_" plus the code,
                // an empty Name is stored. Any other text is stored trimmed and cut to 40
                // characters.
                lt.Name = name.Text.Trim() == shipped ? "" : HrKeys.Cut(name.Text.Trim(), 40);
                lt.Days = d;
                lt.Carry = c;
                lt.Paid = HrItem.IdOf(paid);
                lt.Accrues = accrues.Checked;
                return HrDesk.SaveLeaveTypes(list);
            });
        }

        void Change(LeaveType t)
        {
            if (TypeForm(t, _types).Ask(this)) Fill();
        }

        void Remove()
        {
            object lt;
            if (!Pick(out lt)) return;
            // The last remaining type cannot be deleted. Saying hr_err_field stops the removal
            // before the confirmation.
            if (_types.Count <= 1) { Say("hr_err_field"); return; }
            if (!BigMsg.Confirm(this, L.T("hr_dk_remove_confirm"))) return;
            List<LeaveType> list = new List<LeaveType>(_types);
            // The picked type is removed from a copy, saved, and the list is then refilled from
            // settings.
            list.Remove((LeaveType)lt);
            Say(HrDesk.SaveLeaveTypes(list));
            Fill();
        }
    }
}
