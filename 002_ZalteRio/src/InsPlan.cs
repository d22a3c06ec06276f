using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// One instalment plan, as a line of instalments.tsv. The file is only ever appended to: a
    /// cancellation or a new schedule is the same plan again with a higher Rev, and the latest
    /// line of each plan is the one that stands (<see cref="ParseLines"/>). Money in minor units:
    /// the sale's Total, the Down payment and the Deposits used at the sale; what is left of the
    /// total plus the Fee (the mark-up, VAT included: FeeVat at FeeVatPctH, taxed as FeeTax
    /// "vat", "exempt" or "cbe") is spread over the Items.
    /// </summary>
    public class InsPlan
    {
        public string Id = "";
        public int Rev;
        /// <summary>When the plan was made and when this line was written (ISO 8601).</summary>
        public string Made = "", At = "";
        public string By = "";
        public string Customer = "", Name = "", Phone = "";
        /// <summary>The sale's number as shown, and its receipt number.</summary>
        public string Receipt = "";
        public int ReceiptNo;
        public long Total, Down, Deposits, Fee, FeeVat, FeeVatPctH;
        public string DownTender = "";
        public string FeeTax = "";
        public int Count;
        public string Every = "month";
        public string First = "";
        public List<InsItem> Items = new List<InsItem>();
        public bool IsVoid;
        public string VoidWhy = "";
        public string Note = "";

        /// <summary>What the sale left to pay before the mark-up.</summary>
        public long Principal { get { return Math.Max(0L, Total - Down - Deposits); } }

        /// <summary>The instalments added up.</summary>
        public long Scheduled
        {
            get
            {
                long t = 0;
                foreach (InsItem it in Items) t += it.Amount;
                return t;
            }
        }

        public InsPlan Copy()
        {
            InsPlan p = (InsPlan)MemberwiseClone();
            p.Items = new List<InsItem>();
            foreach (InsItem it in Items) p.Items.Add(new InsItem { No = it.No, DueDate = it.DueDate, Amount = it.Amount });
            return p;
        }

        /// <summary>Text made safe for one field of the file and cut to <paramref name="max"/>
        /// characters: tabs and line breaks become spaces, ends are trimmed; null is empty.</summary>
        public static string Cut(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string t = s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            return max > 0 && t.Length > max ? t.Substring(0, max).Trim() : t;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public string Line()
        {
            StringBuilder items = new StringBuilder();
            foreach (InsItem it in Items)
            {
                if (items.Length > 0) items.Append(';');
                items.Append(it.No.ToString(Inv)).Append('@').Append(it.DueDate.ToString("yyyy-MM-dd", Inv)).Append('@').Append(it.Amount.ToString(Inv));
            }
            string[] f =
            {
                Cut(Id, 64), Rev.ToString(Inv), Cut(Made, 40), Cut(At, 40), Cut(By, 60), Cut(Customer, 64), Cut(Name, 120), Cut(Phone, 40),
                Cut(Receipt, 40), ReceiptNo.ToString(Inv), Total.ToString(Inv), Down.ToString(Inv), Cut(DownTender, 10),
                Deposits.ToString(Inv), Fee.ToString(Inv), FeeVat.ToString(Inv), Cut(FeeTax, 10), FeeVatPctH.ToString(Inv),
                Count.ToString(Inv), Cut(Every, 10), Cut(First, 10), items.ToString(), IsVoid ? "1" : "0", Cut(VoidWhy, 200), Cut(Note, 200)
            };
            return string.Join("\t", f) + "\r\n";
        }

        /// <summary>One plan from a line; null for a line that is not one.</summary>
        public static InsPlan Parse(string line)
        {
            if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal)) return null;
            string[] f = line.TrimEnd('\r', '\n').Split('\t');
            if (f.Length < 22 || f[0].Trim().Length == 0) return null;
            InsPlan p = new InsPlan();
            p.Id = f[0].Trim();
            p.Rev = I(f[1]);
            p.Made = f[2]; p.At = f[3]; p.By = f[4];
            p.Customer = f[5].Trim(); p.Name = f[6]; p.Phone = f[7];
            p.Receipt = f[8]; p.ReceiptNo = I(f[9]);
            p.Total = L(f[10]); p.Down = L(f[11]); p.DownTender = f[12];
            p.Deposits = L(f[13]); p.Fee = L(f[14]); p.FeeVat = L(f[15]); p.FeeTax = f[16]; p.FeeVatPctH = L(f[17]);
            p.Count = I(f[18]); p.Every = f[19].Trim().Length > 0 ? f[19].Trim() : "month"; p.First = f[20].Trim();
            foreach (string part in f[21].Split(';'))
            {
                string[] x = part.Split('@');
                DateTime due;
                if (x.Length != 3 || !DateTime.TryParseExact(x[1], "yyyy-MM-dd", Inv, DateTimeStyles.None, out due)) continue;
                p.Items.Add(new InsItem { No = I(x[0]), DueDate = due, Amount = L(x[2]) });
            }
            p.IsVoid = f.Length > 22 && f[22] == "1";
            p.VoidWhy = f.Length > 23 ? f[23] : "";
            p.Note = f.Length > 24 ? f[24] : "";
            return p;
        }

        /// <summary>The plans a file holds: for each plan its latest line (the highest Rev; of
        /// equal ones the later line), in the order the plans first appear.</summary>
        public static List<InsPlan> ParseLines(IEnumerable<string> lines)
        {
            List<InsPlan> list = new List<InsPlan>();
            Dictionary<string, int> at = new Dictionary<string, int>(StringComparer.Ordinal);
            if (lines == null) return list;
            foreach (string line in lines)
            {
                InsPlan p = Parse(line);
                if (p == null) continue;
                int i;
                if (!at.TryGetValue(p.Id, out i)) { at[p.Id] = list.Count; list.Add(p); }
                else if (p.Rev >= list[i].Rev) list[i] = p;
            }
            return list;
        }

        private static int I(string s)
        {
            int v;
            return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, Inv, out v) ? v : 0;
        }

        private static long L(string s)
        {
            long v;
            return long.TryParse((s ?? "").Trim(), NumberStyles.Integer, Inv, out v) ? v : 0;
        }
    }
}
