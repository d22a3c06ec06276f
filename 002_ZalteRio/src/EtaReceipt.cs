using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Builds the Egyptian Tax Authority's e-receipt (receipt document version 1.2) for a sale,
    /// a void or a return, and works out its uuid: the SHA-256, in lower-case hex, of the
    /// document's canonical form with the uuid left empty. The canonical form is the authority's:
    /// every member name in capitals and in quotes followed by its value, a value in quotes, an
    /// array member's name repeated before each element. Each document names the one filed
    /// before it (previousUUID); a void or a return is a return receipt that names the sale it
    /// takes back (referenceUUID). Also: item codes (GS1 or EGS), receipt types, the service
    /// code, the registry line and the public link of a receipt.
    /// </summary>
    public static class EtaReceipt
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public const string TypeVersion = "1.2";

        // ---- codes --------------------------------------------------------

        /// <summary>"GS1" for a GS1 number (8, 12, 13 or 14 digits with a good check digit),
        /// "EGS" for a code in the authority's EGS form ("EG-" + registration number + "-" +
        /// the shop's own code), "" for anything else.</summary>
        public static string CodeType(string code)
        {
            string c = (code ?? "").Trim();
            if (c.StartsWith("EG-", StringComparison.OrdinalIgnoreCase) && c.Length > 4) return "EGS";
            if (c.Length != 8 && c.Length != 12 && c.Length != 13 && c.Length != 14) return "";
            foreach (char ch in c) if (ch < '0' || ch > '9') return "";
            int sum = 0;
            // The check digit is the last; from the right, the others weigh 3, 1, 3, 1...
            for (int i = c.Length - 2, w = 3; i >= 0; i--, w = w == 3 ? 1 : 3) sum += (c[i] - '0') * w;
            return (10 - sum % 10) % 10 == c[c.Length - 1] - '0' ? "GS1" : "";
        }

        /// <summary>The registration number the documents carry: eta_rin, else the VAT number.</summary>
        public static string Rin(SettingsStore st)
        {
            return st.Get("eta_rin", st.Get("vat_number", "")).Trim();
        }

        /// <summary>The shop's EGS code for what has no code of its own: eta_service_code, else
        /// "EG-" + the registration number + "-1".</summary>
        public static string ServiceCode(SettingsStore st)
        {
            string code = st.Get("eta_service_code", "").Trim();
            if (code.Length > 0) return code;
            string rin = Rin(st);
            return "EG-" + (rin.Length > 0 ? rin : "0") + "-1";
        }

        /// <summary>The code a product is filed under: its own ETA code, else its barcode when
        /// that is a GS1 number open to the world, else the shop's service code.</summary>
        public static string ItemCode(Product p, SettingsStore st)
        {
            if (p != null && !Fmt.IsBlank(p.EtaCode)) return p.EtaCode.Trim();
            if (p != null && CodeType(p.Barcode) == "GS1" && !BarcodeGen.IsRestricted(p.Barcode)) return p.Barcode.Trim();
            return ServiceCode(st);
        }

        /// <summary>The receipt type from eta_receipt_type (S, SR, SC or SS); a return takes the
        /// same type with R first (R, RR, RC, RS).</summary>
        public static string ReceiptType(SettingsStore st, bool isReturn)
        {
            string t = st.Get("eta_receipt_type", "S").Trim().ToUpperInvariant();
            if (t != "SR" && t != "SC" && t != "SS") t = "S";
            return isReturn ? "R" + t.Substring(1) : t;
        }

        /// <summary>A number as the documents write it: invariant, up to five decimals, no
        /// trailing zeros ("14", "12.5").</summary>
        public static string Num(decimal v)
        {
            return Math.Round(v, 5, MidpointRounding.AwayFromZero).ToString("0.#####", Inv);
        }

        internal static decimal N(decimal v) { return decimal.Parse(Num(v), Inv); }

        /// <summary>The address of a receipt's public page at the authority (what its QR code
        /// holds): base + uuid + "/share/" + issued + "#Total:" + total + ",IssuerRIN:" + rin.</summary>
        public static string ShareLink(string baseUrl, string uuid, string issued, string total, string rin)
        {
            return (baseUrl ?? "") + uuid + "/share/" + issued + "#Total:" + total + ",IssuerRIN:" + (rin ?? "");
        }

        /// <summary>The registry row of a filed receipt: number, kind, uuid, issued, total.</summary>
        public static string UuidLine(Sale s, EtaDocument d)
        {
            return s.ReceiptNo.ToString(Inv) + "\t" + s.Kind + "\t" + d.Uuid + "\t" + d.Issued + "\t" + Num(d.Total) + "\r\n";
        }

        /// <summary>A moment as the documents write it: UTC, to the second, with a Z.</summary>
        public static string Issued(DateTimeOffset at)
        {
            return at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv);
        }

        // ---- building -----------------------------------------------------

        public static EtaDocument Build(Sale s, SettingsStore st, List<Product> products, Customer cu, string previous, string parent)
        {
            bool ret = s.Kind != "SALE";
            string number = s.DisplayNo + (s.Kind == "VOID" ? "-V" : "");
            string issued = Issued(new DateTimeOffset(DateTime.SpecifyKind(s.Time, DateTimeKind.Local)));

            Dictionary<string, Product> byId = new Dictionary<string, Product>(StringComparer.Ordinal);
            if (products != null) foreach (Product p in products) if (p != null && !byId.ContainsKey(p.Id)) byId[p.Id] = p;

            decimal rate = s.VatPercent > 0m ? s.VatPercent : 0m;
            decimal[] ex = s.LinesExVat(s.LineNets());
            decimal goods = 0m;
            int last = -1;
            for (int i = 0; i < ex.Length; i++) { ex[i] = Math.Abs(Money.Round(ex[i])); goods += ex[i]; if (ex[i] != 0m) last = i; }
            decimal svcAll = Math.Abs(s.ServiceExVat), vatAll = Math.Abs(s.Vat);
            decimal svcLeft = svcAll, vatLeft = vatAll;
            string svcRate = s.ServicePercent > 0m ? Num(s.ServicePercent) : "0";

            List<object> items = new List<object>();
            decimal totalSales = 0m, total = 0m, vatSum = 0m, svcSum = 0m;
            for (int i = 0; i < s.Lines.Count; i++)
            {
                if (last >= 0 && ex[i] == 0m) continue;
                SaleLine line = s.Lines[i];
                decimal g = ex.Length > i ? ex[i] : 0m;
                decimal sv = i == last || last < 0 ? svcLeft : Money.Round(svcAll * g / goods);
                decimal v = i == last || last < 0 ? vatLeft : Money.Round(vatAll * g / goods);
                svcLeft -= sv; vatLeft -= v;
                Product p;
                byId.TryGetValue(line.ProductId ?? "", out p);
                string code = ItemCode(p, st);
                decimal qty = Math.Abs(line.Qty) > 0m ? Math.Abs(line.Qty) : 1m;
                decimal unit = N(g / qty);
                decimal sale = N(qty * unit);
                List<object> taxes = new List<object>();
                taxes.Add(JsonText.Obj().Set("taxType", "T1").Set("amount", N(v)).Set("subType", "V009").Set("rate", N(rate)));
                if (sv != 0m) taxes.Add(JsonText.Obj().Set("taxType", "T9").Set("amount", N(sv)).Set("subType", "SC01").Set("rate", decimal.Parse(svcRate, Inv)));
                decimal lineTotal = N(sale + sv + v);
                items.Add(Item(Fmt.IsBlank(line.ProductId) ? "0" : line.ProductId, Fmt.IsBlank(line.Name) ? code : line.Name,
                    CodeType(code) == "GS1" ? "GS1" : "EGS", code, UnitType(line.Unit), N(qty), unit, sale, lineTotal, taxes));
                totalSales += sale; total += lineTotal; vatSum += N(v); svcSum += N(sv);
                if (i == last || last < 0) break;
            }
            return Document(issued, number, previous, ret ? parent : "", ret, st, Buyer(cu), items, N(totalSales), N(total), vatSum, svcSum, s.Tender);
        }

        /// <summary>One line of a document's itemData.</summary>
        internal static JsonObj Item(string internalCode, string description, string itemType, string code, string unitType,
            decimal qty, decimal unit, decimal sale, decimal total, List<object> taxes)
        {
            return JsonText.Obj()
                .Set("internalCode", internalCode)
                .Set("description", description)
                .Set("itemType", itemType)
                .Set("itemCode", code)
                .Set("unitType", unitType)
                .Set("quantity", qty)
                .Set("unitPrice", unit)
                .Set("netSale", sale)
                .Set("totalSale", sale)
                .Set("total", total)
                .Set("commercialDiscountData", new List<object>())
                .Set("itemDiscountData", new List<object>())
                .Set("valueDifference", 0L)
                .Set("taxableItems", taxes);
        }

        /// <summary>The document around its lines (net sales, total and tax totals as given),
        /// with its uuid worked out. A return names the document it goes back on.</summary>
        internal static EtaDocument Document(string issued, string number, string previous, string reference, bool ret, SettingsStore st,
            JsonObj buyer, List<object> items, decimal net, decimal total, decimal vat, decimal service, string tender)
        {
            JsonObj doc = JsonText.Obj()
                .Set("header", Header(issued, number, previous, reference))
                .Set("documentType", JsonText.Obj().Set("receiptType", ReceiptType(st, ret)).Set("typeVersion", TypeVersion))
                .Set("seller", Seller(st))
                .Set("buyer", buyer)
                .Set("itemData", items)
                .Set("totalSales", net)
                .Set("totalCommercialDiscount", 0L)
                .Set("totalItemsDiscount", 0L)
                .Set("extraReceiptDiscountData", new List<object>())
                .Set("netAmount", net)
                .Set("feesAmount", 0L)
                .Set("totalAmount", total)
                .Set("taxTotals", TaxTotalsOf(vat, service))
                .Set("paymentMethod", tender == "CASH" ? "C" : tender == "CARD" ? "V" : "O")
                .Set("adjustment", 0L);
            return Finish(doc, total, issued);
        }

        private static string UnitType(string unit)
        {
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                case "kg": return "KGM";
                case "g": return "GRM";
                case "l": return "LTR";
                case "ml": return "MLT";
                case "m": return "MTR";
                default: return "EA";
            }
        }

        internal static JsonObj Header(string issued, string number, string previous, string reference)
        {
            JsonObj h = JsonText.Obj()
                .Set("dateTimeIssued", issued)
                .Set("receiptNumber", number ?? "")
                .Set("uuid", "")
                .Set("previousUUID", previous ?? "");
            if (!string.IsNullOrEmpty(reference)) h.Set("referenceUUID", reference);
            return h.Set("referenceOldUUID", "")
                .Set("currency", "EGP")
                .Set("exchangeRate", 0L)
                .Set("sOrderNameCode", "")
                .Set("orderdeliveryMode", "")
                .Set("grossWeight", 0L)
                .Set("netWeight", 0L);
        }

        internal static JsonObj Seller(SettingsStore st)
        {
            return JsonText.Obj()
                .Set("rin", Rin(st))
                .Set("companyTradeName", st.Get("eta_name", st.Get("shop_name", "")).Trim())
                .Set("branchCode", st.Get("eta_branch", "0").Trim().Length > 0 ? st.Get("eta_branch", "0").Trim() : "0")
                .Set("branchAddress", JsonText.Obj()
                    .Set("country", "EG")
                    .Set("governate", st.Get("eta_gov", "").Trim())
                    .Set("regionCity", st.Get("eta_city", "").Trim())
                    .Set("street", st.Get("eta_street", "").Trim())
                    .Set("buildingNumber", st.Get("eta_building", "").Trim()))
                .Set("deviceSerialNumber", st.Get("eta_pos_serial", "").Trim())
                .Set("activityCode", st.Get("eta_activity", "").Trim());
        }

        /// <summary>The buyer: a business ("B") when the customer has a tax number, else a person
        /// ("P"); no customer is an anonymous person.</summary>
        internal static JsonObj Buyer(Customer cu)
        {
            string tax = cu == null ? "" : (cu.TaxNo ?? "").Trim();
            return JsonText.Obj()
                .Set("type", tax.Length > 0 ? "B" : "P")
                .Set("id", tax)
                .Set("name", cu == null ? "" : (cu.Name ?? "").Trim())
                .Set("mobileNumber", cu == null ? "" : (cu.Phone ?? "").Trim());
        }

        internal static List<object> TaxTotalsOf(decimal vat, decimal service)
        {
            List<object> t = new List<object>();
            t.Add(JsonText.Obj().Set("taxType", "T1").Set("amount", N(vat)));
            if (service != 0m) t.Add(JsonText.Obj().Set("taxType", "T9").Set("amount", N(service)));
            return t;
        }

        /// <summary>Works out the uuid of a document whose header.uuid is empty, writes it in and
        /// gives the filed document.</summary>
        internal static EtaDocument Finish(JsonObj doc, decimal total, string issued)
        {
            string uuid = UuidOf(doc);
            ((JsonObj)doc["header"])["uuid"] = uuid;
            return new EtaDocument { Uuid = uuid, Json = JsonText.Write(doc), Total = total, Issued = issued };
        }

        /// <summary>The uuid a document must carry: the hash of its canonical form with the uuid
        /// empty. The document (as built, or as parsed back by JsonText) is not changed.</summary>
        public static string UuidOf(object doc)
        {
            StringBuilder sb = new StringBuilder();
            Canonical(sb, doc, true);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                StringBuilder hex = new StringBuilder(64);
                foreach (byte b in h) hex.Append(b.ToString("x2", Inv));
                return hex.ToString();
            }
        }

        private static void Canonical(StringBuilder sb, object v, bool top)
        {
            IDictionary<string, object> o = v as IDictionary<string, object>;
            if (o != null)
            {
                foreach (KeyValuePair<string, object> kv in o)
                {
                    string name = "\"" + kv.Key.ToUpperInvariant() + "\"";
                    List<object> arr = kv.Value as List<object>;
                    if (arr != null)
                    {
                        sb.Append(name);
                        foreach (object x in arr) { sb.Append(name); Canonical(sb, x, false); }
                        continue;
                    }
                    sb.Append(name);
                    // The uuid is hashed as empty: it is what the hash gives.
                    if (top && kv.Key == "header" && kv.Value is IDictionary<string, object>) CanonicalHeader(sb, (IDictionary<string, object>)kv.Value);
                    else Canonical(sb, kv.Value, false);
                }
                return;
            }
            sb.Append('"').Append(Scalar(v)).Append('"');
        }

        private static void CanonicalHeader(StringBuilder sb, IDictionary<string, object> h)
        {
            foreach (KeyValuePair<string, object> kv in h)
            {
                sb.Append('"').Append(kv.Key.ToUpperInvariant()).Append('"');
                if (kv.Key == "uuid") sb.Append("\"\"");
                else Canonical(sb, kv.Value, false);
            }
        }

        private static string Scalar(object v)
        {
            if (v == null) return "";
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is decimal) return Num((decimal)v);
            if (v is double || v is float) return Num((decimal)Convert.ToDouble(v, Inv));
            return Convert.ToString(v, Inv) ?? "";
        }
    }
}
