using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// One filed tax period (a line of tax_settlements.tsv): the period, when and how much was
    /// paid (minor units) with its reference, who filed, edited or cancelled it and when, and the
    /// figures the sales gave when it was filed: the period's VAT, service and receipts, and a
    /// digest per day so a day changed after filing can be pointed at.
    /// </summary>
    public class TaxSettlement
    {
        public const string TsvHeader = "id\tfrom\tto\tpaid_on\tamount\treference\tnote\tby\tat\tedited_by\tedited_at\tcancelled\tcancelled_by\tcancelled_at\tvat\tservice\treceipts\tdays";

        public string Id = "";
        public DateTime From, To;
        /// <summary>DateTime.MinValue while unknown.</summary>
        public DateTime PaidOn = DateTime.MinValue;
        public long Amount;
        public string Reference = "", Note = "";
        public string By = "", At = "";
        public string EditedBy = "", EditedAt = "";
        public bool Cancelled;
        public string CancelledBy = "", CancelledAt = "";
        /// <summary>The figures taken at filing (<see cref="TakeNumbers"/>).</summary>
        public long Vat, Service;
        public int Receipts;
        /// <summary>"yyyy-MM-dd" → { net VAT, net service, receipts, records } of each day that
        /// had receipts when the figures were taken.</summary>
        public Dictionary<string, long[]> DayFigures = new Dictionary<string, long[]>(StringComparer.Ordinal);
        /// <summary>False for a line that carries no day digest (the day check is then skipped).</summary>
        public bool HasDays = true;

        public bool Covers(DateTime day) { return day.Date >= From.Date && day.Date <= To.Date; }

        public bool Overlaps(DateTime from, DateTime to) { return From.Date <= to.Date && To.Date >= from.Date; }

        public TaxSettlement Copy()
        {
            TaxSettlement c = (TaxSettlement)MemberwiseClone();
            c.DayFigures = new Dictionary<string, long[]>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, long[]> kv in DayFigures) c.DayFigures[kv.Key] = (long[])kv.Value.Clone();
            return c;
        }

        /// <summary>Takes the period's figures from a report built over it.</summary>
        public void TakeNumbers(TaxReport r)
        {
            Vat = r.Total.NetVat;
            Service = r.Total.NetService;
            Receipts = r.Total.Receipts;
            DayFigures.Clear();
            HasDays = true;
            foreach (KeyValuePair<string, TaxTotals> kv in r.Days)
                if (kv.Value.Records > 0 || kv.Value.NetVat != 0)
                    DayFigures[kv.Key] = Figures(kv.Value);
        }

        public static long[] Figures(TaxTotals t)
        {
            return new long[] { t.NetVat, t.NetService, t.Receipts, t.Records };
        }

        public string ToTsv()
        {
            StringBuilder days = new StringBuilder();
            foreach (KeyValuePair<string, long[]> kv in DayFigures)
            {
                if (days.Length > 0) days.Append(';');
                days.Append(kv.Key).Append('=');
                for (int i = 0; i < kv.Value.Length; i++)
                {
                    if (i > 0) days.Append('/');
                    days.Append(kv.Value[i].ToString(CultureInfo.InvariantCulture));
                }
            }
            string[] f =
            {
                Clean(Id), D(From), D(To), PaidOn == DateTime.MinValue ? "" : D(PaidOn),
                Amount.ToString(CultureInfo.InvariantCulture), Clean(Reference), Clean(Note),
                Clean(By), Clean(At), Clean(EditedBy), Clean(EditedAt), Cancelled ? "1" : "0",
                Clean(CancelledBy), Clean(CancelledAt), Vat.ToString(CultureInfo.InvariantCulture),
                Service.ToString(CultureInfo.InvariantCulture), Receipts.ToString(CultureInfo.InvariantCulture),
                HasDays ? days.ToString() : "-"
            };
            return string.Join("\t", f);
        }

        /// <summary>A line of the file; null for the header, a blank line or one that does not
        /// read as a settlement.</summary>
        public static TaxSettlement FromTsv(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            string[] f = line.TrimEnd('\r', '\n').Split('\t');
            if (f.Length < 5 || f[0].Trim().Length == 0 || f[0] == "id") return null;
            TaxSettlement s = new TaxSettlement();
            s.Id = f[0].Trim();
            s.From = Day(f[1]);
            s.To = Day(f[2]);
            if (s.From == DateTime.MinValue || s.To == DateTime.MinValue) return null;
            s.PaidOn = Day(f[3]);
            if (!long.TryParse(f[4].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Amount)) return null;
            s.Reference = F(f, 5); s.Note = F(f, 6);
            s.By = F(f, 7); s.At = F(f, 8);
            s.EditedBy = F(f, 9); s.EditedAt = F(f, 10);
            s.Cancelled = F(f, 11) == "1";
            s.CancelledBy = F(f, 12); s.CancelledAt = F(f, 13);
            long.TryParse(F(f, 14), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Vat);
            long.TryParse(F(f, 15), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Service);
            int.TryParse(F(f, 16), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Receipts);
            string days = F(f, 17);
            s.HasDays = f.Length > 17 && days != "-";
            if (s.HasDays && days.Length > 0)
                foreach (string part in days.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0) continue;
                    string[] n = part.Substring(eq + 1).Split('/');
                    long[] v = new long[4];
                    for (int i = 0; i < n.Length && i < v.Length; i++)
                        long.TryParse(n[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v[i]);
                    s.DayFigures[part.Substring(0, eq)] = v;
                }
            return s;
        }

        private static string F(string[] f, int i) { return i < f.Length ? f[i].Trim() : ""; }

        private static string D(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        private static DateTime Day(string s)
        {
            DateTime d;
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                ? d : DateTime.MinValue;
        }

        /// <summary>Text made safe for one TSV field: tabs and line breaks become spaces.</summary>
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
    }
}
