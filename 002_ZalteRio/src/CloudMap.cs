using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace ZalteRio
{
    /// <summary>
    /// The cloud's wire form of the till's objects, both ways: products (rows, patches against
    /// the version last seen, conflicts), users, customers, and sales and returns (the bodies the
    /// till sends and the receipts the cloud answers with).
    ///
    /// Units on the wire: money in minor units (piastres), quantities (stock, par, line qty,
    /// units per pack) in thousandths, dates as "yyyy-MM-dd", moments as ISO 8601 with offset.
    /// </summary>
    public static class CloudMap
    {
        // ------------------------------------------------------------ products

        private enum Unit { Text, Money, Qty, Bool, Int, Date }

        private sealed class Field
        {
            public readonly string Key;
            public readonly Unit Unit;
            /// <summary>The Product member, looked up once; null when Product has none.</summary>
            public readonly MemberInfo Info;
            public Field(string member, string key, Unit unit) { Key = key; Unit = unit; Info = Member(typeof(Product), member); }
        }

        /// <summary>The product's wire fields: member name on Product, JSON key, unit.</summary>
        private static readonly Field[] ProductFields =
        {
            new Field("Name", "name", Unit.Text),
            new Field("AltName", "alt_name", Unit.Text),
            new Field("Category", "category", Unit.Text),
            new Field("Description", "description", Unit.Text),
            new Field("Price", "price", Unit.Money),
            new Field("Price2", "price2", Unit.Money),
            new Field("SalePrice", "sale_price", Unit.Money),
            new Field("Cost", "cost", Unit.Money),
            new Field("Unit", "unit", Unit.Text),
            new Field("ByWeight", "by_weight", Unit.Bool),
            new Field("Barcode", "barcode", Unit.Text),
            new Field("PackBarcode", "pack_barcode", Unit.Text),
            new Field("UnitsPerPack", "units_per_pack", Unit.Qty),
            new Field("Active", "active", Unit.Bool),
            new Field("Cook", "cook", Unit.Bool),
            new Field("Image", "image", Unit.Text),
            new Field("Par", "par", Unit.Qty),
            new Field("Expiry", "expiry", Unit.Date),
            new Field("EtaCode", "eta_code", Unit.Text),
            new Field("Modifiers", "modifiers", Unit.Text),
            new Field("Recipe", "recipe", Unit.Text),
            new Field("RecipeMods", "recipe_mods", Unit.Text),
            new Field("Ingredient", "ingredient", Unit.Bool),
            new Field("PreparedAhead", "prepared_ahead", Unit.Bool),
            new Field("Parent", "parent", Unit.Text),
            new Field("Variant", "variant", Unit.Text),
            new Field("Order", "order", Unit.Int),
        };

        private static readonly Field StockField = new Field("Stock", "stock", Unit.Qty);

        /// <summary>A product's full row: id, every wire field, the version "v" when above zero,
        /// and the stock only when asked.</summary>
        public static JsonObj ProductToJson(Product p, long v, bool withStock)
        {
            JsonObj o = JsonText.Obj().Set("id", p.Id ?? "");
            foreach (Field f in ProductFields)
            {
                object w;
                if (TryWire(p, f, out w)) o[f.Key] = w;
            }
            if (withStock) { object s; if (TryWire(p, StockField, out s)) o[StockField.Key] = s; }
            if (v > 0) o["v"] = v;
            return o;
        }

        /// <summary>A product from a cloud row (null for no row). Members the row does not carry
        /// keep the new product's defaults. The picture key "img" is not read here: the link
        /// resolves it to a cached file.</summary>
        public static Product ProductFromJson(object row)
        {
            if (!(row is Dictionary<string, object>)) return null;
            Product p = new Product();
            p.Id = JsonText.Str(row, "id");
            foreach (Field f in ProductFields) if (JsonText.Has(row, f.Key)) FromWire(p, f, row);
            if (JsonText.Has(row, StockField.Key)) FromWire(p, StockField, row);
            return p;
        }

        /// <summary>A row's optimistic-lock version ("version", or "v").</summary>
        public static long ProductVersion(object row)
        {
            if (row == null) return 0;
            if (JsonText.Has(row, "version")) return JsonText.Long(row, "version");
            return JsonText.Long(row, "v");
        }

        /// <summary>True when any wire field (stock included) differs between the two.</summary>
        public static bool ProductDiffers(Product p, Product snap)
        {
            if (p == null || snap == null) return p != snap;
            foreach (Field f in ProductFields) if (!SameWire(p, snap, f)) return true;
            return !SameWire(p, snap, StockField);
        }

        /// <summary>The changed fields only, against the snapshot, at version v (and the stock
        /// only when asked and changed).</summary>
        public static JsonObj ProductPatch(Product p, Product snap, long v, bool withStock)
        {
            JsonObj o = JsonText.Obj().Set("v", v);
            foreach (Field f in ProductFields)
            {
                if (snap != null && SameWire(p, snap, f)) continue;
                object w;
                if (TryWire(p, f, out w)) o[f.Key] = w;
            }
            if (withStock && (snap == null || !SameWire(p, snap, StockField)))
            {
                object s;
                if (TryWire(p, StockField, out s)) o[StockField.Key] = s;
            }
            return o;
        }

        /// <summary>
        /// After a "stale" refusal: true when a field this patch changes was also changed at the
        /// server since the snapshot (the server's current row differs from the snapshot there),
        /// so sending the patch again would overwrite someone else's edit.
        /// </summary>
        public static bool PatchConflicts(JsonObj patch, Product snap, object current)
        {
            if (patch == null || current == null) return true;
            JsonObj was = snap != null ? ProductToJson(snap, 0, true) : new JsonObj();
            foreach (KeyValuePair<string, object> kv in patch)
            {
                if (kv.Key == "v" || kv.Key == "id") continue;
                if (!JsonText.Has(current, kv.Key)) continue;
                object mine;
                was.TryGetValue(kv.Key, out mine);
                if (!SameValue(mine, JsonText.Get(current, kv.Key))) return true;
            }
            return false;
        }

        /// <summary>Every wire field (and the stock) from the cloud's copy into the till's object.
        /// The id follows too.</summary>
        public static void CopyInto(Product from, Product into)
        {
            if (from == null || into == null) return;
            if (!string.IsNullOrEmpty(from.Id)) into.Id = from.Id;
            foreach (Field f in ProductFields) CopyMember(from, into, f);
            CopyMember(from, into, StockField);
        }

        /// <summary>A feed row applied onto the product the till holds: only the members the row
        /// carries change (the picture when it names one).</summary>
        public static void ApplyFeedProduct(Product incoming, Product old, object item)
        {
            if (incoming == null || old == null || item == null) return;
            foreach (Field f in ProductFields)
            {
                if (f.Key == "image") continue;
                if (JsonText.Has(item, f.Key)) CopyMember(incoming, old, f);
            }
            if (JsonText.Has(item, StockField.Key)) CopyMember(incoming, old, StockField);
            if (JsonText.Has(item, "img") || JsonText.Has(item, "image")) old.Image = incoming.Image;
        }

        /// <summary>A full, separate copy: every public member, lists copied (not shared).</summary>
        public static Product CopyProduct(Product p)
        {
            if (p == null) return null;
            Product c = new Product();
            foreach (FieldInfo fi in typeof(Product).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (fi.IsInitOnly || fi.IsLiteral) continue;
                fi.SetValue(c, CloneValue(fi.GetValue(p)));
            }
            foreach (PropertyInfo pi in typeof(Product).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!pi.CanRead || !pi.CanWrite || pi.GetIndexParameters().Length > 0) continue;
                if (pi.GetSetMethod() == null || pi.GetGetMethod() == null) continue;
                try { pi.SetValue(c, CloneValue(pi.GetValue(p, null)), null); }
                catch (Exception) { /* a property that refuses the copy keeps its default */ }
            }
            return c;
        }

        /// <summary>
        /// After an editor saved over a product it had opened earlier: every member the editor left
        /// as it showed it (live equals shown) takes the value the product had just before the save
        /// (before), so a change that arrived from elsewhere while the editor was open is not
        /// overwritten by the stale copy the editor showed.
        /// </summary>
        public static void KeepUntouched(Product live, Product shown, Product before)
        {
            if (live == null || shown == null || before == null) return;
            foreach (FieldInfo fi in typeof(Product).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (fi.IsInitOnly || fi.IsLiteral || fi.Name == "Id") continue;
                if (SameValue(fi.GetValue(live), fi.GetValue(shown)))
                    fi.SetValue(live, CloneValue(fi.GetValue(before)));
            }
            foreach (PropertyInfo pi in typeof(Product).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (pi.Name == "Id" || !pi.CanRead || !pi.CanWrite || pi.GetIndexParameters().Length > 0) continue;
                if (pi.GetSetMethod() == null || pi.GetGetMethod() == null) continue;
                try
                {
                    if (SameValue(pi.GetValue(live, null), pi.GetValue(shown, null)))
                        pi.SetValue(live, CloneValue(pi.GetValue(before, null)), null);
                }
                catch (Exception) { }
            }
        }

        // ------------------------------------------------------------ the desktop sync's form

        /// <summary>
        /// A product's shared fields as the desktop sync group carries them: every wire field but
        /// the picture path and the display order, each as invariant text (money in minor units,
        /// quantities in thousandths, "true"/"false", dates "yyyy-MM-dd").
        /// </summary>
        internal static Dictionary<string, string> SyncValues(Product p)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Field f in ProductFields)
            {
                if (f.Key == "image" || f.Key == "order") continue;
                object w;
                if (!TryWire(p, f, out w)) continue;
                d[f.Key] = w is bool ? ((bool)w ? "true" : "false") : Convert.ToString(w, CultureInfo.InvariantCulture);
            }
            return d;
        }

        /// <summary>Sets the product's members from shared field texts (the keys SyncValues
        /// gives); unknown keys are ignored.</summary>
        internal static void ApplySyncValues(Product p, Dictionary<string, string> values)
        {
            if (p == null || values == null) return;
            Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (Field f in ProductFields)
            {
                string v;
                if (!values.TryGetValue(f.Key, out v)) continue;
                long n;
                switch (f.Unit)
                {
                    case Unit.Money: case Unit.Qty: case Unit.Int:
                        row[f.Key] = long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0L; break;
                    case Unit.Bool: row[f.Key] = v == "true" || v == "1"; break;
                    default: row[f.Key] = v ?? ""; break;
                }
            }
            foreach (Field f in ProductFields) if (row.ContainsKey(f.Key)) FromWire(p, f, row);
        }

        /// <summary>Whether a shared field holds money (minor units) or a quantity (thousandths).</summary>
        internal static string SyncUnit(string key)
        {
            foreach (Field f in ProductFields)
                if (f.Key == key) return f.Unit == Unit.Money ? "money" : f.Unit == Unit.Qty ? "qty" : "text";
            return "text";
        }

        // ------------------------------------------------------------ users and customers

        /// <summary>A user from the cloud: owner and manager become admin at the till. The
        /// password material (salt, hash, algo, card_hash) comes only with the till's own list.</summary>
        public static User UserFromJson(object row)
        {
            if (!(row is Dictionary<string, object>)) return null;
            User u = new User();
            u.Id = JsonText.Str(row, "id");
            u.Name = JsonText.Str(row, "name");
            string role = JsonText.Str(row, "role");
            u.Role = role == "owner" || role == "manager" || role == "admin" ? "admin" : "cashier";
            u.Active = !JsonText.Has(row, "active") || JsonText.Bool(row, "active");
            object perms = JsonText.Get(row, "perms");
            if (perms is List<object>)
            {
                List<string> keys = new List<string>();
                foreach (object o in (List<object>)perms) { string k = Convert.ToString(o, CultureInfo.InvariantCulture); if (!string.IsNullOrEmpty(k)) keys.Add(k); }
                u.Perms = string.Join(",", keys.ToArray());
            }
            else u.Perms = JsonText.Str(row, "perms");
            u.Salt = JsonText.Str(row, "salt");
            u.Hash = JsonText.Str(row, "hash");
            u.PwAlgo = JsonText.Str(row, "algo");
            u.CardHash = JsonText.Str(row, "card_hash");
            return u;
        }

        public static Customer CustomerFromJson(object row)
        {
            if (!(row is Dictionary<string, object>)) return null;
            Customer c = new Customer();
            c.Id = JsonText.Str(row, "id");
            c.Name = JsonText.Str(row, "name");
            c.Phone = JsonText.Str(row, "phone");
            c.Note = JsonText.Str(row, "note");
            c.TaxNo = JsonText.Str(row, "tax_no");
            c.Wholesale = JsonText.Bool(row, "wholesale");
            c.Balance = Money.FromPiastres(JsonText.Long(row, "balance"));
            c.Points = JsonText.Long(row, "points");
            DateTimeOffset at;
            if (Stamps.TryParseIso(JsonText.Str(row, "last_activity"), out at)) c.LastActivity = Stamps.Local(at);
            return c;
        }

        public static JsonObj CustomerToJson(Customer c)
        {
            JsonObj o = JsonText.Obj().Set("id", c.Id ?? "").Set("name", c.Name ?? "").Set("phone", c.Phone ?? "")
                .Set("note", c.Note ?? "").Set("tax_no", c.TaxNo ?? "").Set("wholesale", c.Wholesale)
                .Set("balance", Money.ToPiastres(c.Balance)).Set("points", (long)c.Points);
            if (c.LastActivity != DateTime.MinValue)
                o.Set("last_activity", Stamps.Iso(new DateTimeOffset(DateTime.SpecifyKind(c.LastActivity, DateTimeKind.Local))));
            return o;
        }

        public static JsonObj UserToJson(User u)
        {
            return JsonText.Obj().Set("id", u.Id ?? "").Set("name", u.Name ?? "").Set("role", u.Role ?? "")
                .Set("active", u.Active).Set("perms", u.Perms ?? "").Set("salt", u.Salt ?? "")
                .Set("hash", u.Hash ?? "").Set("algo", u.PwAlgo ?? "").Set("card_hash", u.CardHash ?? "");
        }

        // ------------------------------------------------------------ sales

        /// <summary>
        /// The body of a sale: the sale's wire form, the shift it belongs to and the moment it was
        /// taken ("at"). The server numbers it, moves stock, credit and points, and answers with
        /// the receipt.
        /// </summary>
        public static JsonObj SaleRequest(Sale s, string shiftId, DateTimeOffset now)
        {
            JsonObj o = SaleToJson(s);
            o.Remove("no");
            o.Set("kind", string.IsNullOrEmpty(s.Kind) ? "SALE" : s.Kind);
            o.Set("shift", shiftId ?? "");
            o.Set("at", Stamps.Iso(now));
            return o;
        }

        /// <summary>
        /// The body of a return of some lines of a numbered sale: which products and how many
        /// (positive quantities), the tender the money goes back by, the shift and the moment.
        /// The server works out the refund from the original it holds.
        /// </summary>
        public static JsonObj ReturnRequest(int originalNo, List<SaleLine> returned, string tender, string shiftId, DateTimeOffset now)
        {
            List<object> lines = new List<object>();
            if (returned != null)
                foreach (SaleLine l in returned)
                    lines.Add(JsonText.Obj().Set("pid", l.ProductId ?? "").Set("qty", Money.ToThousandths(Math.Abs(l.Qty))));
            return JsonText.Obj()
                .Set("kind", "RETURN")
                .Set("ref_no", originalNo)
                .Set("tender", tender ?? "")
                .Set("shift", shiftId ?? "")
                .Set("at", Stamps.Iso(now))
                .Set("lines", lines);
        }

        /// <summary>The request with the payment records that settle it ("pay"); no payments
        /// leave it as it is.</summary>
        public static object WithPay(object request, List<SalePayment> pay)
        {
            Dictionary<string, object> o = request as Dictionary<string, object>;
            if (o == null || pay == null || pay.Count == 0) return request;
            List<object> rows = new List<object>();
            foreach (SalePayment p in pay) if (p != null) rows.Add(p.ToJson());
            o["pay"] = rows;
            return o;
        }

        /// <summary>
        /// A sale's wire form: number, kind, moment, people, tender, lines (qty in thousandths,
        /// money in minor units), the totals, the payments, and the till's own full row ("tsv"),
        /// so a receipt read back is the same receipt.
        /// </summary>
        public static JsonObj SaleToJson(Sale s)
        {
            List<object> lines = new List<object>();
            foreach (SaleLine l in s.Lines)
            {
                lines.Add(JsonText.Obj()
                    .Set("pid", l.ProductId ?? "")
                    .Set("name", l.Name ?? "")
                    .Set("category", l.Category ?? "")
                    .Set("unit", l.Unit ?? "")
                    .Set("qty", Money.ToThousandths(l.Qty))
                    .Set("price", Money.ToPiastres(l.Price))
                    .Set("discount", Money.ToPiastres(l.Discount))
                    .Set("cost", Money.ToPiastres(l.Cost))
                    .Set("total", Money.ToPiastres(l.Total))
                    .Set("modifiers", l.Modifiers ?? "")
                    .Set("lot", l.Lot ?? ""));
            }
            List<object> pay = new List<object>();
            if (s.Pay != null) foreach (SalePayment p in s.Pay) if (p != null) pay.Add(p.ToJson());
            JsonObj o = JsonText.Obj()
                .Set("no", s.ReceiptNo)
                .Set("number", s.Number ?? "")
                .Set("provisional", s.Provisional ?? "")
                .Set("kind", s.Kind ?? "")
                .Set("ref_no", s.RefNo)
                .Set("cashier", s.Cashier ?? "")
                .Set("tender", s.Tender ?? "")
                .Set("customer", s.CustomerId ?? "")
                .Set("customer_name", s.CustomerName ?? "")
                .Set("lines", lines)
                .Set("total", Money.ToPiastres(s.Total))
                .Set("net", Money.ToPiastres(s.Net))
                .Set("vat", Money.ToPiastres(s.Vat))
                .Set("service", Money.ToPiastres(s.Service))
                .Set("discount", Money.ToPiastres(s.Discount))
                .Set("paid", Money.ToPiastres(s.Paid))
                .Set("paid_cash", Money.ToPiastres(s.PaidCash))
                .Set("paid_card", Money.ToPiastres(s.PaidCard))
                .Set("vat_percent", Money.ToPctHundredths(s.VatPercent))
                .Set("vat_added", s.VatAdded)
                .Set("service_percent", Money.ToPctHundredths(s.ServicePercent))
                .Set("points", JsonText.Obj()
                    .Set("earned", (long)s.PointsEarned)
                    .Set("redeemed", (long)s.PointsRedeemed)
                    .Set("paid", Money.ToPiastres(s.PointsPaid))
                    .Set("balance", (long)s.PointsBalance))
                .Set("offline", s.Offline)
                .Set("pay", pay)
                .Set("tsv", Tsv.SaleTsv(s));
            if (s.Time != DateTime.MinValue)
                o.Set("time", Stamps.Iso(new DateTimeOffset(DateTime.SpecifyKind(s.Time, DateTimeKind.Local))));
            return o;
        }

        /// <summary>
        /// A receipt from its wire form (null for none). The till's own row ("tsv") is the base
        /// when the cloud kept it; the cloud's number, moment, cashier, kind and points win.
        /// Without a row the sale is built from the structured members.
        /// </summary>
        public static Sale SaleFromJson(object row)
        {
            if (!(row is Dictionary<string, object>)) return null;
            Sale s = null;
            string tsv = JsonText.Str(row, "tsv");
            if (tsv.Length > 0)
            {
                try { List<Sale> parsed = Tsv.ParseSaleTsv(tsv); if (parsed.Count > 0) s = parsed[0]; }
                catch (Exception) { s = null; }
            }
            if (s == null)
            {
                s = new Sale();
                s.Tender = JsonText.Str(row, "tender");
                s.CustomerId = JsonText.Str(row, "customer");
                s.CustomerName = JsonText.Str(row, "customer_name");
                s.Discount = Money.FromPiastres(JsonText.Long(row, "discount"));
                s.Paid = Money.FromPiastres(JsonText.Long(row, "paid"));
                s.PaidCash = Money.FromPiastres(JsonText.Long(row, "paid_cash"));
                s.PaidCard = Money.FromPiastres(JsonText.Long(row, "paid_card"));
                s.VatPercent = Money.FromPctHundredths(JsonText.Long(row, "vat_percent"));
                s.VatAdded = JsonText.Bool(row, "vat_added");
                s.ServicePercent = Money.FromPctHundredths(JsonText.Long(row, "service_percent"));
                foreach (object lr in JsonText.Arr(row, "lines"))
                {
                    SaleLine l = new SaleLine();
                    l.ProductId = JsonText.Str(lr, "pid");
                    l.Name = JsonText.Str(lr, "name");
                    l.Category = JsonText.Str(lr, "category");
                    l.Unit = JsonText.Str(lr, "unit");
                    l.Qty = Money.FromThousandths(JsonText.Long(lr, "qty"));
                    l.Price = Money.FromPiastres(JsonText.Long(lr, "price"));
                    l.Discount = Money.FromPiastres(JsonText.Long(lr, "discount"));
                    l.Cost = Money.FromPiastres(JsonText.Long(lr, "cost"));
                    l.Modifiers = JsonText.Str(lr, "modifiers");
                    l.Lot = JsonText.Str(lr, "lot");
                    s.Lines.Add(l);
                }
                foreach (object pr in JsonText.Arr(row, "pay"))
                {
                    SalePayment p = SalePayment.FromJson(pr);
                    if (p != null) s.Pay.Add(p);
                }
            }
            if (JsonText.Has(row, "no")) s.ReceiptNo = (int)JsonText.Long(row, "no");
            if (JsonText.Has(row, "kind") && JsonText.Str(row, "kind").Length > 0) s.Kind = JsonText.Str(row, "kind");
            if (JsonText.Has(row, "ref_no")) s.RefNo = (int)JsonText.Long(row, "ref_no");
            if (JsonText.Has(row, "cashier") && JsonText.Str(row, "cashier").Length > 0) s.Cashier = JsonText.Str(row, "cashier");
            if (JsonText.Has(row, "number")) s.Number = JsonText.Str(row, "number");
            if (JsonText.Has(row, "provisional")) s.Provisional = JsonText.Str(row, "provisional");
            if (JsonText.Has(row, "offline")) s.Offline = JsonText.Bool(row, "offline");
            DateTimeOffset at;
            if (Stamps.TryParseIso(JsonText.Str(row, "time"), out at) || Stamps.TryParseIso(JsonText.Str(row, "at"), out at))
                s.Time = Stamps.Local(at);
            if (s.ReceiptNo > 0) s.Provisional = "";
            object pts = JsonText.Get(row, "points");
            if (pts is Dictionary<string, object>)
            {
                s.PointsEarned = JsonText.Long(pts, "earned");
                s.PointsRedeemed = JsonText.Long(pts, "redeemed");
                s.PointsPaid = Money.FromPiastres(JsonText.Long(pts, "paid"));
                s.PointsBalance = JsonText.Long(pts, "balance");
            }
            if (JsonText.Has(row, "credit_balance")) s.CreditBalance = Money.FromPiastres(JsonText.Long(row, "credit_balance"));
            return s;
        }

        // ------------------------------------------------------------ member plumbing

        private static MemberInfo Member(Type t, string name)
        {
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (f != null && !f.IsInitOnly && !f.IsLiteral) return f;
            PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.CanRead && p.GetIndexParameters().Length == 0) return p;
            return null;
        }

        private static object GetMember(object o, MemberInfo m)
        {
            FieldInfo f = m as FieldInfo;
            return f != null ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o, null);
        }

        private static bool SetMember(object o, MemberInfo m, object v)
        {
            FieldInfo f = m as FieldInfo;
            if (f != null) { f.SetValue(o, v); return true; }
            PropertyInfo p = (PropertyInfo)m;
            if (!p.CanWrite || p.GetSetMethod() == null) return false;
            p.SetValue(o, v, null);
            return true;
        }

        private static Type TypeOf(MemberInfo m)
        {
            FieldInfo f = m as FieldInfo;
            return f != null ? f.FieldType : ((PropertyInfo)m).PropertyType;
        }

        private static void CopyMember(Product from, Product into, Field f)
        {
            MemberInfo m = f.Info;
            if (m == null) return;
            try { SetMember(into, m, CloneValue(GetMember(from, m))); } catch (Exception) { }
        }

        /// <summary>A member's value in wire form; false when Product has no such member.</summary>
        private static bool TryWire(Product p, Field f, out object wire)
        {
            wire = null;
            MemberInfo m = f.Info;
            if (m == null) return false;
            object v = GetMember(p, m);
            switch (f.Unit)
            {
                case Unit.Money: wire = Money.ToPiastres(ToDecimal(v)); return true;
                case Unit.Qty: wire = Money.ToThousandths(ToDecimal(v)); return true;
                case Unit.Bool: wire = v is bool && (bool)v; return true;
                case Unit.Int: wire = (long)ToDecimal(v); return true;
                case Unit.Date:
                    if (v is DateTime) wire = (DateTime)v == DateTime.MinValue ? "" : ((DateTime)v).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    else wire = v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
                    return true;
                default: wire = v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture); return true;
            }
        }

        /// <summary>Sets a member from its wire value in a row.</summary>
        private static void FromWire(Product p, Field f, object row)
        {
            MemberInfo m = f.Info;
            if (m == null) return;
            Type t = TypeOf(m);
            object v;
            switch (f.Unit)
            {
                case Unit.Money: v = Money.FromPiastres(JsonText.Long(row, f.Key)); break;
                case Unit.Qty: v = Money.FromThousandths(JsonText.Long(row, f.Key)); break;
                case Unit.Bool: v = JsonText.Bool(row, f.Key); break;
                case Unit.Int: v = JsonText.Long(row, f.Key); break;
                case Unit.Date:
                {
                    string d = JsonText.Str(row, f.Key);
                    DateTime day;
                    if (t == typeof(DateTime))
                        v = DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day) ? day : DateTime.MinValue;
                    else v = d;
                    break;
                }
                default: v = JsonText.Str(row, f.Key); break;
            }
            try { SetMember(p, m, ConvertTo(v, t)); } catch (Exception) { }
        }

        private static bool SameWire(Product a, Product b, Field f)
        {
            object x, y;
            bool hx = TryWire(a, f, out x), hy = TryWire(b, f, out y);
            if (!hx || !hy) return hx == hy;
            return SameValue(x, y);
        }

        private static decimal ToDecimal(object v)
        {
            if (v == null) return 0m;
            if (v is decimal) return (decimal)v;
            if (v is bool) return (bool)v ? 1m : 0m;
            try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); } catch (Exception) { return 0m; }
        }

        private static object ConvertTo(object v, Type t)
        {
            if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(v)) return v;
            if (t == typeof(string)) return Convert.ToString(v, CultureInfo.InvariantCulture);
            Type u = Nullable.GetUnderlyingType(t) ?? t;
            if (u.IsEnum) return Enum.ToObject(u, Convert.ToInt64(v, CultureInfo.InvariantCulture));
            return Convert.ChangeType(v, u, CultureInfo.InvariantCulture);
        }

        /// <summary>Equality of two member or wire values: numbers by value, lists item by item,
        /// null and "" alike.</summary>
        private static bool SameValue(object a, object b)
        {
            if (a == null && b == null) return true;
            if ((a == null && b is string && ((string)b).Length == 0) || (b == null && a is string && ((string)a).Length == 0)) return true;
            if (a == null || b == null) return false;
            if (IsNumber(a) && IsNumber(b)) return ToDecimal(a) == ToDecimal(b);
            if (a is string || b is string) return Convert.ToString(a, CultureInfo.InvariantCulture) == Convert.ToString(b, CultureInfo.InvariantCulture);
            IList la = a as IList, lb = b as IList;
            if (la != null && lb != null)
            {
                if (la.Count != lb.Count) return false;
                for (int i = 0; i < la.Count; i++) if (!SameValue(la[i], lb[i])) return false;
                return true;
            }
            return a.Equals(b);
        }

        private static bool IsNumber(object v)
        {
            return v is decimal || v is long || v is int || v is double || v is float || v is short || v is byte;
        }

        private static object CloneValue(object v)
        {
            IList list = v as IList;
            if (list == null || v is Array) return v is Array ? ((Array)v).Clone() : v;
            try
            {
                IList copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object x in list) copy.Add(x);
                return copy;
            }
            catch (Exception) { return v; }
        }
    }
}
