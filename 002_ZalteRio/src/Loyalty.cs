using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalteRio
{
    /// <summary>The loyalty points engine. The book (points.tsv) is a list of signed lines:
    /// EARN and WELCOME add, REDEEM takes, ADJUST either way, EXPIRE takes what lapsed, and a
    /// void or return books REVERSE (earned points taken back) and REFUND (paid points given
    /// back). Points lapse <c>ExpiryMonths</c> after they were earned, oldest first: every
    /// taking uses up the oldest points still standing.</summary>
    public static class Loyalty
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>A customer in the programme's reports.</summary>
        public sealed class Member
        {
            public string Id = "";
            public string Name = "";
            public string Phone = "";
            public long Balance;
            public long Earned;
            public long Redeemed;
            public long Expired;
            public int Receipts;
            public decimal Spent;
            public DateTime LastVisit;
        }

        #region Words and numbers

        /// <summary>Points as shown: whole, with thousands separators.</summary>
        public static string Pts(long points)
        {
            return points.ToString("#,0", Inv);
        }

        /// <summary>Text held as one direction-neutral run, so a name or a number keeps its own
        /// direction inside a sentence of the other direction.</summary>
        public static string Iso(string text)
        {
            return "\u2068" + (text ?? "") + "\u2069";
        }

        /// <summary>What the points are worth in money.</summary>
        public static decimal ValueOf(LoyaltyRules rules, long points)
        {
            if (rules == null || points == 0) return 0m;
            return Math.Round(points * rules.PointValue, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>The name a line's kind shows under.</summary>
        public static string KindName(string type)
        {
            return L.T("pts_kind_" + (type ?? "").ToLowerInvariant());
        }

        /// <summary>The detail of a line: its receipt, and its note.</summary>
        public static string Describe(PointsEntry e)
        {
            if (e == null) return "";
            string text = e.ReceiptNo > 0 ? L.T("pts_desc_receipt", e.ReceiptNo.ToString(Inv)) : "";
            string note = (e.Note ?? "").Trim();
            if (note.Length > 0) text = text.Length > 0 ? text + " — " + note : note;
            return text;
        }

        /// <summary>Only the digits of a phone number (Arabic-Indic digits read as 0-9), with an
        /// international "00" prefix dropped.</summary>
        public static string NormPhone(string phone)
        {
            string d = PhoneRules.Digits(phone);
            if (d.StartsWith("00")) d = d.Substring(2);
            return d;
        }

        /// <summary>The customer with this phone number: the same digits, or the same last nine
        /// digits (a number typed with or without its country code). Null for fewer than five
        /// digits.</summary>
        public static Customer FindByPhone(IEnumerable<Customer> customers, string phone)
        {
            string want = NormPhone(phone);
            if (want.Length < 5 || customers == null) return null;
            Customer tail = null;
            foreach (Customer c in customers)
            {
                if (c == null) continue;
                string have = NormPhone(c.Phone);
                if (have.Length == 0) continue;
                if (have == want) return c;
                if (tail == null && want.Length >= 9 && have.Length >= 9
                    && have.Substring(have.Length - 9) == want.Substring(want.Length - 9)) tail = c;
            }
            return tail;
        }
        #endregion

        #region The book

        internal static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        /// <summary>The end of a book line: its stamp (till, seq, at), each after a tab.</summary>
        internal static string StampText(Stamp st)
        {
            return "\t" + Clean(st.Till) + "\t" + (st.Seq > 0 ? st.Seq.ToString(Inv) : "") + "\t" + Clean(st.At) + "\r\n";
        }

        /// <summary>The stamp (till, seq, at) a book line keeps from field <paramref name="at"/> on.</summary>
        internal static Stamp StampAt(string[] f, int at)
        {
            long seq;
            long.TryParse(f[at + 1].Trim(), NumberStyles.Integer, Inv, out seq);
            return new Stamp { Till = f[at].Trim(), Seq = seq, At = f[at + 2].Trim() };
        }

        /// <summary>The fields of a book line (time, type, customer id and name, count, ...) and its
        /// time; null for the header, blank or broken lines.</summary>
        internal static string[] Fields(string line, out DateTime t)
        {
            t = DateTime.MinValue;
            string ln = (line ?? "").TrimStart('\uFEFF');
            if (ln.Trim().Length == 0 || ln.StartsWith("#")) return null;
            string[] f = ln.Split('\t');
            if (f.Length < 5) return null;
            if (!DateTime.TryParseExact(f[0].Trim(), new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" }, Inv, DateTimeStyles.None, out t)) return null;
            return f;
        }

        /// <summary>One line of points.tsv: time, type, customer id and name, points, receipt,
        /// note, by, and the stamp (till, seq, at).</summary>
        public static string Line(PointsEntry e)
        {
            Stamp st = e.Stamp ?? new Stamp();
            return e.Time.ToString("yyyy-MM-dd HH:mm:ss", Inv) + "\t" + Clean(e.Type) + "\t" + Clean(e.CustomerId) + "\t"
                + Clean(e.CustomerName) + "\t" + e.Points.ToString(Inv) + "\t" + e.ReceiptNo.ToString(Inv) + "\t"
                + Clean(e.Note) + "\t" + Clean(e.By) + StampText(st);
        }

        /// <summary>A line of the book; null for the header, blank or broken lines.</summary>
        public static PointsEntry Parse(string line)
        {
            DateTime t;
            string[] f = Fields(line, out t);
            long pts;
            if (f == null || !long.TryParse(f[4].Trim(), NumberStyles.Integer, Inv, out pts)) return null;
            PointsEntry e = new PointsEntry();
            e.Time = t;
            e.Type = f[1].Trim();
            e.CustomerId = f[2].Trim();
            e.CustomerName = f[3];
            e.Points = pts;
            int no;
            if (f.Length > 5 && int.TryParse(f[5].Trim(), NumberStyles.Integer, Inv, out no)) e.ReceiptNo = no;
            if (f.Length > 6) e.Note = f[6];
            if (f.Length > 7) e.By = f[7];
            if (f.Length > 10) e.Stamp = StampAt(f, 8);
            return e;
        }

        /// <summary>A line as the cloud service sends it ({type, points, receipt, note, by,
        /// at or time, name}).</summary>
        public static PointsEntry FromJson(object row, string customerId)
        {
            PointsEntry e = new PointsEntry();
            if (row == null) { e.CustomerId = customerId ?? ""; return e; }
            e.Type = JsonText.Str(row, "type").ToUpperInvariant();
            e.CustomerId = JsonText.Str(row, "cid", customerId ?? "");
            e.CustomerName = JsonText.Str(row, "name");
            e.Points = JsonText.Long(row, "points");
            e.ReceiptNo = (int)JsonText.Long(row, "receipt");
            e.Note = JsonText.Str(row, "note", JsonText.Str(row, "reason"));
            e.By = JsonText.Str(row, "by");
            string at = JsonText.Str(row, "at", JsonText.Str(row, "time"));
            DateTimeOffset when;
            if (Stamps.TryParseIso(at, out when)) e.Time = Stamps.Local(when);
            else
            {
                DateTime t;
                if (DateTime.TryParse(at, Inv, DateTimeStyles.None, out t)) e.Time = t;
            }
            return e;
        }

        /// <summary>One customer's lines, oldest first.</summary>
        public static List<PointsEntry> For(IEnumerable<PointsEntry> all, string customerId)
        {
            List<PointsEntry> list = new List<PointsEntry>();
            if (all == null || string.IsNullOrEmpty(customerId)) return list;
            foreach (PointsEntry e in all)
                if (e != null && e.CustomerId == customerId) list.Add(e);
            return ByTime(list, e => e.Time);
        }

        /// <summary>A book's lines by time (the book's order kept for equal times).</summary>
        internal static List<T> ByTime<T>(IEnumerable<T> list, Func<T, DateTime> time) where T : class
        {
            // OrderBy is a stable sort.
            return list == null ? new List<T>() : list.Where(e => e != null).OrderBy(time).ToList();
        }

        /// <summary>The points the lines add up to.</summary>
        public static long Balance(IEnumerable<PointsEntry> entries)
        {
            long b = 0;
            if (entries != null) foreach (PointsEntry e in entries) if (e != null) b += e.Points;
            return b;
        }

        /// <summary>Customer id to the points their lines add up to.</summary>
        public static Dictionary<string, long> Balances(IEnumerable<PointsEntry> entries)
        {
            Dictionary<string, long> d = new Dictionary<string, long>(StringComparer.Ordinal);
            if (entries == null) return d;
            foreach (PointsEntry e in entries)
            {
                if (e == null) continue;
                long b; d.TryGetValue(e.CustomerId ?? "", out b);
                d[e.CustomerId ?? ""] = b + e.Points;
            }
            return d;
        }
        #endregion

        #region Expiry

        sealed class Batch { public DateTime Time; public long Left; }

        /// <summary>Walks one customer's lines in time order with the points still standing
        /// per earning; lapsed points come out as due expiries (those not booked yet).</summary>
        static List<Batch> Walk(IEnumerable<PointsEntry> list, DateTime now, int months, List<PointsEntry> due)
        {
            List<Batch> batches = new List<Batch>();
            string cid = "", name = "";
            foreach (PointsEntry e in ByTime(list, x => x.Time))
            {
                if (e.Time > now) continue;
                cid = e.CustomerId; name = e.CustomerName;
                Lapse(batches, months, e.Time, false, due, cid, name);
                if (e.Points > 0) batches.Add(new Batch { Time = e.Time, Left = e.Points });
                else if (e.Points < 0) Take(batches, -e.Points);
            }
            Lapse(batches, months, now, true, due, cid, name);
            return batches;
        }

        /// <summary>Expires the batches that lapse before the moment (or at it, at the end).</summary>
        static void Lapse(List<Batch> batches, int months, DateTime at, bool inclusive, List<PointsEntry> due, string cid, string name)
        {
            if (months <= 0) return;
            foreach (Batch b in batches)
            {
                if (b.Left <= 0) continue;
                DateTime end = b.Time.AddMonths(months);
                if (end < at || (inclusive && end <= at))
                {
                    if (due != null)
                        due.Add(new PointsEntry
                        {
                            Time = end, Type = "EXPIRE", CustomerId = cid ?? "", CustomerName = name ?? "",
                            Points = -b.Left, Note = "earned " + b.Time.ToString("yyyy-MM-dd", Inv), By = ""
                        });
                    b.Left = 0;
                }
            }
        }

        static void Take(List<Batch> batches, long n)
        {
            foreach (Batch b in batches)
            {
                if (n <= 0) return;
                long t = Math.Min(b.Left, n);
                b.Left -= t;
                n -= t;
            }
        }

        /// <summary>The EXPIRE lines one customer's points call for by now and the book does
        /// not hold yet (each dated the day its points lapsed).</summary>
        public static List<PointsEntry> DueExpiries(IEnumerable<PointsEntry> list, DateTime now, int months)
        {
            List<PointsEntry> due = new List<PointsEntry>();
            if (months <= 0 || list == null) return due;
            Walk(list, now, months, due);
            return due;
        }

        /// <summary>One customer's balance at a moment, lapsed points taken off whether or not
        /// their EXPIRE lines are booked.</summary>
        public static long BalanceAt(IEnumerable<PointsEntry> list, DateTime now, int months)
        {
            long b = 0;
            if (list == null) return 0;
            foreach (PointsEntry e in list) if (e != null && e.Time <= now) b += e.Points;
            foreach (PointsEntry d in DueExpiries(list, now, months)) b += d.Points;
            return b;
        }

        /// <summary>The points that lapse within the next days.</summary>
        public static long ExpiringWithin(IEnumerable<PointsEntry> list, DateTime now, int months, int days)
        {
            if (months <= 0 || list == null) return 0;
            long n = 0;
            foreach (Batch b in Walk(list, now, months, new List<PointsEntry>()))
            {
                if (b.Left <= 0) continue;
                DateTime end = b.Time.AddMonths(months);
                if (end > now && end <= now.AddDays(days)) n += b.Left;
            }
            return n;
        }
        #endregion

        #region Earning and paying

        /// <summary>The points an amount earns: whole steps of EarnPer, EarnPoints each.</summary>
        public static long EarnOn(LoyaltyRules rules, decimal amount)
        {
            if (rules == null || !rules.On || rules.EarnPer <= 0m || rules.EarnPoints <= 0 || amount <= 0m) return 0;
            return (long)Math.Floor(amount / rules.EarnPer) * rules.EarnPoints;
        }

        /// <summary>The points a sale earns: on what its items come to after discounts (items of
        /// excluded categories left out), less the part paid with points.</summary>
        public static long Earned(LoyaltyRules rules, Sale s)
        {
            if (rules == null || !rules.On || s == null || s.Kind != "SALE") return 0;
            decimal[] nets = s.LineNets();
            decimal eligible = 0m, all = 0m;
            for (int i = 0; i < s.Lines.Count; i++)
            {
                all += nets[i];
                if (!rules.Excludes(s.Lines[i].Category)) eligible += nets[i];
            }
            if (eligible <= 0m) return 0;
            decimal total = s.Total;
            if (s.PointsPaid > 0m && total > 0m)
                eligible = eligible * Math.Max(0m, total - s.PointsPaid) / total;
            return EarnOn(rules, eligible);
        }

        /// <summary>The most points a receipt of this total can take from this balance; 0
        /// when that is under the minimum.</summary>
        public static long MaxRedeem(LoyaltyRules rules, long balance, decimal total)
        {
            if (rules == null || !rules.On || balance <= 0 || total <= 0m || rules.PointValue <= 0m) return 0;
            int pct = rules.MaxPercent <= 0 ? 100 : rules.MaxPercent;
            decimal cap = total * pct / 100m;
            long byValue = (long)Math.Floor(cap / rules.PointValue);
            long max = Math.Min(balance, byValue);
            if (max < rules.MinRedeem) return 0;
            return Math.Max(0, max);
        }

        /// <summary>Whether <paramref name="points"/> may pay part of a receipt of this total.</summary>
        public static PointsCheck Check(LoyaltyRules rules, string tender, bool member, long balance, long points, decimal total)
        {
            PointsCheck c = new PointsCheck();
            c.Points = points;
            c.Balance = balance;
            c.Max = MaxRedeem(rules, balance, total);
            if (rules == null || !rules.On) c.Reason = "off";
            else if (!member) c.Reason = "no_member";
            else if (tender == "CREDIT") c.Reason = "credit";
            else if (points <= 0) c.Reason = "zero";
            else if (points < rules.MinRedeem) c.Reason = "min";
            else if (points > balance) c.Reason = "balance";
            else if (points > c.Max || ValueOf(rules, points) > total) c.Reason = "max";
            c.Ok = c.Reason.Length == 0;
            return c;
        }

        /// <summary>Why a check failed, ready to show.</summary>
        public static string Explain(PointsCheck c, LoyaltyRules rules)
        {
            if (c == null || c.Ok) return "";
            switch (c.Reason)
            {
                case "off": return L.T("pts_err_off");
                case "no_member": return L.T("pts_err_no_member");
                case "credit": return L.T("pts_err_credit");
                case "zero": return L.T("pts_err_zero");
                case "min": return L.T("pts_err_min", Pts(rules != null ? rules.MinRedeem : 0));
                case "balance": return L.T("pts_err_balance", Pts(c.Points), Pts(c.Balance));
                case "max": return L.T("pts_err_max", Pts(c.Max), rules != null ? rules.MaxPercent : 100);
                default: return L.T("pts_err_" + c.Reason);
            }
        }

        /// <summary>The lines a receipt books. A sale: REDEEM for the points paid, EARN for the
        /// points earned. A void or return (after <see cref="ApplyVoid"/> or
        /// <see cref="ApplyReturn"/>): REFUND for the paid points given back, REVERSE for the
        /// earned points taken back - never more than the balance then holds (the taking is
        /// cut down and the receipt's figure with it).</summary>
        public static List<PointsEntry> EntriesOf(Sale s, long balance, DateTime now, string by)
        {
            List<PointsEntry> list = new List<PointsEntry>();
            if (s == null || string.IsNullOrEmpty(s.CustomerId)) return list;
            if (s.Kind == "SALE")
            {
                if (s.PointsRedeemed > 0) list.Add(Entry(s, "REDEEM", -s.PointsRedeemed, now, by, ""));
                if (s.PointsEarned > 0) list.Add(Entry(s, "EARN", s.PointsEarned, now, by, ""));
                return list;
            }
            string note = s.Kind == "VOID" ? "void #" + s.ReceiptNo.ToString(Inv)
                : "return of #" + s.RefNo.ToString(Inv);
            long refund = s.PointsRedeemed < 0 ? -s.PointsRedeemed : 0;
            if (refund > 0) list.Add(Entry(s, "REFUND", refund, now, by, note));
            long take = s.PointsEarned < 0 ? -s.PointsEarned : 0;
            long room = Math.Max(0, balance + refund);
            if (take > room)
            {
                take = room;
                s.PointsEarned = -take;
            }
            if (take > 0) list.Add(Entry(s, "REVERSE", -take, now, by, note));
            return list;
        }

        static PointsEntry Entry(Sale s, string type, long points, DateTime now, string by, string note)
        {
            return new PointsEntry
            {
                Time = now, Type = type, CustomerId = s.CustomerId ?? "", CustomerName = s.CustomerName ?? "",
                Points = points, ReceiptNo = s.ReceiptNo, Note = note ?? "", By = by ?? ""
            };
        }

        static long Share(long whole, decimal part, decimal total)
        {
            if (total <= 0m || whole == 0) return 0;
            decimal f = Math.Max(0m, Math.Min(1m, part / total));
            return (long)Math.Round(whole * f, 0, MidpointRounding.AwayFromZero);
        }

        static decimal ShareMoney(decimal whole, decimal part, decimal total)
        {
            if (total <= 0m || whole == 0m) return 0m;
            decimal f = Math.Max(0m, Math.Min(1m, part / total));
            return Math.Round(whole * f, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>A void takes back what the original earned and gives back what it paid in
        /// points, less what earlier returns (worth <paramref name="returned"/>) already did.</summary>
        public static void ApplyVoid(Sale original, Sale rev, decimal returned)
        {
            if (original == null || rev == null) return;
            decimal total = original.Total;
            rev.PointsEarned = -(original.PointsEarned - Share(original.PointsEarned, returned, total));
            rev.PointsRedeemed = -(original.PointsRedeemed - Share(original.PointsRedeemed, returned, total));
            rev.PointsPaid = -(original.PointsPaid - ShareMoney(original.PointsPaid, returned, total));
        }

        /// <summary>A return takes back the earned points and gives back the paid points in the
        /// share of the receipt it returns (the shares of all returns add up to the whole).</summary>
        public static void ApplyReturn(Sale original, Sale rev, decimal returned)
        {
            if (original == null || rev == null) return;
            decimal total = original.Total;
            decimal before = Math.Max(0m, returned);
            decimal after = before + Math.Abs(rev.Total);
            rev.PointsEarned = -(Share(original.PointsEarned, after, total) - Share(original.PointsEarned, before, total));
            rev.PointsRedeemed = -(Share(original.PointsRedeemed, after, total) - Share(original.PointsRedeemed, before, total));
            rev.PointsPaid = -(ShareMoney(original.PointsPaid, after, total) - ShareMoney(original.PointsPaid, before, total));
        }
        #endregion

        #region Cloud mode, offline

        /// <summary>Offline: the points a sale earns, and the customer's balance moved by it
        /// until the service's own figures come back.</summary>
        public static void Estimate(LoyaltyRules rules, Sale s, Customer c)
        {
            if (s == null) return;
            s.PointsEarned = Earned(rules, s);
            if (c == null) return;
            c.Points = Math.Max(0, c.Points + s.PointsEarned - s.PointsRedeemed);
            s.PointsBalance = c.Points;
        }

        /// <summary>Offline: a queued sale cancelled before it was sent takes its estimate back.</summary>
        public static void EstimateCancel(Sale was, Customer c)
        {
            if (was == null || c == null) return;
            c.Points = Math.Max(0, c.Points - was.PointsEarned + was.PointsRedeemed);
        }

        /// <summary>Offline: a void or return moves the customer's balance as it will on the
        /// service.</summary>
        public static void EstimateReversal(Sale original, Sale rev, Customer c)
        {
            if (original == null || rev == null || !original.HasPoints) return;
            if (rev.Kind == "VOID") ApplyVoid(original, rev, 0m);
            else ApplyReturn(original, rev, 0m);
            if (c == null) return;
            c.Points = Math.Max(0, c.Points + rev.PointsEarned - rev.PointsRedeemed);
            rev.PointsBalance = c.Points;
        }
        #endregion

        #region Gifts and corrections

        /// <summary>The welcome gift for a new member; null when the rules give none.</summary>
        public static PointsEntry WelcomeEntry(LoyaltyRules rules, string customerId, string name, string by, DateTime now)
        {
            if (rules == null || rules.WelcomePoints <= 0 || string.IsNullOrEmpty(customerId)) return null;
            return new PointsEntry
            {
                Time = now, Type = "WELCOME", CustomerId = customerId, CustomerName = name ?? "",
                Points = rules.WelcomePoints, By = by ?? ""
            };
        }

        /// <summary>"" when the correction may be booked; "reason" without a reason,
        /// "points_zero" for no points, "below" when it would leave the balance under zero.</summary>
        public static string CheckAdjust(long balance, long points, string reason)
        {
            if (string.IsNullOrEmpty(reason) || reason.Trim().Length == 0) return "reason";
            if (points == 0) return "points_zero";
            if (balance + points < 0) return "below";
            return "";
        }

        public static PointsEntry AdjustEntry(string customerId, string name, long points, string reason, string by, DateTime now)
        {
            string why = (reason ?? "").Trim();
            if (why.Length > 120) why = why.Substring(0, 120);
            return new PointsEntry
            {
                Time = now, Type = "ADJUST", CustomerId = customerId ?? "", CustomerName = name ?? "",
                Points = points, Note = why, By = by ?? ""
            };
        }
        #endregion

        #region Reports

        /// <summary>Every customer with points lines: balance, points earned, redeemed and
        /// lapsed, receipts that earned and the last time the card was used; highest balance first.</summary>
        public static List<Member> Members(IEnumerable<PointsEntry> entries, IEnumerable<Customer> customers)
        {
            Dictionary<string, Member> by = new Dictionary<string, Member>(StringComparer.Ordinal);
            Dictionary<string, HashSet<int>> receipts = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
            if (entries != null)
                foreach (PointsEntry e in entries)
                {
                    if (e == null || string.IsNullOrEmpty(e.CustomerId)) continue;
                    Member m;
                    if (!by.TryGetValue(e.CustomerId, out m))
                    {
                        m = new Member { Id = e.CustomerId, Name = e.CustomerName ?? "" };
                        by[e.CustomerId] = m;
                        receipts[e.CustomerId] = new HashSet<int>();
                    }
                    m.Balance += e.Points;
                    switch (e.Type)
                    {
                        case "EARN": case "WELCOME": m.Earned += e.Points; break;
                        case "REVERSE": m.Earned += e.Points; break;
                        case "REDEEM": m.Redeemed += -e.Points; break;
                        case "REFUND": m.Redeemed -= e.Points; break;
                        case "EXPIRE": m.Expired += -e.Points; break;
                        case "ADJUST": if (e.Points > 0) m.Earned += e.Points; break;
                    }
                    if (e.ReceiptNo > 0 && e.Type == "EARN") receipts[e.CustomerId].Add(e.ReceiptNo);
                    if (e.Type != "EXPIRE" && e.Time > m.LastVisit) m.LastVisit = e.Time;
                }
            if (customers != null)
                foreach (Customer c in customers)
                {
                    Member m;
                    if (c == null || !by.TryGetValue(c.Id ?? "", out m)) continue;
                    if (!string.IsNullOrEmpty(c.Name)) m.Name = c.Name;
                    m.Phone = c.Phone ?? "";
                }
            List<Member> list = new List<Member>();
            foreach (KeyValuePair<string, Member> kv in by)
            {
                kv.Value.Receipts = receipts[kv.Key].Count;
                list.Add(kv.Value);
            }
            list.Sort((a, b) => b.Balance.CompareTo(a.Balance));
            return list;
        }

        /// <summary>The customers who spent most in the sales given (voided receipts left out,
        /// returns taken off), with their balances; at most <paramref name="limit"/>.</summary>
        public static List<Member> TopCustomers(IEnumerable<Sale> sales, Dictionary<string, long> balances, int limit)
        {
            Dictionary<string, Member> by = new Dictionary<string, Member>(StringComparer.Ordinal);
            List<Sale> all = sales == null ? new List<Sale>() : new List<Sale>(sales);
            HashSet<int> voided = new HashSet<int>();
            foreach (Sale s in all) if (s.Kind == "VOID") voided.Add(s.ReceiptNo);
            foreach (Sale s in all)
            {
                if (string.IsNullOrEmpty(s.CustomerId) || s.Kind == "VOID") continue;
                if (s.Kind == "SALE" && voided.Contains(s.ReceiptNo)) continue;
                Member m;
                if (!by.TryGetValue(s.CustomerId, out m))
                {
                    m = new Member { Id = s.CustomerId, Name = s.CustomerName ?? "" };
                    by[s.CustomerId] = m;
                }
                m.Spent += s.Total;
                if (s.Kind == "SALE")
                {
                    m.Receipts++;
                    m.Earned += s.PointsEarned;
                    m.Redeemed += s.PointsRedeemed;
                    if (s.Time > m.LastVisit) m.LastVisit = s.Time;
                }
            }
            List<Member> list = new List<Member>(by.Values);
            foreach (Member m in list)
            {
                long b;
                if (balances != null && balances.TryGetValue(m.Id, out b)) m.Balance = b;
            }
            list.Sort((a, b) => { int c = b.Spent.CompareTo(a.Spent); return c != 0 ? c : b.Receipts.CompareTo(a.Receipts); });
            if (limit > 0 && list.Count > limit) list.RemoveRange(limit, list.Count - limit);
            return list;
        }
        #endregion
    }
}
