using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The maths of a table bill: copies of its lines, what a later round added for the kitchen,
    /// splitting by items, merging, moving, and paying in parts so the parts add up to the bill exactly.</summary>
    public static class BillSplit
    {
        /// <summary>Copies of the lines, so later changes to the bill leave the copy as it was.</summary>
        public static List<SaleLine> Snapshot(IEnumerable<SaleLine> lines)
        {
            List<SaleLine> list = new List<SaleLine>();
            if (lines == null) return list;
            foreach (SaleLine l in lines) if (l != null) list.Add(Copy(l, l.Qty, l.Discount));
            return list;
        }

        static SaleLine Copy(SaleLine l, decimal qty, decimal discount)
        {
            SaleLine c = new SaleLine();
            c.ProductId = l.ProductId;
            c.Name = l.Name;
            c.Category = l.Category;
            c.Price = l.Price;
            c.Cost = l.Cost;
            c.Cook = l.Cook;
            c.Qty = qty;
            c.Label = l.Label;
            c.Discount = discount;
            c.PromoOff = qty == l.Qty ? l.PromoOff : (l.Qty != 0 ? Money.Round(l.PromoOff * qty / l.Qty) : 0m);
            c.Modifiers = l.Modifiers;
            c.Unit = l.Unit;
            c.Promo = l.Promo;
            c.Lot = l.Lot;
            return c;
        }

        /// <summary>The same dish as the kitchen sees it: product, options and unit.</summary>
        static string DishKey(SaleLine l)
        {
            return (l.ProductId ?? "") + "\t" + (l.Modifiers ?? "") + "\t" + (l.Unit ?? "") + "\t" + (l.Name ?? "");
        }

        /// <summary>What <paramref name="now"/> has beyond <paramref name="before"/>: new lines, and the extra
        /// quantity of a dish that was already there. Lines that went down or away are not a round.</summary>
        public static List<SaleLine> Added(IList<SaleLine> before, IList<SaleLine> now)
        {
            Dictionary<string, decimal> had = new Dictionary<string, decimal>();
            if (before != null)
            {
                foreach (SaleLine l in before)
                {
                    if (l == null) continue;
                    string k = DishKey(l);
                    decimal q;
                    had.TryGetValue(k, out q);
                    had[k] = q + l.Qty;
                }
            }
            List<SaleLine> added = new List<SaleLine>();
            if (now == null) return added;
            foreach (SaleLine l in now)
            {
                if (l == null) continue;
                string k = DishKey(l);
                decimal left;
                had.TryGetValue(k, out left);
                decimal covered = Math.Max(0m, Math.Min(left, l.Qty));
                had[k] = left - covered;
                decimal extra = l.Qty - covered;
                if (extra > 0) added.Add(Copy(l, extra, l.Qty != 0 ? Money.Round(l.Discount * extra / l.Qty) : 0m));
            }
            return added;
        }

        /// <summary>The kitchen ticket for a round added to a held bill: only what was added since
        /// <paramref name="sent"/>, on the bill's kitchen ticket number. Null when nothing was added.</summary>
        public static Sale KitchenRound(HeldOrder h, IList<SaleLine> sent, string cashier)
        {
            List<SaleLine> added = Added(sent ?? new List<SaleLine>(), h.Lines);
            if (added.Count == 0) return null;
            Sale s = new Sale();
            s.ReceiptNo = h.KitchenNo;
            s.Table = h.Table;
            s.Cashier = cashier ?? "";
            s.Time = Host.Clock.Now;
            s.Guests = h.Guests;
            s.Lines.AddRange(added);
            return s;
        }

        static Dictionary<int, decimal> Asked(IList<SplitAsk> asks)
        {
            Dictionary<int, decimal> byLine = new Dictionary<int, decimal>();
            if (asks == null) return byLine;
            foreach (SplitAsk a in asks)
            {
                decimal q;
                byLine.TryGetValue(a.Line, out q);
                byLine[a.Line] = q + a.Qty;
            }
            return byLine;
        }

        /// <summary>Why the split can't be done: "" when it can, "split_no_lines" when nothing leaves,
        /// "split_bad_qty" when a quantity is zero, negative, above the line's, or on a line that is not
        /// there (<paramref name="bad"/> is the index of that ask), "split_everything" when every line
        /// would leave and nothing would stay.</summary>
        public static string Validate(Sale s, IList<SplitAsk> asks, out int bad)
        {
            bad = -1;
            if (asks == null || asks.Count == 0) return "split_no_lines";
            Dictionary<int, decimal> sum = new Dictionary<int, decimal>();
            for (int i = 0; i < asks.Count; i++)
            {
                SplitAsk a = asks[i];
                if (a == null || a.Line < 0 || a.Line >= s.Lines.Count || a.Qty <= 0) { bad = i; return "split_bad_qty"; }
                decimal q;
                sum.TryGetValue(a.Line, out q);
                q += a.Qty;
                sum[a.Line] = q;
                if (q > s.Lines[a.Line].Qty) { bad = i; return "split_bad_qty"; }
            }
            bool all = true;
            for (int i = 0; i < s.Lines.Count; i++)
            {
                decimal q;
                sum.TryGetValue(i, out q);
                if (q < s.Lines[i].Qty) { all = false; break; }
            }
            if (all) return "split_everything";
            return "";
        }

        static Sale Header(Sale s)
        {
            Sale c = new Sale();
            c.Table = s.Table;
            c.Cashier = s.Cashier;
            c.Time = s.Time;
            c.CustomerId = s.CustomerId;
            c.CustomerName = s.CustomerName;
            c.VatPercent = s.VatPercent;
            c.VatAdded = s.VatAdded;
            c.ServicePercent = s.ServicePercent;
            c.PriceLevel = s.PriceLevel;
            c.Guests = s.Guests;
            c.KitchenNote = s.KitchenNote;
            c.SplitFrom = s.SplitFrom;
            return c;
        }

        static decimal LinesTotal(IEnumerable<SaleLine> lines)
        {
            decimal t = 0;
            foreach (SaleLine l in lines) t += l.Price * l.Qty - l.Discount;
            return t;
        }

        /// <summary>Split by items: the asked quantities go to Part, the rest stays. A line split across
        /// both takes its discount along in proportion; the bill's own discount is shared by what each
        /// side's lines come to, the rest taking any rounding so the two add up to the original.</summary>
        public static SplitResult ByItems(Sale s, IList<SplitAsk> asks, string from)
        {
            int bad;
            string why = Validate(s, asks, out bad);
            if (why.Length > 0)
                throw new ArgumentException(why == "split_everything" ? L.T("tb_everything_chosen") : L.T("tb_nothing_chosen"));
            Dictionary<int, decimal> asked = Asked(asks);
            SplitResult r = new SplitResult();
            r.Part = Header(s);
            r.Rest = Header(s);
            r.Part.SplitFrom = from ?? "";
            r.Part.Guests = 0;
            r.Part.KitchenNote = "";
            for (int i = 0; i < s.Lines.Count; i++)
            {
                SaleLine l = s.Lines[i];
                decimal q;
                asked.TryGetValue(i, out q);
                if (q <= 0) { r.Rest.Lines.Add(Copy(l, l.Qty, l.Discount)); continue; }
                if (q >= l.Qty) { r.Part.Lines.Add(Copy(l, l.Qty, l.Discount)); continue; }
                decimal partDisc = l.Qty != 0 ? Money.Round(l.Discount * q / l.Qty) : 0m;
                r.Part.Lines.Add(Copy(l, q, partDisc));
                r.Rest.Lines.Add(Copy(l, l.Qty - q, l.Discount - partDisc));
            }
            decimal partLines = LinesTotal(r.Part.Lines);
            decimal allLines = partLines + LinesTotal(r.Rest.Lines);
            decimal share = allLines != 0 ? Money.Round(s.Discount * partLines / allLines) : 0m;
            r.Part.Discount = share;
            r.Rest.Discount = s.Discount - share;
            return r;
        }

        /// <summary>Bill <paramref name="from"/> joined onto <paramref name="into"/>: into's table and header,
        /// both bills' lines and discounts; into's customer, else from's.</summary>
        public static Sale Merge(Sale into, Sale from)
        {
            Sale m = Header(into);
            m.Lines.AddRange(Snapshot(into.Lines));
            m.Lines.AddRange(Snapshot(from.Lines));
            m.Discount = into.Discount + from.Discount;
            if (Fmt.IsBlank(m.CustomerId) && !Fmt.IsBlank(from.CustomerId))
            {
                m.CustomerId = from.CustomerId;
                m.CustomerName = from.CustomerName;
            }
            m.Guests = into.Guests + from.Guests;
            return m;
        }

        /// <summary>Moves the bill to another table.</summary>
        public static void Transfer(Sale s, string table)
        {
            string t = Tsv.Clean(table ?? "").Trim();
            if (t.Length == 0) throw new ArgumentException(L.T("pick_table"));
            s.Table = t;
        }

        /// <summary>The bill in <paramref name="of"/> equal parts, rounded to the money's cents; the last part
        /// takes the rounding (100 in 3 gives 33.33, 33.33, 33.34).</summary>
        public static List<decimal> EqualParts(decimal total, int of)
        {
            List<decimal> parts = new List<decimal>();
            if (of <= 0) return parts;
            decimal each = Money.Round(total / of);
            decimal given = 0;
            for (int i = 1; i < of; i++) { parts.Add(each); given += each; }
            parts.Add(total - given);
            return parts;
        }

        /// <summary>What is still owed on the bill after the parts paid; never below zero.</summary>
        public static decimal Due(decimal total, IEnumerable<decimal> paid)
        {
            decimal sum = 0;
            if (paid != null) foreach (decimal p in paid) sum += p;
            return Math.Max(0m, total - sum);
        }

        /// <summary>The next part to pay: its number (parts paid + 1) and amount from the plan, never more
        /// than is still owed. False when every part of the plan is paid or nothing is owed.</summary>
        public static bool NextPart(decimal total, IList<decimal> plan, IList<decimal> paid, out int partNo, out decimal due)
        {
            int done = paid == null ? 0 : paid.Count;
            partNo = done + 1;
            due = 0;
            decimal left = Due(total, paid);
            if (plan == null || partNo > plan.Count || left <= 0) return false;
            due = Math.Min(plan[partNo - 1], left);
            if (due <= 0) return false;
            return true;
        }

        /// <summary>Why typed part amounts can't be the plan: "" when they can; "parts_count" for fewer than
        /// 2 or more than 50 parts, "parts_zero" for a part at zero or below, "parts_sum" when they don't
        /// add up to the bill.</summary>
        public static string ValidateAmounts(decimal total, IList<decimal> amounts)
        {
            if (amounts == null || amounts.Count < 2 || amounts.Count > 50) return "parts_count";
            decimal sum = 0;
            foreach (decimal a in amounts)
            {
                if (a <= 0) return "parts_zero";
                sum += a;
            }
            if (Money.Round(sum) != Money.Round(total)) return "parts_sum";
            return "";
        }

        /// <summary>The log line of a table operation: what, from where to where, how much, by whom, when.</summary>
        public static string Audit(string action, string from, string to, decimal amount, string who, DateTime when)
        {
            return (action ?? "") + " " + Flat(from) + " -> " + Flat(to) + " "
                 + amount.ToString("0.00", CultureInfo.InvariantCulture)
                 + " by " + Flat(who) + " at " + when.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        static string Flat(string s)
        {
            return (s ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
        }
    }
}
