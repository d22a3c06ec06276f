using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Purchase orders: the po\&lt;id&gt;.tsv file format, lines built from products or from an
    /// imported CSV/TSV file, receiving deliveries against the lines, closing and cancelling.
    ///
    /// The file is tab-separated, CR LF, UTF-8; a '#' line is a comment. One "PO" row: id, number,
    /// time, supplier id, supplier name, status, expected date, who placed it, note, then the
    /// stamp (till, sequence, ISO time). One "L" row per line: product id, name, barcode, pieces,
    /// packs, pieces a pack, cost of a piece, pieces received. Numbers and dates invariant.
    /// </summary>
    public static class PurchaseOrders
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ------------------------------------------------------------ the file

        public static string Text(PurchaseOrder po)
        {
            var sb = new StringBuilder();
            sb.Append("# purchase order ").Append(po.Number).Append("\r\n");
            Stamp st = po.Stamp ?? new Stamp();
            Row(sb, "PO", po.Id, po.No.ToString(Inv), Time(po.Time), po.SupplierId, po.SupplierName, po.Status,
                po.Expected == DateTime.MinValue ? "" : po.Expected.ToString("yyyy-MM-dd", Inv), po.Cashier, po.Note,
                st.Till ?? "", st.Seq > 0 ? st.Seq.ToString(Inv) : "", st.At ?? "");
            foreach (PoLine l in po.Lines)
            {
                if (l == null) continue;
                Row(sb, "L", l.ProductId, l.ProductName, l.Barcode, N(l.Qty), l.Packs.ToString(Inv), N(l.UnitsPerPack),
                    N(l.UnitCost), N(l.Received));
            }
            return sb.ToString();
        }

        /// <summary>The order a file holds; null when it holds none.</summary>
        public static PurchaseOrder Parse(string[] lines)
        {
            if (lines == null) return null;
            PurchaseOrder po = null;
            var items = new List<PoLine>();
            foreach (string raw in lines)
            {
                if (raw == null) continue;
                string line = raw.TrimStart('\uFEFF').TrimEnd('\r', '\n');
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                string[] f = line.Split('\t');
                if (f[0] == "PO" && po == null)
                {
                    po = new PurchaseOrder();
                    po.Id = F(f, 1).Trim();
                    po.No = (int)Num(F(f, 2));
                    po.Time = When(F(f, 3));
                    po.SupplierId = F(f, 4).Trim();
                    po.SupplierName = F(f, 5);
                    string status = F(f, 6).Trim().ToUpperInvariant();
                    po.Status = status.Length > 0 ? status : "OPEN";
                    po.Expected = When(F(f, 7));
                    po.Cashier = F(f, 8);
                    po.Note = F(f, 9);
                    po.Stamp = new Stamp { Till = F(f, 10).Trim(), Seq = (long)Num(F(f, 11)), At = F(f, 12).Trim() };
                }
                else if (f[0] == "L")
                {
                    items.Add(new PoLine
                    {
                        ProductId = F(f, 1).Trim(), ProductName = F(f, 2), Barcode = F(f, 3).Trim(),
                        Qty = Num(F(f, 4)), Packs = (int)Num(F(f, 5)), UnitsPerPack = Num(F(f, 6)),
                        UnitCost = Num(F(f, 7)), Received = Num(F(f, 8))
                    });
                }
            }
            if (po == null) return null;
            po.Lines.AddRange(items);
            return po;
        }

        /// <summary>Newest first (by time, then by number).</summary>
        public static void SortNewestFirst(List<PurchaseOrder> list)
        {
            list.Sort(delegate(PurchaseOrder a, PurchaseOrder b)
            {
                int c = b.Time.CompareTo(a.Time);
                return c != 0 ? c : b.No.CompareTo(a.No);
            });
        }

        static void Row(StringBuilder sb, params string[] fields)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append('\t');
                sb.Append(Tsv.Clean(fields[i]));
            }
            sb.Append("\r\n");
        }

        static string F(string[] f, int i) { return i < f.Length ? f[i] : ""; }

        static string N(decimal v) { return v.ToString(Inv); }

        static string Time(DateTime t) { return t == DateTime.MinValue ? "" : t.ToString("yyyy-MM-dd HH:mm:ss", Inv); }

        static decimal Num(string s)
        {
            decimal v;
            return decimal.TryParse((s ?? "").Trim(), NumberStyles.Number, Inv, out v) ? v : 0m;
        }

        static DateTime When(string s)
        {
            string t = (s ?? "").Trim();
            if (t.Length == 0) return DateTime.MinValue;
            DateTime d;
            if (DateTime.TryParseExact(t, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" }, Inv, DateTimeStyles.None, out d)) return d;
            return Fmt.ParseDate(t);
        }

        // ------------------------------------------------------------ lines

        /// <summary>An order line for a product: by the pack when packs are given and the product
        /// has a pack (pieces = packs × pieces a pack), else by the piece. A negative cost takes
        /// the product's own cost.</summary>
        public static PoLine LineFor(Product p, decimal qty, int packs, decimal cost)
        {
            var l = new PoLine { ProductId = p.Id, ProductName = p.Name, Barcode = p.Barcode ?? "" };
            l.UnitsPerPack = p.HasPack ? p.UnitsPerPack : 0m;
            if (packs > 0 && p.HasPack)
            {
                l.Packs = packs;
                l.Qty = packs * p.UnitsPerPack;
            }
            else l.Qty = packs > 0 && qty <= 0 ? packs : qty;
            l.UnitCost = cost >= 0 ? cost : p.Cost;
            return l;
        }

        /// <summary>The cost of a piece delivered: the one typed on delivery, else the ordered one.</summary>
        public static decimal CostOf(PoLine line, PoDelivery d)
        {
            return d != null && d.UnitCost >= 0 ? d.UnitCost : line.UnitCost;
        }

        /// <summary>Every line still to come, with its order, order by order.</summary>
        public static List<KeyValuePair<PurchaseOrder, PoLine>> Outstanding(IEnumerable<PurchaseOrder> orders)
        {
            var list = new List<KeyValuePair<PurchaseOrder, PoLine>>();
            foreach (PurchaseOrder po in orders)
            {
                if (po == null || !po.IsOpen) continue;
                foreach (PoLine l in po.Lines)
                    if (l != null && l.Outstanding > 0) list.Add(new KeyValuePair<PurchaseOrder, PoLine>(po, l));
            }
            return list;
        }

        // ------------------------------------------------------------ receiving

        /// <summary>"" when the delivery can be booked, else the reason (the end of a "po_err_"
        /// key); bad names the product at fault.</summary>
        public static string Validate(PurchaseOrder po, List<PoDelivery> lines, out string bad)
        {
            bad = "";
            if (po == null || !po.IsOpen) return "po_closed";
            bool any = false;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (PoDelivery d in lines ?? new List<PoDelivery>())
            {
                if (d == null) continue;
                PoLine l = po.Line(d.ProductId);
                if (l == null) { bad = d.ProductId; return "not_on_po"; }
                if (d.Qty < 0) { bad = l.ProductName; return "qty"; }
                if (!seen.Add(d.ProductId)) { bad = l.ProductName; return "twice"; }
                if (d.Qty > 0) any = true;
            }
            return any ? "" : "nothing";
        }

        /// <summary>Adds the delivered pieces to their lines and sets the status (CLOSED once
        /// every line has come in, else PARTIAL); returns the delivery's value at its costs.
        /// Lines not on the order and empty lines are passed over.</summary>
        public static decimal Receive(PurchaseOrder po, List<PoDelivery> lines, DateTime now, string who)
        {
            decimal value = 0m;
            bool any = false;
            foreach (PoDelivery d in lines)
            {
                if (d == null || d.Qty <= 0) continue;
                PoLine l = po.Line(d.ProductId);
                if (l == null) continue;
                l.Received += d.Qty;
                value += d.Qty * CostOf(l, d);
                any = true;
            }
            if (any)
            {
                bool done = true, some = false;
                foreach (PoLine l in po.Lines)
                {
                    if (l == null) continue;
                    if (!l.Done) done = false;
                    if (l.Received > 0) some = true;
                }
                po.Status = done ? "CLOSED" : some ? "PARTIAL" : po.Status;
            }
            return Money.Round(value);
        }

        /// <summary>Closes an open order by hand: what has not come will not come.</summary>
        public static void Close(PurchaseOrder po, DateTime now, string who)
        {
            if (po == null || !po.IsOpen) return;
            po.Status = "CLOSED";
            Store.Log("purchase order " + po.Number + " closed by " + (who ?? "") + " at "
                + now.ToString("yyyy-MM-dd HH:mm", Inv) + ", " + Fmt.Qty(po.OutstandingQty) + " outstanding dropped");
        }

        /// <summary>Cancels an open order.</summary>
        public static void Cancel(PurchaseOrder po, DateTime now, string who)
        {
            if (po == null || !po.IsOpen) return;
            po.Status = "CANCELLED";
            Store.Log("purchase order " + po.Number + " cancelled by " + (who ?? "") + " at " + now.ToString("yyyy-MM-dd HH:mm", Inv));
        }

        // ------------------------------------------------------------ import

        static readonly string[] CodeHeads = { "barcode", "code", "sku", "ean", "الباركود", "باركود", "الكود" };
        static readonly string[] NameHeads = { "name", "product", "item", "description", "الاسم", "المنتج", "الصنف" };
        static readonly string[] QtyHeads = { "qty", "quantity", "pieces", "count", "الكمية", "كمية", "العدد" };
        static readonly string[] PackHeads = { "packs", "pack", "cases", "cartons", "العبوات", "كرتونة", "كراتين" };
        static readonly string[] CostHeads = { "cost", "unit_cost", "price", "unit price", "التكلفة", "السعر" };

        /// <summary>
        /// Order lines from a CSV, TSV or plain text file: one product a row, found by its barcode,
        /// its pack's barcode (the quantity is then packs), its id or its name. Columns follow a
        /// header row when there is one (barcode/code, name, qty, packs, cost); without one: the
        /// barcode or name, the quantity, then optionally the cost. A product named twice is added
        /// up; rows whose product is not found come back in unknown (their code or name).
        /// </summary>
        public static List<PoLine> FromCsv(string text, List<Product> products, out List<string> unknown)
        {
            unknown = new List<string>();
            var lines = new List<PoLine>();
            if (string.IsNullOrEmpty(text)) return lines;
            string[] rows = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            char sep = '\0';
            int code = 0, name = -1, qty = 1, packs = -1, cost = 2;
            bool first = true;
            var byPid = new Dictionary<string, PoLine>(StringComparer.Ordinal);
            foreach (string raw in rows)
            {
                string row = raw.TrimStart('\uFEFF');
                if (row.Trim().Length == 0) continue;
                if (sep == '\0') sep = SeparatorOf(row);
                List<string> f = Cells(row, sep);
                if (first)
                {
                    first = false;
                    if (IsHeader(f))
                    {
                        code = Find(f, CodeHeads); name = Find(f, NameHeads); qty = Find(f, QtyHeads);
                        packs = Find(f, PackHeads); cost = Find(f, CostHeads);
                        if (code < 0 && name < 0) code = 0;
                        continue;
                    }
                }
                string key = Cell(f, code >= 0 ? code : name);
                string nameText = name >= 0 ? Cell(f, name) : "";
                if (key.Length == 0 && nameText.Length == 0) continue;
                bool byPack;
                Product p = Lookup(products, key, nameText, out byPack);
                if (p == null) { unknown.Add(key.Length > 0 ? key : nameText); continue; }
                decimal q = Fmt.ParseQty(Cell(f, qty), 0m);
                int pk = packs >= 0 ? (int)Math.Truncate(Fmt.ParseQty(Cell(f, packs), 0m)) : 0;
                if (byPack && pk <= 0) { pk = (int)Math.Truncate(q); q = 0; }
                if (q <= 0 && pk <= 0) continue;
                if (!p.Fractional) q = Math.Truncate(q);
                decimal c = cost >= 0 && Cell(f, cost).Length > 0 ? Fmt.ParseMoney(Cell(f, cost), -1m) : -1m;
                PoLine made = LineFor(p, pk > 0 && p.HasPack ? 0 : q, pk, c);
                if (pk > 0 && p.HasPack && q > 0) made.Qty += q;
                PoLine had;
                if (byPid.TryGetValue(p.Id, out had))
                {
                    had.Qty += made.Qty;
                    had.Packs += made.Packs;
                    if (c >= 0) had.UnitCost = c;
                    made = had;
                }
                // A line is by the pack only while its pieces are whole packs.
                if (made.Packs > 0 && made.Packs * made.UnitsPerPack != made.Qty) made.Packs = 0;
                if (made == had) continue;
                byPid[p.Id] = made;
                lines.Add(made);
            }
            return lines;
        }

        static char SeparatorOf(string row)
        {
            if (row.IndexOf('\t') >= 0) return '\t';
            int semi = 0, comma = 0;
            foreach (char ch in row) { if (ch == ';') semi++; else if (ch == ',') comma++; }
            return semi > comma ? ';' : ',';
        }

        /// <summary>The cells of a row; a cell in double quotes may hold the separator and "" for a quote.</summary>
        static List<string> Cells(string row, char sep)
        {
            var cells = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < row.Length; i++)
            {
                char ch = row[i];
                if (quoted)
                {
                    if (ch == '"' && i + 1 < row.Length && row[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (ch == '"') quoted = false;
                    else sb.Append(ch);
                }
                else if (ch == '"' && sb.ToString().Trim().Length == 0) { sb.Length = 0; quoted = true; }
                else if (ch == sep) { cells.Add(sb.ToString().Trim()); sb.Length = 0; }
                else sb.Append(ch);
            }
            cells.Add(sb.ToString().Trim());
            return cells;
        }

        static string Cell(List<string> f, int i) { return i >= 0 && i < f.Count ? f[i] : ""; }

        static bool IsHeader(List<string> f)
        {
            foreach (string c in f)
            {
                string h = c.Trim().ToLowerInvariant();
                foreach (string[] set in new[] { CodeHeads, NameHeads, QtyHeads, PackHeads, CostHeads })
                    if (Array.IndexOf(set, h) >= 0) return true;
            }
            return false;
        }

        static int Find(List<string> f, string[] heads)
        {
            for (int i = 0; i < f.Count; i++)
                if (Array.IndexOf(heads, f[i].Trim().ToLowerInvariant()) >= 0) return i;
            return -1;
        }

        static Product Lookup(List<Product> products, string key, string name, out bool byPack)
        {
            byPack = false;
            if (products == null) return null;
            if (key.Length > 0)
            {
                foreach (Product p in products) if (p.Barcode == key) return p;
                foreach (Product p in products) if (p.HasPack && p.PackBarcode == key) { byPack = true; return p; }
                foreach (Product p in products) if (p.Id == key) return p;
            }
            foreach (string n in new[] { key, name })
            {
                if (n.Length == 0) continue;
                foreach (Product p in products)
                    if (string.Equals((p.Name ?? "").Trim(), n, StringComparison.OrdinalIgnoreCase)) return p;
            }
            return null;
        }
    }
}
