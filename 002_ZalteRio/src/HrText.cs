/*
 * Builds localized HR tables and labels through L, getting each caption from a key looked up for
 * the given locale. Summary and OrgList each return a TaxSection with header captions, rows and,
 * for the payroll, a total row. Money and free text are shaped by functions the caller passes in,
 * so the same tables serve different output formats.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>HR texts and tables in a chosen language: a document's name, the payroll
    /// summary and the organisation list.</summary>
    public static class HrText
    {
        /// <summary>The document's own name, else the name of its type.</summary>
        public static string DocName(HrDocument d, string locale)
        {
            // A null document gets an empty label; a document with its own name keeps it.
            // Otherwise the name comes from the localized key of its type.
            if (d == null) return "";
            if (d.Name.Length > 0) return d.Name;
            return L.GetIn(HrDocTypes.NameKey(d.Type), locale);
        }

        /// <summary>The run as one table: a line per person with every earning and deduction, and the totals.</summary>
        public static TaxSection Summary(HrRun run, string locale, Func<long, decimal> money)
        {
            // One translator is made per call and reused for every caption.
            Func<string, string> t = L.For(locale);
            var s = new TaxSection
            {
                Key = "payroll", Title = t("hr_payroll") + " · " + run.From + " – " + run.To,
                Columns = new[] { t("hr_col_name"), t("hr_f_title"), t("hr_f_basic"), t("hr_f_housing"), t("hr_f_transport"),
                    t("hr_f_other"), t("hr_f_hours_pay"), t("hr_f_overtime"), t("hr_f_commission"), t("hr_f_tips"),
                    t("hr_f_additions"), t("hr_f_gross"), t("hr_f_deductions"), t("hr_f_net") }
            };
            // Twelve running sums kept as whole minor units, one per money column, in the same
            // order as v.
            var tot = new long[12];
            foreach (PayLine l in run.Lines)
            {
                // Some columns merge several figures: "hours pay" is hours + days + piece pay, and
                // "additions" is item allowances + additions + retro. A line with HoursPay 100,
                // DaysPay 0 and PiecePay 50 shows 150.
                long[] v = { l.Basic, l.Housing, l.Transport, l.Other, l.HoursPay + l.DaysPay + l.PiecePay, l.Overtime,
                    l.Commission, l.Tips, l.ItemAllowances + l.Additions + l.RetroPlus, l.Gross, l.Deductions, l.Net };
                var row = new object[14];
                row[0] = l.Name; row[1] = l.Title;
                // Money starts at column 2, after name and title. Totals are added as longs before
                // conversion, so the total row converts the exact sum rather than adding converted
                // values.
                for (int i = 0; i < v.Length; i++) { row[i + 2] = money(v[i]); tot[i] += v[i]; }
                s.Rows.Add(row);
            }
            var total = new object[14];
            total[0] = t("hr_total"); total[1] = "";
            // The total row has a blank title cell and one converted sum under each money column.
            for (int i = 0; i < tot.Length; i++) total[i + 2] = money(tot[i]);
            s.TotalRow = total;
            return s;
        }

        /// <summary>Who works here: name, job, department, type, status, joined, phone.</summary>
        public static TaxSection OrgList(List<StaffMember> staff, Func<string, HrEmployee> fileOf, string locale, Func<string, string> cell)
        {
            Func<string, string> t = L.For(locale);
            var s = new TaxSection
            {
                Key = "org", Title = t("hr_org_list"),
                Columns = new[] { t("hr_col_name"), t("hr_f_title"), t("hr_f_dept"), t("hr_f_type"), t("hr_f_status"), t("hr_f_joined"), t("hr_f_phone") }
            };
            // The sort works on a copy so the caller's staff list keeps its order. Names are
            // compared case-insensitively in the current culture.
            var list = new List<StaffMember>(staff);
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            foreach (StaffMember m in list)
            {
                // A person without an HR file gets a new empty file record, so the fallbacks below
                // take their values from the staff member.
                HrEmployee f = fileOf(m.Id) ?? new HrEmployee { StaffId = m.Id };
                // The file status maps to one of three label keys; any value other than "left" or
                // "leave" reads as active.
                string status = f.Status == "left" ? "hr_status_left" : f.Status == "leave" ? "hr_status_leave" : "hr_status_active";
                // Free text goes through cell; the type and status columns are translated keys. An
                // inactive staff member shows as left whatever the file says, and a blank job
                // title, join date or phone falls back to the staff member's role, start date or
                // phone.
                s.Rows.Add(new object[] { cell(m.Name), cell(f.JobTitle.Length > 0 ? f.JobTitle : m.Role), cell(f.Department),
                    t("hr_type_" + f.EmpType), m.Active ? t(status) : t("hr_status_left"),
                    cell(f.Joined.Length > 0 ? f.Joined : m.Start), cell(f.Phone.Length > 0 ? f.Phone : m.Phone) });
            }
            return s;
        }
    }
}
