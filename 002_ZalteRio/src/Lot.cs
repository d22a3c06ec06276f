using System;

namespace ZalteRio
{
    /// <summary>One delivery of a product kept apart (lots.tsv; its text is Lots.Text): what
    /// came in, what is left, at what cost, from whom and until when it keeps.</summary>
    public class Lot
    {
        public string Id = "";
        public string ProductId = "";
        /// <summary>What is left of the lot.</summary>
        public decimal Qty;
        /// <summary>What came in.</summary>
        public decimal Received;
        public decimal UnitCost;
        /// <summary>The expiry date; DateTime.MinValue for none.</summary>
        public DateTime Expiry = DateTime.MinValue;
        /// <summary>When it was received.</summary>
        public DateTime Time;
        public string SupplierId = "";
        public string SupplierName = "";
        /// <summary>The supplier's own lot or batch reference.</summary>
        public string Ref = "";
        /// <summary>The purchase order it came on.</summary>
        public string PoId = "";
        public string Cashier = "";
        public Stamp Stamp = new Stamp();

        /// <summary>Still holds stock.</summary>
        public bool Open { get { return Qty > 0m; } }

        public bool HasExpiry { get { return Expiry > DateTime.MinValue; } }

        /// <summary>What is left, at the lot's cost.</summary>
        public decimal Value { get { return Qty * UnitCost; } }

        /// <summary>How the lot is named to people: the supplier's reference, else its expiry
        /// date, else the day it came in.</summary>
        public string Label
        {
            get
            {
                if (!string.IsNullOrEmpty(Ref) && Ref.Trim().Length > 0) return Ref.Trim();
                if (HasExpiry) return Expiry.ToString("yyyy-MM-dd", Fmt.Inv);
                if (Time > DateTime.MinValue) return Time.ToString("yyyy-MM-dd", Fmt.Inv);
                return Id.Length > 8 ? Id.Substring(0, 8) : Id;
            }
        }

        /// <summary>Past its expiry date on <paramref name="today"/> (the expiry day still sells).</summary>
        public bool Expired(DateTime today) { return HasExpiry && Expiry.Date < today.Date; }

        /// <summary>Not yet expired, but expiring within the given days of <paramref name="today"/>.</summary>
        public bool ExpiringWithin(int days, DateTime today)
        {
            if (!HasExpiry || Expired(today)) return false;
            return (Expiry.Date - today.Date).TotalDays <= days;
        }
    }
}
