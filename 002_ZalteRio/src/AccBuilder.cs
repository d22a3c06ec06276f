/*
 * Turns a date range of receipts and money events into a journal whose every voucher balances.
 * Build filters receipts to the range and picks or creates a voucher for each: its own, or one
 * shared per kind and day. It then hands each receipt to Book, which debits what it was paid with
 * and credits VAT, service and the sales buckets in minor units. Events then become two-line
 * vouchers numbered per kind and day. StableByDay orders everything by day while keeping receipt
 * vouchers ahead of event vouchers made the same day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>Builds the double-entry journal of a range: every sale, return and void booked from what it was paid
    /// with (cash, card, customer account, points, deposit) to what it was (sales by category, rate or on one
    /// account, service, VAT; gross with the discounts beside them when asked; cost of goods when asked) - one
    /// voucher per receipt or one per day and kind - then one voucher per money event. Every voucher balances
    /// to the minor unit: the sales side is worked out from the receipt's total.</summary>
    public static class AccBuilder
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static AccJournal Build(DateTime from, DateTime to, IEnumerable<Sale> receipts, IEnumerable<AccEvent> events, AccOptions o)
        {
            // A null options object builds with AccOptions defaults. Reversed bounds are swapped,
            // and both are cut to dates so the range takes in whole days at each end.
            o = o ?? new AccOptions();
            if (to < from) { DateTime t = from; from = to; to = t; }
            AccJournal j = new AccJournal { From = from.Date, To = to.Date };
            Dictionary<string, AccVoucher> days = new Dictionary<string, AccVoucher>(StringComparer.Ordinal);
            if (receipts != null)
                foreach (Sale s in receipts)
                {
                    // The range is inclusive at both ends, and a receipt is tested by the date
                    // part of its time.
                    if (s == null || s.Time.Date < j.From || s.Time.Date > j.To) continue;
                    // Only the three known kinds are booked; any other kind maps to empty and is
                    // skipped without being counted.
                    string kind = s.Kind == "RETURN" ? "return" : s.Kind == "VOID" ? "void" : s.Kind == "SALE" ? "sale" : "";
                    if (kind.Length == 0) continue;
                    if (kind == "sale") j.Receipts++;
                    else if (kind == "return") j.Returns++;
                    else j.VoidedOut++;
                    AccVoucher v;
                    if (o.PerReceipt)
                    {
                        // Per-receipt vouchers are numbered by kind prefix plus the receipt's
                        // display number, so a return shown as 57 becomes R-57. They carry the
                        // customer as party only when parties are on.
                        v = new AccVoucher { Day = s.Time.Date, Kind = kind, Number = Prefix(kind) + s.DisplayNo,
                                             Party = o.Parties ? (s.CustomerName ?? "") : "" };
                        j.Vouchers.Add(v);
                    }
                    else
                    {
                        // Daily mode keys by kind and date, so a day's sales, returns and voids
                        // land on three separate vouchers that collect signed amounts; these
                        // vouchers carry no party of their own.
                        string key = kind + "|" + s.Time.Date.ToString("yyyyMMdd", Inv);
                        if (!days.TryGetValue(key, out v))
                        {
                            v = new AccVoucher { Day = s.Time.Date, Kind = kind, Number = Prefix(kind) + s.Time.Date.ToString("yyyyMMdd", Inv) };
                            days[key] = v;
                            j.Vouchers.Add(v);
                        }
                    }
                    Book(v, s, o);
                }

            List<AccEvent> evs = new List<AccEvent>();
            // Null events and events outside the range are dropped before sorting, so they never
            // take a sequence number.
            if (events != null) foreach (AccEvent e in events) if (e != null && e.Day.Date >= j.From && e.Day.Date <= j.To) evs.Add(e);
            evs.Sort((a, b) => a.Day.CompareTo(b.Day));
            Dictionary<string, int> seq = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (AccEvent e in evs)
            {
                // An event with no amount or a blank account on either side makes no voucher and
                // does not advance the day's sequence.
                if (e.Amount == 0 || Fmt.IsBlank(e.Debit) || Fmt.IsBlank(e.Credit)) continue;
                string k = e.Kind + "|" + e.Day.ToString("yyyyMMdd", Inv);
                int n;
                // TryGetValue leaves n at 0 for a new kind and day, so the first kept event is 1.
                // The count goes up even when a Ref supplies the number.
                seq.TryGetValue(k, out n);
                seq[k] = ++n;
                // A given Ref is used as the number, trimmed. Otherwise the number is the short
                // kind code, the day and the sequence, so the second "cash in" event of a day gets
                // CASHIN-yyyyMMdd-2.
                string number = !Fmt.IsBlank(e.Ref) ? e.Ref.Trim()
                    : KindCode(e.Kind) + "-" + e.Day.ToString("yyyyMMdd", Inv) + "-" + n.ToString(Inv);
                string party = o.Parties ? (e.Party ?? "") : "";
                AccVoucher v = new AccVoucher { Day = e.Day.Date, Kind = e.Kind, Number = number, Party = party, Memo = e.Memo ?? "" };
                v.Post(e.Debit, e.Amount, true, party);
                v.Post(e.Credit, e.Amount, false, party);
                j.Vouchers.Add(v);
            }
            StableByDay(j.Vouchers);
            return j;
        }

        /// <summary>Keeps the vouchers of a day in the order they were made (List.Sort is not stable).</summary>
        static void StableByDay(List<AccVoucher> list)
        {
            // Each voucher is paired with its position so ties on Day fall back to insertion
            // order, which a plain comparison sort would not keep.
            List<KeyValuePair<AccVoucher, int>> ranked = new List<KeyValuePair<AccVoucher, int>>();
            for (int i = 0; i < list.Count; i++) ranked.Add(new KeyValuePair<AccVoucher, int>(list[i], i));
            ranked.Sort((a, b) => { int c = a.Key.Day.CompareTo(b.Key.Day); return c != 0 ? c : a.Value.CompareTo(b.Value); });
            list.Clear();
            foreach (KeyValuePair<AccVoucher, int> kv in ranked) list.Add(kv.Key);
        }

        static string Prefix(string kind)
        {
            return kind == "return" ? "R-" : kind == "void" ? "V-" : "S-";
        }

        static string KindCode(string kind)
        {
            // Spaces are removed and the code is cut to six characters, with J standing for a
            // blank kind.
            string k = (kind ?? "").Trim().ToUpperInvariant().Replace(" ", "");
            return k.Length == 0 ? "J" : (k.Length > 6 ? k.Substring(0, 6) : k);
        }

        static string Rate(decimal pct)
        {
            // Renders the rate as invariant digits in hundredths of a percent, so the same rate
            // always yields the same bucket key here and in AccMap.
            return Money.ToPctHundredths(pct).ToString(Inv);
        }

        /// <summary>Books one sale record on the voucher (its amounts carry their sign: a return or void takes away).</summary>
        static void Book(AccVoucher v, Sale s, AccOptions o)
        {
            // All amounts become minor units first, so every split below is exact integer
            // arithmetic. Returns and voids arrive negative and flow through unchanged.
            long total = Money.ToMinor(s.Total);
            long vat = Money.ToMinor(s.Vat);
            long service = Money.ToMinor(s.ServiceExVat);
            long points = Money.ToMinor(s.PointsPaid);
            string party = o.Parties ? (s.CustomerName ?? "") : "";

            // What it was paid with.
            long due = total - points;
            v.Post("points", points, true, party);
            switch (s.Tender)
            {
                case "CARD": v.Post("card", due, true, ""); break;
                case "SPLIT":
                    long cash = Money.ToMinor(s.PaidCash);
                    // Cash above the amount due is capped at that amount, compared by size so
                    // negative returns work too. For example, due 10000 with 12000 cash posts
                    // 10000 to cash and 0 to card.
                    if (Math.Abs(cash) > Math.Abs(due)) cash = due;
                    v.Post("cash", cash, true, "");
                    v.Post("card", due - cash, true, "");
                    break;
                case "CREDIT": v.Post("receivable", due, true, party); break;
                case "DEP": v.Post("deposits", due, true, party); break;
                default: v.Post("cash", due, true, ""); break;
            }

            // What it was: VAT, service, and the goods on the sales buckets.
            if (vat != 0) v.Post("vat:" + Rate(s.VatPercent), vat, false, "");
            v.Post("service", service, false, "");
            // Goods is whatever the total leaves after VAT and service, so the credits match the
            // debits whatever the lines add up to.
            long goods = total - vat - service;

            long discount = 0;
            if (o.Discounts)
            {
                decimal d = s.TotalDiscount;
                // When prices include VAT, the discount is brought back to its ex-VAT amount to
                // sit on the same basis as goods: 11.50 at 15% becomes 11.50 × 100 / 115 = 10.00.
                if (!s.VatAdded && s.VatPercent > 0m) d = d * 100m / (100m + s.VatPercent);
                discount = Money.ToMinor(d);
                v.Post("discounts", discount, true, "");
            }
            // With discounts on, sales are credited gross and the discount is debited beside them.
            // Sales minus discount equals goods exactly, so the voucher still balances.
            long revenue = goods + discount;

            List<string> keys = new List<string>();
            List<decimal> weights = new List<decimal>();
            decimal[] nets = s.LineNets();
            for (int i = 0; i < s.Lines.Count; i++)
            {
                SaleLine l = s.Lines[i];
                string key = SalesBucket(s, l, o);
                // Weights are gross line values when discounts are on, else the line nets (falling
                // back to the line total if the nets array is short). Lines sharing a bucket add
                // their weights together.
                decimal w = o.Discounts ? l.Gross : (i < nets.Length ? nets[i] : l.Total);
                int at = keys.IndexOf(key);
                if (at < 0) { keys.Add(key); weights.Add(w); }
                else weights[at] += w;
            }
            // A sale with no lines still credits its whole revenue, to a single bucket.
            if (keys.Count == 0) { keys.Add(SalesBucket(s, null, o)); weights.Add(1m); }
            decimal sum = 0m;
            foreach (decimal w in weights) sum += w;
            long given = 0;
            for (int i = 0; i < keys.Count; i++)
            {
                // Each bucket but the last gets its rounded share, and the last takes what is
                // left, so the parts add to revenue exactly. For example, 10000 over weights 60
                // and 40 gives 6000, then 4000. With all weights zero, the earlier buckets get 0
                // and the last gets everything.
                long part = i == keys.Count - 1 ? revenue - given : sum == 0m ? 0
                          : (long)Math.Round(revenue * (weights[i] / sum), 0, MidpointRounding.AwayFromZero);
                given += part;
                v.Post(keys[i], part, false, "");
            }

            if (o.Cost)
            {
                long cost = Money.ToMinor(s.CostOfGoods);
                // Cost moves from inventory to cost of goods in one equal pair of lines, so it
                // never unbalances the voucher.
                v.Post("cogs", cost, true, "");
                v.Post("inventory", cost, false, "");
            }
        }

        static string SalesBucket(Sale s, SaleLine l, AccOptions o)
        {
            // Single and rate modes ignore the line. By category, a blank or missing category
            // falls back to the plain sales bucket.
            if (o.SalesBy == "single") return "sales";
            if (o.SalesBy == "rate") return "sales_rate:" + Rate(s.VatPercent);
            string cat = l == null || Fmt.IsBlank(l.Category) ? "" : l.Category.Trim();
            return cat.Length == 0 ? "sales" : AccBucket.Of("sales:", cat);
        }
    }
}
