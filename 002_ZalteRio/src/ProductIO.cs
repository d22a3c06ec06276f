using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The product list as a table: the fields a column can be read as (Keys), guessing them from
    /// a header in English or Arabic, building a plan of what a table would add and update
    /// (rows matched to the products already here by id, barcode or name; rows that cannot be
    /// read are listed, not taken), carrying it out, and the list written out as CSV with the
    /// same keys as its header. Also the rules every product screen shares: how names and
    /// categories compare, and who already owns a barcode or a name.
    /// </summary>
    public static class ProductIO
    {
        /// <summary>The fields, in the order the mapping lists offer them.</summary>
        public static readonly string[] Keys = {
            "id", "name", "alt_name", "category", "price", "sale_price", "price2", "cost", "barcode",
            "pack_barcode", "units_per_pack", "stock", "par", "unit", "by_weight", "active", "cook",
            "expiry", "description", "image", "eta_code", "modifiers", "parent", "variant" };

        /// <summary>What the header of a column may say, per field (compared through HeaderKey).</summary>
        static readonly string[][] Words = {
            new[] { "id", "product id", "item id", "المعرف", "معرف" },
            new[] { "name", "product", "product name", "item", "item name", "title", "article", "nom", "designation",
                    "اسم", "الاسم", "اسم الصنف", "الصنف", "صنف", "المنتج", "اسم المنتج", "البيان" },
            new[] { "alt name", "alt_name", "name 2", "second name", "english name", "name en", "arabic name", "name ar",
                    "الاسم الانجليزي", "الاسم الثاني", "الاسم بالانجليزي" },
            new[] { "category", "categories", "cat", "group", "department", "dept", "family", "section", "categorie",
                    "الفئة", "التصنيف", "القسم", "المجموعة", "الفئه" },
            new[] { "price", "sell price", "selling price", "sales price", "retail", "retail price", "unit price", "prix",
                    "السعر", "سعر البيع", "سعر", "سعر الوحدة" },
            new[] { "sale price", "offer price", "promo price", "discount price", "سعر العرض", "سعر الخصم" },
            new[] { "price2", "price 2", "wholesale", "wholesale price", "سعر الجملة", "جملة" },
            new[] { "cost", "cost price", "purchase price", "buy price", "buying price", "cout",
                    "التكلفة", "سعر الشراء", "سعر التكلفة", "تكلفة" },
            new[] { "barcode", "bar code", "barcodes", "ean", "ean13", "upc", "gtin", "code", "item code", "product code", "sku", "code barre",
                    "الباركود", "باركود", "كود", "الكود", "رمز", "كود الصنف" },
            new[] { "pack barcode", "case barcode", "box barcode", "باركود العبوة", "باركود الكرتونة" },
            new[] { "units per pack", "pack size", "case size", "per pack", "qty per pack", "pieces per pack",
                    "عدد في العبوة", "عدد القطع", "العبوة" },
            new[] { "stock", "qty", "quantity", "on hand", "inventory", "balance", "الكمية", "المخزون", "الرصيد", "كمية" },
            new[] { "par", "par level", "min stock", "minimum", "reorder level", "حد الطلب", "الحد الادنى" },
            new[] { "unit", "uom", "units", "unite", "الوحدة", "وحدة" },
            new[] { "by weight", "by_weight", "weighed", "weight", "بالوزن", "وزن" },
            new[] { "active", "enabled", "visible", "shown", "نشط", "ظاهر", "فعال" },
            new[] { "cook", "kitchen", "to kitchen", "مطبخ", "المطبخ" },
            new[] { "expiry", "expiry date", "expires", "expiration", "exp", "exp date", "best before", "use by",
                    "تاريخ الانتهاء", "الصلاحية", "انتهاء الصلاحية" },
            new[] { "description", "details", "notes", "note", "الوصف", "وصف", "ملاحظات" },
            new[] { "image", "picture", "photo", "image file", "الصورة", "صورة" },
            new[] { "eta code", "eta_code", "gs1 code", "egs code", "tax code", "كود الضرائب", "كود المنظومة" },
            new[] { "modifiers", "options", "add ons", "addons", "الاضافات", "اضافات" },
            new[] { "parent", "parent id", "master", "الاصل" },
            new[] { "variant", "variation", "النوع", "المتغير" },
        };

        /// <summary>One row of a table, read as fields.</summary>
        public class Row
        {
            /// <summary>The row's number in the file (the header is row 1).</summary>
            public int Line;
            /// <summary>The product it updates; null for a new one.</summary>
            public Product Target;
            public readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal);

            /// <summary>Whether the row carries a value (not blank) for the field.</summary>
            public bool Has(string key)
            {
                string v;
                return Values.TryGetValue(key, out v) && v.Length > 0;
            }

            public string Get(string key)
            {
                string v;
                return Values.TryGetValue(key, out v) ? v : "";
            }
        }

        /// <summary>What a table would do, and after Apply what it did.</summary>
        public class Plan
        {
            /// <summary>The file the table came from (its pictures), when there is one.</summary>
            public ImportFile File;
            /// <summary>Where the rows came from, for the log.</summary>
            public string Source = "";
            /// <summary>The fields read, in column order.</summary>
            public List<string> Columns = new List<string>();
            /// <summary>The rows to add or update.</summary>
            public List<Row> Rows = new List<Row>();
            /// <summary>A line per row that was left out, saying why.</summary>
            public List<string> Errors = new List<string>();
            /// <summary>The headers of the columns not read.</summary>
            public List<string> Unknown = new List<string>();
            public int ToAdd;
            public int ToUpdate;
            public int Added;
            public int Updated;
            public int Skipped;
        }

        // ------------------------------------------------------------ comparing

        /// <summary>A text as searches and comparisons see it (ProductRules.NormName: case, blanks
        /// and the Arabic letters typed several ways folded).</summary>
        public static string Norm(string s)
        {
            return ProductRules.NormName(s ?? "");
        }

        public static bool Same(string a, string b)
        {
            return Norm(a) == Norm(b);
        }

        /// <summary>The stored key for a category name: one of the program's own categories from
        /// its name in any language, else a category the shop already has written another way,
        /// else the name itself (blanks tidied); "" for blank.</summary>
        public static string CategoryKey(string name)
        {
            string n = ImpText.Tidy(name);
            if (n.Length == 0) return "";
            string own = L.CatWord(n);
            if (own != null) return own;
            string want = Norm(n);
            if (Host.Data != null && Host.Data.Products != null)
                foreach (string c in ProductRules.Categories(Host.Data.Products))
                    if (Norm(c) == want || Norm(L.Cat(c)) == want) return c;
            return n;
        }

        /// <summary>The product (other than <paramref name="except"/>) that already carries the
        /// barcode; null for a blank code or when none does.</summary>
        public static Product BarcodeOwner(string code, IEnumerable<Product> products, Product except = null)
        {
            string c = (code ?? "").Trim();
            if (c.Length == 0 || products == null) return null;
            foreach (Product p in products)
                if (p != null && !ReferenceEquals(p, except) && !string.IsNullOrEmpty(p.Barcode)
                    && string.Equals(p.Barcode.Trim(), c, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>The product (other than <paramref name="except"/>) with the same name among
        /// the same master's variants (or among the products that are no variant when
        /// <paramref name="parent"/> is blank); null when none.</summary>
        public static Product NameOwner(string name, string parent = "", Product except = null)
        {
            string want = Norm(name);
            if (want.Length == 0 || Host.Data == null || Host.Data.Products == null) return null;
            string par = (parent ?? "").Trim();
            foreach (Product p in Host.Data.Products)
                if (p != null && !ReferenceEquals(p, except) && (p.Parent ?? "").Trim() == par && Norm(p.Name) == want) return p;
            return null;
        }

        /// <summary>Every product that shares its barcode (or, with false, its name among its
        /// siblings) with another, in list order.</summary>
        public static List<Product> Duplicates(bool byBarcode)
        {
            List<Product> r = new List<Product>();
            if (Host.Data == null || Host.Data.Products == null) return r;
            Dictionary<string, int> count = new Dictionary<string, int>(StringComparer.Ordinal);
            List<Product> all = Host.Data.Products;
            foreach (Product p in all)
            {
                string k = DupKey(p, byBarcode);
                if (k.Length == 0) continue;
                int n;
                count.TryGetValue(k, out n);
                count[k] = n + 1;
            }
            foreach (Product p in all)
            {
                string k = DupKey(p, byBarcode);
                int n;
                if (k.Length > 0 && count.TryGetValue(k, out n) && n > 1) r.Add(p);
            }
            return r;
        }

        static string DupKey(Product p, bool byBarcode)
        {
            if (p == null) return "";
            if (byBarcode) return (p.Barcode ?? "").Trim().ToUpperInvariant();
            string n = Norm(p.Name);
            return n.Length == 0 ? "" : (p.Parent ?? "").Trim() + "\n" + n;
        }

        /// <summary>Puts a variant right after its master's group (the master and the variants
        /// already there), so a product's variants stay together, and numbers the list again.</summary>
        public static void InsertAfterGroup(Product master, Product variant)
        {
            if (master == null || variant == null || Host.Data == null) return;
            List<Product> list = Host.Data.Products;
            list.Remove(variant);
            int at = -1;
            for (int i = 0; i < list.Count; i++)
                if (ReferenceEquals(list[i], master) || (list[i].IsVariant && list[i].Parent.Trim() == master.Id)) at = i;
            if (at < 0) { ProductRules.AddInCategory(list, variant); return; }
            list.Insert(at + 1, variant);
            for (int i = 0; i < list.Count; i++) list[i].Order = i + 1;
        }

        // ------------------------------------------------------------ reading a table

        /// <summary>A header as the guessing compares it: lower case, '_' '-' '.' ':' '/' '#' as
        /// blanks, blanks closed up, Arabic letters folded.</summary>
        static string HeaderKey(string h)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in ImpText.Tidy(h))
                sb.Append(c == '_' || c == '-' || c == '.' || c == ':' || c == '/' || c == '#' || c == '*' || c == '(' || c == ')' ? ' ' : c);
            string s = Norm(sb.ToString());
            // Accents off (prix, coût, catégorie).
            string d = s.Normalize(NormalizationForm.FormD);
            StringBuilder plain = new StringBuilder();
            foreach (char c in d) if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark || c >= '\u0600') plain.Append(c);
            return plain.ToString().Normalize(NormalizationForm.FormC).Trim();
        }

        /// <summary>The field of each header (null for none); a field goes to the first column
        /// that names it.</summary>
        public static string[] GuessMap(string[] header)
        {
            string[] map = new string[header == null ? 0 : header.Length];
            if (header == null) return map;
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
            // Exact keys first (the list this program writes), then the words.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < header.Length; i++)
                {
                    if (map[i] != null) continue;
                    string h = pass == 0 ? (header[i] ?? "").Trim().ToLowerInvariant() : HeaderKey(header[i]);
                    if (h.Length == 0) continue;
                    for (int k = 0; k < Keys.Length; k++)
                    {
                        if (taken.Contains(Keys[k])) continue;
                        bool hit = pass == 0 ? h == Keys[k] : Array.IndexOf(Words[k], h) >= 0 || HeaderKey(Keys[k]) == h;
                        if (hit) { map[i] = Keys[k]; taken.Add(Keys[k]); break; }
                    }
                }
            return map;
        }

        /// <summary>How many columns of the row the guessing knows, and whether one is the name.</summary>
        internal static int Known(string[] row, out bool hasName)
        {
            string[] m = GuessMap(row);
            int n = 0;
            hasName = false;
            foreach (string k in m) if (k != null) { n++; if (k == "name") hasName = true; }
            return n;
        }

        /// <summary>
        /// The plan for a table whose first row is the header, each column read as the field
        /// <paramref name="map"/> gives it (null or "" = not read). A row is matched to a product
        /// here by its id, else its barcode, else its name; a row without a name that matches
        /// nothing, with a number or date that does not read, or with a barcode an earlier row
        /// already had, is left out and said why.
        /// </summary>
        public static Plan Build(List<string[]> table, string[] map)
        {
            Plan plan = new Plan();
            if (table == null || table.Count == 0) return plan;
            string[] header = table[0] ?? new string[0];
            map = map ?? new string[0];
            for (int i = 0; i < header.Length; i++)
            {
                string k = i < map.Length ? map[i] : null;
                if (string.IsNullOrEmpty(k) || Array.IndexOf(Keys, k) < 0)
                {
                    string h = ImpText.Tidy(header[i]);
                    if (h.Length > 0) plan.Unknown.Add(h);
                }
                else if (!plan.Columns.Contains(k)) plan.Columns.Add(k);
            }
            List<Product> here = Host.Data != null && Host.Data.Products != null ? Host.Data.Products : new List<Product>();
            Dictionary<string, int> codes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            HashSet<Product> hit = new HashSet<Product>();
            for (int r = 1; r < table.Count; r++)
            {
                string[] cells = table[r];
                if (ImpReader.IsBlank(cells)) continue;
                Row row = new Row { Line = r + 1 };
                for (int i = 0; i < cells.Length && i < map.Length; i++)
                {
                    string k = map[i];
                    if (string.IsNullOrEmpty(k) || Array.IndexOf(Keys, k) < 0 || row.Values.ContainsKey(k)) continue;
                    row.Values[k] = k == "description" || k == "modifiers" ? (cells[i] ?? "").Trim() : ImpText.Tidy(cells[i]);
                }
                string why = Check(row);
                if (why == null && row.Has("barcode"))
                {
                    int first;
                    if (codes.TryGetValue(row.Get("barcode"), out first))
                        why = L.T("pio_dup_barcode", row.Line, row.Get("barcode"), first);
                    else codes[row.Get("barcode")] = row.Line;
                }
                if (why == null)
                {
                    row.Target = Match(row, here);
                    // Two rows for one product: the first one counts.
                    if (row.Target != null && !hit.Add(row.Target))
                        why = L.T("pio_dup_product", row.Line, row.Target.Name);
                    else if (row.Target == null && !row.Has("name"))
                        why = L.T("pio_no_name", row.Line);
                }
                if (why != null) { plan.Errors.Add(why); continue; }
                plan.Rows.Add(row);
                if (row.Target == null) plan.ToAdd++; else plan.ToUpdate++;
            }
            plan.Skipped = plan.Errors.Count;
            return plan;
        }

        /// <summary>Why a row's values cannot be read; null when they can.</summary>
        static string Check(Row row)
        {
            foreach (string k in new[] { "price", "sale_price", "price2", "cost", "units_per_pack", "par", "stock" })
            {
                if (!row.Has(k)) continue;
                decimal v;
                if (!ImpText.Number(row.Get(k), out v)) return L.T("pio_bad_number", row.Line, MigrateForm.FieldLabel(k), row.Get(k));
                if (v < 0m && k != "stock") return L.T("pio_negative", row.Line, MigrateForm.FieldLabel(k));
            }
            if (row.Has("expiry"))
            {
                DateTime d;
                if (!ImpText.Date(row.Get("expiry"), false, out d)) return L.T("pio_bad_date", row.Line, row.Get("expiry"));
            }
            return null;
        }

        static Product Match(Row row, List<Product> here)
        {
            if (row.Has("id"))
            {
                Product p = ProductRules.FindById(here, row.Get("id"));
                if (p != null) return p;
            }
            if (row.Has("barcode"))
            {
                Product p = BarcodeOwner(row.Get("barcode"), here);
                if (p != null) return p;
            }
            if (row.Has("name"))
            {
                string want = Norm(row.Get("name"));
                string parent = row.Get("parent");
                foreach (Product p in here)
                    if (p != null && (p.Parent ?? "").Trim() == parent && Norm(p.Name) == want) return p;
            }
            return null;
        }

        /// <summary>Carries the plan out: new products are added in their category, matched ones
        /// take every value the row has (a blank cell leaves the field as it is), stock goes
        /// through the stock log as an import, a barcode another product carries is left out.
        /// Saves the list once.</summary>
        public static void Apply(Plan plan)
        {
            if (plan == null) return;
            List<Product> list = Host.Data.Products;
            string who = Session.Current != null ? Session.Name : "";
            string reference = "import " + (plan.Source ?? "");
            plan.Added = plan.Updated = 0;
            plan.Skipped = plan.Errors.Count;
            List<KeyValuePair<Product, decimal>> stock = new List<KeyValuePair<Product, decimal>>();
            foreach (Row row in plan.Rows)
            {
                Product p = row.Target;
                bool isNew = p == null || !list.Contains(p);
                if (isNew)
                {
                    p = new Product();
                    string id = row.Get("id");
                    p.Id = id.Length > 0 && ProductRules.FindById(list, id) == null ? id : Ids.New();
                    p.Category = "General";
                }
                Fill(p, row, list, plan);
                if (isNew)
                {
                    if (Fmt.IsBlank(p.Name)) { plan.Skipped++; continue; }
                    if (!row.Has("cook")) p.Cook = Store.InferCook(p.Category);
                    ProductRules.AddInCategory(list, p);
                    plan.Added++;
                }
                else plan.Updated++;
                decimal st;
                if (row.Has("stock") && ImpText.Number(row.Get("stock"), out st)) stock.Add(new KeyValuePair<Product, decimal>(p, st));
            }
            // A variant's master comes first in the list.
            foreach (Row row in plan.Rows)
                if (row.Has("parent"))
                {
                    Product master = ProductRules.FindById(list, row.Get("parent"));
                    Product v = row.Target ?? ProductRules.FindById(list, row.Get("id"));
                    if (master != null && v != null && v.IsVariant) InsertAfterGroup(master, v);
                }
            foreach (KeyValuePair<Product, decimal> kv in stock)
                Store.SetStock(kv.Key, kv.Value, StockLog.Import, reference, who);
            Host.Data.SaveProducts();
            Store.Log("products import (" + (plan.Source ?? "") + "): " + plan.Added + " added, " + plan.Updated + " updated, " + plan.Skipped + " skipped");
        }

        /// <summary>A product made from a row alone (the exported list read back), its picture
        /// name kept as the row gives it.</summary>
        internal static Product Make(Row row)
        {
            Product p = new Product { Category = "General" };
            p.Id = row.Has("id") ? row.Get("id") : Ids.New();
            Fill(p, row, new List<Product>(), new Plan());
            if (row.Has("image")) p.Image = row.Get("image");
            return p;
        }

        static void Fill(Product p, Row row, List<Product> list, Plan plan)
        {
            decimal v;
            if (row.Has("name")) p.Name = row.Get("name");
            if (row.Has("alt_name")) p.AltName = row.Get("alt_name");
            if (row.Has("category")) p.Category = CategoryKey(row.Get("category"));
            if (row.Has("price") && ImpText.Number(row.Get("price"), out v)) p.Price = v;
            if (row.Has("sale_price") && ImpText.Number(row.Get("sale_price"), out v)) p.SalePrice = v;
            if (row.Has("price2") && ImpText.Number(row.Get("price2"), out v)) p.Price2 = v;
            if (row.Has("cost") && ImpText.Number(row.Get("cost"), out v)) p.Cost = v;
            if (row.Has("units_per_pack") && ImpText.Number(row.Get("units_per_pack"), out v)) p.UnitsPerPack = v;
            if (row.Has("par") && ImpText.Number(row.Get("par"), out v)) p.Par = v;
            if (row.Has("barcode"))
            {
                Product owner = BarcodeOwner(row.Get("barcode"), list, p);
                if (owner == null) p.Barcode = row.Get("barcode");
                else plan.Errors.Add(L.T("pio_barcode_taken", row.Line, row.Get("barcode"), owner.Name));
            }
            if (row.Has("pack_barcode")) p.PackBarcode = row.Get("pack_barcode");
            if (row.Has("unit")) p.Unit = row.Get("unit");
            bool? yn;
            if (row.Has("by_weight") && (yn = ImpText.YesNo(row.Get("by_weight"))).HasValue) p.ByWeight = yn.Value;
            if (row.Has("active") && (yn = ImpText.YesNo(row.Get("active"))).HasValue) p.Active = yn.Value;
            if (row.Has("cook") && (yn = ImpText.YesNo(row.Get("cook"))).HasValue) p.Cook = yn.Value;
            DateTime d;
            if (row.Has("expiry") && ImpText.Date(row.Get("expiry"), false, out d)) p.Expiry = d.Date;
            if (row.Has("description")) p.Description = row.Get("description");
            if (row.Has("image") && (ProductFiles.HavePicture(row.Get("image"))
                || (plan.File != null && plan.File.Pictures.ContainsKey(row.Get("image"))))) p.Image = row.Get("image");
            if (row.Has("eta_code")) p.EtaCode = row.Get("eta_code");
            if (row.Has("modifiers")) p.Modifiers = row.Get("modifiers");
            if (row.Has("parent")) p.Parent = row.Get("parent");
            if (row.Has("variant")) p.Variant = row.Get("variant");
        }

        // ------------------------------------------------------------ files

        /// <summary>The plan for a product list file's bytes (any kind ImportFiles knows).</summary>
        public static Plan Read(byte[] bytes, string fileName)
        {
            ImportFile f = ImportFiles.Inspect(bytes, fileName);
            if (!f.CanImport)
            {
                Plan p = new Plan { File = f, Source = fileName ?? "" };
                p.Errors.Add(f.Message(L.IsArabic));
                p.Skipped = 1;
                return p;
            }
            return f.Plan();
        }

        /// <summary>A file's bytes as text, whatever encoding it was written in.</summary>
        public static string ReadText(byte[] bytes)
        {
            string enc;
            return bytes == null || bytes.Length == 0 ? "" : ImpReader.Decode(bytes, out enc);
        }

        /// <summary>The table of products as Build reads it: the keys as the header, one row each.</summary>
        public static List<string[]> Table(IEnumerable<Product> products)
        {
            List<string[]> t = new List<string[]>();
            t.Add((string[])Keys.Clone());
            if (products != null)
                foreach (Product p in products)
                    if (p != null) t.Add(Cells(p));
            return t;
        }

        static string[] Cells(Product p)
        {
            return new[] {
                p.Id, p.Name, p.AltName, p.Category, N(p.Price), p.SalePrice > 0m ? N(p.SalePrice) : "",
                p.Price2 > 0m ? N(p.Price2) : "", N(p.Cost), p.Barcode, p.PackBarcode,
                p.UnitsPerPack > 0m ? N(p.UnitsPerPack) : "", N(p.Stock), p.Par > 0m ? N(p.Par) : "", p.Unit,
                p.ByWeight ? "1" : "0", p.Active ? "1" : "0", p.Cook ? "1" : "0",
                p.HasExpiry ? p.Expiry.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "",
                p.Description, p.Image, p.EtaCode, p.Modifiers, p.Parent, p.Variant };
        }

        static string N(decimal v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }

        /// <summary>The whole product list as CSV (UTF-8, comma, quotes where needed), the keys as
        /// its header: the file Export writes and Read reads back.</summary>
        public static string ExportText()
        {
            StringBuilder sb = new StringBuilder();
            List<Product> list = Host.Data != null && Host.Data.Products != null ? Host.Data.Products : new List<Product>();
            foreach (string[] row in Table(list))
            {
                for (int i = 0; i < row.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(Csv(row[i]));
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        static string Csv(string v)
        {
            string s = v ?? "";
            if (s.IndexOfAny(new[] { ',', '"', '\r', '\n', ';', '\t' }) < 0 && !s.StartsWith(" ", StringComparison.Ordinal)) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}
