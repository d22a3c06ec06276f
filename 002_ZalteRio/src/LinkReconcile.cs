using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// After the main till restored a backup, a second till compares its own receipts with the
    /// main till's: which days to check, a fingerprint of each receipt's content (so a copy that
    /// differs shows up), the comparison itself, and whether the check reaches back before this
    /// till kept its journal of what it sent.
    /// </summary>
    public static class LinkReconcile
    {
        /// <summary>How far back a check goes when the backup's date is not known.</summary>
        public const int UnknownBackupDays = 7;

        /// <summary>What the main till has differently: keys it holds more than once (with the
        /// count) and keys whose content differs from this till's copy.</summary>
        public sealed class Compared
        {
            public Dictionary<string, int> Twice = new Dictionary<string, int>(StringComparer.Ordinal);
            public List<string> Differs = new List<string>();
        }

        /// <summary>The first day to check: the day before the backup was taken (a receipt of
        /// that evening may be missing), or a week back when its date is unknown; never after today.</summary>
        public static DateTime From(DateTime backup, DateTime today)
        {
            DateTime from = backup > DateTime.MinValue ? backup.Date.AddDays(-1) : today.Date.AddDays(-UnknownBackupDays);
            return from > today.Date ? today.Date : from;
        }

        /// <summary>A short hash of what a receipt says: kind, number, time, tender, totals,
        /// customer and each line, the same on every till that holds a copy.</summary>
        public static string Fingerprint(Sale s)
        {
            if (s == null) return "";
            var sb = new StringBuilder();
            sb.Append(s.Kind).Append('|').Append(s.ReceiptNo.ToString(CultureInfo.InvariantCulture)).Append('|')
              .Append(s.Time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)).Append('|').Append(s.Tender).Append('|')
              .Append(Money.ToMinor(s.Total).ToString(CultureInfo.InvariantCulture)).Append('|')
              .Append(Money.ToMinor(s.Discount).ToString(CultureInfo.InvariantCulture)).Append('|')
              .Append(s.CustomerId ?? "").Append('|').Append(s.RefNo.ToString(CultureInfo.InvariantCulture));
            if (s.Lines != null)
                foreach (SaleLine l in s.Lines)
                    sb.Append('|').Append(l.ProductId ?? "").Append('*').Append(Money.ToThousandths(l.Qty).ToString(CultureInfo.InvariantCulture))
                      .Append('@').Append(Money.ToMinor(l.Price).ToString(CultureInfo.InvariantCulture))
                      .Append('-').Append(Money.ToMinor(l.Discount).ToString(CultureInfo.InvariantCulture));
            return CatalogUpdateDesk.Sha(Encoding.UTF8.GetBytes(sb.ToString())).Substring(0, 16);
        }

        /// <summary>Compares this till's fingerprints (key → print) with the main till's
        /// "key|print" entries.</summary>
        public static Compared Compare(IDictionary<string, string> mine, IEnumerable<string> theirs)
        {
            var c = new Compared();
            var count = new Dictionary<string, int>(StringComparer.Ordinal);
            var prints = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string entry in theirs ?? new string[0])
            {
                if (string.IsNullOrEmpty(entry)) continue;
                int bar = entry.LastIndexOf('|');
                string key = bar > 0 ? entry.Substring(0, bar) : entry;
                string print = bar > 0 ? entry.Substring(bar + 1) : "";
                int n;
                count.TryGetValue(key, out n);
                count[key] = n + 1;
                List<string> l;
                if (!prints.TryGetValue(key, out l)) prints[key] = l = new List<string>();
                l.Add(print);
            }
            if (mine == null) return c;
            foreach (KeyValuePair<string, string> kv in mine)
            {
                int n;
                if (!count.TryGetValue(kv.Key, out n)) continue;
                if (n > 1) c.Twice[kv.Key] = n;
                bool same = false;
                foreach (string p in prints[kv.Key]) if (p.Length == 0 || p == kv.Value) same = true;
                if (!same) c.Differs.Add(kv.Key);
            }
            return c;
        }

        /// <summary>True when ledger lines of the checked time cannot be checked: this till's
        /// journal of what it sent began after the backup (or, when its date is unknown, after
        /// the first checked day), or there is no journal at all.</summary>
        public static bool LegacyGap(DateTime backup, DateTime journalSince, DateTime from)
        {
            if (journalSince == DateTime.MinValue) return true;
            DateTime matters = backup > DateTime.MinValue ? backup : from;
            return journalSince > matters;
        }
    }
}
