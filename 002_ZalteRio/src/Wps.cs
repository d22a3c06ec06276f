using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Paying salaries through the bank: the bank sheet of a run and the UAE Wage Protection
    /// System salary information file (SIF): one EDR line per employee paid through the bank
    /// and the SCR line of the employer, named by the employer id and the moment it is made.
    /// </summary>
    public static class Wps
    {
        /// <summary>An IBAN or account number as banks want it: letters and digits, upper case.</summary>
        public static string CleanAccount(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in (s ?? "").ToUpperInvariant())
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
            return sb.Length > 34 ? sb.ToString(0, 34) : sb.ToString();
        }

        /// <summary>What the bank pays each person: the net, less any part paid in cash.</summary>
        public static long BankPart(PayLine l, HrEmployee f)
        {
            if (f == null || l.Net <= 0) return 0;
            if (f.PayMethod == "cash") return 0;
            if (f.PayMethod == "mixed") return Math.Max(0, l.Net - Math.Min(l.Net, f.CashPart));
            return l.Net;
        }

        /// <summary>The run's bank list: name, bank, IBAN, account, the amount by bank and in cash.</summary>
        public static TaxSection BankSheet(HrRun run, Func<string, string> t, Func<long, decimal> money)
        {
            var s = new TaxSection
            {
                Key = "bank", Title = t("hr_bank_sheet") + " · " + run.From + " – " + run.To,
                Columns = new[] { t("hr_col_name"), t("hr_f_bank"), t("hr_col_iban"), t("hr_col_account"), t("hr_f_pay_method"), t("hr_col_bank_amount"), t("hr_col_cash_amount") }
            };
            List<HrEmployee> files = HrDesk.Employees();
            long bank = 0, cash = 0;
            foreach (PayLine l in run.Lines)
            {
                HrEmployee f = HrEmployee.Find(files, l.Staff) ?? new HrEmployee { StaffId = l.Staff };
                long b = BankPart(l, f), c = Math.Max(0, l.Net) - b;
                bank += b; cash += c;
                s.Rows.Add(new object[] { l.Name, f.BankName, f.Iban, f.AccountNo, t("hr_pay_" + f.PayMethod), money(b), money(c) });
            }
            s.TotalRow = new object[] { t("hr_total"), "", "", "", "", money(bank), money(cash) };
            return s;
        }

        static string Amt(long minor) { return Money.FromMinor(minor).ToString("0.00", CultureInfo.InvariantCulture); }

        static bool Digits(string s, int min, int max)
        {
            if (s == null || s.Length < min || s.Length > max) return false;
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>The SIF of a run, or the problems: the employer id (13 digits) and routing
        /// code (9 digits) must be set, and each person paid through the bank needs a person id
        /// (14 digits), a routing code and an IBAN or account.</summary>
        public static SifResult Sif(HrRun run, HrSettings s, List<HrEmployee> files, DateTimeOffset now)
        {
            var r = new SifResult();
            string employer = (s.WpsEmployer ?? "").Replace(" ", "");
            string routing = (s.WpsRouting ?? "").Replace(" ", "");
            if (!Digits(employer, 13, 13)) r.Problems.Add(new SifProblem { Key = "hr_sif_employer", Value = employer });
            if (!Digits(routing, 9, 9)) r.Problems.Add(new SifProblem { Key = "hr_sif_routing", Value = routing });
            DateTime from = run.FromDay, to = run.ToDay;
            int days = (int)(to - from).TotalDays + 1;
            var edr = new StringBuilder();
            int count = 0;
            long total = 0;
            foreach (PayLine l in run.Lines)
            {
                HrEmployee f = HrEmployee.Find(files, l.Staff) ?? new HrEmployee { StaffId = l.Staff };
                long pay = BankPart(l, f);
                if (pay <= 0) continue;
                string pid = (f.WpsPersonId ?? "").Replace(" ", "");
                string rout = (f.WpsRouting ?? "").Replace(" ", "");
                string acct = f.Iban.Length > 0 ? f.Iban : CleanAccount(f.AccountNo);
                if (!Digits(pid, 14, 14)) r.Problems.Add(new SifProblem { Name = l.Name, Key = "hr_sif_person", Value = pid });
                if (!Digits(rout, 9, 9)) r.Problems.Add(new SifProblem { Name = l.Name, Key = "hr_sif_person_routing", Value = rout });
                if (acct.Length < 8) r.Problems.Add(new SifProblem { Name = l.Name, Key = "hr_sif_account", Value = acct });
                // fixed = the fixed pay less what was deducted; variable = everything else paid
                long fixedPart = Math.Max(0, Math.Min(pay, l.Basic + l.Housing + l.Transport + l.Other - l.Deductions));
                long variable = pay - fixedPart;
                edr.Append("EDR,").Append(pid).Append(',').Append(rout).Append(',').Append(acct).Append(',')
                   .Append(HrKeys.Day(from)).Append(',').Append(HrKeys.Day(to)).Append(',')
                   .Append(days.ToString(CultureInfo.InvariantCulture)).Append(',').Append(Amt(fixedPart)).Append(',')
                   .Append(Amt(variable)).Append(',').Append(LeaveDays(l).ToString(CultureInfo.InvariantCulture)).Append("\r\n");
                count++;
                total += pay;
            }
            if (count == 0) r.Problems.Add(new SifProblem { Key = "hr_sif_nobody" });
            if (r.Problems.Count > 0) return r;
            DateTime local = now.LocalDateTime;
            var sb = new StringBuilder(edr.ToString());
            sb.Append("SCR,").Append(employer).Append(',').Append(routing).Append(',')
              .Append(local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(',')
              .Append(local.ToString("HHmm", CultureInfo.InvariantCulture)).Append(',')
              .Append(to.ToString("MMyyyy", CultureInfo.InvariantCulture)).Append(',')
              .Append(count.ToString(CultureInfo.InvariantCulture)).Append(',').Append(Amt(total)).Append(",AED,")
              .Append(Ascii(s.WpsRef)).Append("\r\n");
            r.Content = sb.ToString();
            r.FileName = employer + local.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + ".SIF";
            return r;
        }

        // Days of unpaid leave the line carries, as the EDR's "days on leave".
        static int LeaveDays(PayLine l)
        {
            long day = l.Basic + l.Housing + l.Transport + l.Other;
            if (l.Unpaid <= 0 || day <= 0) return 0;
            return (int)Math.Round(l.Unpaid * 30m / day);
        }

        static string Ascii(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "") if (c >= ' ' && c < 127 && c != ',') sb.Append(c);
            return sb.Length > 35 ? sb.ToString(0, 35) : sb.ToString();
        }
    }
}
