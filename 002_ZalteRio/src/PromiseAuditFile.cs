using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalteRio
{
    /// <summary>delivery-audit.txt: every change of a delivery promise, one tab-separated line each, only ever
    /// added to: when, order number, the order's own stamp, by whom, what, from, to, till name, till id.</summary>
    public static class PromiseAuditFile
    {
        const string Tag = "P1";

        static string Clean(string s)
        {
            return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>One entry as its line (no line break).</summary>
        static string Line(PromiseAuditEntry e)
        {
            return Tag + "\t" + e.When.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)
                 + "\t" + Clean(e.Order) + "\t" + Clean(e.At) + "\t" + Clean(e.By) + "\t" + Clean(e.Action)
                 + "\t" + Clean(e.From) + "\t" + Clean(e.To) + "\t" + Clean(e.Till) + "\t" + Clean(e.TillId);
        }

        /// <summary>An entry read from a line, or null for a line that is not one.</summary>
        static PromiseAuditEntry Parse(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            string[] f = line.Split('\t');
            if (f.Length < 8 || f[0] != Tag) return null;
            PromiseAuditEntry e = new PromiseAuditEntry();
            DateTimeOffset when;
            e.When = DateTimeOffset.TryParse(f[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out when)
                     ? when : DateTimeOffset.MinValue;
            e.Order = f[2];
            e.At = f[3];
            e.By = f[4];
            e.Action = f[5];
            e.From = f[6];
            e.To = f[7];
            e.Till = f.Length > 8 ? f[8] : "";
            e.TillId = f.Length > 9 ? f[9] : "";
            return e;
        }

        /// <summary>Adds the entries at the end of the file in one write.</summary>
        public static void Append(string path, IEnumerable<PromiseAuditEntry> entries)
        {
            if (entries == null) return;
            StringBuilder sb = new StringBuilder();
            foreach (PromiseAuditEntry e in entries) if (e != null) sb.Append(Line(e)).Append("\r\n");
            if (sb.Length == 0) return;
            DurableFiles.Append(path, sb.ToString());
        }

        /// <summary>Every entry in the file, in file order; lines that don't read are skipped.</summary>
        public static List<PromiseAuditEntry> Read(string path)
        {
            List<PromiseAuditEntry> list = new List<PromiseAuditEntry>();
            foreach (string line in DurableFiles.ReadAllLinesShared(path))
            {
                PromiseAuditEntry e = Parse(line);
                if (e != null) list.Add(e);
            }
            return list;
        }

        /// <summary>Oldest change first (the file order keeps entries of the same moment as written).</summary>
        public static List<PromiseAuditEntry> Sorted(IEnumerable<PromiseAuditEntry> entries)
        {
            // OrderBy is a stable sort.
            return entries == null ? new List<PromiseAuditEntry>() : entries.Where(e => e != null).OrderBy(e => e.When).ToList();
        }

        /// <summary>The entries of one order: its number, and its own stamp when both sides carry one
        /// (numbers come round again, the stamp tells the orders apart).</summary>
        public static List<PromiseAuditEntry> For(IEnumerable<PromiseAuditEntry> all, string order, string orderAt)
        {
            List<PromiseAuditEntry> list = new List<PromiseAuditEntry>();
            if (all == null) return list;
            string at = (orderAt ?? "").Trim();
            foreach (PromiseAuditEntry e in all)
            {
                if (e == null || e.Order != (order ?? "")) continue;
                if (at.Length > 0 && !Fmt.IsBlank(e.At) && e.At.Trim() != at) continue;
                list.Add(e);
            }
            return list;
        }

        /// <summary>The entries as CSV (header row, then one row per entry, CRLF, cells quoted when needed).</summary>
        public static string Csv(IEnumerable<PromiseAuditEntry> entries)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("order,order_at,when,by,action,from,to,till,till_id\r\n");
            if (entries == null) return sb.ToString();
            foreach (PromiseAuditEntry e in entries)
            {
                if (e == null) continue;
                string when = e.When == DateTimeOffset.MinValue ? "" : e.When.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
                string[] cells = { e.Order, e.At, when, e.By, e.Action, e.From, e.To, e.Till, e.TillId };
                for (int i = 0; i < cells.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(DeliveryDue.Quote(cells[i]));
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>Adds to <paramref name="into"/> the entries of <paramref name="from"/> it doesn't have yet
        /// (a restore: nothing recorded since the backup is lost, nothing is doubled). Returns how many.</summary>
        public static int Merge(string from, string into)
        {
            if (string.IsNullOrEmpty(from) || !File.Exists(from)) return 0;
            HashSet<string> have = new HashSet<string>(StringComparer.Ordinal);
            foreach (string line in DurableFiles.ReadAllLinesShared(into))
            {
                PromiseAuditEntry e = Parse(line);
                if (e != null) have.Add(Line(e));
            }
            StringBuilder sb = new StringBuilder();
            int added = 0;
            foreach (string line in DurableFiles.ReadAllLinesShared(from))
            {
                PromiseAuditEntry e = Parse(line);
                if (e == null) continue;
                string l = Line(e);
                if (!have.Add(l)) continue;
                sb.Append(l).Append("\r\n");
                added++;
            }
            if (added > 0) DurableFiles.Append(into, sb.ToString());
            return added;
        }
    }
}
