/*
 * Prices sale lines with promotion rules and keeps the promotion figures consistent across voids,
 * returns and reports. Apply resets each line to its manual discount, filters the rules that run
 * at this moment for this customer and basket, sorts them by priority, and for each rule asks Work
 * for per-line savings. It then rounds those savings, caps them and adds them to PromoOff,
 * Discount and Promo. PromoOff and the Promo names carry state between rules through the taken and
 * closed flags, and on into Negate, ShareOnReturn, NamesOf and Usage. ParseList and WriteList read
 * and write promotions.json, and WriteList's text is also what Version hashes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>The promotions engine. <see cref="Apply"/> prices a cart with the shop's rules:
    /// each line's promotion discount (SaleLine.PromoOff, part of SaleLine.Discount, the
    /// cashier's own discount kept beside it) and the sale's hits. Rules are tried highest
    /// <see cref="Promotion.Priority"/> first; an exclusive rule (not Stackable) neither joins
    /// a line another rule already took, nor lets another rule join one it took. A line never
    /// goes below zero. Also: the tile badge, the editor's description and check, the report,
    /// the shares a void or return gives back, and the promotions.json file.</summary>
    public static class Promotions
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Separates the promotion names in SaleLine.Promo. LineNames and NamesOf split on the same
        /// string, so a rule name that contains " + " would be split apart.
        /// </summary>
        const string NameJoin = " + ";

        #region When a rule applies

        static bool OnAt(Promotion p, DateTime now)
        {
            // A null or disabled rule never runs.
            if (p == null || !p.Enabled) return false;
            // Start and End are whole days and both are inclusive. MinValue means the bound is not
            // set.
            if (p.Start > DateTime.MinValue && now.Date < p.Start.Date) return false;
            if (p.End > DateTime.MinValue && now.Date > p.End.Date) return false;
            // Days lists weekday numbers 0 to 6 in the order of DayOfWeek, where Sunday is 0. They
            // can be separated by commas, spaces or semicolons.
            if (!string.IsNullOrEmpty(p.Days) && p.Days.Trim().Length > 0)
            {
                bool any = false, today = false;
                foreach (string tok in p.Days.Split(',', ' ', ';'))
                {
                    int d;
                    if (!int.TryParse(tok.Trim(), NumberStyles.Integer, Inv, out d) || d < 0 || d > 6) continue;
                    any = true;
                    if (d == (int)now.DayOfWeek) today = true;
                }
                // If no token is a valid day, the rule is not limited to any days.
                if (any && !today) return false;
            }
            // If only one bound is set, the other opens the window: a missing from becomes 00:00
            // and a missing to becomes 24:00.
            int from = Minutes(p.HourFrom), to = Minutes(p.HourTo);
            if (from >= 0 || to >= 0)
            {
                int m = now.Hour * 60 + now.Minute;
                if (from < 0) from = 0;
                if (to < 0) to = 24 * 60;
                // A window past midnight (22:00-02:00) wraps.
                if (from <= to) { if (m < from || m >= to) return false; }
                else if (m < from && m >= to) return false;
            }
            return true;
        }

        /// <summary>"HH:MM" as minutes after midnight; -1 when blank or unreadable.</summary>
        static int Minutes(string hhmm)
        {
            string t = (hhmm ?? "").Trim();
            if (t.Length == 0) return -1;
            // A dot works like a colon, so "9.30" is 570, and a bare hour is allowed, so "9" is
            // 540.
            string[] f = t.Split(':', '.');
            int h, m = 0;
            if (!int.TryParse(f[0], NumberStyles.Integer, Inv, out h)) return -1;
            if (f.Length > 1 && !int.TryParse(f[1], NumberStyles.Integer, Inv, out m)) return -1;
            // Hour 24 is allowed so that 24:00 can end a day. Anything after it is held at 1440 by
            // the Min below.
            if (h < 0 || h > 24 || m < 0 || m > 59) return -1;
            return Math.Min(24 * 60, h * 60 + m);
        }

        static bool LevelOk(Promotion p, string level)
        {
            string want = (p.Level ?? "").Trim();
            // Only "W" counts as wholesale; every other level, including blank, counts as retail.
            bool wholesale = (level ?? "") == "W";
            if (want == "W") return wholesale;
            if (want == "R") return !wholesale;
            // A rule with no level, or any level other than "W" or "R", runs at both levels.
            return true;
        }

        static bool WhoOk(Promotion p, Customer c)
        {
            switch ((p.Who ?? "all").Trim())
            {
                // A member is any sale with a customer attached. Who values other than these two
                // cover everyone.
                case "members": return c != null;
                case "guests": return c == null;
                default: return true;
            }
        }

        /// <summary>The lot a rule is tied to ("lot:&lt;id&gt;" in its tag); "" for none.</summary>
        static string LotOf(Promotion p)
        {
            string t = (p.Tag ?? "").Trim();
            // The "lot:" prefix is matched regardless of case; the id after it is trimmed but
            // otherwise kept as it is.
            return t.StartsWith("lot:", StringComparison.OrdinalIgnoreCase) ? t.Substring(4).Trim() : "";
        }

        static Product FindProduct(IList<Product> products, string id)
        {
            return products == null ? null : ProductRules.FindById(products, id);
        }

        /// <summary>Whether a product is one the rule names (a variant through its parent too).</summary>
        static bool Names(Promotion p, string productId, string category, IList<Product> products)
        {
            switch (p.Scope)
            {
                case "all":
                case "basket":
                    return true;
                case "categories":
                    return p.Categories != null && p.Categories.Contains(category ?? "");
                default:
                    // This branch is the "products" scope and any scope not listed above it.
                    if (p.Products == null) return false;
                    if (p.Products.Contains(productId ?? "")) return true;
                    Product pr = FindProduct(products, productId);
                    // A variant matches a rule that names its parent product, but only when the
                    // product list was supplied.
                    return pr != null && pr.IsVariant && p.Products.Contains(pr.Parent.Trim());
            }
        }

        static bool LineMatches(Promotion p, SaleLine l, PromoContext ctx)
        {
            if (!Names(p, l.ProductId, l.Category, ctx != null ? ctx.Products : null)) return false;
            string lot = LotOf(p);
            // A rule without a lot tag matches on product or category alone.
            if (lot.Length == 0) return true;
            // A line that carries a lot matches only the exact lot id.
            if (!string.IsNullOrEmpty(l.Lot)) return l.Lot == lot;
            // A line without a lot comes from the product's oldest open lot.
            if (ctx == null || ctx.Lots == null) return false;
            // Without lot data a lot-tied rule cannot match an unlabelled line.
            List<Lot> open = ZalteRio.Lots.Of(ctx.Lots, l.ProductId, true);
            return open.Count > 0 && open[0].Id == lot;
        }
        #endregion

        #region Apply

        /// <summary>
        /// One whole item of a line, priced at its share of what the line still costs. It is used
        /// by the buy-get and bundle rules.
        /// </summary>
        sealed class Unit { public int Line; public decimal Price; }

        /// <summary>Prices the sale's lines with the rules and returns what applied (also set as
        /// the sale's Promos, with its PromoVersion).</summary>
        public static List<PromoHit> Apply(IList<Promotion> rules, Sale s, PromoContext ctx)
        {
            List<PromoHit> hits = new List<PromoHit>();
            if (s == null) return hits;
            if (ctx == null) ctx = new PromoContext();
            List<SaleLine> lines = s.Lines;
            int n = lines.Count;
            // Per-line state for one pricing pass. manual holds the cashier's own discount, taken
            // marks lines any rule has discounted, closed marks lines an exclusive rule has
            // discounted, and names holds each line's promotion names.
            decimal[] manual = new decimal[n];
            bool[] taken = new bool[n];
            bool[] closed = new bool[n];
            List<string>[] names = new List<string>[n];
            for (int i = 0; i < n; i++)
            {
                SaleLine l = lines[i];
                // Taking the old PromoOff back out of Discount leaves the manual part, which makes
                // Apply safe to run again on the same sale.
                manual[i] = l.Discount - l.PromoOff;
                // On a sold line the manual discount cannot be negative. Return lines, with a
                // negative quantity, keep theirs as it is.
                if (l.Qty > 0m && manual[i] < 0m) manual[i] = 0m;
                l.PromoOff = 0m;
                l.Discount = manual[i];
                l.Promo = "";
                names[i] = new List<string>();
            }
            // Hits and the version mark are set before the early return, so an empty rule set
            // still clears old promotions off the sale.
            s.Promos = hits;
            s.PromoVersion = Version(rules);
            if (rules == null || rules.Count == 0 || n == 0) return hits;

            decimal basket = 0m;
            // The basket that MinBasket is checked against is the gross of sold lines, before any
            // discount.
            foreach (SaleLine l in lines) if (l.Qty > 0m) basket += l.Gross;

            List<Promotion> order = new List<Promotion>();
            foreach (Promotion p in rules)
                if (p != null && OnAt(p, ctx.Now) && LevelOk(p, ctx.Level) && WhoOk(p, ctx.Customer)
                    && (p.MinBasket <= 0m || basket >= p.MinBasket)) order.Add(p);
            // Highest priority first. Ties are ordered by Id so that the same cart always prices
            // the same way.
            order.Sort((a, b) => { int c = b.Priority.CompareTo(a.Priority); return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id); });

            foreach (Promotion p in order)
            {
                decimal[] save = new decimal[n];
                bool[] match = new bool[n];
                bool any = false;
                for (int i = 0; i < n; i++)
                {
                    SaleLine l = lines[i];
                    // Returns are never discounted. A closed line takes no further rule, and an
                    // exclusive rule skips lines any earlier rule took.
                    if (l.Qty <= 0m || closed[i] || (!p.Stackable && taken[i])) continue;
                    if (!LineMatches(p, l, ctx)) continue;
                    match[i] = true;
                    any = true;
                }
                // A buy-get rule with a free product still runs when nothing matched, because the
                // free items alone can form groups.
                if (!any && !(p.Kind == "buy_get" && !string.IsNullOrEmpty(p.GetProduct))) continue;
                // What is left to discount on a line after the manual discount and earlier rules,
                // never below zero. Each rule therefore works on the price left by the rules
                // before it.
                Func<int, decimal> avail = i => Math.Max(0m, lines[i].Gross - lines[i].Discount);
                Work(p, lines, match, save, avail, ctx);

                decimal total = 0m;
                for (int i = 0; i < n; i++)
                {
                    // Each line's saving is rounded and then held between zero and what the line
                    // still costs, which keeps every line at zero or above.
                    save[i] = Math.Max(0m, Math.Min(Money.Round(save[i]), avail(i)));
                    total += save[i];
                }
                // Once capped, the savings are shared back out in proportion so that they add up
                // to the cap.
                if (p.Cap > 0m && total > p.Cap) total = Scale(save, total, p.Cap);
                // A rule that saved nothing records no hit and marks no line.
                if (total <= 0m) continue;

                string name = string.IsNullOrEmpty(p.Name) ? p.Id : p.Name;
                for (int i = 0; i < n; i++)
                {
                    if (save[i] <= 0m) continue;
                    SaleLine l = lines[i];
                    l.PromoOff += save[i];
                    l.Discount += save[i];
                    taken[i] = true;
                    if (!p.Stackable) closed[i] = true;
                    // A line lists each rule name once. The joined string is rebuilt after every
                    // rule that touches it.
                    if (!names[i].Contains(name)) names[i].Add(name);
                    l.Promo = string.Join(NameJoin, names[i].ToArray());
                }
                hits.Add(new PromoHit { Id = p.Id, Name = name, Saving = total });
            }
            return hits;
        }

        /// <summary>Cuts the savings down to the cap, in proportion; returns the new total.</summary>
        static decimal Scale(decimal[] save, decimal total, decimal cap)
        {
            // The last line with a saving takes whatever is left, so rounding cannot push the sum
            // past the cap. For example, savings of 30 and 10 with a cap of 20 give
            // round(30*20/40) = 15 and then 5.
            decimal left = cap;
            int last = -1;
            for (int i = 0; i < save.Length; i++) if (save[i] > 0m) last = i;
            decimal sum = 0m;
            for (int i = 0; i < save.Length; i++)
            {
                if (save[i] <= 0m) continue;
                decimal v = i == last ? left : Money.Round(save[i] * cap / total);
                if (v > left) v = left;
                left -= v;
                save[i] = v;
                sum += v;
            }
            return sum;
        }

        /// <summary>Works out one rule's saving on each line.</summary>
        static void Work(Promotion p, List<SaleLine> lines, bool[] match, decimal[] save, Func<int, decimal> avail, PromoContext ctx)
        {
            int n = lines.Count;
            switch (p.Kind)
            {
                case "percent":
                    for (int i = 0; i < n; i++)
                        if (match[i]) save[i] = avail(i) * Math.Max(0m, Math.Min(100m, p.Value)) / 100m;
                    break;
                case "amount":
                    if (p.Scope == "basket")
                    {
                        decimal all = 0m;
                        for (int i = 0; i < n; i++) if (match[i]) all += avail(i);
                        if (all <= 0m) break;
                        // The basket-wide amount is shared by what each line still costs, with the
                        // last line taking the rounding remainder. For example, 10 off across 30
                        // and 20 gives 6 and 4.
                        decimal off = Math.Min(p.Value, all);
                        decimal left = off;
                        int last = -1;
                        for (int i = 0; i < n; i++) if (match[i] && avail(i) > 0m) last = i;
                        for (int i = 0; i < n; i++)
                        {
                            if (!match[i] || avail(i) <= 0m) continue;
                            decimal v = i == last ? left : Money.Round(off * avail(i) / all);
                            save[i] = v;
                            left -= v;
                        }
                    }
                    else
                        for (int i = 0; i < n; i++)
                            if (match[i]) save[i] = p.Value * lines[i].Qty;
                    break;
                case "price":
                    for (int i = 0; i < n; i++)
                        if (match[i]) save[i] = Math.Max(0m, avail(i) - p.Value * lines[i].Qty);
                    break;
                case "buy_get":
                    BuyGet(p, lines, match, save, avail, ctx);
                    break;
                case "bundle":
                    Bundle(p, lines, match, save, avail);
                    break;
            }
        }

        /// <summary>The whole units of the matched lines, each at what it still costs.</summary>
        static List<Unit> Units(List<SaleLine> lines, bool[] match, Func<int, decimal> avail)
        {
            List<Unit> units = new List<Unit>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (!match[i] || lines[i].Qty <= 0m) continue;
                // Only whole items count, so 2.5 kg makes two units. Each unit's price is the
                // line's remaining cost over the full quantity, so 25 over 2.5 gives 10 per unit.
                int whole = (int)Math.Floor(lines[i].Qty);
                if (whole <= 0) continue;
                decimal each = avail(i) / lines[i].Qty;
                // A single line contributes at most 10000 units.
                for (int k = 0; k < whole && k < 10000; k++) units.Add(new Unit { Line = i, Price = each });
            }
            return units;
        }

        /// <summary>Buy BuyQty, get GetQty at GetPercent off: of GetProduct when set (for every
        /// BuyQty matched items), else the cheapest of each group of BuyQty + GetQty matched items.</summary>
        static void BuyGet(Promotion p, List<SaleLine> lines, bool[] match, decimal[] save, Func<int, decimal> avail, PromoContext ctx)
        {
            if (p.BuyQty <= 0 || p.GetQty <= 0) return;
            // A GetPercent of zero or less means the free items are wholly free.
            decimal pct = Math.Max(0m, Math.Min(100m, p.GetPercent <= 0m ? 100m : p.GetPercent)) / 100m;
            string getId = (p.GetProduct ?? "").Trim();
            if (getId.Length > 0)
            {
                bool[] isGet = new bool[lines.Count];
                for (int i = 0; i < lines.Count; i++)
                {
                    Product pr = FindProduct(ctx.Products, lines[i].ProductId);
                    // A line counts as the free product by its own id, or through a variant's
                    // parent.
                    isGet[i] = lines[i].Qty > 0m && (lines[i].ProductId == getId || (pr != null && pr.IsVariant && pr.Parent.Trim() == getId));
                }
                List<Unit> gets = Units(lines, isGet, avail);
                // Items of the free product count only as given, never as bought.
                int buyOnly = 0;
                foreach (Unit u in Units(lines, match, avail)) if (!isGet[u.Line]) buyOnly++;
                // For example, buying 2 and getting 1 with 5 bought units and 3 free-product units
                // gives min(5/2*1, 3) = 2. With nothing else bought, the free-product units group
                // among themselves, so 3 give 3/3*1 = 1.
                int free = buyOnly > 0
                    ? Math.Min(buyOnly / p.BuyQty * p.GetQty, gets.Count)
                    : gets.Count / (p.BuyQty + p.GetQty) * p.GetQty;
                // The cheapest free-product units are discounted first.
                gets.Sort((a, b) => a.Price.CompareTo(b.Price));
                // Savings add up per line because several units can come from one line; Apply
                // holds the total to the line's cost afterwards.
                for (int k = 0; k < free; k++) save[gets[k].Line] += gets[k].Price * pct;
                return;
            }
            List<Unit> units = Units(lines, match, avail);
            // For example, 7 matched units on buy 2 get 1 make 2 groups, so the 2 cheapest units
            // are discounted.
            int groups = units.Count / (p.BuyQty + p.GetQty);
            int freeN = groups * p.GetQty;
            units.Sort((a, b) => a.Price.CompareTo(b.Price));
            for (int k = 0; k < freeN && k < units.Count; k++) save[units[k].Line] += units[k].Price * pct;
        }

        /// <summary>Every BuyQty matched items cost BundlePrice together (the dearest items go
        /// into bundles first); the saving is shared over those items by their prices.</summary>
        static void Bundle(Promotion p, List<SaleLine> lines, bool[] match, decimal[] save, Func<int, decimal> avail)
        {
            if (p.BuyQty <= 0 || p.BundlePrice < 0m) return;
            List<Unit> units = Units(lines, match, avail);
            // The dearest units fill the first bundles, and leftover units that do not make a full
            // set stay at full price.
            units.Sort((a, b) => b.Price.CompareTo(a.Price));
            int sets = units.Count / p.BuyQty;
            for (int s = 0; s < sets; s++)
            {
                decimal full = 0m;
                for (int k = 0; k < p.BuyQty; k++) full += units[s * p.BuyQty + k].Price;
                decimal off = full - p.BundlePrice;
                // A set that already costs no more than the bundle price gets no saving.
                if (off <= 0m || full <= 0m) continue;
                for (int k = 0; k < p.BuyQty; k++)
                {
                    Unit u = units[s * p.BuyQty + k];
                    // For example, with a bundle price of 20, units of 10, 9 and 8 cost 27, so 7
                    // is shared as 7*10/27, 7*9/27 and 7*8/27; a fourth unit of 5 stays unbundled.
                    // The shares are left unrounded here and rounded in Apply.
                    save[u.Line] += off * u.Price / full;
                }
            }
        }

        /// <summary>A short mark of the rule set, so a receipt says which rules priced it.</summary>
        public static string Version(IList<Promotion> rules)
        {
            if (rules == null || rules.Count == 0) return "";
            byte[] hash;
            // The hash is taken over WriteList's text, so changing any saved field of any rule, or
            // the order of the rules, changes the mark.
            using (SHA1 sha = SHA1.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(WriteList(rules)));
            StringBuilder sb = new StringBuilder();
            // The first four bytes of the hash, as eight lowercase hex digits.
            for (int i = 0; i < 4; i++) sb.Append(hash[i].ToString("x2", Inv));
            return sb.ToString();
        }
        #endregion

        #region Receipts and reports

        /// <summary>The promotions on a line, as the sale's hits name them.</summary>
        public static string NamesOf(Sale s, SaleLine l)
        {
            if (l == null || string.IsNullOrEmpty(l.Promo)) return "";
            List<string> outl = new List<string>();
            foreach (string part in l.Promo.Split(new[] { NameJoin }, StringSplitOptions.RemoveEmptyEntries))
            {
                string nm = part.Trim();
                if (nm.Length == 0 || outl.Contains(nm)) continue;
                // When the sale has no hits, every name on the line is kept. Otherwise only names
                // that also appear among the hits survive.
                bool known = s == null || s.Promos == null || s.Promos.Count == 0;
                if (!known) foreach (PromoHit h in s.Promos) if (h != null && h.Name == nm) { known = true; break; }
                if (known) outl.Add(nm);
            }
            return string.Join(NameJoin, outl.ToArray());
        }

        /// <summary>Per promotion over the sales given: receipts (a void takes its receipt
        /// off), saving and the revenue of the lines it touched; biggest saving first.</summary>
        public static List<PromoUsage> Usage(IEnumerable<Sale> sales)
        {
            Dictionary<string, PromoUsage> by = new Dictionary<string, PromoUsage>(StringComparer.Ordinal);
            List<PromoUsage> list = new List<PromoUsage>();
            if (sales == null) return list;
            foreach (Sale s in sales)
            {
                if (s == null || s.Promos == null) continue;
                foreach (PromoHit h in s.Promos)
                {
                    if (h == null) continue;
                    // Hits are grouped by Id, or by Name when there is no Id.
                    string key = string.IsNullOrEmpty(h.Id) ? h.Name : h.Id;
                    PromoUsage u;
                    if (!by.TryGetValue(key, out u))
                    {
                        u = new PromoUsage { Id = h.Id ?? "", Name = h.Name ?? "" };
                        by[key] = u;
                        list.Add(u);
                    }
                    u.Saving += h.Saving;
                    // A sale counts its receipt and a void takes one off. Other kinds add their
                    // saving, negative for returns, without touching the receipt count.
                    if (s.Kind == "SALE") u.Receipts++;
                    else if (s.Kind == "VOID") u.Receipts--;
                    foreach (SaleLine l in s.Lines)
                        if (LineNames(l).Contains(h.Name)) u.Revenue += l.Total;
                }
            }
            list.Sort((a, b) => b.Saving.CompareTo(a.Saving));
            return list;
        }

        static List<string> LineNames(SaleLine l)
        {
            List<string> list = new List<string>();
            if (l == null || string.IsNullOrEmpty(l.Promo)) return list;
            foreach (string part in l.Promo.Split(new[] { NameJoin }, StringSplitOptions.RemoveEmptyEntries))
                if (part.Trim().Length > 0) list.Add(part.Trim());
            return list;
        }

        /// <summary>A void gives back exactly what the original's promotions saved.</summary>
        public static void Negate(Sale original, Sale v)
        {
            if (original == null || v == null) return;
            v.Promos = new List<PromoHit>();
            foreach (PromoHit h in original.Promos)
                if (h != null) v.Promos.Add(new PromoHit { Id = h.Id, Name = h.Name, Saving = -h.Saving });
            // Lines are paired by position, which relies on the void listing its lines in the
            // original's order.
            for (int i = 0; i < v.Lines.Count && i < original.Lines.Count; i++)
            {
                v.Lines[i].PromoOff = -original.Lines[i].PromoOff;
                v.Lines[i].Promo = original.Lines[i].Promo ?? "";
            }
            v.PromoVersion = original.PromoVersion ?? "";
        }

        /// <summary>A return gives back the promotions' share of the items it returns: each
        /// line's promotion discount in proportion to the quantity (earlier returns in
        /// <paramref name="soFar"/> counted, so the shares add up to the whole), and the hits
        /// in the same measure.</summary>
        public static void ShareOnReturn(Sale original, Sale r, Dictionary<string, decimal> soFar)
        {
            if (original == null || r == null) return;
            Dictionary<string, decimal> before = soFar ?? new Dictionary<string, decimal>();
            Dictionary<string, decimal> thisTime = new Dictionary<string, decimal>(StringComparer.Ordinal);
            Dictionary<string, decimal> byName = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (SaleLine rl in r.Lines)
            {
                decimal q = Math.Abs(rl.Qty);
                SaleLine o = null;
                decimal soldQty = 0m, soldOff = 0m;
                foreach (SaleLine ol in original.Lines)
                {
                    // All sold lines of the product are pooled. A line carrying a promotion is
                    // preferred as the source of the names.
                    if (ol.ProductId != rl.ProductId || ol.Qty <= 0m) continue;
                    soldQty += ol.Qty;
                    soldOff += ol.PromoOff;
                    if (o == null || (ol.PromoOff > 0m && o.PromoOff <= 0m)) o = ol;
                }
                if (o == null || soldQty <= 0m || soldOff <= 0m) continue;
                decimal done; before.TryGetValue(rl.ProductId, out done);
                decimal now; thisTime.TryGetValue(rl.ProductId, out now);
                // Earlier returns in soFar, together with this return's earlier lines of the same
                // product, set where this return starts. Both ends are held to the quantity sold.
                decimal from = Math.Min(soldQty, done + now), to = Math.Min(soldQty, done + now + q);
                // Shares come from rounded running totals, so they always add up to the whole. For
                // example, 10 off over 3 items returned 1 and then 2 gives the rounded 10/3 first
                // and then 10 minus that.
                decimal share = Money.Round(soldOff * to / soldQty) - Money.Round(soldOff * from / soldQty);
                // The returned quantity is counted even when it earns no share, so later lines
                // start further on.
                thisTime[rl.ProductId] = now + q;
                if (share <= 0m) continue;
                rl.PromoOff = -share;
                rl.Promo = o.Promo ?? "";
                // The share goes to the line's promotions in the measure they saved on the sale.
                List<string> nms = LineNames(o);
                decimal weight = 0m;
                foreach (string nm in nms) weight += HitSaving(original, nm);
                decimal left = share;
                for (int k = 0; k < nms.Count; k++)
                {
                    // The share is split by each name's saving on the sale, with the last name
                    // taking the remainder. When the names saved nothing, the first name takes it
                    // all.
                    decimal part = k == nms.Count - 1 || weight <= 0m ? left : Money.Round(share * HitSaving(original, nms[k]) / weight);
                    left -= part;
                    decimal have; byName.TryGetValue(nms[k], out have);
                    byName[nms[k]] = have + part;
                }
            }
            r.Promos = new List<PromoHit>();
            foreach (PromoHit h in original.Promos)
            {
                decimal back;
                if (h == null || !byName.TryGetValue(h.Name, out back) || back == 0m) continue;
                // Only promotions that actually give something back appear on the return, with a
                // negative saving.
                r.Promos.Add(new PromoHit { Id = h.Id, Name = h.Name, Saving = -back });
            }
            r.PromoVersion = original.PromoVersion ?? "";
        }

        static decimal HitSaving(Sale s, string name)
        {
            foreach (PromoHit h in s.Promos) if (h != null && h.Name == name) return h.Saving;
            return 0m;
        }
        #endregion

        #region Tiles

        /// <summary>The promotion a product's tile shows a badge for: the first rule (by
        /// priority) that runs now at this price level and names the product (not a whole-
        /// receipt rule); null when none.</summary>
        public static Promotion BadgeFor(IList<Promotion> rules, Product product, DateTime now, string level, IList<Product> products)
        {
            if (rules == null || product == null) return null;
            Promotion best = null;
            foreach (Promotion p in rules)
            {
                // Whole-basket rules never badge a tile.
                if (p == null || p.Scope == "basket" || !OnAt(p, now) || !LevelOk(p, level)) continue;
                if (LotOf(p).Length > 0)
                {
                    // A lot's markdown shows while that lot is the one on sale.
                    if (!Names(p, product.Id, product.Category, products)) continue;
                }
                else if (!Names(p, product.Id, product.Category, products)
                    && !(p.Kind == "buy_get" && (p.GetProduct ?? "") == product.Id)) continue;
                // The highest priority wins, and among equal priorities the rule listed first is
                // kept.
                if (best == null || p.Priority > best.Priority) best = p;
            }
            return best;
        }

        /// <summary>The badge's text: the rule's tag when it has its own, else what it gives
        /// ("-10%", "-5", "2+1", "3 × 10").</summary>
        public static string Badge(Promotion p)
        {
            if (p == null) return "";
            string tag = (p.Tag ?? "").Trim();
            // A lot tag is an internal link, not a label, so such rules show what they give
            // instead.
            if (tag.Length > 0 && LotOf(p).Length == 0) return tag;
            switch (p.Kind)
            {
                case "percent": return "-" + p.Value.ToString("0.##", Inv) + "%";
                case "amount": return "-" + Fmt.Money(p.Value);
                case "price": return Fmt.Money(p.Value);
                case "buy_get":
                    return p.BuyQty.ToString(Inv) + "+" + p.GetQty.ToString(Inv)
                        + (p.GetPercent > 0m && p.GetPercent < 100m ? " -" + p.GetPercent.ToString("0.##", Inv) + "%" : "");
                case "bundle": return p.BuyQty.ToString(Inv) + " × " + Fmt.Money(p.BundlePrice);
                default: return "%";
            }
        }
        #endregion

        #region The editor

        static string W(string key, bool arabic, params object[] args)
        {
            string t = L.Get(key, arabic);
            // Placeholders are filled with the invariant culture, so numbers look the same in both
            // languages.
            return args.Length == 0 ? t : string.Format(Inv, t, args);
        }

        /// <summary>One line saying what the rule does and when.</summary>
        public static string Describe(Promotion p, bool arabic, Func<string, string> nameOf)
        {
            if (p == null) return "";
            // Without a name lookup, product ids are shown as they are.
            Func<string, string> nm = nameOf ?? (id => id);
            string what;
            switch (p.Kind)
            {
                case "percent": what = W("promo_d_percent", arabic, p.Value.ToString("0.##", Inv)); break;
                case "amount": what = W(p.Scope == "basket" ? "promo_d_amount_basket" : "promo_d_amount", arabic, Fmt.Money(p.Value)); break;
                case "price": what = W("promo_d_price", arabic, Fmt.Money(p.Value)); break;
                case "buy_get":
                    what = W("promo_d_buy_get", arabic, p.BuyQty, p.GetQty);
                    if (!string.IsNullOrEmpty(p.GetProduct)) what += " (" + nm(p.GetProduct) + ")";
                    if (p.GetPercent > 0m && p.GetPercent < 100m) what += " " + W("promo_d_get_pct", arabic, p.GetPercent.ToString("0.##", Inv));
                    break;
                case "bundle": what = W("promo_d_bundle", arabic, p.BuyQty, Fmt.Money(p.BundlePrice)); break;
                default: what = p.Kind ?? ""; break;
            }
            string on;
            switch (p.Scope)
            {
                case "all": on = W("promo_d_all", arabic); break;
                case "basket": on = W("promo_d_basket", arabic); break;
                case "categories":
                    List<string> cats = new List<string>();
                    foreach (string c in p.Categories ?? new List<string>()) cats.Add(L.Cat(c));
                    on = string.Join(", ", cats.ToArray());
                    break;
                default:
                    List<string> items = new List<string>();
                    foreach (string id in p.Products ?? new List<string>()) items.Add(nm(id));
                    // Long product lists show the first three and the total count, as in "A, B, C
                    // …(7)".
                    on = items.Count > 3 ? string.Join(", ", items.GetRange(0, 3).ToArray()) + " …(" + items.Count.ToString(Inv) + ")"
                        : string.Join(", ", items.ToArray());
                    break;
            }
            List<string> parts = new List<string>();
            parts.Add(what + (on.Length > 0 ? ": " + on : ""));
            if (p.MinBasket > 0m) parts.Add(W("promo_d_min", arabic, Fmt.Money(p.MinBasket)));
            if (p.Cap > 0m) parts.Add(W("promo_d_cap", arabic, Fmt.Money(p.Cap)));
            if (p.Start > DateTime.MinValue || p.End > DateTime.MinValue)
                parts.Add((p.Start > DateTime.MinValue ? p.Start.ToString("yyyy-MM-dd", Inv) : "…") + " → "
                    + (p.End > DateTime.MinValue ? p.End.ToString("yyyy-MM-dd", Inv) : "…"));
            if (!string.IsNullOrEmpty(p.Days) && p.Days.Trim().Length > 0)
            {
                List<string> days = new List<string>();
                foreach (string tok in p.Days.Split(',', ' ', ';'))
                {
                    int d;
                    // Days outside 0 to 6 are ignored, as OnAt ignores them.
                    if (int.TryParse(tok.Trim(), NumberStyles.Integer, Inv, out d) && d >= 0 && d < 7)
                        days.Add(L.Get("promo_day_" + d.ToString(Inv), arabic));
                }
                if (days.Count > 0) parts.Add(string.Join(" ", days.ToArray()));
            }
            // The hours are shown as typed, but only when at least one of them can be read.
            if (Minutes(p.HourFrom) >= 0 || Minutes(p.HourTo) >= 0)
                parts.Add((p.HourFrom ?? "").Trim() + "–" + (p.HourTo ?? "").Trim());
            if (p.Level == "W") parts.Add(W("promo_level_wholesale", arabic));
            else if (p.Level == "R") parts.Add(W("promo_level_retail", arabic));
            if (p.Who == "members" || p.Who == "guests") parts.Add(W("promo_who_" + p.Who, arabic));
            if (!p.Stackable) parts.Add(W("promo_exclusive", arabic));
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>"" when the rule can be saved; else what is wrong with it ("name",
        /// "kind", "scope", "products", "categories", "value", "percent", "buy_get",
        /// "get_pct", "bundle", "basket_kind", "dates", "hours", "cap").</summary>
        public static string Check(Promotion p)
        {
            // Checks run in a fixed order and the first fault found is returned, so the editor
            // reports one problem at a time.
            if (p == null) return "name";
            if (string.IsNullOrEmpty(p.Name) || p.Name.Trim().Length == 0) return "name";
            if (Array.IndexOf(Promotion.Kinds, p.Kind) < 0) return "kind";
            if (Array.IndexOf(Promotion.Scopes, p.Scope) < 0) return "scope";
            if (p.Scope == "products" && (p.Products == null || p.Products.Count == 0)) return "products";
            if (p.Scope == "categories" && (p.Categories == null || p.Categories.Count == 0)) return "categories";
            // A whole-basket rule can only be a percentage or a fixed amount.
            if (p.Scope == "basket" && p.Kind != "percent" && p.Kind != "amount") return "basket_kind";
            switch (p.Kind)
            {
                case "percent":
                    if (p.Value <= 0m || p.Value > 100m) return "percent";
                    break;
                case "amount":
                case "price":
                    if (p.Value <= 0m) return "value";
                    break;
                case "buy_get":
                    if (p.BuyQty < 1 || p.GetQty < 1) return "buy_get";
                    // Here a GetPercent of zero is refused, although BuyGet would treat it as 100.
                    if (p.GetPercent <= 0m || p.GetPercent > 100m) return "get_pct";
                    break;
                case "bundle":
                    // A bundle needs at least two items and a positive price.
                    if (p.BuyQty < 2 || p.BundlePrice <= 0m) return "bundle";
                    break;
            }
            if (p.Start > DateTime.MinValue && p.End > DateTime.MinValue && p.End.Date < p.Start.Date) return "dates";
            // Blank hours are allowed; only text that Minutes cannot read is a fault.
            if ((!string.IsNullOrEmpty(p.HourFrom) && p.HourFrom.Trim().Length > 0 && Minutes(p.HourFrom) < 0)
                || (!string.IsNullOrEmpty(p.HourTo) && p.HourTo.Trim().Length > 0 && Minutes(p.HourTo) < 0)) return "hours";
            if (p.Cap < 0m || p.MinBasket < 0m) return "cap";
            return "";
        }

        /// <summary>The message for a fault <see cref="Check"/> found.</summary>
        public static string Explain(string fault, bool arabic)
        {
            return L.Get("promo_err_" + (fault ?? ""), arabic);
        }
        #endregion

        #region promotions.json

        /// <summary>The rules of promotions.json: an array of rule objects (or an object holding
        /// one under "promotions"). Throws FormatException when the text is not that.</summary>
        public static List<Promotion> ParseList(string json)
        {
            List<Promotion> list = new List<Promotion>();
            // A byte-order mark is removed after trimming, so a file saved with one still parses.
            // Blank text gives an empty list.
            string t = (json ?? "").Trim().TrimStart('\uFEFF');
            if (t.Length == 0) return list;
            object root = JsonText.Parse(t);
            List<object> rows = root as List<object>;
            // An object root is searched for its "promotions" array.
            if (rows == null && root is Dictionary<string, object>) rows = JsonText.Arr(root, "promotions");
            if (rows == null) throw new FormatException("promotions.json: not a list of promotions");
            foreach (object o in rows)
            {
                // Entries that are not objects are skipped without an error.
                if (!(o is Dictionary<string, object>)) continue;
                Promotion p = new Promotion();
                p.Id = JsonText.Str(o, "id");
                p.Name = JsonText.Str(o, "name");
                // Defaults for missing fields: enabled, a percentage on products, a get percentage
                // of 100, everyone, and stackable.
                p.Enabled = JsonText.Bool(o, "enabled", true);
                p.Kind = JsonText.Str(o, "kind", "percent");
                p.Scope = JsonText.Str(o, "scope", "products");
                p.Value = Dec(o, "value", 0m);
                p.Products = Strings(o, "products");
                p.Categories = Strings(o, "categories");
                p.BuyQty = JsonText.Int(o, "buy");
                p.GetQty = JsonText.Int(o, "get");
                p.GetProduct = JsonText.Str(o, "get_product");
                p.GetPercent = Dec(o, "get_pct", 100m);
                p.BundlePrice = Dec(o, "bundle_price", 0m);
                p.Start = Day(JsonText.Str(o, "start"));
                p.End = Day(JsonText.Str(o, "end"));
                p.Days = JsonText.Str(o, "days");
                p.HourFrom = JsonText.Str(o, "hour_from");
                p.HourTo = JsonText.Str(o, "hour_to");
                p.MinBasket = Dec(o, "min_basket", 0m);
                p.Level = JsonText.Str(o, "level");
                p.Who = JsonText.Str(o, "who", "all");
                p.Tag = JsonText.Str(o, "tag");
                p.Cap = Dec(o, "cap", 0m);
                p.Stackable = JsonText.Bool(o, "stackable", true);
                p.Priority = JsonText.Int(o, "priority");
                list.Add(p);
            }
            return list;
        }

        /// <summary>promotions.json for the rules, one rule per line.</summary>
        public static string WriteList(IEnumerable<Promotion> rules)
        {
            StringBuilder sb = new StringBuilder("[");
            bool first = true;
            if (rules != null)
                foreach (Promotion p in rules)
                {
                    if (p == null) continue;
                    JsonObj o = JsonText.Obj()
                        .Set("id", p.Id ?? "").Set("name", p.Name ?? "").Set("enabled", p.Enabled)
                        .Set("kind", p.Kind ?? "").Set("scope", p.Scope ?? "").Set("value", p.Value)
                        .Set("products", new List<object>(ToObjects(p.Products))).Set("categories", new List<object>(ToObjects(p.Categories)))
                        .Set("buy", p.BuyQty).Set("get", p.GetQty).Set("get_product", p.GetProduct ?? "")
                        .Set("get_pct", p.GetPercent).Set("bundle_price", p.BundlePrice)
                        .Set("start", p.Start > DateTime.MinValue ? p.Start.ToString("yyyy-MM-dd", Inv) : "")
                        .Set("end", p.End > DateTime.MinValue ? p.End.ToString("yyyy-MM-dd", Inv) : "")
                        .Set("days", p.Days ?? "").Set("hour_from", p.HourFrom ?? "").Set("hour_to", p.HourTo ?? "")
                        .Set("min_basket", p.MinBasket).Set("level", p.Level ?? "").Set("who", p.Who ?? "all")
                        .Set("tag", p.Tag ?? "").Set("cap", p.Cap).Set("stackable", p.Stackable).Set("priority", p.Priority);
                    // Each rule is written on its own line, after the opening bracket.
                    sb.Append(first ? "\n" : ",\n").Append(JsonText.Write(o));
                    first = false;
                }
            // An empty or all-null list gives "[]"; otherwise the closing bracket goes on its own
            // line followed by a newline.
            sb.Append(first ? "]" : "\n]\n");
            return sb.ToString();
        }

        static IEnumerable<object> ToObjects(List<string> list)
        {
            if (list == null) yield break;
            // Empty entries are dropped, so they never reach the file.
            foreach (string s in list) if (!string.IsNullOrEmpty(s)) yield return s;
        }

        static List<string> Strings(object o, string key)
        {
            List<string> list = new List<string>();
            foreach (object v in JsonText.Arr(o, key))
            {
                string s = v == null ? "" : Convert.ToString(v, Inv);
                // Empty and repeated entries are dropped, and a number becomes its
                // invariant-culture text.
                if (s.Length > 0 && !list.Contains(s)) list.Add(s);
            }
            return list;
        }

        static decimal Dec(object o, string key, decimal def)
        {
            string s = JsonText.Str(o, key, "");
            decimal v;
            // Text that cannot be read as a number gives the default, not an error.
            return s.Length > 0 && decimal.TryParse(s, NumberStyles.Float, Inv, out v) ? v : def;
        }

        static DateTime Day(string s)
        {
            DateTime d;
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            // Any time of day is dropped, keeping the date. Any other format gives MinValue, which
            // the rules treat as not set.
            if (DateTime.TryParseExact(s.Trim(), new[] { "yyyy-MM-dd", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm:ss" }, Inv, DateTimeStyles.None, out d)) return d.Date;
            return DateTime.MinValue;
        }
        #endregion
    }
}
