/*
 * Serves the phone management screens: a sales report for a date range, the customer-credit ledger
 * with statements and payments, and the expense and supplier book. Read methods load records from
 * Store and write JSON by hand into a StringBuilder, quoting text with Dashboard.Q and formatting
 * amounts with N. Write methods take a posted form dictionary and the acting user's name, check
 * the input, append through Store, and answer in the Ok/Err envelope. Page builds one HTML
 * document with the CSS, a localized string table and the client script, which calls the api
 * endpoints and redraws each tab from the reply. Each method checks the payables feature through
 * Store.Feature itself.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>Manager views from a phone: sales reports, the customer-credit
    /// ledger, and the expense/supplier book, served as JSON plus one HTML
    /// page. Expense and supplier parts are gated by the payables feature.</summary>
    public static class WebManage
    {
        /// <summary>
        /// Formats with the pattern "0.##", so there are at most two decimals, trailing zeros are
        /// dropped and no group separator is written. For example, 7m gives "7", 12.50m gives
        /// "12.5" and 3.456m gives "3.46".
        /// </summary>
        private static string N(decimal d) { return d.ToString("0.##", Fmt.Inv); }
        /// <summary>
        /// The caller must pass extra as ready-made member text without braces. For example,
        /// Ok("\"owed\":5") gives {"ok":true,"owed":5}. When Fmt.IsBlank reports extra as blank, as
        /// with AddExpense's null, only the ok flag is written.
        /// </summary>
        private static string Ok(string extra)
        {
            return "{\"ok\":true" + (Fmt.IsBlank(extra) ? "" : "," + extra) + "}";
        }
        /// <summary>
        /// The client's post() shows the error field in the message bar. A bare "?" is therefore
        /// what the user sees when a customer, supplier or feature check fails.
        /// </summary>
        private static string Err(string msg) { return "{\"ok\":false,\"error\":" + Dashboard.Q(msg) + "}"; }
        /// <summary>
        /// Returns the trimmed value of a field, or an empty string when the key is absent. Callers
        /// test Length or the parsed amount rather than null.
        /// </summary>
        private static string F(Dictionary<string, string> form, string key)
        {
            string v;
            return form.TryGetValue(key, out v) ? v.Trim() : "";
        }

        /// <summary>Reports as data: totals (returns and voids as counts),
        /// per-product, per-category and per-cashier aggregates, and the most
        /// recent receipts with their lines.</summary>
        public static string ReportJson(DateTime from, DateTime to)
        {
            // Every record kind in the range comes back in one list: SALE, RETURN and VOID
            // records. They are told apart only by Kind below.
            List<Sale> sales = Store.LoadSales(from, to);
            // Used as a set of receipt numbers that have a VOID record. It is filled in a separate
            // first pass, so a sale is treated as voided even when its VOID record comes later in
            // the list.
            Dictionary<int, bool> voided = new Dictionary<int, bool>();
            foreach (Sale s in sales) { if (s.Kind == "VOID") voided[s.ReceiptNo] = true; }

            // total, items, discounts, vat and service take every record, including RETURN and
            // VOID ones. Their net value therefore depends on the signs those records carry.
            // refunds holds the negated RETURN totals, so a RETURN whose Total is -40 adds 40.
            decimal total = 0, cost = 0, items = 0, discounts = 0, vat = 0, service = 0, refunds = 0, profit = 0;
            int receipts = 0, returns = 0, voids = 0;
            var byProduct = new Dictionary<string, Agg>();
            var byCategory = new Dictionary<string, Agg>();
            var byCashier = new Dictionary<string, Agg>();

            foreach (Sale s in sales)
            {
                total += s.Total;
                items += s.ItemCount;
                discounts += s.TotalDiscount;
                vat += s.Vat;
                service += s.Service;
                // Each record counts under exactly one heading. VOID records raise voids. RETURN
                // records raise returns and refunds. Any other kind counts as a receipt unless its
                // number appears in voided, so a voided sale still adds to total but not to
                // receipts.
                if (s.Kind == "VOID") { voids++; }
                else if (s.Kind == "RETURN") { returns++; refunds += -s.Total; }
                else if (!voided.ContainsKey(s.ReceiptNo)) receipts++;

                // Records with a blank cashier are grouped under "-". The cashier's receipt count
                // needs Kind to be exactly "SALE" and the number not voided. The totals count
                // above accepts any kind other than VOID or RETURN.
                Agg cd = Get(byCashier, Fmt.IsBlank(s.Cashier) ? "-" : s.Cashier);
                cd.Sales += s.Total; cd.SalesX += s.RevenueExVat; cd.Cost += s.CostOfGoods;
                if (s.Kind == "SALE" && !voided.ContainsKey(s.ReceiptNo)) cd.Receipts++;

                // The headline profit is the sum of Sale.Profit. The per-product, category and
                // cashier profit is computed later in AppendAgg as SalesX minus Cost, so the two
                // figures come from different sums.
                profit += s.Profit;
                // LineNets and LinesExVat are indexed with s.Lines' index. Both arrays must have
                // at least s.Lines.Count entries, in the same order as the lines.
                decimal[] nets = s.LineNets();
                decimal[] exVats = s.LinesExVat(nets);
                for (int i = 0; i < s.Lines.Count; i++)
                {
                    SaleLine l = s.Lines[i];
                    cost += l.CostTotal;
                    // Products are keyed by l.Name, while the receipt list below shows l.Display.
                    // Lines that share a Name are merged here even if their Display differs.
                    Agg a = Get(byProduct, l.Name); a.Qty += l.Qty; a.Sales += nets[i]; a.SalesX += exVats[i]; a.Cost += l.CostTotal;
                    // Categories are keyed by whatever L.Cat returns for the stored category. Two
                    // stored values that map to the same text are merged into one row.
                    Agg c = Get(byCategory, L.Cat(l.Category)); c.Qty += l.Qty; c.Sales += nets[i]; c.SalesX += exVats[i]; c.Cost += l.CostTotal;
                }
            }

            // With the payables feature off, expenses stays 0, so "net" below equals "profit".
            decimal expenses = Store.Feature("feat_payables") ? Store.ExpensesBetween(from, to) : 0;
            StringBuilder b = new StringBuilder(32 * 1024);
            b.Append("{\"from\":").Append(Dashboard.Q(Fmt.Date(from))).Append(",\"to\":").Append(Dashboard.Q(Fmt.Date(to)));
            // The payables flag in totals tells the client whether to draw the expenses and net
            // cards. Counts are written as integers, items through Fmt.Qty, and amounts through N.
            b.Append(",\"totals\":{\"sales\":").Append(N(total))
                .Append(",\"receipts\":").Append(receipts)
                .Append(",\"items\":").Append(Fmt.Qty(items))
                .Append(",\"profit\":").Append(N(profit))
                .Append(",\"discounts\":").Append(N(discounts))
                .Append(",\"vat\":").Append(N(vat))
                .Append(",\"service\":").Append(N(service))
                .Append(",\"refunds\":").Append(N(refunds))
                .Append(",\"returns\":").Append(returns)
                .Append(",\"voids\":").Append(voids)
                .Append(",\"expenses\":").Append(N(expenses))
                .Append(",\"net\":").Append(N(profit - expenses))
                .Append(",\"payables\":").Append(Store.Feature("feat_payables") ? "true" : "false").Append('}');
            // Each aggregate becomes a top-level array sorted by sales, highest first, right after
            // the totals object.
            AppendAgg(b, "byProduct", byProduct);
            AppendAgg(b, "byCategory", byCategory);
            AppendAgg(b, "byCashier", byCashier);
            // The top-level "receipts" is the list of recent records. The count of the same name
            // sits inside "totals", so the two do not clash.
            b.Append(",\"receipts\":[");
            int n = 0;
            // Walks the loaded list from its end and stops after 300 entries, so the last records
            // in Store's order come first. n also decides comma placement, since it is 0 only for
            // the first emitted entry.
            for (int i = sales.Count - 1; i >= 0 && n < 300; i--, n++)
            {
                Sale s = sales[i];
                if (n > 0) b.Append(',');
                b.Append("{\"no\":").Append(s.ReceiptNo)
                    .Append(",\"time\":").Append(Dashboard.Q(s.Time.ToString("yyyy-MM-dd HH:mm", Fmt.Inv)))
                    .Append(",\"cashier\":").Append(Dashboard.Q(s.Cashier))
                    .Append(",\"tender\":").Append(Dashboard.Q(s.Tender))
                    .Append(",\"kind\":").Append(Dashboard.Q(s.Kind))
                    .Append(",\"void\":").Append(voided.ContainsKey(s.ReceiptNo) && s.Kind == "SALE" ? "true" : "false")
                    .Append(",\"total\":").Append(N(s.Total))
                    .Append(",\"client\":").Append(Dashboard.Q(s.CustomerName))
                    .Append(",\"lines\":[");
                for (int j = 0; j < s.Lines.Count; j++)
                {
                    SaleLine l = s.Lines[j];
                    if (j > 0) b.Append(',');
                    b.Append("{\"name\":").Append(Dashboard.Q(l.Display))
                        .Append(",\"qty\":").Append(Fmt.Qty(l.Qty))
                        .Append(",\"price\":").Append(N(l.Price))
                        .Append(",\"total\":").Append(N(l.Total)).Append('}');
                }
                b.Append("]}");
            }
            b.Append("]}");
            return b.ToString();
        }

        /// <summary>
        /// Qty and Sales hold line quantities and net line amounts. SalesX holds the ex-VAT amounts
        /// and Cost the line costs. Receipts is only raised for the cashier grouping, so it is 0 in
        /// the product and category arrays.
        /// </summary>
        private class Agg { public decimal Qty, Sales, SalesX, Cost; public int Receipts; }
        /// <summary>
        /// Fetches or creates the entry and returns the stored instance. Callers add to its fields
        /// in place, with no write-back needed.
        /// </summary>
        private static Agg Get(Dictionary<string, Agg> d, string k)
        {
            Agg a;
            if (!d.TryGetValue(k, out a)) { a = new Agg(); d[k] = a; }
            return a;
        }
        private static void AppendAgg(StringBuilder sb, string key, Dictionary<string, Agg> d)
        {
            // Copies the pairs into a list because a Dictionary has no order. The comparator
            // compares c against a, which sorts descending: sales of 50, 120 and 80 come out as
            // 120, 80, 50. List.Sort is not stable, so rows with equal sales may come out in
            // either order.
            List<KeyValuePair<string, Agg>> l = new List<KeyValuePair<string, Agg>>(d);
            l.Sort(delegate(KeyValuePair<string, Agg> a, KeyValuePair<string, Agg> c) { return c.Value.Sales.CompareTo(a.Value.Sales); });
            // Starts with a comma because it is always written after the totals object or an
            // earlier array.
            sb.Append(",\"").Append(key).Append("\":[");
            for (int i = 0; i < l.Count; i++)
            {
                if (i > 0) sb.Append(',');
                Agg a = l[i].Value;
                sb.Append("{\"name\":").Append(Dashboard.Q(l[i].Key))
                    .Append(",\"qty\":").Append(Fmt.Qty(a.Qty))
                    .Append(",\"sales\":").Append(N(a.Sales))
                    .Append(",\"profit\":").Append(N(a.SalesX - a.Cost))
                    .Append(",\"receipts\":").Append(a.Receipts).Append('}');
            }
            sb.Append(']');
        }

        public static string CreditJson()
        {
            // Copies the customers before sorting. The order is highest balance first, then name
            // by the current culture, so customers who owe the most lead the list.
            List<Customer> cs = new List<Customer>(Store.CustomersWithBalances());
            cs.Sort(delegate(Customer a, Customer b)
            {
                int sc = b.Balance.CompareTo(a.Balance);
                return sc != 0 ? sc : string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
            });
            decimal total = 0;
            StringBuilder b = new StringBuilder(8 * 1024);
            b.Append("{\"customers\":[");
            for (int i = 0; i < cs.Count; i++)
            {
                Customer c = cs[i];
                // Only positive balances add to the total. Balances of 50 and -20 give a total of
                // 50, not 30.
                if (c.Balance > 0) total += c.Balance;
                if (i > 0) b.Append(',');
                b.Append("{\"id\":").Append(Dashboard.Q(c.Id))
                    .Append(",\"name\":").Append(Dashboard.Q(c.Name))
                    .Append(",\"phone\":").Append(Dashboard.Q(c.Phone))
                    .Append(",\"taxno\":").Append(Dashboard.Q(c.TaxNo))
                    .Append(",\"balance\":").Append(N(c.Balance))
                    .Append(",\"last\":").Append(Dashboard.Q(c.LastActivity > DateTime.MinValue ? Fmt.Date(c.LastActivity) : ""))
                    .Append('}');
            }
            b.Append("],\"total\":").Append(N(total)).Append('}');
            return b.ToString();
        }

        public static string StatementJson(string id)
        {
            Customer c = Store.FindCustomer(id);
            // An unknown id is answered with Err("?") rather than an empty statement.
            if (c == null) return Err("?");
            StringBuilder b = new StringBuilder(8 * 1024);
            // running starts at 0 and adds each entry's Signed value in the order CreditFor
            // returns them. Each row shows the balance after that entry: Signed values +100 then
            // -30 give 100 then 70. The closing balance is the last running value, or 0 when there
            // are no entries.
            decimal running = 0;
            b.Append("{\"ok\":true,\"name\":").Append(Dashboard.Q(c.Name)).Append(",\"entries\":[");
            List<CreditEntry> es = Store.CreditFor(id);
            for (int i = 0; i < es.Count; i++)
            {
                CreditEntry e = es[i];
                running += e.Signed;
                if (i > 0) b.Append(',');
                // amount is written as stored while balance uses Signed. The client reads the
                // direction from type and puts a minus before every type other than CHARGE.
                b.Append("{\"time\":").Append(Dashboard.Q(e.Time.ToString("yyyy-MM-dd HH:mm", Fmt.Inv)))
                    .Append(",\"type\":").Append(Dashboard.Q(e.Type))
                    .Append(",\"amount\":").Append(N(e.Amount))
                    .Append(",\"receipt\":").Append(e.ReceiptNo)
                    .Append(",\"note\":").Append(Dashboard.Q(e.Note))
                    .Append(",\"balance\":").Append(N(running)).Append('}');
            }
            return b.Append("],\"balance\":").Append(N(running)).Append('}').ToString();
        }

        public static string CreditPay(Dictionary<string, string> form, string who)
        {
            // The customer is looked up before the amount is parsed, so a bad id is reported as
            // "?" even when the amount is also invalid.
            Customer c = Store.FindCustomer(F(form, "id"));
            if (c == null) return Err("?");
            // Any amount that parses to zero or less, including an empty or unreadable field, is
            // rejected with the localized message.
            decimal amount = Fmt.ParseMoney(F(form, "amount"), 0);
            if (amount <= 0) return Err(L.T("web_amount_needed"));
            string note = F(form, "note");
            // The acting user's name is appended to the note in brackets. A note "cash" from user
            // who is stored as "cash [who]", and an empty note as "[who]".
            Store.AppendCredit("PAYMENT", c, amount, 0, (note.Length > 0 ? note + " " : "") + "[" + who + "]");
            Store.Log("web: credit payment " + Fmt.Money(amount) + " from " + c.Name + " by " + who);
            // The balance is read back from Store after the append, so the reply reflects what was
            // stored rather than a figure computed here.
            return Ok("\"balance\":" + N(Store.CustomerBalance(c.Id)));
        }

        public static string PayablesJson()
        {
            // With the feature off, suppliers and categories are still listed, but each owed value
            // is 0 and expenses is empty. The enabled flag tells the client which case it got.
            bool enabled = Store.Feature("feat_payables");
            StringBuilder b = new StringBuilder(8 * 1024);
            b.Append("{\"enabled\":").Append(enabled ? "true" : "false").Append(",\"suppliers\":[");
            Dictionary<string, decimal> owed = enabled ? Store.SupplierBalances() : new Dictionary<string, decimal>();
            decimal totalOwed = 0;
            bool first = true;
            foreach (Supplier s in Store.Suppliers)
            {
                decimal v;
                // A supplier missing from the balances map keeps v at 0.
                owed.TryGetValue(s.Id, out v);
                // Only positive supplier balances add to the total owed, as with the customer
                // total in CreditJson.
                if (v > 0) totalOwed += v;
                if (!first) b.Append(',');
                first = false;
                b.Append("{\"id\":").Append(Dashboard.Q(s.Id))
                    .Append(",\"name\":").Append(Dashboard.Q(s.Name))
                    .Append(",\"owed\":").Append(N(v)).Append('}');
            }
            b.Append("],\"owed\":").Append(N(totalOwed)).Append(",\"categories\":[");
            for (int i = 0; i < ExpensesForm.Categories.Length; i++)
            {
                if (i > 0) b.Append(',');
                b.Append(Dashboard.Q(ExpensesForm.Categories[i]));
            }
            b.Append("],\"expenses\":[");
            // On any day, from is the first day of the current month at midnight.
            DateTime from = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            List<Expense> es = enabled ? Store.LoadExpenses() : new List<Expense>();
            decimal thisMonth = 0;
            first = true;
            // Walks the expense list from its end so the last entries come first. It uses continue
            // rather than break, so every entry is checked against the month start whatever order
            // LoadExpenses returns them in.
            for (int i = es.Count - 1; i >= 0; i--)
            {
                Expense e = es[i];
                if (e.Time < from) continue;
                thisMonth += e.Amount;
                if (!first) b.Append(',');
                first = false;
                b.Append("{\"time\":").Append(Dashboard.Q(e.Time.ToString("yyyy-MM-dd HH:mm", Fmt.Inv)))
                    .Append(",\"category\":").Append(Dashboard.Q(e.Category))
                    .Append(",\"amount\":").Append(N(e.Amount))
                    .Append(",\"note\":").Append(Dashboard.Q(e.Note))
                    .Append(",\"who\":").Append(Dashboard.Q(e.Cashier)).Append('}');
            }
            b.Append("],\"expensesMonth\":").Append(N(thisMonth)).Append('}');
            return b.ToString();
        }

        public static string AddExpense(Dictionary<string, string> form, string who)
        {
            // The feature flag is checked before any field is read. With payables off, the call is
            // refused with "?" and nothing is stored.
            if (!Store.Feature("feat_payables")) return Err("?");
            string cat = F(form, "category");
            decimal amount = Fmt.ParseMoney(F(form, "amount"), 0);
            // The category is checked before the amount, so a form missing both reports the
            // category message.
            if (cat.Length == 0) return Err(L.T("web_category_needed"));
            if (amount <= 0) return Err(L.T("web_amount_needed"));
            Store.AppendExpense(cat, amount, F(form, "note"), who);
            return Ok(null);
        }

        public static string AddPayable(Dictionary<string, string> form, string who)
        {
            if (!Store.Feature("feat_payables")) return Err("?");
            Supplier sup = Store.FindSupplier(F(form, "supplier"));
            if (sup == null) return Err("?");
            // Any type other than exactly "PAYMENT", including an empty or misspelled one, is
            // stored as an INVOICE.
            string type = F(form, "type") == "PAYMENT" ? "PAYMENT" : "INVOICE";
            decimal amount = Fmt.ParseMoney(F(form, "amount"), 0);
            if (amount <= 0) return Err(L.T("web_amount_needed"));
            Store.AppendPayable(type, sup, amount, F(form, "note"), who);
            decimal owed;
            // The owed figure is recomputed from all supplier balances after the append. It stays
            // 0 when the supplier has no entry in that map.
            Store.SupplierBalances().TryGetValue(sup.Id, out owed);
            return Ok("\"owed\":" + N(owed));
        }

        // ------------------------------------------------------------
        // Page shell — same style as the dashboard pages (system fonts, no
        // external assets), Arabic/RTL or English for the whole layout.

        public static string Page(bool ar)
        {
            // The language link points to the other language, so the Arabic page links to ?lang=en
            // and the English page to ?lang=ar.
            string langSwitch = ar ? "?lang=en" : "?lang=ar";
            // pay only hides the third tab button. The p2 section is still written and stays
            // hidden, and tab(i) skips elements it cannot find.
            bool pay = Store.Feature("feat_payables");
            StringBuilder b = new StringBuilder(24 * 1024);
            // The language flag sets lang, dir and every label. Dashboard.CssText comes before the
            // local Css, so local rules win when selectors tie. The script reads window.T and
            // window.CUR, set just before it runs. It starts with tab(0), whose loadR fills both
            // date inputs with today when either is empty and then loads the report. GET and POST
            // helpers send the browser to login on a 401. post() adds a _csrf field to every form
            // it sends and shows r.error whenever the reply lacks ok:true.
            b.Append("<!doctype html><html lang=\"").Append(ar ? "ar" : "en").Append("\" dir=\"").Append(ar ? "rtl" : "ltr").Append("\"><head><meta charset=\"utf-8\">")
                .Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta name=\"robots\" content=\"noindex\"><title>")
                .Append(Dashboard.H(Brand.Name)).Append("</title>")
                .Append("<link rel=\"manifest\" href=\"manifest.webmanifest\"><meta name=\"theme-color\" content=\"#263238\"><link rel=\"icon\" href=\"icon.png\">")
                .Append("<style>").Append(Dashboard.CssText).Append(Css).Append("</style></head><body>")
                .Append("<header><div><h1>").Append(Dashboard.H(Store.Settings.Get("shop_name", ""))).Append("</h1><small>")
                .Append(ar ? "الإدارة من الموبايل" : "Manage from your phone").Append("</small></div>")
                .Append("<div><a href=\"./\">").Append(ar ? "اللوحة" : "Dashboard").Append("</a> <a href=\"inventory\">")
                .Append(ar ? "المخزون" : "Inventory").Append("</a> <a href=\"manage").Append(langSwitch).Append("\">")
                .Append(ar ? "EN" : "ع").Append("</a> <a href=\"logout\">")
                .Append(ar ? "خروج" : "Log out").Append("</a></div></header>")
                .Append("<main><div id=\"msg\"></div>")
                .Append("<div class=\"tabs\"><button id=\"tb0\" onclick=\"tab(0)\">")
                .Append(ar ? "التقارير" : "Reports").Append("</button><button id=\"tb1\" onclick=\"tab(1)\">")
                .Append(ar ? "الأجل" : "Credit").Append("</button>")
                .Append(pay ? "<button id=\"tb2\" onclick=\"tab(2)\">" + (ar ? "المصروفات والموردين" : "Expenses & suppliers") + "</button>" : "")
                .Append("</div>")
                // --- tab 0: reports
                .Append("<section id=\"p0\"><div class=\"bar\"><input type=\"date\" id=\"from\"><span>→</span><input type=\"date\" id=\"to\">")
                .Append("<button onclick=\"quick(0)\">").Append(ar ? "اليوم" : "Today").Append("</button>")
                .Append("<button onclick=\"quick(7)\">").Append(ar ? "٧ أيام" : "7 days").Append("</button>")
                .Append("<button onclick=\"quick(30)\">").Append(ar ? "الشهر" : "Month").Append("</button>")
                .Append("<button class=\"pri\" onclick=\"loadR()\">").Append(ar ? "عرض" : "Show").Append("</button></div>")
                .Append("<div class=\"cards\" id=\"rcards\"></div>")
                .Append("<div class=\"chips\"><button class=\"on\" onclick=\"rv(0,this)\">").Append(ar ? "الأصناف" : "Products").Append("</button>")
                .Append("<button onclick=\"rv(1,this)\">").Append(ar ? "الأقسام" : "Categories").Append("</button>")
                .Append("<button onclick=\"rv(2,this)\">").Append(ar ? "الكاشيرية" : "Cashiers").Append("</button>")
                .Append("<button onclick=\"rv(3,this)\">").Append(ar ? "الفواتير" : "Receipts").Append("</button></div>")
                .Append("<div id=\"rtable\"></div></section>")
                // --- tab 1: credit
                .Append("<section id=\"p1\" hidden><div class=\"bar\"><span id=\"ctotal\" class=\"muted\"></span></div>")
                .Append("<div id=\"clist\" class=\"list\"></div><div id=\"cstat\"></div></section>")
                // --- tab 2: expenses & suppliers
                .Append("<section id=\"p2\" hidden>")
                .Append("<h2>").Append(ar ? "مصروف جديد" : "New expense").Append("</h2>")
                .Append("<form class=\"card\" onsubmit=\"return addExp()\"><div class=\"row3\"><select id=\"ecat\"></select>")
                .Append("<input id=\"eamt\" inputmode=\"decimal\" placeholder=\"").Append(ar ? "المبلغ" : "Amount").Append("\">")
                .Append("<input id=\"enote\" placeholder=\"").Append(ar ? "ملاحظة" : "Note").Append("\"></div>")
                .Append("<button type=\"submit\" class=\"pri\">").Append(ar ? "تسجيل المصروف" : "Record expense").Append("</button></form>")
                .Append("<h2>").Append(ar ? "مصروفات الشهر" : "This month's expenses").Append(" <span id=\"emonth\" class=\"muted\"></span></h2>")
                .Append("<table id=\"etable\"></table>")
                .Append("<h2>").Append(ar ? "الموردين" : "Suppliers").Append(" <span id=\"sowed\" class=\"muted\"></span></h2>")
                .Append("<div id=\"slist\" class=\"list\"></div></section>")
                .Append("</main><script>window.T=").Append(Strings(ar))
                .Append(";window.CUR=").Append(Dashboard.Q(Store.Settings.Get("currency", ""))).Append(";</script><script>")
                .Append(Js).Append("</script></body></html>");
            return b.ToString();
        }

        /// <summary>
        /// Gives the class names the script toggles. "on" marks the active tab or chip, "pos" and
        /// "neg" colour balances, "row3" lays out the three expense inputs, and "#msg.ok" or
        /// "#msg.err" shows the message bar.
        /// </summary>
        private const string Css = ""
            + ".tabs{display:flex;gap:6px;margin:6px 0 10px}.tabs button{flex:1;font:inherit;font-size:15px;padding:10px;border:0;border-radius:10px;background:#fff;color:#37474f}"
            + ".tabs button.on{background:#263238;color:#fff}"
            + ".bar{display:flex;gap:6px;align-items:center;flex-wrap:wrap;margin:8px 0}.bar input,.bar button,.card input,.card select,.card button,.pf input,.pf button"
            + "{font:inherit;font-size:15px;padding:9px 10px;border:1px solid #cfd8dc;border-radius:10px;background:#fff}"
            + ".bar button,.card button,.pf button{border:0;background:#cfd8dc;color:#263238}button.pri{background:#388e3c!important;color:#fff!important}"
            + ".chips{display:flex;gap:6px;margin:10px 0 6px;flex-wrap:wrap}.chips button{font:inherit;font-size:13px;padding:6px 12px;border:0;border-radius:16px;background:#fff;color:#37474f}"
            + ".chips button.on{background:#1976d2;color:#fff}"
            + ".list{display:flex;flex-direction:column;gap:6px}.item{background:#fff;border-radius:12px;padding:10px 12px;display:flex;align-items:center;gap:10px;box-shadow:0 1px 3px rgba(0,0,0,.06)}"
            + ".item .nm{flex:1;min-width:0}.item .nm b{display:block}.item .nm small{color:#78909c;font-size:12px}"
            + ".item .v{font-weight:700;direction:ltr;white-space:nowrap}.item .v.pos{color:#d32f2f}.item .v.neg{color:#388e3c}"
            + ".row3{display:grid;grid-template-columns:1fr 1fr 1fr;gap:6px;margin-bottom:8px}.card form{display:block}form.card{display:block}"
            + ".pf{display:flex;gap:6px;margin-top:8px;flex-wrap:wrap}.pf input{flex:1;min-width:90px}"
            + ".lines{font-size:12px;color:#546e7a}details summary{cursor:pointer}"
            + "#msg.ok{display:block;background:#c8e6c9;color:#1b5e20}#msg.err{display:block}";

        /// <summary>
        /// Each row holds a key, the Arabic text and the English text, in that order. A new row
        /// needs all three entries, or the index used below fails. The "paid" text keeps a {0} that
        /// the client replaces with the new balance.
        /// </summary>
        private static string Strings(bool ar)
        {
            string[][] set = new string[][]
            {
                new[]{"sales","المبيعات","Sales"}, new[]{"receipts","فواتير","receipts"}, new[]{"items","أصناف مباعة","Items sold"},
                new[]{"profit","الربح","Profit"}, new[]{"discounts","الخصومات","Discounts"}, new[]{"vat","الضريبة","VAT"},
                new[]{"service","الخدمة","Service"}, new[]{"refunds","مرتجعات","Refunds"}, new[]{"expenses","المصروفات","Expenses"},
                new[]{"net","صافي الربح","Net profit"}, new[]{"qty","الكمية","Qty"}, new[]{"name","الاسم","Name"},
                new[]{"none","لا يوجد","Nothing here"}, new[]{"err","تعذّر الاتصال بالكاشير","Cannot reach the till"},
                new[]{"cashier","الكاشير","Cashier"}, new[]{"owed","إجمالي المستحق","Total owed"}, new[]{"balance","الرصيد","Balance"},
                new[]{"pay","تسجيل سداد","Record payment"}, new[]{"amount","المبلغ","Amount"}, new[]{"note","ملاحظة","Note"},
                new[]{"paid","تم تسجيل السداد — الرصيد {0}","Payment recorded — balance {0}"}, new[]{"statement","كشف الحساب","Statement"},
                new[]{"charge","شراء بالأجل","Credit purchase"}, new[]{"payment","سداد","Payment"}, new[]{"close","إغلاق","Close"},
                new[]{"saved","تم الحفظ","Saved"}, new[]{"invoice","فاتورة مورد","Supplier invoice"}, new[]{"spay","دفع للمورد","Pay supplier"},
                new[]{"owedsup","مستحق","owed"}, new[]{"void","ملغاة","VOID"}, new[]{"ret","مرتجع","RETURN"},
                new[]{"cash","نقدي","Cash"}, new[]{"card","بطاقة","Card"}, new[]{"credit","أجل","Credit"}, new[]{"split","نقدي+بطاقة","Cash+card"},
                new[]{"client","العميل","Client"}, new[]{"total","الإجمالي","Total"}
            };
            // Builds one JSON object mapping each key to the text for the chosen language, with
            // key and value both quoted through Dashboard.Q. It is embedded as window.T, so a
            // duplicate key would leave only one value for the client.
            StringBuilder b = new StringBuilder("{");
            for (int i = 0; i < set.Length; i++)
            {
                if (i > 0) b.Append(',');
                b.Append(Dashboard.Q(set[i][0])).Append(':').Append(Dashboard.Q(ar ? set[i][1] : set[i][2]));
            }
            return b.Append('}').ToString();
        }

        // Client logic — chart-free (innerHTML strings). Keys embedded in
        // onclick attributes pass through jid(), so raw stored text is never
        // concatenated into markup.
        private const string Js = ""
            + "var T=window.T,CUR=window.CUR,R=null,C=null,PY=null,cur=0,view=0;"
            + "function e(s){return String(s==null?'':s).replace(/[&<>\"]/g,function(c){return {'&':'&amp;','<':'&lt;','>':'&gt;','\"':'&quot;'}[c]})}"
            + "function jid(s){return String(s==null?'':s).replace(/[^A-Za-z0-9_.\\-]/g,'')}"
            + "function m(v){return (Math.round(v*100)/100).toLocaleString(undefined,{minimumFractionDigits:2,maximumFractionDigits:2})}"
            + "function msg(t,ok){var x=document.getElementById('msg');x.textContent=t;x.className=t?(ok?'ok':'err'):'';x.style.display=t?'block':'none';"
            + "if(t)setTimeout(function(){if(x.textContent==t){x.textContent='';x.style.display='none'}},4000)}"
            + "function get(u,cb){var x=new XMLHttpRequest();x.open('GET',u,true);x.onload=function(){if(x.status==401){location.href='login';return}"
            + "if(x.status!=200){msg(T.err);return}try{cb(JSON.parse(x.responseText))}catch(z){msg(T.err)}};x.onerror=function(){msg(T.err)};x.send()}"
            + "var PMCSRF='__PM_CSRF__';"
            + "function post(u,d,cb){d=d||{};d._csrf=PMCSRF;var x=new XMLHttpRequest();x.open('POST',u,true);"
            + "x.setRequestHeader('Content-Type','application/x-www-form-urlencoded');x.onload=function(){if(x.status==401){location.href='login';return}var r=null;"
            + "try{r=JSON.parse(x.responseText)}catch(z){}if(!r||!r.ok){msg(r&&r.error?r.error:T.err);return}cb(r)};x.onerror=function(){msg(T.err)};"
            + "var s=[];for(var k in d)s.push(encodeURIComponent(k)+'='+encodeURIComponent(d[k]==null?'':d[k]));x.send(s.join('&'))}"
            + "function card(k,v,cls){return '<div class=\"card '+(cls||'')+'\"><div class=\"k\">'+e(k)+'</div><div class=\"v\">'+v+'</div></div>'}"
            + "function tab(i){cur=i;for(var k=0;k<3;k++){var p=document.getElementById('p'+k),b=document.getElementById('tb'+k);"
            + "if(p)p.hidden=k!=i;if(b)b.className=k==i?'on':''}if(i==0&&!R)loadR();if(i==1)loadC();if(i==2)loadP()}"
            + "function iso(d){return d.getFullYear()+'-'+('0'+(d.getMonth()+1)).slice(-2)+'-'+('0'+d.getDate()).slice(-2)}"
            + "function quick(n){var t=new Date();var f=new Date();f.setDate(f.getDate()-n);document.getElementById('from').value=iso(f);"
            + "document.getElementById('to').value=iso(t);loadR()}"
            + "function loadR(){var f=document.getElementById('from').value,t=document.getElementById('to').value;if(!f||!t){quick(0);return}"
            + "get('api/report?from='+f+'&to='+t,function(d){R=d;renderR()})}"
            + "function rv(i,b){view=i;var bs=b.parentNode.querySelectorAll('button');for(var k=0;k<bs.length;k++)bs[k].className='';"
            + "b.className='on';renderR()}"
            + "function renderR(){if(!R)return;var t=R.totals,h='';h+=card(T.sales,m(t.sales),'big');h+=card(T.receipts,t.receipts);"
            + "h+=card(T.items,t.items);h+=card(T.profit,m(t.profit));if(t.discounts>0)h+=card(T.discounts,m(t.discounts));"
            + "if(t.service>0)h+=card(T.service,m(t.service));if(t.vat>0)h+=card(T.vat,m(t.vat));if(t.refunds>0)h+=card(T.refunds,m(t.refunds));"
            + "if(t.payables){h+=card(T.expenses,m(t.expenses));h+=card(T.net,m(t.net),t.net<0?'warn':'')}"
            + "document.getElementById('rcards').innerHTML=h;var r='';"
            + "if(view<3){var L=view==0?R.byProduct:view==1?R.byCategory:R.byCashier;"
            + "r='<table><tr><th>'+T.name+'</th><th>'+(view==2?T.receipts:T.qty)+'</th><th>'+T.sales+'</th><th>'+T.profit+'</th></tr>';"
            + "L.forEach(function(a){r+='<tr><td>'+e(a.name)+'</td><td class=\"n\">'+(view==2?a.receipts:a.qty)+'</td><td class=\"n\">'+m(a.sales)+'</td><td class=\"n\">'+m(a.profit)+'</td></tr>'});r+='</table>'}"
            + "else{r='<table><tr><th>#</th><th></th><th></th><th>'+T.total+'</th></tr>';R.receipts.forEach(function(s){var ln='';"
            + "s.lines.forEach(function(l){ln+=e(l.name)+' ×'+l.qty+' = '+m(l.total)+'<br>'});"
            + "r+='<tr'+(s['void']?' class=\"void\"':'')+'><td>'+s.no+'<br><span class=\"muted\">'+e(s.time)+'</span></td>'"
            + "+'<td><details><summary>'+e(s.cashier)+(s.client?' · 👤 '+e(s.client):'')+'</summary><div class=\"lines\">'+ln+'</div></details></td>'"
            + "+'<td><span class=\"tag '+s.tender+'\">'+(s.tender=='CARD'?T.card:s.tender=='CREDIT'?T.credit:s.tender=='SPLIT'?T.split:T.cash)+'</span>'"
            + "+(s.kind=='RETURN'?' <span class=\"tag\" style=\"background:#ffebee;color:#c62828\">'+T.ret+'</span>':'')"
            + "+(s.kind=='VOID'?' <span class=\"tag\">'+T['void']+'</span>':'')+'</td>'"
            + "+'<td class=\"n\">'+m(s.total)+'</td></tr>'});r+='</table>'}"
            + "document.getElementById('rtable').innerHTML=r||'<div class=\"muted\">'+T.none+'</div>'}"
            + "function loadC(){get('api/credit',function(d){C=d;renderC()})}"
            + "function renderC(){document.getElementById('ctotal').textContent=T.owed+': '+m(C.total)+(CUR?' '+CUR:'');"
            + "var l='';C.customers.forEach(function(c){l+='<div class=\"item\" onclick=\"stmt(\\''+jid(c.id)+'\\')\"><div class=\"nm\"><b>'+e(c.name)+'</b><small>'+e(c.phone)"
            + "+(c.last?' · '+e(c.last):'')+'</small></div><span class=\"v '+(c.balance>0?'pos':c.balance<0?'neg':'')+'\">'+m(c.balance)+'</span></div>'});"
            + "document.getElementById('clist').innerHTML=l||'<div class=\"muted\">'+T.none+'</div>';document.getElementById('cstat').innerHTML=''}"
            + "function stmt(id){get('api/credit/statement?id='+id,function(d){"
            + "var h='<h2>'+T.statement+' — '+e(d.name)+' · '+T.balance+' '+m(d.balance)+'</h2>'"
            + "+'<div class=\"pf\"><input id=\"pamt\" inputmode=\"decimal\" placeholder=\"'+T.amount+'\"><input id=\"pnote\" placeholder=\"'+T.note+'\">'"
            + "+'<button class=\"pri\" onclick=\"pay(\\''+jid(id)+'\\')\">'+T.pay+'</button><button onclick=\"renderC()\">'+T.close+'</button></div>'"
            + "+'<table><tr><th></th><th></th><th>'+T.amount+'</th><th>'+T.balance+'</th></tr>';d.entries.slice().reverse().forEach(function(x){"
            + "h+='<tr><td>'+e(x.time)+'</td><td>'+(x.type=='PAYMENT'?T.payment:x.type=='VOID'?T['void']+' #'+x.receipt:x.type=='RETURN'?T.ret+' #'+x.receipt:T.charge+(x.receipt?' #'+x.receipt:''))"
            + "+(x.note?'<br><span class=\"muted\">'+e(x.note)+'</span>':'')+'</td><td class=\"n\">'+(x.type!='CHARGE'?'-':'')+m(x.amount)+'</td><td class=\"n\">'+m(x.balance)+'</td></tr>'});"
            + "h+='</table>';var el=document.getElementById('cstat');el.innerHTML=h;el.scrollIntoView({block:'start'})})}"
            + "function pay(id){post('api/credit/pay',{id:id,amount:document.getElementById('pamt').value,note:document.getElementById('pnote').value},"
            + "function(r){msg(T.paid.replace('{0}',m(r.balance)),true);loadC()})}"
            + "function loadP(){get('api/payables',function(d){PY=d;renderP()})}"
            + "function renderP(){if(!PY)return;var s=document.getElementById('ecat'),o='';PY.categories.forEach(function(c){o+='<option>'+e(c)+'</option>'});s.innerHTML=o;"
            + "document.getElementById('emonth').textContent=m(PY.expensesMonth);"
            + "var t='<tr><th></th><th></th><th>'+T.amount+'</th></tr>';PY.expenses.forEach(function(x){"
            + "t+='<tr><td>'+e(x.time)+'<br><span class=\"muted\">'+e(x.who)+'</span></td><td>'+e(x.category)+(x.note?'<br><span class=\"muted\">'+e(x.note)+'</span>':'')+'</td><td class=\"n\">'+m(x.amount)+'</td></tr>'});"
            + "document.getElementById('etable').innerHTML=PY.expenses.length?t:'<tr><td class=\"muted\">'+T.none+'</td></tr>';"
            + "document.getElementById('sowed').textContent=T.owed+': '+m(PY.owed);var l='';"
            + "PY.suppliers.forEach(function(x){l+='<div class=\"item\" style=\"flex-wrap:wrap\"><div class=\"nm\"><b>'+e(x.name)+'</b></div>'"
            + "+'<span class=\"v '+(x.owed>0?'pos':'')+'\">'+m(x.owed)+'</span>'"
            + "+'<div class=\"pf\" style=\"width:100%\"><input id=\"sa_'+jid(x.id)+'\" inputmode=\"decimal\" placeholder=\"'+T.amount+'\">'"
            + "+'<input id=\"sn_'+jid(x.id)+'\" placeholder=\"'+T.note+'\">'"
            + "+'<button onclick=\"sup(\\''+jid(x.id)+'\\',\\'INVOICE\\')\">'+T.invoice+'</button><button class=\"pri\" onclick=\"sup(\\''+jid(x.id)+'\\',\\'PAYMENT\\')\">'+T.spay+'</button></div></div>'});"
            + "document.getElementById('slist').innerHTML=l||'<div class=\"muted\">'+T.none+'</div>'}"
            + "function addExp(){post('api/expense',{category:document.getElementById('ecat').value,amount:document.getElementById('eamt').value,note:document.getElementById('enote').value},"
            + "function(){msg(T.saved,true);document.getElementById('eamt').value='';document.getElementById('enote').value='';loadP()});return false}"
            + "function sup(id,type){post('api/payable',{supplier:id,type:type,amount:document.getElementById('sa_'+id).value,note:document.getElementById('sn_'+id).value},"
            + "function(){msg(T.saved,true);loadP()})}"
            + "tab(0);";
    }
}
