using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One promotion rule as the promotions editor keeps it (promotions.json, written
    /// and read by Promotions.WriteList / ParseList; applied by Promotions.Apply).
    ///
    /// <see cref="Kind"/>: "percent" (Value % off), "amount" (Value off each item), "price" (each
    /// item at Value), "buy_get" (buy BuyQty, get GetQty - of GetProduct when set - at
    /// GetPercent % off), "bundle" (BuyQty items for BundlePrice).
    /// <see cref="Scope"/>: the items it works on - "products" (<see cref="Products"/>),
    /// "categories" (<see cref="Categories"/>), "all" items, or "basket" (the receipt as a whole).
    /// <see cref="Who"/>: "all" customers, "members" (a customer on the sale) or "guests" (none).
    /// Conditions left empty do not limit it: Start / End dates (MinValue for none), Days (day
    /// numbers 0 = Sunday .. 6, comma-separated), HourFrom / HourTo ("HH:MM"), MinBasket, Level
    /// ("R" retail, "W" wholesale, "" either). Cap limits the saving per sale (0 for no cap).
    /// A promotion that is not <see cref="Stackable"/> is exclusive; the higher
    /// <see cref="Priority"/> is tried first.</summary>
    public class Promotion
    {
        public static readonly string[] Kinds = { "percent", "amount", "price", "buy_get", "bundle" };
        public static readonly string[] Scopes = { "products", "categories", "all", "basket" };
        public static readonly string[] Whos = { "all", "members", "guests" };

        public string Id = "";
        public string Name = "";
        public bool Enabled = true;
        public string Kind = "percent";
        public string Scope = "products";
        public decimal Value;
        public List<string> Products = new List<string>();
        public List<string> Categories = new List<string>();
        public int BuyQty;
        public int GetQty;
        public string GetProduct = "";
        public decimal GetPercent = 100m;
        public decimal BundlePrice;
        public DateTime Start = DateTime.MinValue;
        public DateTime End = DateTime.MinValue;
        public string Days = "";
        public string HourFrom = "";
        public string HourTo = "";
        public decimal MinBasket;
        public string Level = "";
        public string Who = "all";
        /// <summary>A free mark the shop (or a tool such as the expiry markdowns) puts on the rule.</summary>
        public string Tag = "";
        public decimal Cap;
        public bool Stackable = true;
        public int Priority;

        /// <summary>A copy whose lists are its own.</summary>
        public Promotion Copy()
        {
            Promotion p = (Promotion)MemberwiseClone();
            p.Products = new List<string>(Products ?? new List<string>());
            p.Categories = new List<string>(Categories ?? new List<string>());
            return p;
        }
    }
}
