/*
 * Holds the owner's export settings and the mapping from journal buckets to accounts in their
 * books. Load reads flat string settings, each trimmed, with unknown values leaving the field's
 * default. It also reads a JSON object of own accounts, and ToSettings writes the same keys back.
 * Buckets lists which keys the owner may map for the present categories, rates and options.
 * Account resolves a bucket to the owner's account or to DefaultName's built-in chart, in Arabic
 * when the locale starts with ar and in English otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace ZalteRio
{
    /// <summary>Where each bucket of the journal goes in the owner's books: the software used, how sales are split,
    /// the options, and the owner's own account (name and code) for any bucket, the default account otherwise.
    /// Kept in the settings under "acc_*".</summary>
    public class AccMap
    {
        /// <summary>
        /// Kept as the value whenever the stored software is not one of AccSoftware.All.
        /// </summary>
        public string Software = "excel";
        /// <summary>"category", "rate" or "single".</summary>
        public string SalesBy = "category";
        /// <summary>
        /// Discounts, Cost and Parties are each stored as "1" or "0" and passed straight into
        /// AccOptions by Options.
        /// </summary>
        public bool Discounts;
        public bool Cost;
        public bool Parties;
        /// <summary>
        /// Reads as true unless the stored setting is present and something other than "1", so a
        /// missing setting means on.
        /// </summary>
        public bool TallyJournal = true;
        /// <summary>The tax rate name Xero's journal lines carry.</summary>
        public string XeroTax = "Tax Exempt";
        /// <summary>
        /// Country and Locale come from Load's arguments and are not written back by ToSettings.
        /// Locale picks the language of default names.
        /// </summary>
        public string Country = "";
        public string Locale = "";
        /// <summary>The owner's own accounts, by bucket.</summary>
        public Dictionary<string, AccAccount> Own = new Dictionary<string, AccAccount>(StringComparer.Ordinal);

        /// <summary>
        /// The one setting whose value is JSON: an object keyed by bucket, each value holding a
        /// name and a code.
        /// </summary>
        const string KeyAccounts = "acc_accounts";

        /// <summary>The map from the settings, read through <paramref name="get"/> (null or "" = not set).</summary>
        public static AccMap Load(Func<string, string> get, string country, string locale)
        {
            AccMap m = new AccMap();
            m.Country = country ?? "";
            m.Locale = locale ?? "";
            // Every read goes through here: a null getter or a missing key becomes an empty
            // string, and values are trimmed.
            Func<string, string> g = delegate(string k)
            {
                string v = get == null ? null : get(k);
                return (v ?? "").Trim();
            };
            string sw = g("acc_software");
            if (Array.IndexOf(AccSoftware.All, sw) >= 0) m.Software = sw;
            string by = g("acc_sales_by");
            if (by == "category" || by == "rate" || by == "single") m.SalesBy = by;
            m.Discounts = g("acc_discounts") == "1";
            m.Cost = g("acc_cost") == "1";
            m.Parties = g("acc_parties") == "1";
            string tj = g("acc_tally_journal");
            m.TallyJournal = tj.Length == 0 || tj == "1";
            string xt = Clean(g("acc_xero_tax"));
            if (xt.Length > 0) m.XeroTax = xt;
            string json = g(KeyAccounts);
            if (json.Length > 0)
            {
                // Unreadable JSON is ignored, leaving only the own accounts read so far, which is
                // none when the parse itself fails.
                try
                {
                    IDictionary<string, object> d = new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>;
                    if (d != null)
                        foreach (KeyValuePair<string, object> kv in d)
                        {
                            // Entries that are not objects or have an empty key are skipped. An
                            // account whose name and code are both blank after cleaning is not
                            // kept.
                            IDictionary<string, object> a = kv.Value as IDictionary<string, object>;
                            if (a == null || kv.Key.Length == 0) continue;
                            AccAccount acc = new AccAccount { Name = Clean(Driver.Str(a, "name")), Code = Clean(Driver.Str(a, "code")) };
                            if (acc.Name.Length > 0 || acc.Code.Length > 0) m.Own[kv.Key] = acc;
                        }
                }
                catch (Exception) { }
            }
            return m;
        }

        /// <summary>The settings this map is kept as.</summary>
        public Dictionary<string, string> ToSettings()
        {
            Dictionary<string, string> s = new Dictionary<string, string>(StringComparer.Ordinal);
            s["acc_software"] = Software ?? "excel";
            s["acc_sales_by"] = SalesBy ?? "category";
            s["acc_discounts"] = Discounts ? "1" : "0";
            s["acc_cost"] = Cost ? "1" : "0";
            s["acc_parties"] = Parties ? "1" : "0";
            s["acc_tally_journal"] = TallyJournal ? "1" : "0";
            s["acc_xero_tax"] = XeroTax ?? "";
            // Own accounts are written in the same JSON shape Load reads, so saving and reloading
            // gives back the same entries.
            Dictionary<string, object> own = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, AccAccount> kv in Own)
            {
                Dictionary<string, object> a = new Dictionary<string, object>();
                a["name"] = kv.Value.Name ?? "";
                a["code"] = kv.Value.Code ?? "";
                own[kv.Key] = a;
            }
            s[KeyAccounts] = new JavaScriptSerializer().Serialize(own);
            return s;
        }

        /// <summary>How the journal is to be built under this map.</summary>
        public AccOptions Options(bool perReceipt)
        {
            // PerReceipt is the only option not kept in the map; the caller chooses it for each
            // build.
            return new AccOptions { PerReceipt = perReceipt, SalesBy = SalesBy, Discounts = Discounts, Cost = Cost, Parties = Parties };
        }

        /// <summary>The buckets the owner may map, for these categories, VAT rates (hundredths) and expense categories.</summary>
        public List<string> Buckets(IEnumerable<string> categories, IEnumerable<long> rates, IEnumerable<string> expenses, bool staff)
        {
            List<string> b = new List<string>();
            // add keeps first-seen order and drops repeats, so a category or expense named twice
            // is listed once.
            Action<string> add = delegate(string k) { if (!b.Contains(k)) b.Add(k); };
            foreach (string k in new[] { "cash", "card", "receivable", "points", "deposits" }) add(k);
            List<long> rs = new List<long>();
            // Rates are made distinct and sorted ascending, so VAT and sales-rate buckets are
            // listed from the lowest rate up.
            if (rates != null) foreach (long r in rates) if (!rs.Contains(r)) rs.Add(r);
            rs.Sort();
            if (SalesBy == "rate")
            {
                // Splitting by rate with no rates known still offers a zero-rate sales bucket.
                if (rs.Count == 0) add("sales_rate:0");
                foreach (long r in rs) add("sales_rate:" + r.ToString(CultureInfo.InvariantCulture));
            }
            else if (SalesBy == "single") add("sales");
            else
            {
                bool any = false;
                // Blank categories are skipped; if none remain, the plain sales bucket is offered
                // instead.
                if (categories != null) foreach (string c in categories) if (!Fmt.IsBlank(c)) { add(AccBucket.Of("sales:", c)); any = true; }
                if (!any) add("sales");
            }
            add("service");
            if (Discounts) add("discounts");
            // A zero rate gets a sales bucket but no VAT bucket, in line with the builder, which
            // posts VAT only when it is not zero.
            foreach (long r in rs) if (r > 0) add("vat:" + r.ToString(CultureInfo.InvariantCulture));
            if (Cost) { add("cogs"); add("inventory"); }
            add("payable");
            add("purchases");
            if (expenses != null) foreach (string e in expenses) if (!Fmt.IsBlank(e)) add(AccBucket.Of("exp:", e));
            foreach (string k in new[] { "over_short", "adjust" }) add(k);
            // The staff, salaries, commission and bank buckets are listed only when the caller
            // asks for them.
            if (staff) foreach (string k in new[] { "staff", "salaries", "commission", "bank" }) add(k);
            return b;
        }

        /// <summary>The account a bucket goes to: the owner's own, else the default.</summary>
        public AccAccount Account(string bucket)
        {
            AccAccount a;
            // An own entry counts only when it has a name or a code. One with a code alone keeps
            // that code but borrows the default name.
            if (bucket != null && Own.TryGetValue(bucket, out a) && a != null && (a.Name.Length > 0 || a.Code.Length > 0))
            {
                if (a.Name.Length > 0) return a;
                return new AccAccount { Code = a.Code, Name = Default(bucket).Name };
            }
            return Default(bucket);
        }

        /// <summary>The account a bucket goes to when the owner named none: a plain chart of accounts in the map's
        /// language (codes left blank for Tally, which works by ledger names).</summary>
        public AccAccount Default(string bucket)
        {
            string code;
            string name = DefaultName(bucket, Locale, out code);
            return new AccAccount { Name = name, Code = Software == "tally" ? "" : code };
        }

        /// <summary>What a bucket is, as the mapping list shows it.</summary>
        public static string Label(string bucket, string locale)
        {
            string fam = AccBucket.Family(bucket);
            string key = "acc_b_" + fam.TrimEnd(':');
            // When the lookup returns the key itself, the label falls back to the default account
            // name.
            string t = L.GetIn(key, locale);
            string code;
            if (t == key) return DefaultName(bucket, locale, out code);
            string tail = AccBucket.Tail(bucket);
            // Rate tails are shown as percentages read from hundredths; other tails, such as a
            // category, show as stored after a dash.
            if (fam == "vat:" || fam == "sales_rate:") tail = Rate(tail);
            return tail.Length > 0 ? t + " - " + tail : t;
        }

        static string Rate(string hundredths)
        {
            long h;
            // A tail that is not a whole number is shown unchanged.
            if (!long.TryParse(hundredths, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out h)) return hundredths;
            // The "0.##" format drops trailing zeros, so whole rates show without decimals.
            return Money.FromPctHundredths(h).ToString("0.##", CultureInfo.InvariantCulture) + "%";
        }

        static string DefaultName(string bucket, string locale, out string code)
        {
            // Any locale starting with ar, in any letter case, gets Arabic names; all others get
            // English.
            bool ar = (locale ?? "").StartsWith("ar", StringComparison.OrdinalIgnoreCase);
            string fam = AccBucket.Family(bucket), tail = AccBucket.Tail(bucket);
            // Codes follow a plain numbering: 1xxx for cash, bank and other holdings, 2xxx for
            // amounts owed including VAT, 3xxx for owner funds, 4xxx for income, 5xxx for cost and
            // 6xxx for expenses. All sales buckets share 4000 and differ only by name.
            switch (fam)
            {
                case "cash": code = "1000"; return ar ? "الصندوق" : "Cash";
                case "card": code = "1010"; return ar ? "تحصيلات البطاقات" : "Card receipts";
                case "bank": code = "1020"; return ar ? "البنك" : "Bank";
                case "receivable": code = "1100"; return ar ? "العملاء (ذمم مدينة)" : "Accounts receivable";
                case "inventory": code = "1200"; return ar ? "المخزون" : "Inventory";
                case "staff": code = "1300"; return ar ? "سلف الموظفين" : "Staff advances";
                case "payable": code = "2000"; return ar ? "الموردون (ذمم دائنة)" : "Accounts payable";
                case "vat:": code = "2100"; return (ar ? "ضريبة القيمة المضافة " : "VAT payable ") + Rate(tail);
                case "points": code = "2200"; return ar ? "نقاط الولاء" : "Loyalty points";
                case "deposits": code = "2300"; return ar ? "عربون العملاء" : "Customer deposits";
                case "cash_in": code = "3000"; return ar ? "إيداعات المالك" : "Owner funds in";
                case "cash_out": code = "3010"; return ar ? "مسحوبات المالك" : "Owner drawings";
                case "sales": code = "4000"; return ar ? "المبيعات" : "Sales";
                case "sales:": code = "4000"; return (ar ? "المبيعات - " : "Sales - ") + tail;
                case "sales_rate:": code = "4000"; return (ar ? "المبيعات بضريبة " : "Sales at VAT ") + Rate(tail);
                case "service": code = "4100"; return ar ? "رسوم الخدمة" : "Service charge";
                case "adjust": code = "4800"; return ar ? "تسويات" : "Adjustments";
                case "discounts": code = "4900"; return ar ? "الخصومات الممنوحة" : "Discounts given";
                case "cogs": code = "5000"; return ar ? "تكلفة البضاعة المباعة" : "Cost of goods sold";
                case "purchases": code = "5100"; return ar ? "المشتريات" : "Purchases";
                case "salaries": code = "6100"; return ar ? "الرواتب" : "Salaries";
                case "commission": code = "6200"; return ar ? "العمولات" : "Commission";
                case "over_short": code = "6950"; return ar ? "عجز وزيادة الصندوق" : "Cash over / short";
                case "exp:":
                    // Expense categories go through ExpenseKey, so a known kind in either language
                    // maps to one account. Any other category gets the catch-all code with its own
                    // name.
                    switch (ExpenseKey(tail))
                    {
                        case "rent": code = "6000"; return ar ? "الإيجار" : "Rent";
                        case "salaries": code = "6100"; return ar ? "الرواتب" : "Salaries";
                        case "electricity": code = "6300"; return ar ? "الكهرباء" : "Electricity";
                        case "other": code = "6900"; return ar ? "مصروفات أخرى" : "Other expenses";
                        default: code = "6900"; return (ar ? "مصروفات - " : "Expenses - ") + tail;
                    }
            }
            // An unknown bucket is named after itself with code 9999, and a null bucket gets an
            // empty name.
            code = "9999";
            return bucket ?? "";
        }

        /// <summary>Sets the owner's own account for a bucket; a blank name and code go back to the default.</summary>
        public void Set(string bucket, string name, string code)
        {
            // An empty or null bucket is ignored.
            if (string.IsNullOrEmpty(bucket)) return;
            string n = Clean(name), c = Clean(code);
            if (n.Length == 0 && c.Length == 0) { Own.Remove(bucket); return; }
            Own[bucket] = new AccAccount { Name = n, Code = c };
        }

        /// <summary>Text fit for an account name, code or tax name: one line, no tabs, quotes or separators,
        /// single spaces, at most 100 characters.</summary>
        public static string Clean(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder();
            bool space = false;
            foreach (char c in s)
            {
                // Control and whitespace characters only mark a gap. One space is written before
                // the next kept character, and never at the start, so leading tabs and a double
                // space in "Petty  cash" give "Petty cash".
                if (char.IsControl(c) || char.IsWhiteSpace(c)) { space = true; continue; }
                // Dropped characters do not close a gap, so "A ;B" gives "A B" while "A;B" gives
                // "AB".
                if (c == '"' || c == ';' || c == '|' || c == '<' || c == '>') continue;
                if (space && sb.Length > 0) sb.Append(' ');
                space = false;
                sb.Append(c);
            }
            string t = sb.ToString().Trim();
            // The cut is trimmed again so a space at the hundredth character does not end the
            // result.
            return t.Length > 100 ? t.Substring(0, 100).Trim() : t;
        }

        /// <summary>The kind of expense a category names: "rent", "salaries", "electricity", "other" (any spelling,
        /// English or Arabic), else the category itself in lower case.</summary>
        public static string ExpenseKey(string name)
        {
            // Matching is on the trimmed lower-case name, and a blank name counts as other.
            string n = (name ?? "").Trim().ToLowerInvariant();
            switch (n)
            {
                case "": case "other": case "others": case "misc": case "miscellaneous": case "أخرى": case "اخرى": case "متنوعة": case "نثريات":
                    return "other";
                case "rent": case "rental": case "إيجار": case "ايجار": case "الإيجار": case "الايجار":
                    return "rent";
                case "salary": case "salaries": case "wage": case "wages": case "payroll": case "رواتب": case "الرواتب": case "مرتبات": case "أجور": case "اجور":
                    return "salaries";
                case "electricity": case "power": case "electric": case "كهرباء": case "الكهرباء":
                    return "electricity";
            }
            return n;
        }
    }
}
