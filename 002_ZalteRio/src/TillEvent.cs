using System;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// One till event worth a manager's eye: a line removed or reduced before payment, a cart
    /// cleared, the drawer opened with no sale. Amounts are in piastres (minor units), the
    /// quantity in thousandths. Kept as one tab-separated line in till-events.tsv and sent to
    /// the cloud as JSON.
    /// </summary>
    public sealed class TillEvent
    {
        public string Id = "";
        /// <summary>"line_removed", "line_reduced", "cart_cleared" or "no_sale".</summary>
        public string Kind = "";
        /// <summary>ISO 8601 with the till's own offset.</summary>
        public string At = "";
        public string Cashier = "";
        public string CashierId = "";
        public string Till = "";
        /// <summary>The start of the shift it happened in ("" when none was open).</summary>
        public string Shift = "";
        public string Pid = "";
        public string Name = "";
        public long Qty;
        public long Amount;
        public long HeldNo;
        public int Lines;

        static readonly string[] Columns = { "id", "kind", "at", "cashier", "cashier_id", "till", "shift", "pid", "name", "qty", "amount", "held_no", "lines" };

        /// <summary>A new id: the till's part, the moment to the millisecond and a random tail.</summary>
        public static string NewId(string till, DateTimeOffset at)
        {
            var sb = new StringBuilder();
            foreach (char c in till ?? "") if (char.IsLetterOrDigit(c) && c < 128) sb.Append(c);
            return (sb.Length > 0 ? sb.ToString() : "t") + "-" + at.UtcDateTime.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)
                + "-" + Ids.New().Substring(0, 8);
        }

        public JsonObj ToJson()
        {
            var o = new JsonObj();
            o.Set("id", Id).Set("kind", Kind).Set("at", At).Set("cashier", Cashier).Set("cashier_id", CashierId)
             .Set("till", Till).Set("shift", Shift);
            if (Kind == "line_removed" || Kind == "line_reduced")
                o.Set("pid", Pid).Set("name", Name).Set("qty", Qty).Set("amount", Amount).Set("held_no", HeldNo);
            else if (Kind == "cart_cleared")
                o.Set("lines", Lines).Set("amount", Amount);
            return o;
        }

        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        /// <summary>The event as one file line (ends with CRLF).</summary>
        public string Line()
        {
            string[] v =
            {
                Clean(Id), Clean(Kind), Clean(At), Clean(Cashier), Clean(CashierId), Clean(Till), Clean(Shift), Clean(Pid), Clean(Name),
                Qty.ToString(CultureInfo.InvariantCulture), Amount.ToString(CultureInfo.InvariantCulture),
                HeldNo.ToString(CultureInfo.InvariantCulture), Lines.ToString(CultureInfo.InvariantCulture),
            };
            return string.Join("\t", v) + "\r\n";
        }

        /// <summary>The file's first line, naming the columns.</summary>
        public static string Header { get { return "# " + string.Join("\t", Columns) + "\r\n"; } }

        /// <summary>An event from a file line; null for the header, a blank or a damaged line.</summary>
        public static TillEvent Parse(string line)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal)) return null;
            string[] p = line.TrimEnd('\r', '\n').Split('\t');
            if (p.Length < Columns.Length || p[0].Length == 0 || p[1].Length == 0) return null;
            var e = new TillEvent { Id = p[0], Kind = p[1], At = p[2], Cashier = p[3], CashierId = p[4], Till = p[5], Shift = p[6], Pid = p[7], Name = p[8] };
            if (!long.TryParse(p[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Qty)
                || !long.TryParse(p[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Amount)
                || !long.TryParse(p[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.HeldNo)
                || !int.TryParse(p[12], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Lines)) return null;
            return e;
        }
    }
}
