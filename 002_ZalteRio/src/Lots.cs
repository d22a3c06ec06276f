/*
 * Keeps stock lots in memory as lists of Lot and on disk as tab-separated text, and answers
 * questions about those lists. Parse and Text read and write lots.tsv with one lot per line in
 * Header's column order; MoveLine and ParseMoves do the same one line at a time for the moves
 * file. The query methods never change a lot: each builds a new list, and the ordered ones sort
 * with FifoCompare, so the first element is the lot to take stock from first. A null list gives an
 * empty result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>Lots (batches) of stock: the file lots.tsv, the moves file lots-moves.tsv,
    /// and the questions asked of a list of lots. Oldest-first ("first expiry, first out")
    /// order is earliest expiry, then earliest received; lots without an expiry come last.</summary>
    public static class Lots
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// It starts with '#', so Parse skips it as a comment. Text writes its columns in this
        /// order, and Parse's field indexes assume the same order.
        /// </summary>
        public const string Header = "# id\tproduct\tref\treceived\tqty\tunitCost\texpiry\ttime\tsupplierId\tsupplier\tpo\tby\ttill\tseq\tat   - lots, UTF-8";

        /// <summary>
        /// Linear search that returns the first lot with a matching id. It returns null for a null
        /// list, an empty id or no match.
        /// </summary>
        public static Lot Find(IEnumerable<Lot> lots, string id)
        {
            if (lots == null || string.IsNullOrEmpty(id)) return null;
            foreach (Lot l in lots)
                if (l != null && l.Id == id) return l;
            return null;
        }

        /// <summary>First expiry, first out.</summary>
        public static int FifoCompare(Lot a, Lot b)
        {
            // A lot with an expiry sorts before one without: a dated lot against an undated one
            // gives -1.
            bool ea = a.HasExpiry, eb = b.HasExpiry;
            if (ea != eb) return ea ? -1 : 1;
            if (ea)
            {
                int c = a.Expiry.CompareTo(b.Expiry);
                if (c != 0) return c;
            }
            // Ties fall to receive time and then to ordinal Id. This makes the order total, which
            // matters because List.Sort is not stable.
            int t = a.Time.CompareTo(b.Time);
            return t != 0 ? t : string.CompareOrdinal(a.Id, b.Id);
        }

        /// <summary>The lots still holding stock, oldest first.</summary>
        public static List<Lot> OpenLots(IEnumerable<Lot> lots)
        {
            List<Lot> list = new List<Lot>();
            if (lots == null) return list;
            foreach (Lot l in lots)
                if (l != null && l.Qty > 0m) list.Add(l);
            list.Sort(FifoCompare);
            return list;
        }

        /// <summary>One product's lots, oldest first; with <paramref name="openOnly"/> only
        /// those still holding stock.</summary>
        public static List<Lot> Of(IEnumerable<Lot> lots, string productId, bool openOnly)
        {
            List<Lot> list = new List<Lot>();
            if (lots == null || string.IsNullOrEmpty(productId)) return list;
            foreach (Lot l in lots)
                if (l != null && l.ProductId == productId && (!openOnly || l.Qty > 0m)) list.Add(l);
            list.Sort(FifoCompare);
            return list;
        }

        /// <summary>The open lots expired already or expiring within the days given, soonest first.</summary>
        public static List<Lot> Expiring(IEnumerable<Lot> lots, int days, DateTime today)
        {
            List<Lot> list = new List<Lot>();
            foreach (Lot l in OpenLots(lots))
                if (l.HasExpiry && (l.Expired(today) || l.ExpiringWithin(days, today))) list.Add(l);
            return list;
        }

        /// <summary>The product's stock that no open lot accounts for.</summary>
        public static decimal Unlotted(Product p, IEnumerable<Lot> lotsOfProduct)
        {
            // Lots of other products are ignored even when they are passed in.
            if (p == null) return 0m;
            decimal inLots = 0m;
            if (lotsOfProduct != null)
                foreach (Lot l in lotsOfProduct)
                    if (l != null && l.ProductId == p.Id && l.Qty > 0m) inLots += l.Qty;
            // The result goes negative when the lots hold more than Stock. For example, a stock of
            // 10 with open lots of 4 and 3 gives 3.
            return p.Stock - inLots;
        }

        /// <summary>The lines of the sales given that were sold from a lot already expired on
        /// the day of the sale; a line whose receipt was voided afterwards is marked so.</summary>
        public static List<ExpiredSold> ExpiredSales(IEnumerable<Sale> sales, IEnumerable<Lot> lots)
        {
            List<ExpiredSold> rows = new List<ExpiredSold>();
            if (sales == null) return rows;
            // The sales are copied so they can be enumerated twice: once for voids, once for
            // sales.
            List<Sale> all = new List<Sale>(sales);
            HashSet<int> voided = new HashSet<int>();
            // Voids are gathered first, so a void listed after its sale still marks that sale.
            foreach (Sale s in all) if (s.Kind == "VOID") voided.Add(s.ReceiptNo);
            foreach (Sale s in all)
            {
                if (s.Kind != "SALE") continue;
                foreach (SaleLine l in s.Lines)
                {
                    // Lines with no lot or with a zero or negative quantity cannot have been sold
                    // from an expired lot.
                    if (string.IsNullOrEmpty(l.Lot) || l.Qty <= 0m) continue;
                    Lot lot = Find(lots, l.Lot);
                    // Only calendar days are compared. A lot expiring on the day of the sale does
                    // not count; one that expired the day before does.
                    if (lot == null || !lot.HasExpiry || lot.Expiry.Date >= s.Time.Date) continue;
                    ExpiredSold r = new ExpiredSold();
                    r.Time = s.Time;
                    r.Receipt = s.DisplayNo;
                    r.Product = l.Name;
                    r.Lot = lot.Label;
                    r.Qty = l.Qty;
                    r.Cashier = s.Cashier ?? "";
                    r.Voided = voided.Contains(s.ReceiptNo);
                    rows.Add(r);
                }
            }
            // Newest first.
            rows.Sort((a, b) => b.Time.CompareTo(a.Time));
            return rows;
        }

        #region Files

        /// <summary>
        /// Tabs and line breaks become spaces, so a value cannot split a field or a line.
        /// </summary>
        static string Clean(string s)
        {
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>
        /// DateTime.MinValue stands for "no date" and is written as an empty field. ReadDate maps
        /// empty or unreadable text back to MinValue, so "no date" survives a save and a load.
        /// </summary>
        static string Day(DateTime d) { return d > DateTime.MinValue ? d.ToString("yyyy-MM-dd", Inv) : ""; }
        static string Moment(DateTime d) { return d > DateTime.MinValue ? d.ToString("yyyy-MM-dd HH:mm:ss", Inv) : ""; }

        static DateTime ReadDate(string s)
        {
            DateTime d;
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            // It accepts a full timestamp, one without seconds, or a bare day, all in invariant
            // culture.
            if (DateTime.TryParseExact(s.Trim(), new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" }, Inv, DateTimeStyles.None, out d)) return d;
            return DateTime.MinValue;
        }

        static decimal ReadDec(string s)
        {
            decimal v;
            // Unreadable or empty text reads as 0.
            return decimal.TryParse((s ?? "").Trim(), NumberStyles.Number, Inv, out v) ? v : 0m;
        }

        /// <summary>
        /// Up to six decimals with no trailing zeros, so 2.500 is written "2.5".
        /// </summary>
        static string Dec(decimal v) { return v.ToString("0.######", Inv); }

        /// <summary>The lots of lots.tsv (comment and broken lines skipped).</summary>
        public static List<Lot> Parse(IEnumerable<string> lines)
        {
            List<Lot> list = new List<Lot>();
            if (lines == null) return list;
            foreach (string raw in lines)
            {
                // The byte-order mark is stripped, so a file written with one still parses its
                // first line.
                string ln = (raw ?? "").TrimStart('\uFEFF');
                if (ln.Trim().Length == 0 || ln.StartsWith("#")) continue;
                string[] f = ln.Split('\t');
                // A line needs at least five fields and a non-blank id. Fields after the fifth are
                // optional and, when missing, leave the Lot's defaults.
                if (f.Length < 5 || f[0].Trim().Length == 0) continue;
                Lot l = new Lot();
                l.Id = f[0].Trim();
                l.ProductId = f[1].Trim();
                // Ref, like the supplier, purchase-order and cashier fields, is kept untrimmed,
                // while Id and ProductId are trimmed.
                l.Ref = f[2];
                l.Received = ReadDec(f[3]);
                l.Qty = ReadDec(f[4]);
                if (f.Length > 5) l.UnitCost = ReadDec(f[5]);
                if (f.Length > 6) l.Expiry = ReadDate(f[6]);
                if (f.Length > 7) l.Time = ReadDate(f[7]);
                if (f.Length > 8) l.SupplierId = f[8];
                if (f.Length > 9) l.SupplierName = f[9];
                if (f.Length > 10) l.PoId = f[10];
                if (f.Length > 11) l.Cashier = f[11];
                // A stamp is built only when all three stamp fields are present. An unreadable seq
                // leaves 0.
                if (f.Length > 14)
                {
                    long seq;
                    long.TryParse(f[13].Trim(), NumberStyles.Integer, Inv, out seq);
                    l.Stamp = new Stamp { Till = f[12].Trim(), Seq = seq, At = f[14].Trim() };
                }
                list.Add(l);
            }
            return list;
        }

        /// <summary>The whole lots.tsv for a list of lots.</summary>
        public static string Text(IEnumerable<Lot> lots)
        {
            StringBuilder sb = new StringBuilder();
            // Lines end with CRLF.
            sb.Append(Header).Append("\r\n");
            if (lots != null)
                foreach (Lot l in lots)
                {
                    if (l == null) continue;
                    // A lot without a stamp writes empty till, seq and at fields.
                    Stamp st = l.Stamp ?? new Stamp();
                    sb.Append(Clean(l.Id)).Append('\t').Append(Clean(l.ProductId)).Append('\t')
                      .Append(Clean(l.Ref)).Append('\t')
                      .Append(Dec(l.Received)).Append('\t').Append(Dec(l.Qty)).Append('\t')
                      .Append(Dec(l.UnitCost)).Append('\t').Append(Day(l.Expiry)).Append('\t')
                      .Append(Moment(l.Time)).Append('\t').Append(Clean(l.SupplierId)).Append('\t')
                      .Append(Clean(l.SupplierName)).Append('\t').Append(Clean(l.PoId)).Append('\t')
                      .Append(Clean(l.Cashier)).Append('\t').Append(Clean(st.Till)).Append('\t')
                      .Append(st.Seq > 0 ? st.Seq.ToString(Inv) : "").Append('\t').Append(Clean(st.At)).Append("\r\n");
                }
            return sb.ToString();
        }

        /// <summary>One line of lots-moves.tsv: the stamp (till, seq, at), the lot, the
        /// product, the change, the lot's quantity after it, the kind, the reference and who.</summary>
        public static string MoveLine(Stamp stamp, string lotId, string productId, decimal delta, decimal after, string kind, string reference, string user)
        {
            Stamp st = stamp ?? new Stamp();
            // Unlike Text, seq is always written as a number here, even when it is 0.
            return Clean(st.Till) + "\t" + st.Seq.ToString(Inv) + "\t" + Clean(st.At) + "\t" + Clean(lotId) + "\t" + Clean(productId)
                + "\t" + Dec(delta) + "\t" + Dec(after) + "\t" + Clean(kind) + "\t" + Clean(reference) + "\t" + Clean(user) + "\r\n";
        }

        public static List<LotMove> ParseMoves(IEnumerable<string> lines)
        {
            List<LotMove> list = new List<LotMove>();
            if (lines == null) return list;
            foreach (string raw in lines)
            {
                string ln = (raw ?? "").TrimStart('\uFEFF');
                if (ln.Trim().Length == 0 || ln.StartsWith("#")) continue;
                string[] f = ln.Split('\t');
                // The first eight fields are required; reference and user are optional and default
                // to empty.
                if (f.Length < 8) continue;
                long seq;
                // An unreadable seq becomes 0.
                long.TryParse(f[1].Trim(), NumberStyles.Integer, Inv, out seq);
                LotMove m = new LotMove();
                m.Stamp = new Stamp { Till = f[0].Trim(), Seq = seq, At = f[2].Trim() };
                m.LotId = f[3].Trim();
                m.ProductId = f[4].Trim();
                m.Delta = ReadDec(f[5]);
                m.After = ReadDec(f[6]);
                m.Kind = f[7].Trim();
                m.Ref = f.Length > 8 ? f[8] : "";
                m.User = f.Length > 9 ? f[9] : "";
                list.Add(m);
            }
            return list;
        }
        #endregion
    }
}
