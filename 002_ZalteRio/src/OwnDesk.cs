using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>The owner's desk: a period of the shop at a glance - what was sold and
    /// earned, what went out, what is owed both ways, who sold it, what sold best and when.
    /// Read from this till's own files, so it is there on a local till only.</summary>
    public static class OwnDesk
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>One cashier's or one product's part of the period.</summary>
        public sealed class Line
        {
            public string Name = "";
            public int Receipts;
            public decimal Qty;
            public decimal Sales;
            public decimal Profit;
        }

        /// <summary>The figures of a period.</summary>
        public sealed class Figures
        {
            public DateTime From, To;
            public int Receipts, Voids, Returns;
            public decimal Sales, Refunds, Discounts, Vat, Service, Profit, Expenses, PromoSaving;
            public decimal Cash, Card, Credit;
            public decimal CustomersOwe, OwedToSuppliers;
            public int LowStock, Expiring;
            /// <summary>Net sales per hour of the day (0 to 23).</summary>
            public decimal[] ByHour = new decimal[24];
            public List<Line> Cashiers = new List<Line>();
            public List<Line> Products = new List<Line>();
            /// <summary>Profit less the expenses of the period.</summary>
            public decimal Net { get { return Profit - Expenses; } }
            /// <summary>The average receipt.</summary>
            public decimal Average { get { int n = Receipts - Voids; return n > 0 ? Math.Round(Sales / n, 2, MidpointRounding.AwayFromZero) : 0m; } }
        }

        /// <summary>The desk works on a local till (not in cloud mode, not on the kitchen screen).</summary>
        public static bool Allowed { get { return !Store.CloudMode && !Store.KitchenMode; } }

        static Line Get(Dictionary<string, Line> d, List<Line> list, string key, string name)
        {
            Line l;
            if (!d.TryGetValue(key, out l))
            {
                l = new Line { Name = name };
                d[key] = l;
                list.Add(l);
            }
            return l;
        }

        /// <summary>The figures of the days from <paramref name="from"/> to <paramref name="to"/>.</summary>
        public static Figures Of(DateTime from, DateTime to)
        {
            Figures f = new Figures();
            f.From = from.Date;
            f.To = to.Date;
            Dictionary<string, Line> cashiers = new Dictionary<string, Line>(StringComparer.Ordinal);
            Dictionary<string, Line> products = new Dictionary<string, Line>(StringComparer.Ordinal);
            foreach (Sale s in Store.LoadSales(f.From, f.To))
            {
                if (s.Kind == "RETURN") { f.Returns++; f.Refunds += -s.Total; }
                else if (s.Kind == "VOID") f.Voids++;
                else f.Receipts++;
                // Voids and returns carry negative figures, so adding them nets them out.
                if (s.Kind != "RETURN") f.Sales += s.Total;
                f.Discounts += s.TotalDiscount;
                f.Vat += s.Vat;
                f.Service += s.Service;
                f.Profit += s.Profit;
                f.PromoSaving += s.PromoSaving;
                f.Cash += s.CashPart;
                f.Card += s.CardPart;
                if (s.Tender == "CREDIT") f.Credit += s.Due;
                f.ByHour[Math.Max(0, Math.Min(23, s.Time.Hour))] += s.Total;

                string who = string.IsNullOrEmpty(s.Cashier) ? "-" : s.Cashier;
                Line c = Get(cashiers, f.Cashiers, who, who);
                if (s.Kind == "SALE") c.Receipts++;
                else if (s.Kind == "VOID") c.Receipts--;
                // Like the sales figure, a cashier's sales leave the returns out (they are listed
                // on their own).
                if (s.Kind != "RETURN") c.Sales += s.Total;
                c.Profit += s.Profit;

                decimal[] nets = s.LineNets();
                for (int i = 0; i < s.Lines.Count; i++)
                {
                    SaleLine l = s.Lines[i];
                    string key = string.IsNullOrEmpty(l.ProductId) ? "name:" + l.Name : l.ProductId;
                    Line p = Get(products, f.Products, key, l.Name);
                    p.Qty += l.Qty;
                    p.Sales += nets[i];
                    p.Profit += nets[i] - l.CostTotal;
                }
            }
            f.Products.RemoveAll(p => p.Qty == 0m && p.Sales == 0m);
            f.Products.Sort((a, b) => b.Sales.CompareTo(a.Sales));
            f.Cashiers.Sort((a, b) => b.Sales.CompareTo(a.Sales));
            try { f.Expenses = Store.ExpensesBetween(f.From, f.To); } catch (Exception ex) { Store.Log(ex); }
            try
            {
                foreach (Customer c in Store.CustomersWithBalances()) if (c.Balance > 0m) f.CustomersOwe += c.Balance;
                f.OwedToSuppliers = Store.TotalOwedToSuppliers();
            }
            catch (Exception ex) { Store.Log(ex); }
            try
            {
                f.LowStock = Store.LowStock(Store.LowStockThreshold()).Count;
                f.Expiring = Store.Expiring(Store.ExpiryWarnDays()).Count;
            }
            catch (Exception ex) { Store.Log(ex); }
            return f;
        }

        /// <summary>The owner's lines in the daily summary: who sold how much today; "" when
        /// nothing was sold or the desk is not here.</summary>
        public static string SummaryBlock()
        {
            try
            {
                if (!Allowed || Store.Settings == null) return "";
                Figures f = Of(DateTime.Today, DateTime.Today);
                if (f.Cashiers.Count == 0) return "";
                StringBuilder sb = new StringBuilder();
                sb.Append("👤 ").Append(L.T("own_by_cashier")).Append(": ");
                for (int i = 0; i < f.Cashiers.Count && i < 8; i++)
                {
                    Line c = f.Cashiers[i];
                    if (i > 0) sb.Append(" · ");
                    sb.Append(c.Name).Append(' ').Append(Fmt.Money(c.Sales)).Append(" (").Append(c.Receipts.ToString(Inv)).Append(')');
                }
                if (f.Products.Count > 0)
                    sb.Append("\n⭐ ").Append(L.T("own_best")).Append(": ").Append(f.Products[0].Name)
                      .Append(" ×").Append(Fmt.Qty(f.Products[0].Qty));
                return sb.ToString();
            }
            catch (Exception ex) { Store.Log(ex); return ""; }
        }
    }
}
