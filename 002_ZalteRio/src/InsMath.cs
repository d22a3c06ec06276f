using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The schedule maths of instalment plans, in minor units. What the sale leaves after the
    /// down payment and the deposits used, plus the fee, is split into the number of instalments
    /// asked: each instalment is the even share rounded down to a whole unit of the currency
    /// (10^minorDigits minor units), and the last takes what is over, so the parts add up to the
    /// whole; when the shares are less than a unit, they are kept to the minor unit instead. The
    /// first instalment is due on the first day asked, the others every month (same day of the
    /// month, the month's last day when it is shorter) or every week after it.
    /// </summary>
    public static class InsMath
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The mark-up on what is financed: the fixed fee plus the percent (hundredths
        /// of a percent; below zero counts as none).</summary>
        public static long Fee(long financed, long pctH, long fixedFee)
        {
            long pct = pctH > 0 && financed > 0 ? (long)Math.Round((decimal)financed * pctH / 10000m, 0, MidpointRounding.AwayFromZero) : 0;
            return Math.Max(0L, fixedFee) + pct;
        }

        /// <summary>A typed percent in hundredths: "" is 0, "2.5" or "2,5%" is 250; -1 when it is
        /// not a number from 0 to 100.</summary>
        public static long ParsePct(string text)
        {
            string t = (text ?? "").Trim().TrimEnd('%').Trim().Replace(',', '.');
            if (t.Length == 0) return 0;
            decimal v;
            if (!Fmt.TryNumber(t, out v) || v < 0m || v > 100m) return -1;
            return Money.ToPctHundredths(v);
        }

        /// <summary>The first due day offered: a month (or a week) from today.</summary>
        public static DateTime DefaultFirst(DateTime today, string every)
        {
            return every == "week" ? today.Date.AddDays(7) : today.Date.AddMonths(1);
        }

        /// <summary>The due day of instalment <paramref name="index"/> (from 0).</summary>
        public static DateTime Due(DateTime first, string every, int index)
        {
            return every == "week" ? first.AddDays(7 * index) : first.AddMonths(index);
        }

        /// <summary>"" when the request may go ahead; otherwise why not, as a text key.</summary>
        public static string Check(InsAsk a, long total, DateTime today, bool markupAllowed, int max)
        {
            if (a == null) return "ins_err_amount";
            if (a.Down < 0) return "ins_err_down";
            foreach (KeyValuePair<string, long> d in a.Deposits) if (d.Value <= 0) return "ins_err_amount";
            if (a.Down + a.DepositTotal > total) return "ins_err_too_much";
            if (a.Count < 0 || a.Count > Math.Max(1, max)) return "ins_err_count";
            if (a.Count == 0) return "";
            if (total - a.Down - a.DepositTotal <= 0) return "ins_err_nothing_left";
            if (a.Every != "month" && a.Every != "week") return "ins_err_every";
            DateTime first = Fmt.ParseDate(a.First);
            if (first == DateTime.MinValue || first.Date < today.Date) return "ins_err_first";
            if (a.FeePct < 0) return "ins_err_pct";
            if (a.FeeFixed < 0) return "ins_err_fee";
            if (!markupAllowed && (a.FeeFixed > 0 || a.FeePct > 0)) return "ins_err_markup_off";
            return "";
        }

        /// <summary>The parts of <paramref name="amount"/> in <paramref name="n"/> instalments.</summary>
        public static long[] Split(long amount, int n, int minorDigits)
        {
            if (n < 1) n = 1;
            long[] parts = new long[n];
            long unit = 1;
            for (int i = 0; i < Math.Max(0, Math.Min(6, minorDigits)); i++) unit *= 10;
            long each = amount / n / unit * unit;
            if (each <= 0) each = amount / n;
            for (int i = 0; i < n - 1; i++) parts[i] = each;
            parts[n - 1] = amount - each * (n - 1);
            return parts;
        }

        /// <summary>The plan a sale opens (rev 0): the sale's figures, the fee, and the schedule.
        /// Nothing is written.</summary>
        public static InsPlan Make(InsAsk a, long total, string customer, string name, string phone, string receipt,
                                   int receiptNo, DateTimeOffset now, string by, string note, int minorDigits)
        {
            InsPlan p = new InsPlan
            {
                Id = Fmt.IsBlank(a.PlanId) ? Ids.New() : a.PlanId,
                Made = Stamps.Iso(now), At = Stamps.Iso(now), By = by ?? "",
                Customer = customer ?? "", Name = name ?? "", Phone = phone ?? "",
                Receipt = receipt ?? "", ReceiptNo = receiptNo,
                Total = total, Down = Math.Max(0L, a.Down), DownTender = a.DownTender ?? "", Deposits = a.DepositTotal,
                Count = a.Count, Every = a.Every == "week" ? "week" : "month",
                Note = InsPlan.Cut(note, 200)
            };
            DateTime first = Fmt.ParseDate(a.First);
            if (first == DateTime.MinValue) first = DefaultFirst(now.Date, p.Every);
            p.First = first.ToString("yyyy-MM-dd", Inv);
            p.Fee = Fee(p.Principal, a.FeePct, a.FeeFixed);
            int n = Math.Max(1, a.Count);
            long[] parts = Split(p.Principal + p.Fee, n, minorDigits);
            for (int i = 0; i < n; i++) p.Items.Add(new InsItem { No = i + 1, DueDate = Due(first, p.Every, i), Amount = parts[i] });
            return p;
        }

        /// <summary>The plan cancelled: the same plan, one revision on, marked void.</summary>
        public static InsPlan Cancel(InsPlan p, DateTimeOffset now, string by, string why)
        {
            InsPlan c = p.Copy();
            c.Rev = p.Rev + 1;
            c.At = Stamps.Iso(now);
            c.By = by ?? "";
            c.IsVoid = true;
            c.VoidWhy = InsPlan.Cut(why, 200);
            return c;
        }

        /// <summary>
        /// The plan with what is left of it spread anew: the instalments keep what was paid of
        /// them (on their own days), and what is left is split into <paramref name="n"/> new
        /// instalments from <paramref name="first"/>, numbered on. The plan's total stays the
        /// same. Null, with the reason as a text key, when it cannot be done.
        /// </summary>
        public static InsPlan Reschedule(InsPlan p, InsPlanState st, int n, string every, string first, DateTime today,
                                         int max, int minorDigits, out string why)
        {
            why = "";
            if (p == null || p.IsVoid) { why = "ins_err_void"; return null; }
            if (st == null || st.Left <= 0) { why = "ins_err_nothing_left"; return null; }
            if (n < 1 || n > Math.Max(1, max)) { why = "ins_err_count"; return null; }
            if (every != "month" && every != "week") { why = "ins_err_every"; return null; }
            DateTime start = Fmt.ParseDate(first);
            if (start == DateTime.MinValue || start.Date < today.Date) { why = "ins_err_first"; return null; }
            InsPlan np = p.Copy();
            np.Rev = p.Rev + 1;
            np.At = Stamps.Iso(new DateTimeOffset(DateTime.SpecifyKind(today, DateTimeKind.Local)));
            np.Items.Clear();
            int no = 0;
            foreach (InsItemState s in st.Items)
                if (s.Paid > 0) np.Items.Add(new InsItem { No = ++no, DueDate = s.Item.DueDate, Amount = s.Paid });
            long[] parts = Split(st.Left, n, minorDigits);
            for (int i = 0; i < n; i++) np.Items.Add(new InsItem { No = ++no, DueDate = Due(start.Date, every, i), Amount = parts[i] });
            np.Count = np.Items.Count;
            np.Every = every;
            np.First = start.ToString("yyyy-MM-dd", Inv);
            return np;
        }
    }
}
