using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Everything the restock screens work from, read once off what the shop keeps
    /// (RstDesk.Input): today, the settings, the products, each product's movement history, the
    /// sales revenue per product over the rate window, what is still on order, the deliveries and
    /// orders that name a supplier, the suppliers and the open batches.</summary>
    public class RstInput
    {
        public DateTime Today;
        public RstSettings Settings = new RstSettings();
        public List<Product> Products = new List<Product>();
        /// <summary>Per product id: its sales and stock day by day (ReorderMath.History).</summary>
        public Dictionary<string, ReorderMath.Track> History = new Dictionary<string, ReorderMath.Track>(StringComparer.Ordinal);
        /// <summary>Sales money per product id over the rate window.</summary>
        public Dictionary<string, decimal> Revenue = new Dictionary<string, decimal>(StringComparer.Ordinal);
        /// <summary>Pieces still to come on open purchase orders, per product id.</summary>
        public Dictionary<string, decimal> OnOrder = new Dictionary<string, decimal>(StringComparer.Ordinal);
        public List<RstDelivery> Deliveries = new List<RstDelivery>();
        public List<Supplier> Suppliers = new List<Supplier>();
        public List<Lot> Lots = new List<Lot>();

        /// <summary>The last day the product sold inside the history's window; DateTime.MinValue
        /// when it did not sell there.</summary>
        public DateTime LastSale(string pid)
        {
            ReorderMath.Track t;
            if (pid == null || History == null || !History.TryGetValue(pid, out t) || t == null) return DateTime.MinValue;
            return t.LastSale;
        }
    }
}
