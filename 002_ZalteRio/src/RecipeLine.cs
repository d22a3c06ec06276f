using System;

namespace ZalteRio
{
    /// <summary>One ingredient of a recipe: the product, how much of it per batch, and the unit the quantity is
    /// in ("" = the ingredient's own stock unit).</summary>
    public class RecipeLine
    {
        public string ProductId = "";
        public decimal Qty;
        public string Unit = "";
    }
}
