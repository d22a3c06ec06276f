using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// A stock take in progress: the counts made so far, kept in data/stocktake.tsv so a count
    /// can be left and picked up again (a header line "# stocktake  &lt;started ISO&gt;  &lt;by&gt;",
    /// then "productId  counted" per counted product). Comparing puts each count beside the
    /// book stock; applying sets every counted product to its count (kind "stocktake", one
    /// reference for the whole take) and closes the take. Dishes are never counted.
    /// </summary>
    public sealed class StockTake
    {
        public const string FileName = "stocktake.tsv";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public DateTimeOffset Started;
        public string By = "";
        /// <summary>The counts by product id.</summary>
        public readonly Dictionary<string, decimal> Counts = new Dictionary<string, decimal>(StringComparer.Ordinal);

        public static string PathOf { get { return Path.Combine(Store.DataDir, FileName); } }

        /// <summary>A take has been started and is neither applied nor discarded.</summary>
        public static bool IsOpen { get { try { return File.Exists(PathOf); } catch { return false; } } }

        /// <summary>The take in progress, or a fresh one (not yet saved) when none is open.</summary>
        public static StockTake Load(string by)
        {
            StockTake t = new StockTake { Started = Host.Clock.NowOffset, By = by ?? "" };
            string path = PathOf;
            if (!File.Exists(path)) return t;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.TrimStart('\uFEFF').TrimEnd('\r', '\n');
                if (line.Trim().Length == 0) continue;
                string[] f = line.Split('\t');
                if (f[0].Trim() == "# stocktake")
                {
                    DateTimeOffset at;
                    if (f.Length > 1 && Stamps.TryParseIso(f[1], out at)) t.Started = at;
                    if (f.Length > 2) t.By = f[2].Trim();
                    continue;
                }
                if (line.StartsWith("#", StringComparison.Ordinal) || f.Length < 2) continue;
                decimal q;
                if (f[0].Trim().Length > 0 && decimal.TryParse(f[1].Trim(), NumberStyles.Number, Inv, out q)) t.Counts[f[0].Trim()] = q;
            }
            return t;
        }

        /// <summary>Writes the counts; from then on the take is open.</summary>
        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("# stocktake\t").Append(Stamps.Iso(Started)).Append('\t').Append(Tsv.Clean(By)).Append("\r\n");
            foreach (KeyValuePair<string, decimal> kv in Counts)
                sb.Append(Tsv.Clean(kv.Key)).Append('\t').Append(kv.Value.ToString(Inv)).Append("\r\n");
            Directory.CreateDirectory(Store.DataDir);
            Store.WriteAtomic(PathOf, sb.ToString());
        }

        /// <summary>Drops the take and its counts.</summary>
        public static void Discard()
        {
            string path = PathOf;
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>Whether a product can be counted: a dish keeps no count of its own.</summary>
        public static bool Countable(Product p)
        {
            return p != null && !string.IsNullOrEmpty(p.Id) && !DishDesk.IsDish(p);
        }

        public void Count(Product p, decimal counted)
        {
            if (!Countable(p)) return;
            Counts[p.Id] = p.Fractional ? Math.Max(0m, counted) : Math.Max(0m, Math.Truncate(counted));
        }

        /// <summary>Adds to a product's count (a scan adds one, a pack's scan its units).</summary>
        public decimal Add(Product p, decimal more)
        {
            if (!Countable(p)) return 0m;
            decimal have;
            Counts.TryGetValue(p.Id, out have);
            Count(p, have + more);
            return Counts[p.Id];
        }

        public void Clear(Product p) { if (p != null) Counts.Remove(p.Id ?? ""); }

        public bool Has(Product p) { return p != null && Counts.ContainsKey(p.Id ?? ""); }

        /// <summary>One product beside its count.</summary>
        public sealed class Line
        {
            public Product Product;
            public decimal Book;
            public bool Counted;
            public decimal Count;
            /// <summary>Count less book (negative = less on the shelf than the books say).</summary>
            public decimal Diff { get { return Counted ? Count - Book : 0m; } }
            public decimal DiffValue { get { return Money.Round(Diff * (Product != null ? Product.Cost : 0m)); } }
        }

        /// <summary>Every countable product (or only the counted ones), by category and name,
        /// with its book stock and count.</summary>
        public List<Line> Compare(IEnumerable<Product> products, bool countedOnly)
        {
            List<Line> list = new List<Line>();
            if (products == null) return list;
            foreach (Product p in products)
            {
                if (!Countable(p)) continue;
                decimal c;
                bool has = Counts.TryGetValue(p.Id, out c);
                if (countedOnly && !has) continue;
                if (!has && !p.Active && p.Stock == 0m) continue;
                list.Add(new Line { Product = p, Book = p.Stock, Counted = has, Count = c });
            }
            list.Sort(delegate(Line a, Line b)
            {
                int x = string.Compare(a.Product.Category, b.Product.Category, StringComparison.CurrentCultureIgnoreCase);
                return x != 0 ? x : string.Compare(a.Product.Name, b.Product.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return list;
        }

        /// <summary>The value of the differences over the counted products.</summary>
        public decimal DiffValue(IEnumerable<Product> products)
        {
            decimal v = 0m;
            foreach (Line l in Compare(products, true)) v += l.DiffValue;
            return v;
        }

        /// <summary>Sets every counted product to its count, as one batch, and closes the
        /// take; returns how many products changed. A product no longer in the list is skipped.</summary>
        public int Apply(IList<Product> products, IStockWriter stock, string user)
        {
            if (stock == null) throw new InvalidOperationException("no stock writer");
            int changed = 0;
            lock (stock.Lock)
            {
                IStockBatch batch = stock.Begin();
                string reference = "stocktake#" + Events.Take().Seq.ToString(Inv);
                foreach (Line l in Compare(products, true))
                {
                    // A count gives an untracked product a par, so its stock is kept from now on.
                    if (l.Product.Par <= 0m) l.Product.Par = l.Count > 0m ? l.Count : 1m;
                    decimal delta = l.Count - l.Product.Stock;
                    if (delta == 0m) continue;
                    batch.Move(l.Product, delta, StockLog.StockTake, reference, user);
                    changed++;
                }
                batch.Commit();
            }
            Discard();
            return changed;
        }
    }
}
