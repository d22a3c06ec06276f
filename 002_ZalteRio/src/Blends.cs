/*
 * Turns a counter-blend request into cart lines and reads them back. Build checks that the parts
 * come all as percents or all as amounts, converts each part into its product's unit through
 * WeighUnits, merges a product named twice, and works out each part's share. It then adds the
 * container and fee lines, each tagged with the text from Note. Total and RecipeText price and
 * describe a built blend against the same product list. NextNo scans cart notes for "#n", which is
 * why Note always writes "#n" into its text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    /// <summary>
    /// Blends mixed at the counter (perfume oils, spice mixes, coffee): the parts are given as
    /// percents of a size or as amounts, and become one cart line each in the product's own
    /// unit, plus the container (unless the customer brings a bottle) and the mixing fee. The
    /// lines of one blend carry the note "Blend #n".
    /// </summary>
    public static class Blends
    {
        /// <summary>
        /// Exact, case-sensitive match on Id; returns null for a null list, a blank id or no match,
        /// and skips null entries.
        /// </summary>
        static Product Find(IList<Product> products, string id)
        {
            if (products == null || Fmt.IsBlank(id)) return null;
            foreach (Product p in products) if (p != null && p.Id == id) return p;
            return null;
        }

        /// <summary>
        /// Every Build failure ends here: Ok stays false, Error is a text key and ErrorArg the
        /// value shown with it, never null.
        /// </summary>
        static BlendBuilt Fail(string error, string arg) { return new BlendBuilt { Error = error, ErrorArg = arg ?? "" }; }

        /// <summary>The note that marks a blend's lines.</summary>
        public static string Note(int no, string name)
        {
            string no1 = no.ToString(Fmt.Inv);
            // A result that still starts with the key is taken as no translation, and the fixed
            // English wording is used instead.
            string n = L.T("wgt_blend_note", no);
            if (n.StartsWith("wgt_blend_note", StringComparison.Ordinal)) n = "Blend #" + no1;
            // NextNo reads the number back after '#', whatever the language's wording.
            else if (n.IndexOf("#" + no1, StringComparison.Ordinal) < 0) n += " #" + no1;
            // Without a translation, Note(3, "Rose") gives "Blend #3 · Rose", and a blank name
            // leaves "Blend #3".
            return Fmt.IsBlank(name) ? n : n + " · " + name.Trim();
        }

        public static BlendBuilt Build(IList<Product> products, WeighConfig cfg, BlendAsk ask)
        {
            if (ask == null || ask.Parts == null || ask.Parts.Count == 0) return Fail("wgt_err_blend_empty", "");
            List<WeighUnit> units = cfg != null ? cfg.Units : new List<WeighUnit>();
            // A part with both a percent and an amount, or parts of both kinds, fail as mixed;
            // parts with neither are skipped throughout.
            bool byPercent = false, byAmount = false;
            foreach (BlendPart part in ask.Parts)
            {
                if (part == null) continue;
                if (part.Percent > 0m) byPercent = true;
                if (part.Amount > 0m) byAmount = true;
            }
            if (byPercent && byAmount) return Fail("wgt_err_blend_mixed", "");
            if (!byPercent && !byAmount) return Fail("wgt_err_blend_empty", "");

            BlendBuilt b = new BlendBuilt { No = Math.Max(1, ask.No), Name = CleanName(ask.Name, 40) };
            string note = Note(b.No, b.Name);
            decimal pctSum = 0m;
            if (byPercent)
            {
                if (ask.Size <= 0m) return Fail("wgt_err_blend_size", "");
                if (!WeighUnits.Measured(ask.SizeUnit, units)) return Fail("wgt_err_unit", ask.SizeUnit);
                foreach (BlendPart part in ask.Parts) if (part != null) pctSum += part.Percent;
                // The percents must total 100 within half a point: 99.5 passes, and 99.4 fails
                // with the sum shown.
                if (Math.Abs(pctSum - 100m) > 0.5m) return Fail("wgt_err_blend_pct", Fmt.Qty(pctSum));
            }

            decimal baseTotal = 0m;
            List<KeyValuePair<BlendLine, decimal>> inBase = new List<KeyValuePair<BlendLine, decimal>>();
            foreach (BlendPart part in ask.Parts)
            {
                if (part == null || (part.Percent <= 0m && part.Amount <= 0m)) continue;
                Product p = Find(products, part.Pid);
                if (p == null) return Fail("wgt_err_blend_part", part.Pid);
                string pu = WeighEntry.ProductUnit(p, units);
                // By percent, a part's amount is its share of the size, in the size's unit: 20% of
                // 50 ml is 10 ml, which is then converted to the product's unit.
                decimal amount = byPercent ? ask.Size * part.Percent / 100m : part.Amount;
                string unit = byPercent ? ask.SizeUnit : (Fmt.IsBlank(part.Unit) ? pu : part.Unit);
                decimal qty;
                if (!WeighUnits.Convert(amount, unit, pu, units, out qty)) return Fail("wgt_err_unit", p.Name);
                // Grams and millilitres keep one decimal and other units four, with halves rounded
                // up: 0.05 g becomes 0.1 g, while 0.04 g becomes 0 and fails as too small.
                qty = Math.Round(qty, pu == "g" || pu == "ml" ? 1 : 4, MidpointRounding.AwayFromZero);
                if (qty <= 0m) return Fail("wgt_err_blend_small", p.Name);
                // A product listed twice becomes one part line, with the quantities added.
                BlendLine existing = b.Lines.Find(delegate(BlendLine x) { return x.Pid == p.Id && x.Kind == "part"; });
                BlendLine line = existing ?? new BlendLine { Pid = p.Id, Kind = "part", Note = note };
                line.Qty += qty;
                if (existing == null) b.Lines.Add(line);
                decimal g;
                // The amount is also converted to ml when its unit is a volume and to g otherwise,
                // and the parts that convert are summed. Each share is then its amount over that
                // sum, so 30 g and 70 g give 30.0% and 70.0%. A part that cannot convert adds
                // nothing to the shares.
                if (WeighUnits.Convert(amount, unit, WeighUnits.Dimension(unit, units) == "volume" ? "ml" : "g", units, out g)) { inBase.Add(new KeyValuePair<BlendLine, decimal>(line, g)); baseTotal += g; }
            }
            // Each part's share of the whole, when the parts can be added up.
            if (inBase.Count > 0 && baseTotal > 0m)
                foreach (KeyValuePair<BlendLine, decimal> kv in inBase)
                    kv.Key.Percent += Math.Round(kv.Value * 100m / baseTotal, 1, MidpointRounding.AwayFromZero);
            // The share is appended after the blend note, which keeps the "#n" that NextNo reads.
            if (cfg != null && cfg.BlendRecipe)
                foreach (BlendLine l in b.Lines)
                    if (l.Percent > 0m) l.Note = note + " · " + Fmt.Qty(l.Percent) + "%";

            // There is no container line when the customer brings a bottle or no container is
            // named. An unknown container fails, and a container without a product id adds no
            // line.
            if (!ask.OwnBottle && !Fmt.IsBlank(ask.Container) && cfg != null)
            {
                Container box = cfg.Box(ask.Container);
                if (box == null) return Fail("wgt_err_container", ask.Container);
                if (!Fmt.IsBlank(box.Pid))
                {
                    if (Find(products, box.Pid) == null) return Fail("wgt_err_blend_part", box.Pid);
                    b.Lines.Add(new BlendLine { Pid = box.Pid, Qty = 1m, Kind = "box", Note = note });
                }
            }
            // The fee line appears only when asked for and a fee product is configured; a
            // configured fee product missing from the list fails.
            if (ask.Fee && cfg != null && !Fmt.IsBlank(cfg.BlendFeePid))
            {
                if (Find(products, cfg.BlendFeePid) == null) return Fail("wgt_err_blend_part", cfg.BlendFeePid);
                b.Lines.Add(new BlendLine { Pid = cfg.BlendFeePid, Qty = 1m, Kind = "fee", Note = note });
            }
            b.Ok = true;
            return b;
        }

        /// <summary>What the blend comes to at the prices given (null = the selling price).</summary>
        public static decimal Total(IList<Product> products, BlendBuilt b, Func<Product, decimal> price)
        {
            // Each line is rounded by Money.Round before being added, so the total is the sum of
            // rounded line amounts. Lines whose product is missing count as nothing, and a null
            // blend gives 0.
            decimal t = 0m;
            if (b == null) return t;
            foreach (BlendLine l in b.Lines)
            {
                Product p = Find(products, l.Pid);
                if (p == null) continue;
                t += Money.Round(l.Qty * (price != null ? price(p) : p.SellPrice));
            }
            return t;
        }

        /// <summary>The blend's recipe in words: each part's amount and its share.</summary>
        public static string RecipeText(IList<Product> products, BlendBuilt b, IList<WeighUnit> units)
        {
            if (b == null) return "";
            List<string> parts = new List<string>();
            foreach (BlendLine l in b.Lines)
            {
                // Only part lines are listed, not the container or fee, and each quantity shows
                // with the label of its product's unit.
                if (l.Kind != "part") continue;
                Product p = Find(products, l.Pid);
                if (p == null) continue;
                string s = p.Name + " " + Fmt.Qty(l.Qty) + " " + WeighUnits.Label(WeighEntry.ProductUnit(p, units), null, units);
                if (l.Percent > 0m) s += " (" + Fmt.Qty(l.Percent) + "%)";
                parts.Add(s);
            }
            return string.Join(" + ", parts.ToArray());
        }

        /// <summary>A name as kept: one line, no list separators, collapsed spaces, at most max characters.</summary>
        public static string CleanName(string text, int max)
        {
            StringBuilder sb = new StringBuilder();
            bool space = false;
            // Control characters, tabs and the separators , ; | and the Arabic comma turn into
            // spaces. A run of spaces becomes one and leading ones are dropped, so " a,,b\n c "
            // gives "a b c".
            foreach (char ch in (text ?? "").Trim())
            {
                char c = ch;
                if (char.IsControl(c) || c == ',' || c == ';' || c == '|' || c == '،' || c == '\t') c = ' ';
                if (char.IsWhiteSpace(c)) { if (!space && sb.Length > 0) sb.Append(' '); space = true; continue; }
                space = false;
                sb.Append(c);
            }
            string s = sb.ToString().Trim();
            // A max of 0 or less means no limit, and a cut is trimmed so it never ends in a space.
            if (max > 0 && s.Length > max) s = s.Substring(0, max).Trim();
            return s;
        }

        static readonly Regex Number = new Regex(@"#\s*(\d{1,4})", RegexOptions.CultureInvariant);

        /// <summary>The next blend number in a cart: one above the highest "#n" its lines carry.</summary>
        public static int NextNo(IEnumerable<string> cartMods)
        {
            // Any "#" followed by up to four digits counts, in any note. A null or empty list
            // gives 1, and the notes "Blend #2" and "Blend #5 · Rose" give 6.
            int max = 0;
            if (cartMods != null)
                foreach (string m in cartMods)
                {
                    if (string.IsNullOrEmpty(m)) continue;
                    foreach (Match x in Number.Matches(m))
                    {
                        int n;
                        if (int.TryParse(x.Groups[1].Value, System.Globalization.NumberStyles.Integer, Fmt.Inv, out n) && n > max) max = n;
                    }
                }
            return max + 1;
        }
    }
}
