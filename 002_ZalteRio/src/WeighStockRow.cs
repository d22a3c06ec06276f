namespace ZalteRio
{
    /// <summary>A measured product's stock (WeighStock.Report): in its base unit, its value at
    /// cost, full packs and the loose rest, and whether it is low.</summary>
    public sealed class WeighStockRow
    {
        public Product Product;
        public decimal BaseQty;
        public string BaseUnit = "";
        public decimal Value;
        public decimal Packs;
        public decimal Loose;
        public bool Low;
    }
}
