using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// credit-book.tsv, a file that is only ever added to, one record a line, fields separated
    /// by tabs:
    ///   P1  customer limit days lang optout promise-day promise-amount snooze last last-day count at
    ///   Q1  id customer name phone day stage tone amount due lang state until broken at by
    ///   N1  customer at kind day amount by text
    /// Profiles and reminders are saved whole on each change; the latest line wins. Also here:
    /// the daily build of the reminder list (<see cref="Pass"/>) and the report (<see cref="Report"/>).
    /// </summary>
    public static class RemFile
    {
        const string TagProfile = "P1", TagQueue = "Q1", TagNote = "N1";

        public static string ProfileLine(RemProfile p)
        {
            return Join(TagProfile, p.Customer, L(p.Limit), I(p.Days), p.Lang, p.OptOut ? "1" : "0", p.PromiseDay,
                        L(p.PromiseAmount), p.SnoozeUntil, p.Last, D(p.LastDate), I(p.Count), Stamps.Iso(Host.Clock.NowOffset));
        }

        public static string QueueLine(RemQueueEntry e)
        {
            return Join(TagQueue, e.Id, e.Customer, e.Name, e.Phone, e.Day, e.Stage, e.Tone, L(e.Amount), e.Due, e.Lang,
                        e.State, e.Until, e.Broken ? "1" : "0", e.At, e.By);
        }

        public static string NoteLine(RemNote n)
        {
            return Join(TagNote, n.Customer, n.At, n.Kind, n.Day, L(n.Amount), n.By, n.Text);
        }

        /// <summary>The book the lines make; lines that do not read are skipped.</summary>
        public static RemDeskBook Parse(IEnumerable<string> lines)
        {
            var b = new RemDeskBook();
            if (lines == null) return b;
            foreach (string raw in lines)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                string[] f = raw.Split('\t');
                switch (f[0])
                {
                    case TagProfile:
                        if (f.Length < 12 || f[1].Length == 0) break;
                        b.Put(new RemProfile
                        {
                            Customer = f[1], Limit = PL(f[2], -1), Days = (int)PL(f[3], -1), Lang = f[4], OptOut = f[5] == "1",
                            PromiseDay = f[6], PromiseAmount = PL(f[7], 0), SnoozeUntil = f[8], Last = f[9],
                            LastDate = Fmt.ParseDate(f[10]), Count = (int)PL(f[11], 0), At = f.Length > 12 ? f[12] : ""
                        });
                        break;
                    case TagQueue:
                        if (f.Length < 14 || f[1].Length == 0) break;
                        b.Put(new RemQueueEntry
                        {
                            Id = f[1], Customer = f[2], Name = f[3], Phone = f[4], Day = f[5], Stage = f[6], Tone = f[7],
                            Amount = PL(f[8], 0), Due = f[9], Lang = f[10], State = f[11].Length == 0 ? "open" : f[11],
                            Until = f[12], Broken = f[13] == "1", At = f.Length > 14 ? f[14] : "", By = f.Length > 15 ? f[15] : ""
                        });
                        break;
                    case TagNote:
                        if (f.Length < 8) break;
                        b.Put(new RemNote { Customer = f[1], At = f[2], Kind = f[3], Day = f[4], Amount = PL(f[5], 0), By = f[6], Text = f[7] });
                        break;
                }
            }
            return b;
        }

        // ---- the day's list ------------------------------------------------------------

        /// <summary>
        /// Builds the day's reminder list from the accounts. A customer gets a reminder when they
        /// owe at least the smallest amount, want reminders, have a phone WhatsApp can reach, and
        /// are not already on the list with one still open, not snoozed and not waiting on a
        /// promise. A promise whose day passed with money still overdue is broken: it is cleared,
        /// noted, and a firm reminder goes on the list. The stage is "before" (within the days
        /// before the next due day), "due" (on it) or "overdue" (the days apart and the most
        /// reminders held to); the tone grows firmer with each overdue reminder and the last
        /// allowed is "final". A customer whose account is clear starts counting again. With the
        /// daily list switched off nothing is built unless <paramref name="force"/>.
        /// </summary>
        public static RemDeskPass Pass(RemDeskBook book, List<RemAccount> accounts, RemSettings s, CountryProfile country,
                                       DateTime today, string locale, bool force, string at)
        {
            var pass = new RemDeskPass();
            if (s == null) s = new RemSettings();
            if (book == null) book = new RemDeskBook();
            if (!s.Auto && !force) { pass.Why = "rem_dk_auto_off"; return pass; }
            today = today.Date;
            string day = Fmt.Date(today);
            var openOrToday = new HashSet<string>(StringComparer.Ordinal);
            foreach (RemQueueEntry e in book.Entries)
                if (e.State == "open" || e.Day == day) openOrToday.Add(e.Customer);

            foreach (RemAccount a in accounts ?? new List<RemAccount>())
            {
                if (a == null || string.IsNullOrEmpty(a.Customer)) continue;
                RemProfile p = book.Profile(a.Customer);
                bool changed = false;
                // A clear account starts the count again; a snooze that ended is dropped.
                if (a.Overdue <= 0 && p.Count > 0) { p.Count = 0; changed = true; }
                if (p.SnoozeUntil.Length > 0 && Fmt.ParseDate(p.SnoozeUntil) <= today) { p.SnoozeUntil = ""; changed = true; }
                bool broken = false;
                if (p.HasPromise)
                {
                    DateTime pd = Fmt.ParseDate(p.PromiseDay);
                    if (a.Owed <= 0) { p.PromiseDay = ""; p.PromiseAmount = 0; changed = true; }
                    else if (pd != DateTime.MinValue && pd < today)
                    {
                        pass.Notes.Add(new RemNote { Customer = a.Customer, At = at ?? "", Kind = "broken", Day = p.PromiseDay,
                                                     Amount = p.PromiseAmount, By = "auto", Text = "" });
                        p.PromiseDay = ""; p.PromiseAmount = 0; changed = true;
                        broken = a.Overdue > 0;
                    }
                }

                RemQueueEntry add = null;
                if (!p.OptOut && !p.HasPromise && p.SnoozeUntil.Length == 0 && a.Owed >= Math.Max(1, s.Min)
                    && Reachable(a.Phone, country) && !openOrToday.Contains(a.Customer))
                    add = Decide(a, p, s, today, broken);
                if (add != null)
                {
                    add.Id = Ids.New();
                    add.Customer = a.Customer; add.Name = a.Name ?? ""; add.Phone = a.Phone ?? ""; add.Day = day;
                    add.Lang = p.Lang.Length > 0 ? p.Lang : s.Lang.Length > 0 ? s.Lang : (locale ?? "");
                    pass.Added.Add(add);
                }
                if (changed) pass.Changed.Add(p);
            }
            return pass;
        }

        // Whether (and how) the account is reminded today; null when not.
        static RemQueueEntry Decide(RemAccount a, RemProfile p, RemSettings s, DateTime today, bool broken)
        {
            if (a.Overdue > 0 && a.Overdue >= s.Min)
            {
                if (!broken)
                {
                    if (p.Count >= s.Max) return null;
                    if (p.LastDate != DateTime.MinValue && (today - p.LastDate.Date).Days < s.Every) return null;
                }
                string tone = p.Count + 1 >= s.Max ? "final" : p.Count == 0 && !broken && a.DaysOverdue <= 60 ? "friendly" : "firm";
                return new RemQueueEntry { Stage = "overdue", Tone = tone, Amount = a.Overdue, Due = Fmt.Date(a.OldestDue), Broken = broken };
            }
            if (a.NextDue == DateTime.MinValue || a.NextAmount < Math.Max(1, s.Min)) return null;
            int until = (a.NextDue.Date - today).Days;
            // Once a reminder went out for this due day (or in the days before it), no other.
            bool told = p.LastDate != DateTime.MinValue && p.LastDate.Date >= a.NextDue.Date.AddDays(-Math.Max(0, s.Before));
            if (until == 0 && s.OnDue && !(p.LastDate != DateTime.MinValue && p.LastDate.Date == today))
                return new RemQueueEntry { Stage = "due", Tone = "friendly", Amount = a.NextAmount, Due = Fmt.Date(a.NextDue) };
            if (until > 0 && s.Before > 0 && until <= s.Before && !told)
                return new RemQueueEntry { Stage = "before", Tone = "friendly", Amount = a.NextAmount, Due = Fmt.Date(a.NextDue) };
            return null;
        }

        static bool Reachable(string phone, CountryProfile country)
        {
            string d = PhoneRules.Digits(phone);
            int need = country != null ? Math.Min(8, Math.Max(6, country.NationalDigits - 2)) : 8;
            return d.Length >= need;
        }

        // ---- the report ----------------------------------------------------------------

        /// <summary>
        /// The credit book over a period: the payments on account (by tender), the reminders sent
        /// and how many of the customers reminded paid within <paramref name="days"/> days after,
        /// the promises made and how many were kept, and the snoozes and skips.
        /// </summary>
        public static RemReport Report(DateTime from, DateTime to, int days, List<RemReport.Payment> pays, RemDeskBook book)
        {
            var r = new RemReport { From = from.Date, To = to.Date, Days = Math.Max(1, days) };
            if (r.To < r.From) { DateTime t = r.From; r.From = r.To; r.To = t; }
            pays = pays ?? new List<RemReport.Payment>();
            var payers = new HashSet<string>(StringComparer.Ordinal);
            foreach (RemReport.Payment p in pays)
            {
                if (p.Day.Date < r.From || p.Day.Date > r.To) continue;
                r.Payments++; r.Paid += p.Amount;
                if (p.Tender == "CARD") r.PaidCard += p.Amount;
                else if (p.Tender == "DEP") r.PaidDeposit += p.Amount;
                else r.PaidCash += p.Amount;
                payers.Add(p.Customer);
            }
            r.Payers = payers.Count;

            var reminded = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            foreach (RemNote n in (book ?? new RemDeskBook()).Notes)
            {
                DateTime m = n.Moment;
                if (m == DateTime.MinValue || m.Date < r.From || m.Date > r.To) continue;
                switch (n.Kind)
                {
                    case "reminder":
                        r.Reminders++;
                        DateTime first;
                        if (!reminded.TryGetValue(n.Customer, out first) || m.Date < first) reminded[n.Customer] = m.Date;
                        break;
                    case "promise":
                        r.Promises++;
                        if (Kept(n, pays)) r.PromisesKept++;
                        break;
                    case "broken": r.PromisesBroken++; break;
                    case "snooze": r.Snoozed++; break;
                    case "skip": r.Skipped++; break;
                }
            }
            r.Reminded = reminded.Count;
            foreach (var kv in reminded)
            {
                long after = 0;
                foreach (RemReport.Payment p in pays)
                    if (p.Customer == kv.Key && p.Day.Date >= kv.Value && p.Day.Date <= kv.Value.AddDays(r.Days)) after += p.Amount;
                if (after > 0) { r.PaidAfter++; r.PaidAfterAmount += after; }
            }
            return r;
        }

        // A promise is kept when the customer paid on or before its day what they promised
        // (anything, for a promise of everything owed).
        static bool Kept(RemNote n, List<RemReport.Payment> pays)
        {
            DateTime day = Fmt.ParseDate(n.Day), made = n.Moment.Date;
            if (day == DateTime.MinValue) return false;
            long paid = 0;
            foreach (RemReport.Payment p in pays)
                if (p.Customer == n.Customer && p.Day.Date >= made && p.Day.Date <= day) paid += p.Amount;
            return n.Amount > 0 ? paid >= n.Amount : paid > 0;
        }

        // ---- inside ----

        static string Join(params string[] f)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < f.Length; i++)
            {
                if (i > 0) sb.Append('\t');
                sb.Append((f[i] ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "));
            }
            return sb.Append("\r\n").ToString();
        }

        static string L(long v) { return v.ToString(CultureInfo.InvariantCulture); }
        static string I(int v) { return v.ToString(CultureInfo.InvariantCulture); }
        static string D(DateTime d) { return d == DateTime.MinValue ? "" : Fmt.Date(d); }

        static long PL(string v, long def)
        {
            long n;
            return long.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n) ? n : def;
        }
    }
}
