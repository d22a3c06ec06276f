using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The line formats of the shop's files: one record per line, fields split by tabs, lines
    /// ended by CR LF, UTF-8. A line starting with '#' is a header or a comment and is skipped,
    /// as is a blank line. Free text is put through <see cref="Clean"/> (a tab or a line break
    /// inside a value becomes a space), so a field can never break its line. Numbers and
    /// dates are written in the invariant culture (<see cref="Fmt.Inv"/>): amounts and
    /// quantities as they are held ("12.50"), times as "yyyy-MM-dd HH:mm:ss" (with a fraction
    /// of a second only when there is one), dates as "yyyy-MM-dd", flags as 1 / 0. A field
    /// missing at the end of a line reads as its default, so older, shorter lines still load.
    /// A stamp (<see cref="Stamp"/>) takes three fields: till, sequence and its ISO time.
    ///
    /// Values that are lists inside one field (a customer's addresses, a sale's order, a bill's
    /// part plan) are written as key=value pairs split by ';' and items split by '|'; inside
    /// them '%', tab, CR, LF, '|', ';' and '=' are written as %25, %09, %0D, %0A, %7C, %3B and
    /// %3D, so those values come back exactly.
    /// </summary>
    public static class Tsv
    {
        const string NL = "\r\n";

        // ------------------------------------------------------------ primitives

        /// <summary>A value made safe for one field: null is "", each tab, CR or LF a space.</summary>
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOfAny(new[] { '\t', '\r', '\n' }) < 0) return s;
            return s.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        }

        static string N(decimal v) { return v.ToString(Fmt.Inv); }
        static string N(int v) { return v.ToString(Fmt.Inv); }
        static string N(long v) { return v.ToString(Fmt.Inv); }
        static string B(bool v) { return v ? "1" : "0"; }

        static string T(DateTime t)
        {
            return t == DateTime.MinValue ? "" : t.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", Fmt.Inv);
        }

        static string Day(DateTime d) { return d == DateTime.MinValue ? "" : d.ToString("yyyy-MM-dd", Fmt.Inv); }

        static readonly string[] TimeForms = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" };

        static DateTime PT(string s)
        {
            string t = (s ?? "").Trim();
            if (t.Length == 0) return DateTime.MinValue;
            DateTime d;
            if (DateTime.TryParseExact(t, TimeForms, Fmt.Inv, DateTimeStyles.None, out d)) return d;
            return Fmt.ParseDate(t);
        }

        static decimal PD(string s)
        {
            string t = (s ?? "").Trim();
            if (t.Length == 0) return 0m;
            decimal v;
            if (decimal.TryParse(t, NumberStyles.Number, Fmt.Inv, out v)) return v;
            return Fmt.ParseMoney(t, 0m);
        }

        static int PI(string s)
        {
            int v;
            return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, Fmt.Inv, out v) ? v : (int)Math.Truncate(PD(s));
        }

        static long PL(string s)
        {
            long v;
            return long.TryParse((s ?? "").Trim(), NumberStyles.Integer, Fmt.Inv, out v) ? v : (long)Math.Truncate(PD(s));
        }

        static bool PB(string s)
        {
            string t = (s ?? "").Trim();
            return t == "1" || string.Equals(t, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(t, "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Field i, or "" past the end of the line.</summary>
        static string F(string[] f, int i) { return i < f.Length ? f[i] : ""; }

        static string[] Split(string raw)
        {
            if (raw == null) return null;
            // A file rewritten whole starts with a byte order mark; it is not part of the first field.
            string line = raw.TrimStart('\uFEFF').TrimEnd('\r', '\n');
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) return null;
            return line.Split('\t');
        }

        static string Row(params string[] fields)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append('\t');
                sb.Append(Clean(fields[i]));
            }
            return sb.Append(NL).ToString();
        }

        static void StampCols(List<string> cols, Stamp st)
        {
            cols.Add(st == null ? "" : st.Till ?? "");
            cols.Add(st == null || st.Seq <= 0 ? "" : N(st.Seq));
            cols.Add(st == null ? "" : st.At ?? "");
        }

        static Stamp PStamp(string[] f, int i)
        {
            Stamp st = new Stamp();
            st.Till = F(f, i).Trim();
            st.Seq = PL(F(f, i + 1));
            st.At = F(f, i + 2).Trim();
            return st;
        }

        /// <summary>A value for inside a list field.</summary>
        static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '%': sb.Append("%25"); break;
                    case '\t': sb.Append("%09"); break;
                    case '\r': sb.Append("%0D"); break;
                    case '\n': sb.Append("%0A"); break;
                    case '|': sb.Append("%7C"); break;
                    case ';': sb.Append("%3B"); break;
                    case '=': sb.Append("%3D"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        static string Unesc(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('%') < 0) return s ?? "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                int code;
                if (s[i] == '%' && i + 2 < s.Length &&
                    int.TryParse(s.Substring(i + 1, 2), NumberStyles.HexNumber, Fmt.Inv, out code))
                {
                    sb.Append((char)code);
                    i += 2;
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>key=value pairs split by ';'.</summary>
        static string Pairs(List<KeyValuePair<string, string>> pairs)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in pairs)
            {
                if (string.IsNullOrEmpty(kv.Value)) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key).Append('=').Append(Esc(kv.Value));
            }
            return sb.ToString();
        }

        static Dictionary<string, string> ReadPairs(string text)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string part in (text ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                d[part.Substring(0, eq).Trim()] = Unesc(part.Substring(eq + 1));
            }
            return d;
        }

        static string Get(Dictionary<string, string> d, string key)
        {
            string v;
            return d.TryGetValue(key, out v) ? v : "";
        }

        static void Put(List<KeyValuePair<string, string>> l, string key, string value)
        {
            l.Add(new KeyValuePair<string, string>(key, value ?? ""));
        }

        // ------------------------------------------------------------ products.txt

        const string ProductsHeader = "# id\tname\tcategory\tprice\tcost\tstock\tpar\tunit\tbyWeight\tbarcode\tactive\tcook\texpiry\torder\tdescription\timage\tmodifiers\tetaCode\tsalePrice\tprice2\tparent\tvariant\taltName\tunitsPerPack\tpackBarcode\tingredient\tpreparedAhead\trecipe\trecipeMods   - products, UTF-8";

        /// <summary>Every product of a products.txt; a line's place in the file is its order
        /// when the line carries none.</summary>
        public static List<Product> ParseProducts(IEnumerable<string> lines)
        {
            List<Product> list = new List<Product>();
            if (lines == null) return list;
            int n = 0;
            foreach (string raw in lines)
            {
                Product p = ParseProductLine(raw, n);
                if (p == null) continue;
                list.Add(p);
                n++;
            }
            return list;
        }

        /// <summary>One products.txt line; null for a header, a comment or a blank line.</summary>
        public static Product ParseProductLine(string raw, int fallbackOrder)
        {
            string[] f = Split(raw);
            if (f == null) return null;
            string id = F(f, 0).Trim();
            string name = F(f, 1).Trim();
            if (id.Length == 0 && name.Length == 0) return null;
            Product p = new Product();
            // A row without an id (typed by hand) is given one, so it can be sold and saved.
            p.Id = id.Length > 0 ? id : Ids.New();
            p.Name = name;
            p.Category = F(f, 2).Trim();
            p.Price = PD(F(f, 3));
            p.Cost = PD(F(f, 4));
            p.Stock = PD(F(f, 5));
            p.Par = PD(F(f, 6));
            p.Unit = F(f, 7).Trim();
            p.ByWeight = PB(F(f, 8));
            p.Barcode = F(f, 9).Trim();
            // A row without the active column is active.
            p.Active = f.Length <= 10 || F(f, 10).Trim().Length == 0 || PB(F(f, 10));
            p.Cook = PB(F(f, 11));
            p.Expiry = PT(F(f, 12)).Date;
            if (p.Expiry == DateTime.MinValue.Date) p.Expiry = DateTime.MinValue;
            int order;
            p.Order = int.TryParse(F(f, 13).Trim(), NumberStyles.Integer, Fmt.Inv, out order) ? order : fallbackOrder;
            p.Description = F(f, 14);
            p.Image = F(f, 15).Trim();
            p.Modifiers = F(f, 16);
            p.EtaCode = F(f, 17).Trim();
            p.SalePrice = PD(F(f, 18));
            p.Price2 = PD(F(f, 19));
            p.Parent = F(f, 20).Trim();
            p.Variant = F(f, 21);
            p.AltName = F(f, 22);
            p.UnitsPerPack = PD(F(f, 23));
            p.PackBarcode = F(f, 24).Trim();
            p.Ingredient = PB(F(f, 25));
            p.PreparedAhead = PB(F(f, 26));
            p.Recipe = F(f, 27);
            p.RecipeMods = F(f, 28);
            return p;
        }

        public static string ProductLine(Product p)
        {
            return Row(p.Id, p.Name, p.Category, N(p.Price), N(p.Cost), N(p.Stock), N(p.Par), p.Unit, B(p.ByWeight),
                p.Barcode, B(p.Active), B(p.Cook), Day(p.Expiry), N(p.Order), p.Description, p.Image, p.Modifiers,
                p.EtaCode, N(p.SalePrice), N(p.Price2), p.Parent, p.Variant, p.AltName, N(p.UnitsPerPack),
                p.PackBarcode, B(p.Ingredient), B(p.PreparedAhead), p.Recipe, p.RecipeMods);
        }

        /// <summary>The whole products.txt, a header line first.</summary>
        public static string ProductsText(IEnumerable<Product> products)
        {
            StringBuilder sb = new StringBuilder(ProductsHeader).Append(NL);
            if (products != null)
                foreach (Product p in products) if (p != null) sb.Append(ProductLine(p));
            return sb.ToString();
        }

        /// <summary>Whether any product carries a recipe, so the recipe costs need working out.</summary>
        public static bool UsesRecipeColumns(IEnumerable<Product> products)
        {
            if (products == null) return false;
            foreach (Product p in products)
                if (p != null && (!Fmt.IsBlank(p.Recipe) || !Fmt.IsBlank(p.RecipeMods))) return true;
            return false;
        }

        // ------------------------------------------------------------ customers.txt, suppliers.txt

        /// <summary>id, name, phone, note, tax number, wholesale, the saved addresses.</summary>
        public static Customer ParseCustomerLine(string raw)
        {
            string[] f = Split(raw);
            if (f == null) return null;
            Customer c = new Customer();
            c.Id = F(f, 0).Trim();
            c.Name = F(f, 1).Trim();
            if (c.Id.Length == 0 && c.Name.Length == 0) return null;
            if (c.Id.Length == 0) c.Id = Ids.New();
            c.Phone = F(f, 2).Trim();
            c.Note = F(f, 3);
            c.TaxNo = F(f, 4).Trim();
            c.Wholesale = PB(F(f, 5));
            foreach (string item in F(f, 6).Split('|'))
            {
                if (item.Length == 0) continue;
                Dictionary<string, string> d = ReadPairs(item);
                CustomerAddress a = new CustomerAddress();
                a.Id = Get(d, "id");
                a.Label = Get(d, "label");
                a.Area = Get(d, "area");
                a.AreaName = Get(d, "area_name");
                a.Text = Get(d, "text");
                a.Landmark = Get(d, "landmark");
                c.Addresses.Add(a);
            }
            return c;
        }

        public static string CustomerLine(Customer c)
        {
            StringBuilder addr = new StringBuilder();
            if (c.Addresses != null)
                foreach (CustomerAddress a in c.Addresses)
                {
                    if (a == null) continue;
                    List<KeyValuePair<string, string>> l = new List<KeyValuePair<string, string>>();
                    Put(l, "id", a.Id); Put(l, "label", a.Label); Put(l, "area", a.Area);
                    Put(l, "area_name", a.AreaName); Put(l, "text", a.Text); Put(l, "landmark", a.Landmark);
                    if (addr.Length > 0) addr.Append('|');
                    addr.Append(Pairs(l));   // the values are escaped, so no raw '|' is left in an item
                }
            return Row(c.Id, c.Name, c.Phone, c.Note, c.TaxNo, B(c.Wholesale), addr.ToString());
        }

        public static string CustomersText(IEnumerable<Customer> customers)
        {
            StringBuilder sb = new StringBuilder("# id\tname\tphone\tnote\ttaxNo\twholesale\taddresses   - customers, UTF-8").Append(NL);
            if (customers != null)
                foreach (Customer c in customers) if (c != null) sb.Append(CustomerLine(c));
            return sb.ToString();
        }

        /// <summary>id, name, phone, note.</summary>
        public static Supplier ParseSupplierLine(string raw)
        {
            string[] f = Split(raw);
            if (f == null) return null;
            Supplier s = new Supplier();
            s.Id = F(f, 0).Trim();
            s.Name = F(f, 1).Trim();
            if (s.Id.Length == 0 && s.Name.Length == 0) return null;
            if (s.Id.Length == 0) s.Id = Ids.New();
            s.Phone = F(f, 2).Trim();
            s.Note = F(f, 3);
            return s;
        }

        public static string SuppliersText(IEnumerable<Supplier> suppliers)
        {
            StringBuilder sb = new StringBuilder("# id\tname\tphone\tnote   - suppliers, UTF-8").Append(NL);
            if (suppliers != null)
                foreach (Supplier s in suppliers) if (s != null) sb.Append(Row(s.Id, s.Name, s.Phone, s.Note));
            return sb.ToString();
        }

        // ------------------------------------------------------------ users.txt

        /// <summary>id, name, role, active, rights, card, card hash, salt, password hash, hash
        /// algorithm.</summary>
        public static User ParseUserLine(string raw)
        {
            string[] f = Split(raw);
            if (f == null) return null;
            User u = new User();
            u.Id = F(f, 0).Trim();
            u.Name = F(f, 1).Trim();
            if (u.Id.Length == 0 && u.Name.Length == 0) return null;
            u.Role = F(f, 2).Trim().Length > 0 ? F(f, 2).Trim() : "cashier";
            u.Active = f.Length <= 3 || F(f, 3).Trim().Length == 0 || PB(F(f, 3));
            u.Perms = F(f, 4).Trim();
            u.Card = F(f, 5).Trim();
            u.CardHash = F(f, 6).Trim();
            u.Salt = F(f, 7).Trim();
            u.Hash = F(f, 8).Trim();
            u.PwAlgo = F(f, 9).Trim();
            return u;
        }

        public static string UserLine(User u)
        {
            return Row(u.Id, u.Name, u.Role, B(u.Active), u.Perms, u.Card, u.CardHash, u.Salt, u.Hash, u.PwAlgo);
        }

        public static string UsersText(IEnumerable<User> users)
        {
            StringBuilder sb = new StringBuilder("# id\tname\trole\tactive\tperms\tcard\tcardHash\tsalt\thash\tpwAlgo   - accounts, UTF-8").Append(NL);
            if (users != null)
                foreach (User u in users) if (u != null) sb.Append(UserLine(u));
            return sb.ToString();
        }

        // ------------------------------------------------------------ sales files

        // A sale is written as rows that share its key (field 1):
        //   S  the receipt itself       kind, number, time, cashier, tender, paid, cash part, card part,
        //      discount, VAT %, VAT added, service %, customer id and name, returned receipt, till,
        //      table, price level, guests, kitchen note, split from, part no / of / adjust, points
        //      redeemed / paid / earned / balance, credit balance, promotions version, printed number,
        //      provisional number, offline, stamp (till, seq, at), seller id and name
        //   L  one line per sale line  product id, name, category, qty, price, cost, discount, promotion
        //      part, unit, modifiers, cook, scale label, lot, promotion note
        //   P  one payment record      kind, driver, amount, ref, auth code, scheme, last 4, terminal id,
        //      rrn, at, verified, note, journal key
        //   H  one promotion that hit  id, name, saving
        //   O  the order               its fields as key=value pairs
        // The rows of a sale follow its S row; ParseSaleRow matches them to it by the key.

        /// <summary>The key the rows of one sale share: kind, number and the stamp (or, for a
        /// sale never stamped, its provisional number or its time).</summary>
        static string KeyOf(Sale s)
        {
            string who = s.Stamp != null && s.Stamp.IsSet
                ? (s.Stamp.Till ?? "") + "." + N(s.Stamp.Seq)
                : (!Fmt.IsBlank(s.Provisional) ? s.Provisional : s.Time.ToString("yyyyMMddHHmmssfffffff", Fmt.Inv));
            return Clean((s.Kind ?? "") + "-" + N(s.ReceiptNo) + "-" + who).Replace(' ', '_');
        }

        static string[] LineCols(SaleLine l)
        {
            return new[] { l.ProductId, l.Name, l.Category, N(l.Qty), N(l.Price), N(l.Cost), N(l.Discount), N(l.PromoOff),
                l.Unit, l.Modifiers, B(l.Cook), N(l.Label), l.Lot, l.Promo };
        }

        static SaleLine ParseLineCols(string[] f, int at)
        {
            SaleLine l = new SaleLine();
            l.ProductId = F(f, at).Trim();
            l.Name = F(f, at + 1);
            l.Category = F(f, at + 2);
            l.Qty = PD(F(f, at + 3));
            l.Price = PD(F(f, at + 4));
            l.Cost = PD(F(f, at + 5));
            l.Discount = PD(F(f, at + 6));
            l.PromoOff = PD(F(f, at + 7));
            l.Unit = F(f, at + 8);
            l.Modifiers = F(f, at + 9);
            l.Cook = PB(F(f, at + 10));
            l.Label = PD(F(f, at + 11));
            l.Lot = F(f, at + 12).Trim();
            l.Promo = F(f, at + 13);
            return l;
        }

        static string[] With(string tag, string key, string[] cols)
        {
            string[] all = new string[cols.Length + 2];
            all[0] = tag;
            all[1] = key;
            Array.Copy(cols, 0, all, 2, cols.Length);
            return all;
        }

        static string[] PayCols(SalePayment p)
        {
            return new[] { p.Kind, p.Driver, N(p.Amount), p.Ref, p.AuthCode, p.Scheme, p.Last4, p.TerminalId, p.Rrn, p.At,
                B(p.Verified), p.Note, p.Key };
        }

        static SalePayment ParsePayCols(string[] f, int at)
        {
            SalePayment p = new SalePayment();
            string kind = F(f, at).Trim();
            p.Kind = kind == SalePayment.Terminal || kind == SalePayment.Qr ? kind : SalePayment.Hand;
            p.Driver = F(f, at + 1).Trim();
            p.Amount = PD(F(f, at + 2));
            p.Ref = F(f, at + 3);
            p.AuthCode = F(f, at + 4);
            p.Scheme = F(f, at + 5);
            p.Last4 = F(f, at + 6);
            p.TerminalId = F(f, at + 7);
            p.Rrn = F(f, at + 8);
            p.At = F(f, at + 9);
            p.Verified = PB(F(f, at + 10));
            p.Note = F(f, at + 11);
            p.Key = F(f, at + 12);
            return p;
        }

        /// <summary>One sale as its rows in the sales file (each row ends with CR LF).</summary>
        public static string SaleTsv(Sale s)
        {
            string key = KeyOf(s);
            List<string> head = new List<string>
            {
                "S", key, s.Kind, N(s.ReceiptNo), T(s.Time), s.Cashier, s.Tender, N(s.Paid), N(s.PaidCash), N(s.PaidCard),
                N(s.Discount), N(s.VatPercent), B(s.VatAdded), N(s.ServicePercent), s.CustomerId, s.CustomerName,
                N(s.RefNo), s.Till, s.Table, s.PriceLevel, N(s.Guests), s.KitchenNote, s.SplitFrom, N(s.PartNo),
                N(s.PartOf), N(s.PartAdjust), N(s.PointsRedeemed), N(s.PointsPaid), N(s.PointsEarned),
                N(s.PointsBalance), N(s.CreditBalance), s.PromoVersion, s.Number, s.Provisional, B(s.Offline)
            };
            StampCols(head, s.Stamp);
            head.Add(s.Seller);
            head.Add(s.SellerName);
            StringBuilder sb = new StringBuilder(Row(head.ToArray()));
            foreach (SaleLine l in s.Lines) if (l != null) sb.Append(Row(With("L", key, LineCols(l))));
            foreach (SalePayment p in s.Pay) if (p != null) sb.Append(Row(With("P", key, PayCols(p))));
            foreach (PromoHit h in s.Promos) if (h != null) sb.Append(Row("H", key, h.Id, h.Name, N(h.Saving)));
            if (s.Order != null) sb.Append(Row("O", key, OrderText(s.Order)));
            return sb.ToString();
        }

        /// <summary>One row of a sales file: an S row starts a sale (added to <paramref name="list"/>
        /// and filed in <paramref name="byNo"/> under its key); any other row is added to the sale
        /// its key names. Headers, blank lines and rows of an unknown sale are skipped.</summary>
        public static void ParseSaleRow(string raw, Dictionary<string, Sale> byNo, List<Sale> list)
        {
            string[] f = Split(raw);
            if (f == null || f.Length < 2) return;
            string tag = f[0].Trim();
            string key = f[1];
            if (tag == "S")
            {
                Sale s = new Sale();
                s.Kind = F(f, 2).Trim().Length > 0 ? F(f, 2).Trim() : "SALE";
                s.ReceiptNo = PI(F(f, 3));
                s.Time = PT(F(f, 4));
                s.Cashier = F(f, 5);
                s.Tender = F(f, 6).Trim().Length > 0 ? F(f, 6).Trim() : "CASH";
                s.Paid = PD(F(f, 7));
                s.PaidCash = PD(F(f, 8));
                s.PaidCard = PD(F(f, 9));
                s.Discount = PD(F(f, 10));
                s.VatPercent = PD(F(f, 11));
                s.VatAdded = PB(F(f, 12));
                s.ServicePercent = PD(F(f, 13));
                s.CustomerId = F(f, 14).Trim();
                s.CustomerName = F(f, 15);
                s.RefNo = PI(F(f, 16));
                s.Till = F(f, 17).Trim();
                s.Table = F(f, 18);
                s.PriceLevel = F(f, 19).Trim();
                s.Guests = PI(F(f, 20));
                s.KitchenNote = F(f, 21);
                s.SplitFrom = F(f, 22);
                s.PartNo = PI(F(f, 23));
                s.PartOf = PI(F(f, 24));
                s.PartAdjust = PD(F(f, 25));
                s.PointsRedeemed = PL(F(f, 26));
                s.PointsPaid = PD(F(f, 27));
                s.PointsEarned = PL(F(f, 28));
                s.PointsBalance = PL(F(f, 29));
                s.CreditBalance = PD(F(f, 30));
                s.PromoVersion = F(f, 31);
                s.Number = F(f, 32).Trim();
                s.Provisional = F(f, 33).Trim();
                s.Offline = PB(F(f, 34));
                s.Stamp = PStamp(f, 35);
                s.Seller = F(f, 38).Trim();
                s.SellerName = F(f, 39);
                list.Add(s);
                // A second S row with the same key (the same receipt filed twice) starts a sale
                // of its own; the rows after it belong to it.
                byNo[key] = s;
                return;
            }
            Sale owner;
            if (!byNo.TryGetValue(key, out owner) || owner == null) return;
            switch (tag)
            {
                case "L": owner.Lines.Add(ParseLineCols(f, 2)); break;
                case "P": owner.Pay.Add(ParsePayCols(f, 2)); break;
                case "H":
                    PromoHit h = new PromoHit();
                    h.Id = F(f, 2);
                    h.Name = F(f, 3);
                    h.Saving = PD(F(f, 4));
                    owner.Promos.Add(h);
                    break;
                case "O": owner.Order = ParseOrderText(F(f, 2)); break;
            }
        }

        /// <summary>Every sale in a text of sales rows (a day's file, or what a linked till sent).</summary>
        public static List<Sale> ParseSaleTsv(string text)
        {
            List<Sale> list = new List<Sale>();
            Dictionary<string, Sale> byNo = new Dictionary<string, Sale>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text)) return list;
            foreach (string row in text.Split('\n')) ParseSaleRow(row.TrimEnd('\r'), byNo, list);
            return list;
        }

        // ------------------------------------------------------------ orders (on sales and held bills)

        static string OrderText(OrderInfo o)
        {
            List<KeyValuePair<string, string>> l = new List<KeyValuePair<string, string>>();
            Put(l, "type", o.Type); Put(l, "channel", o.Channel);
            Put(l, "commission", o.Commission != 0m ? N(o.Commission) : "");
            Put(l, "app_collects", o.AppCollects ? "1" : "");
            Put(l, "name", o.Name); Put(l, "phone", o.Phone); Put(l, "address_id", o.AddressId);
            Put(l, "address", o.Address); Put(l, "landmark", o.Landmark); Put(l, "area", o.Area);
            Put(l, "area_name", o.AreaName); Put(l, "fee", o.Fee != 0m ? N(o.Fee) : "");
            Put(l, "ext", o.Ext); Put(l, "kitchen_note", o.KitchenNote); Put(l, "driver_note", o.DriverNote);
            Put(l, "driver_id", o.DriverId); Put(l, "driver_name", o.DriverName); Put(l, "status", o.Status);
            Put(l, "at", o.At); Put(l, "out_at", o.OutAt); Put(l, "done_at", o.DoneAt);
            Put(l, "due", o.Due == null ? "" : o.Due.ToText());
            Put(l, "due_log", Changes(o.DueLog));
            Put(l, "due_pending", Changes(o.DuePending));
            return Pairs(l);
        }

        static string Changes(List<PromiseChange> list)
        {
            if (list == null || list.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            foreach (PromiseChange c in list)
            {
                if (c == null) continue;
                if (sb.Length > 0) sb.Append('|');
                sb.Append(Esc(c.ToText()));
            }
            return sb.ToString();
        }

        static List<PromiseChange> ParseChanges(string text)
        {
            List<PromiseChange> list = new List<PromiseChange>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (string item in text.Split('|'))
            {
                if (item.Length == 0) continue;
                PromiseChange c = PromiseChange.FromText(Unesc(item));
                if (c != null) list.Add(c);
            }
            return list;
        }

        static OrderInfo ParseOrderText(string text)
        {
            Dictionary<string, string> d = ReadPairs(text);
            OrderInfo o = new OrderInfo();
            o.Type = Get(d, "type"); o.Channel = Get(d, "channel");
            o.Commission = PD(Get(d, "commission"));
            o.AppCollects = PB(Get(d, "app_collects"));
            o.Name = Get(d, "name"); o.Phone = Get(d, "phone"); o.AddressId = Get(d, "address_id");
            o.Address = Get(d, "address"); o.Landmark = Get(d, "landmark"); o.Area = Get(d, "area");
            o.AreaName = Get(d, "area_name"); o.Fee = PD(Get(d, "fee"));
            o.Ext = Get(d, "ext"); o.KitchenNote = Get(d, "kitchen_note"); o.DriverNote = Get(d, "driver_note");
            o.DriverId = Get(d, "driver_id"); o.DriverName = Get(d, "driver_name"); o.Status = Get(d, "status");
            o.At = Get(d, "at"); o.OutAt = Get(d, "out_at"); o.DoneAt = Get(d, "done_at");
            string due = Get(d, "due");
            o.Due = due.Length > 0 ? DeliveryPromise.FromText(due) : null;
            o.DueLog = ParseChanges(Get(d, "due_log"));
            o.DuePending = ParseChanges(Get(d, "due_pending"));
            return o;
        }

        // ------------------------------------------------------------ held bills (held\<no>.txt)

        // B  the bill   number, time, table, cashier, customer id and name, discount, split from, guests,
        //               kitchen note, kitchen ticket, parts (of), total at split, part plan (amounts split by ';'),
        //               seller id and name
        // L  one line   as in the sales files, the bill's number in place of the key
        // T  one paid part   amount, tender, time, cashier
        // O  the order

        /// <summary>A held bill as its file.</summary>
        public static string HeldText(HeldOrder h)
        {
            string key = N(h.No);
            StringBuilder plan = new StringBuilder();
            foreach (decimal a in h.PartPlan) { if (plan.Length > 0) plan.Append(';'); plan.Append(N(a)); }
            StringBuilder sb = new StringBuilder("# held bill - UTF-8").Append(NL);
            sb.Append(Row("B", key, T(h.Time), h.Table, h.Cashier, h.CustomerId, h.CustomerName, N(h.Discount),
                h.SplitFrom, N(h.Guests), h.KitchenNote, N(h.TicketNo), N(h.PartOf), N(h.PartsTotal), plan.ToString(),
                h.Seller, h.SellerName));
            foreach (SaleLine l in h.Lines) if (l != null) sb.Append(Row(With("L", key, LineCols(l))));
            foreach (HeldPart p in h.Parts) if (p != null) sb.Append(Row("T", key, N(p.Amount), p.Tender, T(p.Time), p.Cashier));
            if (h.Order != null) sb.Append(Row("O", key, OrderText(h.Order)));
            return sb.ToString();
        }

        /// <summary>A held bill from its file's lines; number 0 when the file has no bill row.</summary>
        public static HeldOrder ParseHeld(IEnumerable<string> lines)
        {
            HeldOrder h = new HeldOrder();
            if (lines == null) return h;
            foreach (string raw in lines)
            {
                string[] f = Split(raw);
                if (f == null || f.Length < 2) continue;
                switch (f[0].Trim())
                {
                    case "B":
                        h.No = PI(F(f, 1));
                        h.Time = PT(F(f, 2));
                        h.Table = F(f, 3);
                        h.Cashier = F(f, 4);
                        h.CustomerId = F(f, 5).Trim();
                        h.CustomerName = F(f, 6);
                        h.Discount = PD(F(f, 7));
                        h.SplitFrom = F(f, 8);
                        h.Guests = PI(F(f, 9));
                        h.KitchenNote = F(f, 10);
                        h.TicketNo = PI(F(f, 11));
                        h.PartOf = PI(F(f, 12));
                        h.PartsTotal = PD(F(f, 13));
                        h.PartPlan.Clear();
                        foreach (string a in F(f, 14).Split(';'))
                            if (a.Trim().Length > 0) h.PartPlan.Add(PD(a));
                        h.Seller = F(f, 15).Trim();
                        h.SellerName = F(f, 16);
                        break;
                    case "L": h.Lines.Add(ParseLineCols(f, 2)); break;
                    case "T":
                        HeldPart p = new HeldPart();
                        p.Amount = PD(F(f, 2));
                        p.Tender = F(f, 3).Trim() == "CARD" ? "CARD" : "CASH";
                        p.Time = PT(F(f, 4));
                        p.Cashier = F(f, 5);
                        h.Parts.Add(p);
                        break;
                    case "O": h.Order = ParseOrderText(F(f, 2)); break;
                }
            }
            return h;
        }

        // ------------------------------------------------------------ kitchen tickets

        // ORDER no / TIME / STATUS / STATUSTIME / PAUSED / TABLE / CASHIER / GUESTS / NOTE, then
        // ITEM name, qty, active (1/0) per dish. The kitchen server adds a KEY line when it lists them.

        /// <summary>The kitchen ticket of a sale: its dishes (lines to cook with a positive
        /// quantity); null when there is nothing to cook.</summary>
        public static KitchenOrder OrderOf(Sale s, DateTime now)
        {
            if (s == null) return null;
            KitchenOrder o = new KitchenOrder();
            foreach (SaleLine l in s.Lines)
            {
                if (l == null || !l.Cook || l.Qty <= 0m) continue;
                o.Lines.Add(new[] { l.Display, Fmt.Qty(l.Qty, l.Unit), "1" });
            }
            if (o.Lines.Count == 0) return null;
            o.OrderNo = s.ReceiptNo;
            o.Time = now;
            o.Status = "NEW";
            o.StatusTime = now;
            o.Table = s.Table ?? "";
            o.Cashier = s.Cashier ?? "";
            o.Guests = s.Guests;
            string note = s.KitchenNote ?? "";
            if (s.Order != null && !Fmt.IsBlank(s.Order.KitchenNote))
                note = Fmt.IsBlank(note) ? s.Order.KitchenNote : note + " · " + s.Order.KitchenNote;
            o.Note = note;
            return o;
        }

        public static string SerializeOrder(KitchenOrder o)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Row("ORDER", N(o.OrderNo)));
            sb.Append(Row("TIME", T(o.Time)));
            sb.Append(Row("STATUS", o.Status));
            sb.Append(Row("STATUSTIME", T(o.StatusTime)));
            sb.Append(Row("PAUSED", B(o.Paused)));
            if (!Fmt.IsBlank(o.Table)) sb.Append(Row("TABLE", o.Table));
            if (!Fmt.IsBlank(o.Cashier)) sb.Append(Row("CASHIER", o.Cashier));
            if (o.Guests > 0) sb.Append(Row("GUESTS", N(o.Guests)));
            if (!Fmt.IsBlank(o.Note)) sb.Append(Row("NOTE", o.Note));
            foreach (string[] ln in o.Lines)
            {
                if (ln == null || ln.Length == 0) continue;
                sb.Append(Row("ITEM", ln[0], ln.Length > 1 ? ln[1] : "", ln.Length > 2 && ln[2] == "0" ? "0" : "1"));
            }
            return sb.ToString();
        }

        /// <summary>A ticket from its lines (a file, or one entry of the server's list); order
        /// number 0 when there is no ORDER line.</summary>
        public static KitchenOrder ParseOrder(IEnumerable<string> lines)
        {
            KitchenOrder o = new KitchenOrder();
            if (lines == null) return o;
            foreach (string raw in lines)
            {
                string[] f = Split(raw);
                if (f == null) continue;
                string v = F(f, 1);
                switch (f[0].Trim())
                {
                    case "ORDER": o.OrderNo = PI(v); break;
                    case "TIME": o.Time = PT(v); break;
                    case "STATUS": o.Status = v.Trim().Length > 0 ? v.Trim() : "NEW"; break;
                    case "STATUSTIME": o.StatusTime = PT(v); break;
                    case "PAUSED": o.Paused = PB(v); break;
                    case "TABLE": o.Table = v; break;
                    case "CASHIER": o.Cashier = v; break;
                    case "GUESTS": o.Guests = PI(v); break;
                    case "NOTE": o.Note = v; break;
                    case "KEY": o.Key = v.Trim(); break;
                    case "ITEM": o.Lines.Add(new[] { v, F(f, 2), F(f, 3).Trim() == "0" ? "0" : "1" }); break;
                }
            }
            if (o.StatusTime == DateTime.MinValue) o.StatusTime = o.Time;
            return o;
        }

        // ------------------------------------------------------------ shifts.tsv

        /// <summary>One shift line: time, type (OPEN, IN, OUT, CLOSE), cashier, amount, note,
        /// expected cash (CLOSE only), stamp (till, seq, at) and, for a staff advance, the staff
        /// entry's id. (An instalment move adds its "ins:" tag as a field after these.)</summary>
        public static string ShiftLine(DateTime time, string type, string cashier, decimal amount, string note,
                                       decimal expected, Stamp st)
        {
            return ShiftLine(time, type, cashier, amount, note, expected, st, "");
        }

        public static string ShiftLine(DateTime time, string type, string cashier, decimal amount, string note,
                                       decimal expected, Stamp st, string staffEntry)
        {
            List<string> cols = new List<string> { T(time), type, cashier, N(amount), note, N(expected) };
            StampCols(cols, st);
            if (!Fmt.IsBlank(staffEntry)) cols.Add(staffEntry);
            return Row(cols.ToArray());
        }

        // ------------------------------------------------------------ credit.tsv

        /// <summary>One credit line: time, type (CHARGE raises the debt; PAYMENT, VOID and the
        /// other kinds lower it), customer id and name, amount, receipt, note, stamp (till, seq,
        /// at), tender and link.</summary>
        public static string CreditLine(DateTime time, string type, Customer c, decimal amount, int receiptNo, string note, Stamp st)
        {
            return CreditLine(time, type, c, amount, receiptNo, note, st, "", "");
        }

        public static string CreditLine(DateTime time, string type, Customer c, decimal amount, int receiptNo, string note,
                                        Stamp st, string tender, string link)
        {
            List<string> cols = new List<string> { T(time), type, c == null ? "" : c.Id, c == null ? "" : c.Name, N(amount), N(receiptNo), note };
            StampCols(cols, st);
            cols.Add(tender ?? "");
            cols.Add(link ?? "");
            return Row(cols.ToArray());
        }

        public static CreditEntry ParseCreditLine(string raw)
        {
            string[] f = Split(raw);
            if (f == null || f.Length < 5) return null;
            CreditEntry e = new CreditEntry();
            e.Time = PT(F(f, 0));
            e.Type = F(f, 1).Trim();
            e.CustomerId = F(f, 2).Trim();
            e.CustomerName = F(f, 3);
            e.Amount = PD(F(f, 4));
            e.ReceiptNo = PI(F(f, 5));
            e.Note = F(f, 6);
            e.Stamp = PStamp(f, 7);
            e.Tender = F(f, 10).Trim();
            e.Link = F(f, 11).Trim();
            return e;
        }

        // ------------------------------------------------------------ payables.tsv, expenses.tsv

        /// <summary>One supplier line: time, type (INVOICE raises what is owed; PAYMENT and
        /// CREDIT lower it), supplier id and name, amount, note, who, stamp.</summary>
        public static string PayableLine(DateTime time, string type, Supplier s, decimal amount, string note, string who, Stamp st)
        {
            List<string> cols = new List<string> { T(time), type, s == null ? "" : s.Id, s == null ? "" : s.Name, N(amount), note, who };
            StampCols(cols, st);
            return Row(cols.ToArray());
        }

        public static PayableEntry ParsePayableLine(string raw)
        {
            string[] f = Split(raw);
            if (f == null || f.Length < 5) return null;
            PayableEntry e = new PayableEntry();
            e.Time = PT(F(f, 0));
            e.Type = F(f, 1).Trim();
            e.SupplierId = F(f, 2).Trim();
            e.SupplierName = F(f, 3);
            e.Amount = PD(F(f, 4));
            e.Note = F(f, 5);
            e.By = F(f, 6);
            e.Stamp = PStamp(f, 7);
            return e;
        }

        /// <summary>One expense: time, category, amount, note, who, stamp.</summary>
        public static string ExpenseLine(DateTime time, string category, decimal amount, string note, string who, Stamp st)
        {
            List<string> cols = new List<string> { T(time), category, N(amount), note, who };
            StampCols(cols, st);
            return Row(cols.ToArray());
        }

        public static Expense ParseExpenseLine(string raw)
        {
            string[] f = Split(raw);
            if (f == null || f.Length < 3) return null;
            Expense e = new Expense();
            e.Time = PT(F(f, 0));
            e.Category = F(f, 1);
            e.Amount = PD(F(f, 2));
            e.Note = F(f, 3);
            e.Cashier = F(f, 4);
            e.Stamp = PStamp(f, 5);
            return e;
        }

        // ------------------------------------------------------------ receiving.tsv

        /// <summary>A delivery at the product's own cost.</summary>
        public static string ReceivingLine(DateTime time, Product p, decimal qty, Supplier sup, DateTime expiry, string who, Stamp st)
        {
            return ReceivingLine(time, p, qty, p == null ? 0m : p.Cost, sup, expiry, who, st, "", "", "");
        }

        /// <summary>One delivery: time, product id and name, qty, unit cost, supplier id and name,
        /// expiry, who, stamp (till, seq, at), lot id, the supplier's lot reference, purchase order.</summary>
        public static string ReceivingLine(DateTime time, Product p, decimal qty, decimal unitCost, Supplier sup, DateTime expiry,
                                           string who, Stamp st, string lotId, string lotRef, string poId)
        {
            List<string> cols = new List<string>
            {
                T(time), p == null ? "" : p.Id, p == null ? "" : p.Name, N(qty), N(unitCost),
                sup == null ? "" : sup.Id, sup == null ? "" : sup.Name, Day(expiry), who
            };
            StampCols(cols, st);
            cols.Add(lotId ?? "");
            cols.Add(lotRef ?? "");
            cols.Add(poId ?? "");
            return Row(cols.ToArray());
        }

        public static Receiving ParseReceivingLine(string raw)
        {
            string[] f = Split(raw);
            if (f == null || f.Length < 4) return null;
            Receiving r = new Receiving();
            r.Time = PT(F(f, 0));
            r.ProductId = F(f, 1).Trim();
            r.ProductName = F(f, 2);
            r.Qty = PD(F(f, 3));
            r.UnitCost = PD(F(f, 4));
            r.SupplierId = F(f, 5).Trim();
            r.SupplierName = F(f, 6);
            r.Expiry = PT(F(f, 7)).Date;
            if (r.Expiry == DateTime.MinValue.Date) r.Expiry = DateTime.MinValue;
            r.Cashier = F(f, 8);
            r.Stamp = PStamp(f, 9);
            r.LotId = F(f, 12).Trim();
            r.LotRef = F(f, 13);
            r.PoId = F(f, 14).Trim();
            return r;
        }
    }
}
