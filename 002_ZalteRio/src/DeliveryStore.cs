using System;
using System.Collections.Generic;
using System.IO;

namespace ZalteRio
{
    ///<summary>Delivery and takeaway orders. Orders live on the held-order records; channels, drivers, areas and
    ///the minimum order come from the settings, driver settlements from their own file.</summary>
    public static class DeliveryStore
    {
        ///<summary>Set while a delivery slip is being printed.</summary>
        public static bool SlipPrinting;

        ///<summary>The delivery feature switch.</summary>
        public static bool On { get { return Store.Feature("feat_delivery"); } }

        ///<summary>The drivers desk: delivery on and the licence allows drivers.</summary>
        public static bool Desk { get { return On && License.Allows("dlv_drivers"); } }

        ///<summary>The shop's own channels, parsed from the setting on every call.</summary>
        public static List<OrderChannel> Channels()
        {
            return OrderChannels.Load(Host.Country, Store.Settings == null ? "" : Store.Settings.Get("dlv_channels", ""));
        }

        /// <summary>
        /// Unlike Channels, these assume settings are loaded.
        /// </summary>
        public static List<Driver> Drivers() { return Driver.Parse(Store.Settings.Get("dlv_drivers", "")); }
        public static List<DeliveryArea> Areas() { return DeliveryArea.Parse(Store.Settings.Get("dlv_areas", "")); }
        public static decimal MinOrder() { return Fmt.ParseMoney(Store.Settings.Get("dlv_min_order", "0")); }

        ///<summary>The order's area minimum when it has one, else the shop-wide minimum.</summary>
        public static decimal MinimumFor(OrderInfo o)
        {
            var area = DeliveryArea.Find(Areas(), o.Area);
            // An area minimum of zero or less counts as unset, so the shop-wide minimum applies.
            if (area == null || !(area.Min > 0m)) return MinOrder();
            return area.Min;
        }

        public static bool BelowMinimum(OrderInfo o, decimal goods)
        {
            // Only deliveries are held to a minimum; takeaway and null orders never are.
            return o != null && o.IsDelivery && DeliveryMath.BelowMinimum(goods, DeliveryArea.Find(Areas(), o.Area), MinOrder());
        }

        ///<summary>A copy of the order as it goes onto the sale: the channel's commission and collection, and a
        ///delivery marked delivered now.</summary>
        public static OrderInfo ForSale(OrderInfo o)
        {
            if (o == null) return null;
            var copy = o.Clone();
            var c = OrderChannels.Find(Channels(), copy.Channel);
            // Collection counts only for app channels; an unknown channel gets no collection and
            // zero commission.
            copy.AppCollects = c != null && c.App && c.AppCollects;
            copy.Commission = c != null ? c.Commission : 0m;
            // Any order with a status is closed as delivered too, not just deliveries, when it
            // goes onto a sale.
            if (copy.IsDelivery || copy.Status.Length > 0)
            {
                copy.Status = "delivered";
                copy.DoneAt = Stamps.Iso(Host.Clock.NowOffset);
            }
            return copy;
        }

        ///<summary>The fee product, created on first use as a plain product with zero price and cost.</summary>
        public static Product FeeProduct(bool create)
        {
            string name = L.T("dlv_fee");
            // Matched by the translated name, so changing the language makes a second fee product
            // on the next create.
            foreach (var p in Store.Products) if (p.Name == name && p.Category == "General") return p;
            if (!create) return null;
            var p2 = new Product { Id = Ids.New(), Name = name, Category = "General", Price = 0m, Cost = 0m, Active = true, Cook = false };
            Store.AddInCategory(p2);
            Store.SaveProducts();
            return p2;
        }

        ///<summary>Order type and channel, then the customer's name when there is one.</summary>
        public static string Head(OrderInfo o)
        {
            if (o == null) return "";
            return DeliveryMath.TypeAndChannel(o, Channels(), L.Locale) + (Fmt.IsBlank(o.Name) ? "" : "  ·  " + o.Name);
        }

        ///<summary>One row line for the orders desk.</summary>
        public static string Label(OrderInfo o)
        {
            string s = L.T("dlv_type_" + (o.Type.Length > 0 ? o.Type : "takeaway"));
            string who = o.Name.Length > 0 ? o.Name : o.Phone;
            string both = who.Length > 0 ? s + " · " + who : s;
            // Cut to 60 characters so a long name cannot widen a desk row.
            return both.Length <= 60 ? both : both.Substring(0, 60);
        }

