using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZalteRio
{
    /// <summary>The rules Store applies to its lists: finding products, customers, suppliers
    /// and accounts, variants, categories and their order, scale barcodes, low stock and
    /// expiry.</summary>
    public static class ProductRules
    {
        #region Names

        /// <summary>A name as it is compared: trimmed, lower case, runs of spaces made one, and
        /// the Arabic letters that are typed in several ways folded to one (أ إ آ ٱ to ا, ة to
        /// ه, ى to ي) with the tatweel and the vowel marks dropped.</summary>
        public static string NormName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            StringBuilder sb = new StringBuilder(name.Length);
            bool space = false;
            foreach (char raw in name.Trim())
            {
                char c = raw;
                if (char.IsWhiteSpace(c)) { space = true; continue; }
                if (c == '\u0640' || (c >= '\u064B' && c <= '\u0652') || c == '\u0670') continue;
                if (c == '\u0623' || c == '\u0625' || c == '\u0622' || c == '\u0671') c = '\u0627';
                else if (c == '\u0629') c = '\u0647';
                else if (c == '\u0649') c = '\u064A';
                else c = char.ToLowerInvariant(c);
                if (space && sb.Length > 0) sb.Append(' ');
                space = false;
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static User FindUserByName(IEnumerable<User> users, string name)
        {
            string want = NormName(name);
            if (want.Length == 0 || users == null) return null;
            foreach (User u in users)
                if (u != null && NormName(u.Name) == want) return u;
            return null;
        }

        public static Supplier FindSupplierByName(IEnumerable<Supplier> list, string name)
        {
            string want = NormName(name);
            if (want.Length == 0 || list == null) return null;
            foreach (Supplier s in list)
                if (s != null && NormName(s.Name) == want) return s;
            return null;
        }

        public static Customer FindCustomerByName(IEnumerable<Customer> list, string name)
        {
            string want = NormName(name);
            if (want.Length == 0 || list == null) return null;
            foreach (Customer c in list)
                if (c != null && NormName(c.Name) == want) return c;
            return null;
        }
        #endregion

        #region Products

        public static Product FindById(IEnumerable<Product> products, string id)
        {
            if (string.IsNullOrEmpty(id) || products == null) return null;
            foreach (Product p in products)
                if (p != null && p.Id == id) return p;
            return null;
        }

        /// <summary>The product whose barcode is the code scanned (spaces around it and letter
        /// case ignored); an active product wins over a hidden one with the same code.</summary>
        public static Product FindByBarcode(IEnumerable<Product> products, string code)
        {
            string c = (code ?? "").Trim();
            if (c.Length == 0 || products == null) return null;
            Product hidden = null;
            foreach (Product p in products)
            {
                if (p == null || string.IsNullOrEmpty(p.Barcode)) continue;
                if (!string.Equals(p.Barcode.Trim(), c, StringComparison.OrdinalIgnoreCase)) continue;
                if (p.Active) return p;
                if (hidden == null) hidden = p;
            }
            return hidden;
        }
        #endregion

        #region Variants

        /// <summary>The variants of a product, in list order.</summary>
        public static List<Product> Variants(IEnumerable<Product> products, string parentId)
        {
            List<Product> list = new List<Product>();
            if (string.IsNullOrEmpty(parentId) || products == null) return list;
            foreach (Product p in products)
                if (p != null && p.IsVariant && p.Parent.Trim() == parentId) list.Add(p);
            return list;
        }

        public static bool HasVariants(IEnumerable<Product> products, Product p)
        {
            if (p == null || p.IsVariant || products == null) return false;
            foreach (Product q in products)
                if (q != null && q.IsVariant && q.Parent.Trim() == p.Id) return true;
            return false;
        }

        /// <summary>A variant's own name: the product's name followed by the variant label
        /// ("T-shirt Red / L").</summary>
        public static string VariantName(Product parent, string label)
        {
            string n = parent == null ? "" : (parent.Name ?? "").Trim();
            string l = (label ?? "").Trim();
            if (l.Length == 0) return n;
            if (n.Length == 0) return l;
            return n + " " + l;
        }

        /// <summary>After the product was edited, its variants follow what they share with it:
        /// the name in front of their label, category, kitchen flag, unit and weighing,
        /// modifiers; a hidden product hides its variants too.</summary>
        public static void SyncVariants(IEnumerable<Product> products, Product parent)
        {
            if (parent == null || parent.IsVariant) return;
            foreach (Product v in Variants(products, parent.Id))
            {
                v.Name = VariantName(parent, v.Variant);
                v.Category = parent.Category;
                v.Cook = parent.Cook;
                v.Unit = parent.Unit;
                v.ByWeight = parent.ByWeight;
                v.Modifiers = parent.Modifiers;
                if (!parent.Active) v.Active = false;
            }
        }

        /// <summary>The stock of a product with variants: its variants' stock added up.</summary>
        public static decimal VariantStock(IEnumerable<Product> products, Product parent)
        {
            decimal sum = 0m;
            if (parent == null) return 0m;
            foreach (Product v in Variants(products, parent.Id)) sum += v.Stock;
            return sum;
        }
        #endregion

        #region Categories

        /// <summary>The categories in the order the products list them, each once.</summary>
        public static List<string> Categories(IEnumerable<Product> products)
        {
            List<string> list = new List<string>();
            if (products == null) return list;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Product p in products)
            {
                if (p == null) continue;
                string c = p.Category ?? "";
                if (c.Trim().Length == 0) continue;
                if (seen.Add(c)) list.Add(c);
            }
            return list;
        }

        public static int CategoryCount(IEnumerable<Product> products, string category)
        {
            int n = 0;
            if (products == null) return 0;
            foreach (Product p in products)
                if (p != null && p.Category == category) n++;
            return n;
        }

        /// <summary>Adds the product after the last one of its category (at the end for a new
        /// category), so categories stay together, and numbers the list again.</summary>
        public static void AddInCategory(List<Product> products, Product p)
        {
            if (products == null || p == null) return;
            if (products.Contains(p)) products.Remove(p);
            int at = -1;
            for (int i = 0; i < products.Count; i++)
                if (products[i].Category == p.Category) at = i;
            if (at < 0) products.Add(p);
            else products.Insert(at + 1, p);
            Renumber(products);
        }

        /// <summary>Every product of one category goes to another, placed after the products
        /// already there; returns how many moved.</summary>
        public static int MoveCategory(List<Product> products, string from, string to)
        {
            if (products == null || from == null || to == null || from == to) return 0;
            List<Product> moving = new List<Product>();
            foreach (Product p in products)
                if (p.Category == from) moving.Add(p);
            foreach (Product p in moving)
            {
                p.Category = to;
                AddInCategory(products, p);
            }
            return moving.Count;
        }

        /// <summary>Puts the products in the order of the categories given; within a category
        /// they keep their order, and categories not named stay after the named ones.</summary>
        public static void ReorderCategories(List<Product> products, List<string> order)
        {
            if (products == null || order == null) return;
            List<string> cats = Categories(products);
            Dictionary<string, int> rank = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string c in order) if (c != null && !rank.ContainsKey(c)) rank[c] = rank.Count;
            foreach (string c in cats) if (!rank.ContainsKey(c)) rank[c] = rank.Count;
            // OrderBy is a stable sort: within a category the products keep their order.
            List<Product> sorted = products.OrderBy(p => { int r; return rank.TryGetValue(p.Category ?? "", out r) ? r : -1; }).ToList();
            products.Clear();
            products.AddRange(sorted);
            Renumber(products);
        }

        static void Renumber(List<Product> products)
        {
            for (int i = 0; i < products.Count; i++) products[i].Order = i + 1;
        }

        /// <summary>The categories whose sales print no receipt (setting cat_noprint, joined
        /// with ';').</summary>
        public static List<string> NoPrintCategories(SettingsStore s)
        {
            List<string> list = new List<string>();
            if (s == null) return list;
            foreach (string part in (s.Get("cat_noprint", "") ?? "").Split(';'))
            {
                string c = part.Trim();
                if (c.Length > 0 && !list.Contains(c)) list.Add(c);
            }
            return list;
        }

        public static bool CategoryNoPrint(SettingsStore s, string key)
        {
            return key != null && NoPrintCategories(s).Contains(key.Trim());
        }

        /// <summary>Marks a category as printing no receipt, or clears the mark; the caller
        /// saves the settings.</summary>
        public static void SetCategoryNoPrint(SettingsStore s, string key, bool on)
        {
            if (s == null || key == null || key.Trim().Length == 0) return;
            List<string> list = NoPrintCategories(s);
            string k = key.Trim();
            list.Remove(k);
            if (on) list.Add(k);
            s.Set("cat_noprint", string.Join(";", list.ToArray()));
        }

        /// <summary>A sale prints its receipt unless every line is of a no-print category.</summary>
        public static bool SaleNeedsReceipt(Sale s, List<string> noPrint)
        {
            if (s == null || s.Lines.Count == 0 || noPrint == null || noPrint.Count == 0) return true;
            foreach (SaleLine l in s.Lines)
                if (!noPrint.Contains((l.Category ?? "").Trim())) return true;
            return false;
        }

        static readonly string[] CookWords =
        {
            "food", "meal", "dish", "kitchen", "grill", "burger", "pizza", "pasta", "sandwich", "shawarma",
            "breakfast", "lunch", "dinner", "starter", "appetizer", "main", "salad", "soup", "fried", "hot",
            "chicken", "meat", "fish", "seafood", "rice", "fatteh", "crepe", "waffle", "dessert", "bakery", "oven",
            "وجب", "اكل", "أكل", "طعام", "مشوي", "شاورم", "بيتزا", "برجر", "سندوتش", "ساندو", "فطار", "إفطار", "افطار",
            "غداء", "عشاء", "مقبلات", "سلط", "شورب", "فراخ", "دجاج", "لحوم", "لحم", "سمك", "اسماك", "أسماك", "مكرونة",
            "معكرونة", "كريب", "وافل", "حلويات", "فطائر", "فطير", "طواجن", "مطبخ", "رز", "أرز", "كشري", "فول", "طعمية"
        };

        /// <summary>Whether products of this category go to the kitchen by default: food
        /// categories do, drinks and goods do not.</summary>
        public static bool InferCook(string category)
        {
            string c = NormName(category);
            if (c.Length == 0) return false;
            foreach (string w in CookWords)
                if (c.Contains(NormName(w))) return true;
            return false;
        }
        #endregion

        #region Scale barcodes

        /// <summary>The product and quantity an EAN-13 scale barcode stands for: the prefix, the
        /// product's own code, a five-digit value and the check digit. The value is the price
        /// in hundredths ("price" format, the quantity then being price ÷ unit price) or the
        /// weight in grams ("weight" format). Null when the code is not such a barcode or no
        /// product carries its code.</summary>
        public static Product ParseScaleBarcode(IEnumerable<Product> products, string code, string prefix, string format, ref decimal qty)
        {
            ScaleLabel l = ReadScaleLabel(products, code, prefix, format, -1m);
            if (l == null || l.Product == null) return null;
            qty = l.Qty;
            return l.Error.Length > 0 ? null : l.Product;
        }

        /// <summary>The scale label a barcode carries: product, quantity, and for a price label
        /// the amount printed on it. <paramref name="unitPrice"/> is the price per unit to
        /// divide by (a negative value takes the product's selling price). A label read with a
        /// value of zero carries the error "not_weighed".</summary>
        public static ScaleLabel ReadScaleLabel(IEnumerable<Product> products, string code, string prefix, string format, decimal unitPrice)
        {
            string c = (code ?? "").Trim();
            string pre = (prefix ?? "").Trim();
            if (pre.Length == 0) pre = "2";
            if (c.Length != 13 || !c.StartsWith(pre, StringComparison.Ordinal)) return null;
            foreach (char ch in c) if (ch < '0' || ch > '9') return null;
            if (pre.Length >= 7) return null;
            if (BarcodeGen.CheckDigit(c) != c[12] - '0') return null;
            string item = c.Substring(pre.Length, 7 - pre.Length);
            int value = int.Parse(c.Substring(7, 5), CultureInfo.InvariantCulture);
            Product p = FindScaleProduct(products, item, pre, c);
            if (p == null) return null;

            ScaleLabel l = new ScaleLabel();
            l.Product = p;
            if (value <= 0)
            {
                l.Error = "not_weighed";
                return l;
            }
            if ((format ?? "price") == "weight")
            {
                l.Qty = value / 1000m;
                l.Amount = 0m;
            }
            else
            {
                decimal amount = value / 100m;
                decimal price = unitPrice >= 0m ? unitPrice : p.SellPrice;
                l.Amount = amount;
                l.Qty = price > 0m ? Math.Round(amount / price, 3, MidpointRounding.AwayFromZero) : 1m;
                if (l.Qty <= 0m) l.Qty = 0.001m;
            }
            return l;
        }

        static Product FindScaleProduct(IEnumerable<Product> products, string item, string prefix, string code)
        {
            if (products == null) return null;
            string bare = item.TrimStart('0');
            foreach (Product p in products)
            {
                if (p == null || string.IsNullOrEmpty(p.Barcode)) continue;
                string b = p.Barcode.Trim();
                if (b == item || b == prefix + item || (bare.Length > 0 && b.TrimStart('0') == bare)) return p;
                // A barcode stored as the whole label with a zero value.
                if (b.Length == 13 && b.Substring(0, 7) == code.Substring(0, 7) && b.Substring(7, 5) == "00000") return p;
            }
            return null;
        }

        #endregion

        #region Stock and expiry

        /// <summary>The active products whose stock is at or below the threshold percent of
        /// their par level (only products with a par level; a product with variants is judged
        /// by its variants), lowest first.</summary>
        public static List<Product> LowStock(IEnumerable<Product> products, int thresholdPercent)
        {
            List<Product> list = new List<Product>();
            if (products == null) return list;
            List<Product> all = new List<Product>(products);
            HashSet<string> parents = new HashSet<string>(StringComparer.Ordinal);
            foreach (Product p in all) if (p != null && p.IsVariant) parents.Add(p.Parent.Trim());
            decimal pct = Math.Max(0, thresholdPercent);
            foreach (Product p in all)
            {
                if (p == null || !p.Active || !p.Tracked || parents.Contains(p.Id)) continue;
                if (p.Stock <= p.Par * pct / 100m) list.Add(p);
            }
            list.Sort((a, b) => a.StockRatio.CompareTo(b.StockRatio));
            return list;
        }

        /// <summary>The active products already expired or expiring within the days given,
        /// soonest first.</summary>
        public static List<Product> Expiring(IEnumerable<Product> products, int days)
        {
            List<Product> list = new List<Product>();
            if (products == null) return list;
            foreach (Product p in products)
            {
                if (p == null || !p.Active || !p.HasExpiry) continue;
                if (p.Expired || p.ExpiringWithin(days)) list.Add(p);
            }
            list.Sort((a, b) => a.Expiry.CompareTo(b.Expiry));
            return list;
        }
        #endregion
    }
}
