using System;

namespace ZalteRio
{
    /// <summary>One catalogue item, as products.txt holds it (see <see cref="Tsv.ParseProducts"/>).
    /// A variant is a product whose <see cref="Parent"/> names its master; the master's
    /// <see cref="Variant"/> holds the axes ("Size / Colour"), a variant's its own label.</summary>
    public class Product
    {
        public string Id = "";
        public string Name = "";
        /// <summary>A second name (another language) shown beside the first.</summary>
        public string AltName = "";
        public string Category = "";
        public string Description = "";
        public string Barcode = "";
        /// <summary>The pack's own barcode; only with a pack measure.</summary>
        public string PackBarcode = "";
        /// <summary>Pieces in one pack; 0 means the product has no pack.</summary>
        public decimal UnitsPerPack;
        public decimal Price;
        /// <summary>The offer price; 0 when the product is not on offer.</summary>
        public decimal SalePrice;
        /// <summary>The wholesale tier price; 0 when there is none.</summary>
        public decimal Price2;
        public decimal Cost;
        public decimal Stock;
        /// <summary>The par level; a product with a par level has its stock tracked.</summary>
        public decimal Par;
        public string Unit = "";
        /// <summary>Sold by weight: quantities keep their decimals.</summary>
        public bool ByWeight;
        public bool Active = true;
        /// <summary>Goes to the kitchen.</summary>
        public bool Cook;
        /// <summary>The expiry date; DateTime.MinValue when the product has none.</summary>
        public DateTime Expiry = DateTime.MinValue;
        public string Image = "";
        /// <summary>The modifier groups, in the text form ModifierRules reads.</summary>
        public string Modifiers = "";
        public string EtaCode = "";
        /// <summary>The master's id for a variant; blank for every other product.</summary>
        public string Parent = "";
        public string Variant = "";
        /// <summary>Place in its category on the till.</summary>
        public int Order;
        /// <summary>Used in recipes, not sold on its own.</summary>
        public bool Ingredient;
        /// <summary>A dish cooked in batches: its stock is its own, not its ingredients'.</summary>
        public bool PreparedAhead;
        /// <summary>The recipe lines (Recipes.Format) and the modifier deltas (Recipes.FormatMods).</summary>
        public string Recipe = "";
        public string RecipeMods = "";

        public bool IsVariant { get { return !string.IsNullOrEmpty(Parent) && Parent.Trim().Length > 0; } }

        public bool HasAltName { get { return !string.IsNullOrEmpty(AltName) && AltName.Trim().Length > 0; } }

        public bool HasPack { get { return UnitsPerPack > 0m; } }

        /// <summary>Sold in fractions (by weight): quantities are not rounded to whole units.</summary>
        public bool Fractional { get { return ByWeight; } }

        /// <summary>Stock is kept for products with a par level.</summary>
        public bool Tracked { get { return Par > 0m; } }

        public bool OutOfStock { get { return Tracked && Stock <= 0m; } }

        /// <summary>Stock as a share of the par level (1 = at par); 1 when the product has no par.</summary>
        public double StockRatio { get { return Par > 0m ? (double)(Stock / Par) : 1.0; } }

        /// <summary>On offer: an offer price is set and differs from the list price.</summary>
        public bool OnSale { get { return SalePrice > 0m && SalePrice != Price; } }

        /// <summary>The price the till charges: the offer price when on offer, else the list price.</summary>
        public decimal SellPrice { get { return OnSale ? SalePrice : Price; } }

        public bool HasExpiry { get { return Expiry > DateTime.MinValue; } }

        /// <summary>Days from today to the expiry date (negative once past); 0 without a date.</summary>
        public int DaysToExpiry { get { return HasExpiry ? (int)(Expiry.Date - Host.Clock.Today).TotalDays : 0; } }

        /// <summary>Past its expiry date (the expiry day itself still sells).</summary>
        public bool Expired { get { return HasExpiry && DaysToExpiry < 0; } }

        /// <summary>Not yet expired, but expiring within the given number of days.</summary>
        public bool ExpiringWithin(int days)
        {
            if (!HasExpiry) return false;
            int d = DaysToExpiry;
            return d >= 0 && d <= days;
        }
    }
}
