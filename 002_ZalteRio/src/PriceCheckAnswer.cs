using System;

namespace ZalteRio
{
    /// <summary>What a price check found for a scanned code: the product's names, the quantity
    /// the code stands for (1, or the pieces of a pack), what that costs today with the
    /// promotions, and what it costs without them.</summary>
    public sealed class PriceCheckAnswer
    {
        public bool Found;
        public string Code = "";
        public string ProductId = "";
        public string Name = "";
        public string AltName = "";
        public string Unit = "";
        public bool ByWeight;
        /// <summary>The pieces the code stands for: 1, or a pack's pieces.</summary>
        public decimal Qty = 1m;
        /// <summary>What Qty costs today, promotions and the product's sale price included.</summary>
        public decimal Price;
        /// <summary>What Qty costs at the product's regular price.</summary>
        public decimal Regular;
        /// <summary>The names of the promotions that apply; "" for none.</summary>
        public string Promo = "";

        /// <summary>Whether today's price is below the regular one.</summary>
        public bool Reduced { get { return Found && Price < Regular; } }
    }
}
