using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// What is typed (or read off the scale) for a weighed product: a quantity with or without
    /// a unit ("1.5", "250 g", "0,5 kg", "½", "3 pc"), or an amount of money ("=50", "50 EGP",
    /// "٥٠ ج.م"). Parse reads the text; ForProduct turns it into the product's own unit, takes
    /// off the container and any tare, and gives the cart line.
    /// </summary>
    public sealed class WeighEntry
    {
        public bool Ok;
        /// <summary>The text key of what is wrong; "" when Ok.</summary>
        public string Error = "";
        public string Text = "";
        public decimal Qty;
        /// <summary>The unit typed; "" = the product's own unit.</summary>
        public string Unit = "";
        /// <summary>The entry is an amount of money (Qty holds the amount).</summary>
        public bool Money;
        /// <summary>An extra tare, in the product's own unit, taken off a weighed entry.</summary>
        public decimal Tare;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static readonly string[] MoneyWords = { "egp", "le", "l.e", "l.e.", "ج.م", "جم.", "جنيه", "جنيها", "جنيهات", "sar", "sr", "ر.س", "ريال", "aed", "dh", "dhs", "د.إ", "درهم", "kwd", "د.ك", "دينار", "qar", "ر.ق", "bhd", "omr", "ر.ع", "usd", "$", "£", "€" };

        /// <summary>Reads an entry. The country's currency symbols and code mark money as well.</summary>
        public static WeighEntry Parse(string text, CountryProfile country, IList<WeighUnit> units)
        {
            WeighEntry e = new WeighEntry { Text = (text ?? "").Trim() };
            string s = Digits(e.Text).Trim();
            if (s.Length == 0) { e.Error = "wgt_err_empty"; return e; }

            if (s.StartsWith("=", StringComparison.Ordinal)) { e.Money = true; s = s.Substring(1).Trim(); }
            List<string> money = new List<string>(MoneyWords);
            if (country != null)
                foreach (string w in new[] { country.CurrencyCode, country.CurrencySymbolAr, country.CurrencySymbolEn })
                    if (!Fmt.IsBlank(w)) money.Add(w.Trim().ToLowerInvariant());
            foreach (string w in money)
            {
                string lw = s.ToLowerInvariant();
                if (lw.StartsWith(w, StringComparison.Ordinal) && (w.Length > 1 || !char.IsLetter(w[0]))) { e.Money = true; s = s.Substring(w.Length).Trim(); break; }
                if (lw.EndsWith(w, StringComparison.Ordinal) && lw.Length > w.Length)
                {
                    string before = s.Substring(0, s.Length - w.Length);
                    if (before.Length > 0 && (char.IsDigit(before[before.Length - 1]) || before[before.Length - 1] == ' '))
                    { e.Money = true; s = before.Trim(); break; }
                }
            }

            // The number: digits with '.' or ',' as the decimal mark, a fraction "1/2", a
            // mixed "1 1/2", or a vulgar fraction.
            int i = 0;
            decimal whole = 0m;
            bool any = false;
            int start = i;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == ',')) i++;
            string num = s.Substring(start, i - start).Replace(',', '.');
            if (num.Length > 0)
            {
                if (num.IndexOf('.') != num.LastIndexOf('.') || !decimal.TryParse(num, NumberStyles.Number, Inv, out whole)) { e.Error = "wgt_err_number"; return e; }
                any = true;
            }
            string rest = s.Substring(i).TrimStart();
            // "1/2" or "1 1/2"
            if (rest.StartsWith("/", StringComparison.Ordinal) && any)
            {
                int j = 1;
                while (j < rest.Length && char.IsDigit(rest[j])) j++;
                decimal den;
                if (j == 1 || !decimal.TryParse(rest.Substring(1, j - 1), NumberStyles.Integer, Inv, out den) || den == 0m) { e.Error = "wgt_err_number"; return e; }
                whole = whole / den;
                rest = rest.Substring(j).TrimStart();
            }
            else
            {
                int j = 0;
                while (j < rest.Length && char.IsDigit(rest[j])) j++;
                if (j > 0 && j < rest.Length && rest[j] == '/')
                {
                    int k = j + 1;
                    while (k < rest.Length && char.IsDigit(rest[k])) k++;
                    decimal a, b;
                    if (k > j + 1 && decimal.TryParse(rest.Substring(0, j), NumberStyles.Integer, Inv, out a)
                        && decimal.TryParse(rest.Substring(j + 1, k - j - 1), NumberStyles.Integer, Inv, out b) && b != 0m)
                    { whole += a / b; any = true; rest = rest.Substring(k).TrimStart(); }
                }
            }
            if (rest.Length > 0)
            {
                decimal frac = Vulgar(rest[0]);
                if (frac > 0m) { whole += frac; any = true; rest = rest.Substring(1).TrimStart(); }
            }
            if (!any) { e.Error = "wgt_err_number"; return e; }

            if (rest.Length > 0)
            {
                if (e.Money) { e.Error = "wgt_err_unit"; return e; }
                string code = WeighUnits.Find(rest, units);
                if (code.Length == 0) { e.Error = "wgt_err_unit"; return e; }
                e.Unit = code;
            }
            e.Qty = whole;
            if (e.Qty <= 0m) { e.Error = "wgt_err_zero"; return e; }
            e.Ok = true;
            return e;
        }

        static decimal Vulgar(char c)
        {
            switch (c)
            {
                case '½': return 0.5m;
                case '¼': return 0.25m;
                case '¾': return 0.75m;
                case '⅓': return 0.333m;
                case '⅔': return 0.667m;
                case '⅛': return 0.125m;
                default: return 0m;
            }
        }

        // Eastern Arabic and Persian digits and the Arabic decimal mark read as ASCII.
        static string Digits(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + c - '\u0660'));
                else if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + c - '\u06F0'));
                else if (c == '\u066B') sb.Append('.');
                else if (c == '\u066C') continue;
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>The unit a product is sold in: its unit text read as a unit (a shop unit
        /// included); a product sold by weight with no readable unit is sold by the kg, any
        /// other by the piece.</summary>
        public static string ProductUnit(Product p, IList<WeighUnit> units)
        {
            if (p == null) return "pc";
            string code = WeighUnits.Find(p.Unit, units);
            if (code.Length > 0) return code;
            return p.ByWeight ? "kg" : "pc";
        }

        /// <summary>
        /// The cart line an entry makes for a product: money ÷ price; a quantity in another unit
        /// converted; pieces × the weight of one piece; a weighed entry less the container's own
        /// weight and the tare. Errors are text keys taking the product's name.
        /// </summary>
        public static WeighLine ForProduct(WeighEntry e, Product p, WeighItem item, decimal price, IList<WeighUnit> units, Container box)
        {
            WeighLine line = new WeighLine();
            if (e == null || !e.Ok) { line.Error = e != null && e.Error.Length > 0 ? e.Error : "wgt_err_empty"; return line; }
            if (p == null) { line.Error = "wgt_err_product"; return line; }
            string pu = ProductUnit(p, units);
            line.Unit = pu;
            int places = pu == "g" || pu == "ml" || pu == "pc" ? 0 : 3;
            List<string> notes = new List<string>();
            decimal qty;
            bool weighed = false;
            if (e.Money)
            {
                if (price <= 0m) { line.Error = "wgt_err_price"; return line; }
                qty = Math.Round(e.Qty / price, Math.Max(places, 3), MidpointRounding.AwayFromZero);
                line.Label = ZalteRio.Money.Round(e.Qty);
            }
            else if (e.Unit.Length == 0 || e.Unit == pu)
            {
                qty = e.Qty;
                weighed = WeighUnits.Measured(pu, units);
            }
            else if (e.Unit == "pc")
            {
                if (item == null || item.PieceBase <= 0m || !WeighUnits.Measured(pu, units)) { line.Error = "wgt_err_piece"; return line; }
                qty = e.Qty * item.PieceBase;
                notes.Add(Fmt.Qty(e.Qty) + " " + WeighUnits.Label("pc", null, units));
            }
            else
            {
                if (!WeighUnits.Convert(e.Qty, e.Unit, pu, units, out qty)) { line.Error = "wgt_err_unit"; return line; }
                notes.Add(Fmt.Qty(e.Qty) + " " + WeighUnits.Label(e.Unit, null, units));
                weighed = true;
            }

            if (weighed)
            {
                if (box != null && box.TareGrams > 0m)
                {
                    decimal tare;
                    if (WeighUnits.Convert(box.TareGrams, "g", pu, units, out tare) && WeighUnits.Dimension(pu, units) == "mass")
                    {
                        qty -= tare;
                        line.Box = box;
                        notes.Add("− " + box.Name);
                    }
                }
                if (e.Tare > 0m) qty -= e.Tare;
                if (qty <= 0m) { line.Error = "wgt_err_tare"; return line; }
            }
            else if (box != null) { line.Box = box; notes.Add(box.Name); }

            qty = Math.Round(qty, places == 0 && !e.Money ? 0 : 3, MidpointRounding.AwayFromZero);
            if (qty <= 0m) { line.Error = "wgt_err_zero"; return line; }
            line.Qty = qty;
            line.Note = string.Join(" ", notes.ToArray());
            line.Ok = true;
            return line;
        }

        /// <summary>A line's modifiers with notes added (", " between them, "، " in Arabic).</summary>
        public static string WithNotes(string mods, IEnumerable<string> notes, string locale)
        {
            string sep = ModifierChoice.SeparatorFor(locale);
            List<string> parts = new List<string>();
            if (!Fmt.IsBlank(mods)) parts.Add(mods.Trim());
            if (notes != null)
                foreach (string n in notes)
                    if (!Fmt.IsBlank(n) && !parts.Contains(n.Trim())) parts.Add(n.Trim());
            return string.Join(sep, parts.ToArray());
        }
    }
}
