using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The stock movement line and the sums over it. One movement is one line of
    /// data/stock/YYYY-MM.tsv, fields split by tabs, ended by CR LF:
    /// <c>at  till  seq  productId  delta  after  kind  reference  user</c>
    /// (at = the stamp's ISO time, till/seq = the stamp; delta and after invariant decimals;
    /// after = the product's stock once the move was made). A product's stock is the sum of
    /// its deltas: the first line of every product is an "opening" move from zero.
    /// </summary>
    public static class StockMoves
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The month file a moment belongs to ("2024-05"), by the till's own wall clock.</summary>
        public static string Month(DateTimeOffset when)
        {
            return when.ToString("yyyy-MM", Inv);
        }

        /// <summary>One movement line, CR LF included.</summary>
        public static string Line(Stamp stamp, string productId, decimal delta, decimal after, string kind, string reference, string user)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Tsv.Clean(stamp != null ? stamp.At : "")).Append('\t')
              .Append(Tsv.Clean(stamp != null ? stamp.Till : "")).Append('\t')
              .Append(stamp != null && stamp.Seq > 0 ? stamp.Seq.ToString(Inv) : "").Append('\t')
              .Append(Tsv.Clean(productId)).Append('\t')
              .Append(Num(delta)).Append('\t')
              .Append(Num(after)).Append('\t')
              .Append(Tsv.Clean(kind)).Append('\t')
              .Append(Tsv.Clean(reference)).Append('\t')
              .Append(Tsv.Clean(user)).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>The movement a line holds; null for a blank line, a '#' comment or a line
        /// that is not a movement (no product, no readable delta).</summary>
        public static Movement Parse(string raw)
        {
            if (raw == null) return null;
            string line = raw.TrimStart('\uFEFF').TrimEnd('\r', '\n');
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) return null;
            string[] f = line.Split('\t');
            if (f.Length < 7) return null;
            string pid = f[3].Trim();
            decimal delta, after;
            if (pid.Length == 0 || !decimal.TryParse(f[4].Trim(), NumberStyles.Number, Inv, out delta)) return null;
            if (!decimal.TryParse(f[5].Trim(), NumberStyles.Number, Inv, out after)) after = 0m;
            long seq;
            long.TryParse(f[2].Trim(), NumberStyles.Integer, Inv, out seq);
            Movement m = new Movement();
            m.Stamp = new Stamp { At = f[0].Trim(), Till = f[1].Trim(), Seq = seq };
            m.ProductId = pid;
            m.Delta = delta;
            m.After = after;
            m.Kind = f[6].Trim();
            m.Ref = f.Length > 7 ? f[7] : "";
            m.User = f.Length > 8 ? f[8] : "";
            return m;
        }

        /// <summary>The movements of a file's lines, unreadable lines left out.</summary>
        public static List<Movement> ParseAll(IEnumerable<string> lines)
        {
            List<Movement> list = new List<Movement>();
            if (lines == null) return list;
            foreach (string raw in lines)
            {
                Movement m = Parse(raw);
                if (m != null) list.Add(m);
            }
            return list;
        }

        /// <summary>Each product's stock as its movements add it up.</summary>
        public static Dictionary<string, decimal> Sums(IEnumerable<Movement> all, out int movements)
        {
            movements = 0;
            Dictionary<string, decimal> sums = new Dictionary<string, decimal>(StringComparer.Ordinal);
            if (all == null) return sums;
            foreach (Movement m in all)
            {
                if (m == null || string.IsNullOrEmpty(m.ProductId)) continue;
                decimal have;
                sums.TryGetValue(m.ProductId, out have);
                sums[m.ProductId] = have + m.Delta;
                movements++;
            }
            return sums;
        }

        /// <summary>The products whose stock is not what their movements add up to, as log
        /// lines. A product without movements should hold nothing.</summary>
        public static List<string> Mismatches(IEnumerable<KeyValuePair<Product, decimal>> snapshot, Dictionary<string, decimal> sums)
        {
            List<string> list = new List<string>();
            if (snapshot == null) return list;
            foreach (KeyValuePair<Product, decimal> kv in snapshot)
            {
                Product p = kv.Key;
                if (p == null) continue;
                decimal sum = 0m;
                bool has = sums != null && sums.TryGetValue(p.Id ?? "", out sum);
                if (sum == kv.Value) continue;
                list.Add((p.Id ?? "") + " " + (p.Name ?? "") + ": stock " + Num(kv.Value) + ", movements add up to " + Num(sum)
                    + (has ? "" : " (no movements)") + ", off by " + Num(kv.Value - sum));
            }
            return list;
        }

        /// <summary>The opening moves still owed: one per product that holds stock and has no
        /// movement in the history yet, from zero to its stock.</summary>
        public static List<Movement> OpeningLines(IEnumerable<Product> products, IEnumerable<Movement> history)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            if (history != null) foreach (Movement m in history) if (m != null && !string.IsNullOrEmpty(m.ProductId)) seen.Add(m.ProductId);
            List<Movement> list = new List<Movement>();
            if (products == null) return list;
            foreach (Product p in products)
            {
                if (p == null || string.IsNullOrEmpty(p.Id) || p.Stock == 0m || seen.Contains(p.Id)) continue;
                seen.Add(p.Id);
                list.Add(Move(p.Id, p.Stock, p.Stock, StockLog.Opening, "opening", ""));
            }
            return list;
        }

        /// <summary>The moves that bring the logged sums in line with the products' stock.</summary>
        public static List<Movement> ReconcileLines(IEnumerable<Product> products, Dictionary<string, decimal> sums, string kind, string reference, string user)
        {
            List<Movement> list = new List<Movement>();
            if (products == null) return list;
            HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
            foreach (Product p in products)
            {
                if (p == null || string.IsNullOrEmpty(p.Id) || !done.Add(p.Id)) continue;
                decimal sum = 0m;
                if (sums != null) sums.TryGetValue(p.Id, out sum);
                if (sum == p.Stock) continue;
                list.Add(Move(p.Id, p.Stock - sum, p.Stock, kind, reference, user));
            }
            return list;
        }

        /// <summary>The kind a sale's stock moves are written under: "sale" for a sale, "void"
        /// for a void or a sale taken back (sign -1), "return" for a return.</summary>
        public static string SaleKind(Sale s, int sign)
        {
            string k = s != null ? (s.Kind ?? "").Trim().ToUpperInvariant() : "";
            if (k == "VOID") return StockLog.Void;
            if (k == "RETURN") return StockLog.Return;
            return sign < 0 ? StockLog.Void : StockLog.Sale;
        }

        /// <summary>The reference a sale's stock moves carry: its receipt number, and the till
        /// and sequence it was stamped with when it has a stamp.</summary>
        public static string SaleReference(Sale s)
        {
            if (s == null) return "receipt";
            string r = "receipt " + s.DisplayNo;
            if (s.Stamp != null && s.Stamp.IsSet) r += " @" + s.Stamp.Till + "." + s.Stamp.Seq.ToString(Inv);
            return r;
        }

        static Movement Move(string pid, decimal delta, decimal after, string kind, string reference, string user)
        {
            Movement m = new Movement();
            m.ProductId = pid;
            m.Delta = delta;
            m.After = after;
            m.Kind = kind ?? "";
            m.Ref = reference ?? "";
            m.User = user ?? "";
            return m;
        }

        static string Num(decimal v) { return v.ToString(Inv); }
    }
}
