using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The tax report of a period, built one receipt at a time (<see cref="Add"/>) and closed by
    /// <see cref="Finish"/>: the totals, the totals by VAT rate (hundredths of a percent), by day
    /// (every day of the period, "yyyy-MM-dd", with or without receipts) and, when asked, by
    /// category; how many voids and returns took back sales of an earlier period; and, when
    /// e-receipts are on, how far the period's receipts got with the tax authority.
    /// </summary>
    public class TaxReport
    {
        public readonly DateTime From, To;
        public readonly bool WithCategories;
        public readonly TaxTotals Total = new TaxTotals();
        public readonly SortedDictionary<long, TaxTotals> Rates = new SortedDictionary<long, TaxTotals>();
        public readonly SortedDictionary<string, TaxTotals> Days = new SortedDictionary<string, TaxTotals>(StringComparer.Ordinal);
        public readonly Dictionary<string, TaxTotals> Categories = new Dictionary<string, TaxTotals>(StringComparer.Ordinal);

        public bool EtaOn;
        public int EtaAccepted, EtaPending, EtaRejected, EtaNotSent;

        /// <summary>Voids and returns in the period whose sale is not in it, and their VAT.</summary>
        public int BackOfEarlier;
        public long BackOfEarlierVat;

        private readonly HashSet<int> _sold = new HashSet<int>();
        private readonly List<TaxEntry> _back = new List<TaxEntry>();
        private bool _finished;

        public TaxReport(DateTime from, DateTime to, bool withCategories)
        {
            if (to < from) { DateTime t = from; from = to; to = t; }
            From = from.Date;
            To = to.Date;
            WithCategories = withCategories;
        }

        public static string DayKey(DateTime d) { return d.ToString("yyyy-MM-dd", Fmt.Inv); }

        public void Add(TaxEntry e)
        {
            if (e == null) return;
            Total.Add(e);
            Day(e.Day).Add(e);
            Rate(e.RateH).Add(e);
            if (WithCategories)
                foreach (KeyValuePair<string, long[]> kv in e.Categories)
                {
                    TaxTotals c;
                    if (!Categories.TryGetValue(kv.Key, out c)) Categories[kv.Key] = c = new TaxTotals();
                    c.Records++;
                    c.Add(e.Back, kv.Value[0], kv.Value[1], kv.Value[2]);
                }
            if (e.Back) _back.Add(e);
            else _sold.Add(e.ReceiptNo);
            if (e.Eta != null)
            {
                if (e.Eta == "accepted") EtaAccepted++;
                else if (e.Eta == "rejected") EtaRejected++;
                else if (e.Eta == "queued") EtaPending++;
                else EtaNotSent++;
            }
        }

        /// <summary>An advance-payment VAT document (no receipt): signed base and VAT at a rate
        /// on a day; <paramref name="back"/> for a use or refund that takes VAT back.</summary>
        public void AddAdvance(DateTime day, long rateH, long baseAmount, long vat, bool back)
        {
            if (day.Date < From || day.Date > To) return;
            long sign = back ? -1 : 1;
            Total.Add(back, sign * baseAmount, sign * vat, 0);
            Day(day).Add(back, sign * baseAmount, sign * vat, 0);
            Rate(rateH).Add(back, sign * baseAmount, sign * vat, 0);
        }

        /// <summary>Fills in the days without receipts and counts what was taken back from earlier
        /// periods. Safe to call more than once.</summary>
        public void Finish()
        {
            for (DateTime d = From; d <= To; d = d.AddDays(1)) Day(d);
            if (_finished) return;
            _finished = true;
            foreach (TaxEntry e in _back)
                if (!_sold.Contains(e.Original))
                {
                    BackOfEarlier++;
                    BackOfEarlierVat += Math.Abs(e.Vat);
                }
        }

        private TaxTotals Day(DateTime d)
        {
            string k = DayKey(d);
            TaxTotals t;
            if (!Days.TryGetValue(k, out t)) Days[k] = t = new TaxTotals();
            return t;
        }

        private TaxTotals Rate(long h)
        {
            TaxTotals t;
            if (!Rates.TryGetValue(h, out t)) Rates[h] = t = new TaxTotals();
            return t;
        }
    }
}