        ///<summary>One account per channel, created on first use with dlv: in the note.</summary>
        public static Customer AppAccount(string channel)
        {
            var c = OrderChannels.Find(Channels(), channel);
            string name = L.T("dlv_app_account", (c == null ? channel : c.Shown(L.Locale)));
            // Found by the translated display name, so a language change creates another account;
            // the dlv: note keeps the channel code.
            foreach (var cu in Store.Customers) if (cu.Name == name) return cu;
            var a = new Customer { Id = Ids.New(), Name = name, Note = "dlv:" + channel };
            Store.Customers.Add(a);
            Store.SaveCustomers();
            return a;
        }

        ///<summary>Customers whose phone matches by digits or by local number; nothing under four digits.</summary>
        public static List<Customer> ByPhone(string phone)
        {
            var list = new List<Customer>();
            string digits = PhoneRules.Digits(phone ?? "");
            // Fewer than four digits would match too many customers, so it returns an empty list.
            if (digits.Length < 4) return list;
            foreach (var c in Store.Customers)
            {
                if (Fmt.IsBlank(c.Phone)) continue;
                // Either full digits or the local number matching is enough, so the same number
                // with and without a country code is found.
                if (PhoneRules.Digits(c.Phone) == digits || PhoneRules.Local(c.Phone) == PhoneRules.Local(phone)) list.Add(c);
            }
            return list;
        }

        ///<summary>The customer's latest sale of the last 60 days, or null.</summary>
        public static Sale LastOrder(string customerId)
        {
            if (Fmt.IsBlank(customerId)) return null;
            var d = Host.Clock.Now.Date;
            List<Sale> sales;
            try { sales = Store.LoadSales(d.AddDays(-60), d); }
            catch (Exception) { return null; }
            Sale last = null;
            foreach (var s in sales)
                if (s.Kind == "SALE" && s.CustomerId == customerId && (last == null || s.Time > last.Time)) last = s;
            return last;
        }

        ///<summary>Held orders that carry order details, oldest first.</summary>
        public static List<HeldOrder> Open()
        {
            var list = new List<HeldOrder>();
            foreach (var h in Store.LoadHeld()) if (h.Order != null) list.Add(h);
            // Sorted by held time so the oldest order is handled first.
            list.Sort(delegate(HeldOrder a, HeldOrder b) { return a.Time.CompareTo(b.Time); });
            return list;
        }

        ///<summary>Prints the held order as a slip with the shop's VAT and service settings.</summary>
        public static void PrintSlip(HeldOrder h)
        {
            var s = h.ToSale();
            s.VatPercent = Store.VatPercent();
            s.VatAdded = s.VatPercent > 0 && Store.VatAdded();
            s.ServicePercent = Store.ServicePercent();
            // Cleared in finally so a printing failure never leaves the flag set.
            SlipPrinting = true;
            try { Receipt.Print(s); }
            finally { SlipPrinting = false; }
        }

        ///<summary>What the till owes each driver, from yesterday's and today's sales less the recorded settlements.</summary>
        public static List<DriverRow> DriverRows(out List<DriverSettlement> settled)
        {
            var d = Host.Clock.Now.Date;
            settled = LoadSettlements();
            // Only yesterday and today count; sales older than that drop out of the driver totals.
            return DeliveryMath.Drivers(Store.LoadSales(d.AddDays(-1), d), settled, Drivers());
        }

        ///<summary>Driver settlements, kept in the data folder.</summary>
        public static string SettlementsPath { get { return Path.Combine(Store.DataDir, "driver-settlements.tsv"); } }

        public static List<DriverSettlement> LoadSettlements()
        {
            var list = new List<DriverSettlement>();
            if (!File.Exists(SettlementsPath)) return list;
            foreach (var row in DurableFiles.ReadAllLinesShared(SettlementsPath))
            {
                var r = DriverSettlement.ParseLine(row);
                // Rows that do not parse are skipped rather than failing the whole load.
                if (r != null) list.Add(r);
            }
            return list;
        }

        public static void AppendSettlement(DriverSettlement d)
        {
            // Append-only: a settlement is added as one line and earlier ones are never rewritten.
            DurableFiles.Append(SettlementsPath, d.Line());
        }
    }
}
