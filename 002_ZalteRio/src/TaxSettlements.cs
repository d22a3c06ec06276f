using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The rules of the tax book: what a filed period must be (no gap in its dates, not in the
    /// future, no negative amount, no overlap with another filing that stands), what the screen
    /// proposes to file next, and where the filing stands for a report (<see cref="TaxStatus"/>).
    /// Errors are text keys.
    /// </summary>
    public static class TaxSettlements
    {
        public const int MaxText = 200;

        /// <summary>Tidies a settlement before it is checked and stored: dates without time, a
        /// missing paid date set to today, reference and note on one line and cut to size.</summary>
        public static void Normalize(TaxSettlement s, DateTime today)
        {
            if (s == null) return;
            s.From = s.From.Date;
            s.To = s.To.Date;
            s.PaidOn = s.PaidOn == DateTime.MinValue ? today.Date : s.PaidOn.Date;
            s.Reference = Cut(TaxSettlement.Clean(s.Reference), MaxText);
            s.Note = Cut(TaxSettlement.Clean(s.Note), MaxText);
        }

        private static string Cut(string s, int max) { return s.Length > max ? s.Substring(0, max) : s; }

        /// <summary>"" when the settlement may be stored; otherwise the reason as a text key, and
        /// for an overlap the filing it clashes with. The settlement with id
        /// <paramref name="exceptId"/> (the one being edited) is left out of the overlap check.</summary>
        public static string Validate(List<TaxSettlement> all, TaxSettlement s, DateTime today, string exceptId, out TaxSettlement clash)
        {
            clash = null;
            if (s == null) return "tax_not_found";
            if (s.To.Date < s.From.Date) return "tax_bad_period";
            if (s.From.Date > today.Date) return "tax_future";
            if (s.Amount < 0) return "tax_bad_amount";
            if (all != null)
                foreach (TaxSettlement o in all)
                {
                    if (o == null || o.Cancelled) continue;
                    if (!string.IsNullOrEmpty(exceptId) && o.Id == exceptId) continue;
                    if (o.Overlaps(s.From, s.To)) { clash = o; return "tax_overlap"; }
                }
            return "";
        }

        /// <summary>What the settle button offers: the period on screen with its net VAT when no
        /// filing touches it; otherwise the days not settled yet with theirs. The paid date is
        /// today and the amount is never below zero.</summary>
        public static TaxSettlement Proposal(TaxReport r, TaxStatus st, DateTime today)
        {
            TaxSettlement p = new TaxSettlement { PaidOn = today.Date };
            if (st != null && st.InRange.Count > 0 && st.HasUnsettled && st.Unsettled != null)
            {
                p.From = st.UnsettledFrom;
                p.To = st.UnsettledTo;
                p.Amount = Math.Max(0L, st.Unsettled.Total.NetVat);
                return p;
            }
            p.From = r.From;
            p.To = r.To > today.Date && r.From <= today.Date ? today.Date : r.To;
            p.Amount = Math.Max(0L, r.Total.NetVat);
            return p;
        }

        /// <summary>The filing state for a report: the filings that overlap it (oldest first),
        /// the settled days in it whose figures differ from those taken at filing, the last
        /// settled day and the range not settled yet.</summary>
        public static TaxStatus Status(List<TaxSettlement> all, TaxReport r, DateTime today)
        {
            TaxStatus st = new TaxStatus { Today = today.Date };
            if (all != null)
                foreach (TaxSettlement s in all)
                {
                    if (s == null || s.Cancelled) continue;
                    st.AnySettled = true;
                    if (s.To > st.SettledTo) st.SettledTo = s.To.Date;
                    if (s.Overlaps(r.From, r.To)) st.InRange.Add(s);
                }
            st.InRange.Sort((a, b) => a.From.CompareTo(b.From));
            foreach (TaxSettlement s in st.InRange)
            {
                if (!s.HasDays) continue;
                DateTime from = s.From > r.From ? s.From : r.From;
                DateTime to = s.To < r.To ? s.To : r.To;
                for (DateTime d = from; d <= to; d = d.AddDays(1))
                {
                    string key = TaxReport.DayKey(d);
                    long[] was;
                    if (!s.DayFigures.TryGetValue(key, out was)) was = new long[4];
                    TaxTotals now;
                    long[] nowF = r.Days.TryGetValue(key, out now) ? TaxSettlement.Figures(now) : new long[4];
                    bool same = true;
                    for (int i = 0; i < 4; i++) if (was[i] != nowF[i]) { same = false; break; }
                    if (!same)
                        st.Changes.Add(new TaxDayChange
                        {
                            Day = key, SettlementId = s.Id, WasVat = was[0], NowVat = nowF[0]
                        });
                }
            }
            if (st.AnySettled)
            {
                st.UnsettledFrom = st.SettledTo.AddDays(1);
                st.UnsettledTo = today.Date;
            }
            else
            {
                st.UnsettledFrom = r.From;
                st.UnsettledTo = r.To < today.Date ? r.To : today.Date;
            }
            if (st.UnsettledFrom > st.UnsettledTo) st.UnsettledFrom = st.UnsettledTo = DateTime.MinValue;
            return st;
        }

        /// <summary>The days not settled yet; false when every day up to today is.</summary>
        public static bool UnsettledRange(TaxStatus s, out DateTime from, out DateTime to)
        {
            from = to = DateTime.MinValue;
            if (s == null || !s.HasUnsettled) return false;
            from = s.UnsettledFrom;
            to = s.UnsettledTo;
            return true;
        }

        public static void SetUnsettled(TaxStatus s, TaxReport unsettled)
        {
            if (s != null) s.Unsettled = unsettled;
        }
    }
}
