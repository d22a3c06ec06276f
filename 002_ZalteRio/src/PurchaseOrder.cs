using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A purchase order to a supplier (po\&lt;id&gt;.tsv; its text is PurchaseOrders.Text).
    /// Status: OPEN, PARTIAL (some delivered), CLOSED (all delivered, or closed by hand) or
    /// CANCELLED.</summary>
    public class PurchaseOrder
    {
        public string Id = "";
        /// <summary>The running number; 0 for a draft not yet saved.</summary>
        public int No;
        public DateTime Time;
        public Stamp Stamp = new Stamp();
        public string SupplierId = "";
        public string SupplierName = "";
        public string Note = "";
        /// <summary>Who placed it.</summary>
        public string Cashier = "";
        /// <summary>When the delivery is expected; DateTime.MinValue for not given.</summary>
        public DateTime Expected = DateTime.MinValue;
        public string Status = "OPEN";
        public List<PoLine> Lines = new List<PoLine>();

        /// <summary>The number as shown: "PO-0012"; blank for a draft.</summary>
        public string Number { get { return No > 0 ? "PO-" + No.ToString("0000", Fmt.Inv) : ""; } }

        /// <summary>Still waiting for (more of) its goods.</summary>
        public bool IsOpen { get { return Status == "OPEN" || Status == "PARTIAL"; } }

        /// <summary>The order's line for a product; null when it has none.</summary>
        public PoLine Line(string productId)
        {
            foreach (PoLine l in Lines)
                if (l != null && l.ProductId == productId) return l;
            return null;
        }

        /// <summary>What the order comes to at the ordered costs.</summary>
        public decimal Total
        {
            get
            {
                decimal t = 0m;
                foreach (PoLine l in Lines) if (l != null) t += l.Total;
                return t;
            }
        }

        /// <summary>What has come in so far, at the ordered costs.</summary>
        public decimal ReceivedTotal
        {
            get
            {
                decimal t = 0m;
                foreach (PoLine l in Lines) if (l != null) t += l.Received * l.UnitCost;
                return t;
            }
        }

        /// <summary>What is still to come, at the ordered costs.</summary>
        public decimal OutstandingTotal
        {
            get
            {
                decimal t = 0m;
                foreach (PoLine l in Lines) if (l != null) t += l.Outstanding * l.UnitCost;
                return t;
            }
        }

        /// <summary>How many pieces are still to come, over all lines.</summary>
        public decimal OutstandingQty
        {
            get
            {
                decimal t = 0m;
                foreach (PoLine l in Lines) if (l != null) t += l.Outstanding;
                return t;
            }
        }
    }
}
