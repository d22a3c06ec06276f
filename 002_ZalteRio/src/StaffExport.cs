/*
 * Builds the staff reports as lists of TaxSection objects for printing or export. Each report is a
 * head section of label/value rows followed by a table section with a total row. The caller passes
 * t, which turns a text key into shown words, and a date formatter, so no language or date style
 * is chosen here. Minutes become hour text through Attendance.Hours, and amounts pass through
 * Money.FromMinor before they reach a cell.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The staff reports as printable and exportable sections: a timesheet, the commission
    /// report or one person's commission statement, and one person's ledger. Money goes in as
    /// decimals, so the print and the spreadsheet show it as money.
    /// </summary>
    public static class StaffExport
    {
        /// <summary>A clock time, or "" for none.</summary>
        public static string Time(DateTime t)
        {
            // DateTime.MinValue marks a missing punch, so a day without a clock-out shows an empty
            // cell instead of a time.
            return t == DateTime.MinValue ? "" : Fmt.Time(t);
        }

        /// <summary>The day's flags in words, joined.</summary>
        public static string Flags(TimesheetDay d, Func<string, string> t)
        {
            var words = new List<string>();
            // Only the late flag carries extra detail: with d.Late at 15, the word for
            // "stf_flag_late" is followed by Attendance.Hours(15). Every other flag, and a late
            // flag with zero minutes, is just its translated word.
            foreach (string f in d.Flags)
                words.Add(f == "stf_flag_late" && d.Late > 0 ? t(f) + " " + Attendance.Hours(d.Late) : t(f));
            return string.Join(", ", words.ToArray());
        }

        /// <summary>
        /// Zero or negative minutes give an empty cell, which keeps zeros out of the day table and
        /// its total row; the head section calls Attendance.Hours directly, so it does show zeros.
        /// </summary>
        static string H(int min) { return min > 0 ? Attendance.Hours(min) : ""; }

        static string Period(DateTime from, DateTime to, Func<DateTime, string> d)
        {
            // Only the calendar dates are compared, so a range that starts and ends on the same
            // day prints one date; otherwise both dates are joined with a dash.
            return d(from) + (to.Date != from.Date ? " – " + d(to) : "");
        }

        public static List<TaxSection> Timesheet(Timesheet ts, Func<string, string> t, Func<DateTime, string> d)
        {
            // Pairs with an empty column list makes each row a label and its value rather than a
            // table row.
            var head = new TaxSection { Key = "summary", Title = ts.Name, Pairs = true, Columns = new string[0] };
            head.Rows.Add(new object[] { t("stf_period"), Period(ts.From, ts.To, d) });
            head.Rows.Add(new object[] { t("stf_days_worked"), ts.DaysWorked.ToString(Fmt.Inv) });
            head.Rows.Add(new object[] { t("stf_hours"), Attendance.Hours(ts.Worked) });
            head.Rows.Add(new object[] { t("stf_overtime"), Attendance.Hours(ts.Overtime) });
            head.Rows.Add(new object[] { t("stf_breaks"), Attendance.Hours(ts.Breaks) });

            var days = new TaxSection
            {
                Key = "days", Title = t("stf_timesheet"),
                Columns = new[] { t("stf_day"), t("stf_in"), t("stf_out"), t("stf_breaks"), t("stf_hours"), t("stf_overtime"), t("stf_flags") }
            };
            foreach (TimesheetDay x in ts.Days)
                days.Rows.Add(new object[] { d(x.Date), Time(x.FirstIn), Time(x.LastOut), H(x.Breaks), H(x.Worked), H(x.Overtime), Flags(x, t) });
            // The total row takes the timesheet's own totals instead of summing the day rows, and
            // leaves the in, out and flags cells blank.
            days.TotalRow = new object[] { t("stf_total"), "", "", H(ts.Breaks), H(ts.Worked), H(ts.Overtime), "" };
            return new List<TaxSection> { head, days };
        }

        /// <summary>With staff null, the whole report; otherwise that person's statement with the
        /// receipts behind it.</summary>
        public static List<TaxSection> Commission(CommissionReport rep, string staff, Func<string, string> t, Func<DateTime, string> d)
        {
            // An empty string counts as null, so both give the whole report.
            if (string.IsNullOrEmpty(staff))
            {
                var s = new TaxSection
                {
                    Key = "commission", Title = t("stf_commission") + " · " + Period(rep.From, rep.To, d),
                    Columns = new[] { t("stf_person"), t("stf_receipts"), t("stf_sales"), t("stf_base"), t("stf_commission") }
                };
                foreach (CommissionRow r in rep.Rows)
                    s.Rows.Add(new object[] { r.Unassigned ? r.Name + " (" + t("stf_unassigned") + ")" : r.Name,
                        r.Receipts.ToString(Fmt.Inv), Money.FromMinor(r.Sales), Money.FromMinor(r.Base), Money.FromMinor(r.Commission) });
                s.TotalRow = new object[] { t("stf_total"), rep.Receipts.ToString(Fmt.Inv), Money.FromMinor(rep.Sales),
                    Money.FromMinor(rep.Base), Money.FromMinor(rep.Commission) };
                return new List<TaxSection> { s };
            }
            // A row marked Unassigned is skipped even if its Staff key matches. When no row
            // matches, a new CommissionRow with only Staff set stands in, so the statement is
            // still built.
            CommissionRow row = rep.Rows.Find(x => x.Staff == staff && !x.Unassigned) ?? new CommissionRow { Staff = staff };
            var head = new TaxSection { Key = "statement", Title = row.Name, Pairs = true, Columns = new string[0] };
            head.Rows.Add(new object[] { t("stf_period"), Period(rep.From, rep.To, d) });
            head.Rows.Add(new object[] { t("stf_receipts"), row.Receipts.ToString(Fmt.Inv) });
            head.Rows.Add(new object[] { t("stf_sales"), Money.FromMinor(row.Sales) });
            head.Rows.Add(new object[] { t("stf_base"), Money.FromMinor(row.Base) });
            head.Rows.Add(new object[] { t("stf_commission"), Money.FromMinor(row.Commission) });
            var lines = new TaxSection
            {
                Key = "receipts", Title = t("stf_receipts"),
                Columns = new[] { t("stf_day"), t("stf_receipt"), t("stf_sales"), t("stf_base"), t("stf_commission") }
            };
            foreach (CommissionRow.Receipt r in row.Lines)
                lines.Rows.Add(new object[] { d(r.Time.Date) + " " + Fmt.Time(r.Time),
                    r.No.ToString(Fmt.Inv) + (r.Kind == "SALE" ? "" : " " + t("stf_kind_sale_" + r.Kind.ToLowerInvariant())),
                    Money.FromMinor(r.Sales), Money.FromMinor(r.Base), Money.FromMinor(r.Commission) });
            // As in the timesheet, the total row repeats the person's stored totals and does not
            // add up the receipt lines.
            lines.TotalRow = new object[] { t("stf_total"), "", Money.FromMinor(row.Sales), Money.FromMinor(row.Base), Money.FromMinor(row.Commission) };
            return new List<TaxSection> { head, lines };
        }

        /// <summary>One person's ledger: the totals, then every entry with the balance after it.</summary>
        public static List<TaxSection> Ledger(StaffLedger b, Func<string, string> t, Func<DateTimeOffset, string> at)
        {
            var head = new TaxSection { Key = "balance", Title = b.Name, Pairs = true, Columns = new string[0] };
            head.Rows.Add(new object[] { t("stf_kind_advance"), Money.FromMinor(b.Advances) });
            head.Rows.Add(new object[] { t("stf_kind_deduction"), Money.FromMinor(b.Deductions) });
            head.Rows.Add(new object[] { t("stf_kind_commission"), Money.FromMinor(b.Commission) });
            head.Rows.Add(new object[] { t("stf_kind_adjustment"), Money.FromMinor(b.Adjustments) });
            head.Rows.Add(new object[] { t("stf_kind_settle"), Money.FromMinor(b.Settled) });
            head.Rows.Add(new object[] { t("stf_balance"), Money.FromMinor(b.Balance) });
            // Index 5 is the sixth head row, the balance, so reordering the rows above means
            // moving this index too.
            head.BoldRows.Add(5);
            var lines = new TaxSection
            {
                Key = "entries", Title = t("stf_ledger"),
                Columns = new[] { t("stf_when"), t("stf_entry"), t("stf_note"), t("stf_amount"), t("stf_balance"), t("stf_by") }
            };
            foreach (var kv in b.Lines)
            {
                // Each pair holds the entry as its key and the balance after that entry as its
                // value, which fills the balance column.
                StaffEntry e = kv.Key;
                // The kind is looked up as "stf_kind_" plus e.Kind, and a drawer entry gets the
                // "from drawer" words after it.
                lines.Rows.Add(new object[] { at(e.Moment), t("stf_kind_" + e.Kind) + (e.Drawer ? " · " + t("stf_from_drawer") : ""),
                    e.Note, Money.FromMinor(e.Signed), Money.FromMinor(kv.Value), e.By });
            }
            // The ledger's total row shows only the closing balance, under the balance column.
            lines.TotalRow = new object[] { t("stf_balance"), "", "", "", Money.FromMinor(b.Balance), "" };
            return new List<TaxSection> { head, lines };
        }
    }
}
