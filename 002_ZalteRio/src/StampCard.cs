using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>The stamp card ("buy 9, the 10th is free"): the book stamps.tsv (EARN, BACK,
    /// REDEEM, ADJUST lines), what a sale earns, what a void or return takes back, and where
    /// a customer's card stands. Stamps expire after the rules' days (0: never), oldest
    /// first; a stamp taken off uses up the oldest stamps first.</summary>
    public static class StampCard
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        #region The book

        /// <summary>One line of stamps.tsv: time, kind, customer id and name, count, receipt,
        /// ref, note, by, and the stamp (till, seq, at).</summary>
        public static string Line(StampEntry e)
        {
            Stamp st = e.Stamp ?? new Stamp();
            return e.Time.ToString("yyyy-MM-dd HH:mm:ss", Inv) + "\t" + Loyalty.Clean(e.Kind) + "\t" + Loyalty.Clean(e.CustomerId) + "\t"
                + Loyalty.Clean(e.CustomerName) + "\t" + e.Count.ToString(Inv) + "\t" + Loyalty.Clean(e.Receipt) + "\t" + Loyalty.Clean(e.Ref) + "\t"
                + Loyalty.Clean(e.Note) + "\t" + Loyalty.Clean(e.By) + Loyalty.StampText(st);
        }

        /// <summary>A line of the book; null for the header, blank or broken lines.</summary>
        public static StampEntry Parse(string line)
        {
            DateTime t;
            string[] f = Loyalty.Fields(line, out t);
            int count;
            if (f == null || !int.TryParse(f[4].Trim(), NumberStyles.Integer, Inv, out count)) return null;
            StampEntry e = new StampEntry();
            e.Time = t;
            e.Kind = f[1].Trim();
            e.CustomerId = f[2].Trim();
            e.CustomerName = f[3];
            e.Count = count;
            if (f.Length > 5) e.Receipt = f[5].Trim();
            if (f.Length > 6) e.Ref = f[6].Trim();
            if (f.Length > 7) e.Note = f[7];
            if (f.Length > 8) e.By = f[8];
            if (f.Length > 11) e.Stamp = Loyalty.StampAt(f, 9);
            return e;
        }

        /// <summary>One customer's lines, oldest first.</summary>
        public static List<StampEntry> For(IEnumerable<StampEntry> all, string customerId)
        {
            List<StampEntry> list = new List<StampEntry>();
            if (all == null || string.IsNullOrEmpty(customerId)) return list;
            foreach (StampEntry e in all)
                if (e != null && e.CustomerId == customerId) list.Add(e);
            return Sorted(list);
        }

        /// <summary>The lines by time (the book's order kept for equal times).</summary>
        public static List<StampEntry> Sorted(IEnumerable<StampEntry> list) { return Loyalty.ByTime(list, e => e.Time); }

        /// <summary>What a line means, in the words given (L.For(locale)).</summary>
        public static string Describe(StampEntry e, Func<string, string> words)
        {
            if (e == null) return "";
            Func<string, string> w = words ?? (k => L.T(k));
            string receipt = !string.IsNullOrEmpty(e.Receipt) ? e.Receipt : e.Ref;
            string text;
            switch (e.Kind)
            {
                case "EARN": text = string.Format(Inv, w("stp_desc_earn"), receipt); break;
                case "BACK": text = string.Format(Inv, w("stp_desc_back"), receipt); break;
                case "REDEEM": text = string.Format(Inv, w("stp_desc_redeem"), e.Ref); break;
                case "ADJUST": text = w("stp_desc_adjust"); break;
                default: text = e.Kind ?? ""; break;
            }
            if (!string.IsNullOrEmpty(e.Note) && e.Note.Trim().Length > 0) text += " — " + e.Note.Trim();
            return text;
        }
        #endregion

        #region Where a card stands

        sealed class Batch { public DateTime Time; public int Left; }

        /// <summary>The stamps held now (expired ones gone), the card size, cards redeemed and
        /// the next stamps to expire.</summary>
        public static StampState State(IEnumerable<StampEntry> history, int needed, int expiryDays, DateTime now)
        {
            StampState st = new StampState();
            st.Needed = Math.Max(0, needed);
            List<Batch> batches = new List<Batch>();
            int redeemed = 0;
            foreach (StampEntry e in Sorted(history))
            {
                if (e.Time > now) continue;
                Expire(batches, expiryDays, e.Time);
                if (e.Kind == "REDEEM") redeemed++;
                if (e.Count > 0) batches.Add(new Batch { Time = e.Time, Left = e.Count });
                else if (e.Count < 0) Take(batches, -e.Count);
            }
            Expire(batches, expiryDays, now);
            int have = 0;
            foreach (Batch b in batches) have += b.Left;
            st.Have = have;
            st.Redeemed = redeemed;
            if (expiryDays > 0)
            {
                foreach (Batch b in batches)
                {
                    if (b.Left <= 0) continue;
                    DateTime at = b.Time.Date.AddDays(expiryDays);
                    if (st.NextExpiryCount == 0 || at < st.NextExpiry) { st.NextExpiry = at; st.NextExpiryCount = b.Left; }
                    else if (at == st.NextExpiry) st.NextExpiryCount += b.Left;
                }
            }
            return st;
        }

        static void Expire(List<Batch> batches, int days, DateTime at)
        {
            if (days <= 0) return;
            foreach (Batch b in batches)
                if (b.Left > 0 && b.Time.Date.AddDays(days) <= at) b.Left = 0;
        }

        static void Take(List<Batch> batches, int n)
        {
            foreach (Batch b in batches)
            {
                if (n <= 0) return;
                int t = Math.Min(b.Left, n);
                b.Left -= t;
                n -= t;
            }
        }

        /// <summary>"" when a full card can be redeemed; else the reason's text key.</summary>
        public static string CheckRedeem(StampState state)
        {
            if (state == null || state.Needed <= 0) return "stp_err_off";
            return state.Ready > 0 ? "" : "stp_err_not_full";
        }

        /// <summary>The number the next redemption gets: one more than the highest so far.</summary>
        public static int NextRedemption(IEnumerable<StampEntry> history)
        {
            int max = 0;
            if (history != null)
                foreach (StampEntry e in history)
                {
                    if (e == null || e.Kind != "REDEEM") continue;
                    int n;
                    if (int.TryParse(e.Ref, NumberStyles.Integer, Inv, out n) && n > max) max = n;
                    else max++;
                }
            return max + 1;
        }
        #endregion

        #region Earning and taking back

        static bool Eligible(StampRules rules, SaleLine l)
        {
            bool anyList = (rules.Categories != null && rules.Categories.Count > 0) || (rules.Products != null && rules.Products.Count > 0);
            if (!anyList) return true;
            if (rules.Categories != null && rules.Categories.Contains(l.Category ?? "")) return true;
            if (rules.Products != null && rules.Products.Contains(l.ProductId ?? "")) return true;
            return false;
        }

        /// <summary>The stamps a sale earns: one per visit, or one per eligible item in item
        /// mode, when its eligible lines come to at least the minimum; no more than the
        /// maximum per sale (0: no maximum).</summary>
        public static int Earned(StampRules rules, Sale s)
        {
            if (rules == null || s == null || rules.Needed <= 0) return 0;
            decimal amount = 0m, items = 0m;
            foreach (SaleLine l in s.Lines)
            {
                if (l.Qty <= 0m || !Eligible(rules, l)) continue;
                amount += l.Total;
                items += l.Qty;
            }
            if (items <= 0m || amount < rules.Min) return 0;
            int n = rules.ItemMode ? (int)Math.Floor(items) : 1;
            if (rules.Max > 0 && n > rules.Max) n = rules.Max;
            return Math.Max(0, n);
        }

        /// <summary>The stamps a void or return takes back: everything still standing for the
        /// receipt when it is voided or returned whole; in item mode the eligible items
        /// returned; a visit is not taken back for a part return.</summary>
        public static int TakeBack(StampRules rules, Sale rev, bool isVoid, bool whole, int earned, int takenBack)
        {
            int left = earned - Math.Max(0, takenBack);
            if (left <= 0) return 0;
            if (isVoid || whole) return left;
            if (rules == null || !rules.ItemMode || rev == null) return 0;
            decimal items = 0m;
            foreach (SaleLine l in rev.Lines)
                if (Eligible(rules, l)) items += Math.Abs(l.Qty);
            return Math.Min(left, (int)Math.Floor(items));
        }
        #endregion

        /// <summary>The stamp card for a receipt, in the receipt's language.</summary>
        public static ReceiptStamps ForReceipt(StampState state, string reward, string extra, string locale)
        {
            if (state == null) return null;
            Func<string, string> w = L.For(string.IsNullOrEmpty(locale) ? "en" : locale);
            ReceiptStamps r = new ReceiptStamps();
            r.Have = state.Have;
            r.Needed = state.Needed;
            r.Ready = state.Ready;
            r.Label = w("stp_rcpt_label");
            r.Value = string.Format(Inv, w("stp_rcpt_value"), state.Progress, state.Needed);
            if (state.Ready > 0)
            {
                string rw = string.IsNullOrEmpty(reward) || reward.Trim().Length == 0 ? w("stp_reward_default") : reward.Trim();
                r.Note = string.Format(Inv, w("stp_rcpt_ready"), rw, state.Ready);
            }
            if (!string.IsNullOrEmpty(extra) && extra.Trim().Length > 0)
                r.Note = (r.Note.Length > 0 ? r.Note + "  " : "") + extra.Trim();
            return r;
        }
    }
}
