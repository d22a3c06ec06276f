using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The sums of delivery: the report by channel, type and driver, a driver's settlement, the
    /// minimum order, minutes since an order came in, and its type-and-channel caption.</summary>
    public static class DeliveryMath
    {
        /// <summary>"Delivery · Talabat": the order type, then the channel's name (its code when unknown).</summary>
        public static string TypeAndChannel(OrderInfo o, IEnumerable<OrderChannel> channels, string locale)
        {
            if (o == null) return "";
            string type = L.T("dlv_type_" + (Fmt.IsBlank(o.Type) ? "takeaway" : o.Type));
            if (Fmt.IsBlank(o.Channel)) return type;
            OrderChannel c = OrderChannels.Find(channels, o.Channel);
            return type + " · " + (c != null ? c.Shown(locale) : o.Channel);
        }

        /// <summary>Below the minimum: the area's own minimum when it has one above zero, else the shop's.
        /// A minimum of zero means none.</summary>
        public static bool BelowMinimum(decimal goods, DeliveryArea area, decimal shopMin)
        {
            decimal min = area != null && area.Min > 0m ? area.Min : shopMin;
            return min > 0m && goods < min;
        }

        /// <summary>Whole minutes from the order's stamp to now (to when it was done, once done); 0 when the
        /// stamp doesn't read or lies ahead.</summary>
        public static int MinutesSince(OrderInfo o, DateTimeOffset now)
        {
            if (o == null) return 0;
            DateTimeOffset at;
            if (!Stamps.TryParseIso(o.At, out at)) return 0;
            DateTimeOffset end = now, done;
            if (!Fmt.IsBlank(o.DoneAt) && Stamps.TryParseIso(o.DoneAt, out done) && done < now) end = done;
            double m = (end - at).TotalMinutes;
            return m <= 0 ? 0 : (int)Math.Floor(m);
        }

        static void Add(DeliveryRow r, RollupDelta d)
        {
            r.Orders += d.Orders;
            r.Sales += d.Sales;
            r.Fees += d.Fees;
            r.Commission += d.Commission;
            r.Collected += d.Collected;
        }

        static void Finish(DeliveryRow r)
        {
            r.Net = r.Sales - r.Commission;
            r.Average = r.Orders > 0 ? (long)Math.Round((decimal)r.Sales / r.Orders, 0, MidpointRounding.AwayFromZero) : 0;
        }

        static List<DeliveryRow> Group(IEnumerable<Sale> sales, Func<RollupDelta, string> key)
        {
            Dictionary<string, DeliveryRow> map = new Dictionary<string, DeliveryRow>(StringComparer.OrdinalIgnoreCase);
            List<DeliveryRow> rows = new List<DeliveryRow>();
            if (sales != null)
                foreach (Sale s in sales)
                {
                    if (s == null || s.Order == null) continue;
                    RollupDelta d = RollupDelta.Of(s);
                    if (d.Orders == 0 && d.Sales == 0 && d.Fees == 0) continue;
                    string k = key(d) ?? "";
                    DeliveryRow r;
                    if (!map.TryGetValue(k, out r))
                    {
                        r = new DeliveryRow { Key = k, Name = k };
                        map[k] = r;
                        rows.Add(r);
                    }
                    Add(r, d);
                }
            foreach (DeliveryRow r in rows) Finish(r);
            rows.Sort((a, b) => b.Sales != a.Sales ? b.Sales.CompareTo(a.Sales) : string.CompareOrdinal(a.Key, b.Key));
            return rows;
        }

        /// <summary>The orders by channel (largest sales first), named as the channel shows.</summary>
        public static List<DeliveryRow> ByChannel(IEnumerable<Sale> sales, IEnumerable<OrderChannel> channels, string locale)
        {
            List<DeliveryRow> rows = Group(sales, d => d.Channel);
            foreach (DeliveryRow r in rows)
            {
                OrderChannel c = OrderChannels.Find(channels, r.Key);
                r.Name = c != null ? c.Shown(locale) : r.Key;
            }
            return rows;
        }

        /// <summary>The orders by type; Key is the type code ("" for none), Name is left for the caller.</summary>
        public static List<DeliveryRow> ByType(IEnumerable<Sale> sales)
        {
            return Group(sales, d => d.Type);
        }

        /// <summary>The rows added up.</summary>
        public static DeliveryRow Total(IEnumerable<DeliveryRow> rows)
        {
            DeliveryRow t = new DeliveryRow();
            if (rows != null)
                foreach (DeliveryRow r in rows)
                {
                    t.Orders += r.Orders;
                    t.Sales += r.Sales;
                    t.Fees += r.Fees;
                    t.Commission += r.Commission;
                    t.Collected += r.Collected;
                }
            Finish(t);
            return t;
        }

        /// <summary>The key an order goes by in settlements: its receipt number (as printed).</summary>
        static string OrderKey(Sale s)
        {
            return Fmt.IsBlank(s.Number) ? s.ReceiptNo.ToString(Fmt.Inv) : s.Number;
        }

        /// <summary>Each driver's orders in these sales (voided ones left out): sales, fees, the cash the
        /// driver took (not when the app collects), what of it is settled and what is still outstanding.</summary>
        public static List<DriverRow> Drivers(IEnumerable<Sale> sales, IEnumerable<DriverSettlement> settlements, IEnumerable<Driver> drivers)
        {
            Dictionary<string, bool> voided = new Dictionary<string, bool>();
            List<Sale> list = new List<Sale>();
            if (sales != null)
                foreach (Sale s in sales)
                {
                    if (s == null) continue;
                    if (s.Kind == "VOID") voided[OrderKey(s)] = true;
                    else if (s.Kind == "SALE" && s.Order != null && !Fmt.IsBlank(s.Order.DriverId)) list.Add(s);
                }
            Dictionary<string, DriverSettlement> settledBy = new Dictionary<string, DriverSettlement>();
            if (settlements != null)
                foreach (DriverSettlement st in settlements)
                    foreach (string k in st.Orders) settledBy[st.DriverId + "\n" + k] = st;

            Dictionary<string, DriverRow> map = new Dictionary<string, DriverRow>();
            Dictionary<string, HashSet<DriverSettlement>> used = new Dictionary<string, HashSet<DriverSettlement>>();
            List<DriverRow> rows = new List<DriverRow>();
            foreach (Sale s in list)
            {
                string key = OrderKey(s);
                if (voided.ContainsKey(key)) continue;
                OrderInfo o = s.Order;
                DriverRow r;
                if (!map.TryGetValue(o.DriverId, out r))
                {
                    Driver d = Driver.Find(drivers, o.DriverId);
                    r = new DriverRow { DriverId = o.DriverId, Name = d != null ? d.Name : (o.DriverName ?? o.DriverId) };
                    map[o.DriverId] = r;
                    used[o.DriverId] = new HashSet<DriverSettlement>();
                    rows.Add(r);
                }
                long cash = o.AppCollects ? 0 : Money.ToMinor(s.CashPart);
                r.Orders++;
                r.Sales += Money.ToMinor(s.Total);
                r.Fees += Money.ToMinor(Math.Abs(o.Fee));
                r.Cash += cash;
                DriverSettlement by;
                if (settledBy.TryGetValue(o.DriverId + "\n" + key, out by))
                {
                    r.Settled += cash;
                    used[o.DriverId].Add(by);
                }
                else
                {
                    r.Outstanding += cash;
                    r.Unsettled.Add(key);
                }
            }
            foreach (DriverRow r in rows)
                foreach (DriverSettlement st in used[r.DriverId]) r.Variance += Money.ToMinor(st.Variance);
            rows.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return rows;
        }

        /// <summary>Settles the driver's outstanding orders: expected is the outstanding cash plus the float
        /// the driver went out with; the variance is what was counted less that.</summary>
        public static DriverSettlement Settle(DriverRow row, decimal load, decimal counted, string who, string note, DateTimeOffset at)
        {
            DriverSettlement d = new DriverSettlement();
            d.At = at;
            d.DriverId = row.DriverId ?? "";
            d.DriverName = row.Name ?? "";
            d.By = who ?? "";
            d.Note = note ?? "";
            d.Orders.AddRange(row.Unsettled);
            d.Collected = Money.FromMinor(row.Outstanding);
            d.Float = load;
            d.Counted = counted;
            d.Variance = counted - (d.Collected + load);
            return d;
        }
    }
}
