namespace ZalteRio
{
    /// <summary>What a scale barcode reads as: the product, the weight or count on it and the
    /// price printed on it (0 when the label carries only a weight). <see cref="Error"/> is a
    /// text key when the label names a product but cannot be sold as it stands
    /// ("scale_not_weighed"), blank otherwise.</summary>
    public class ScaleLabel
    {
        public Product Product;
        public decimal Qty;
        public decimal Amount;
        public string Error = "";
    }
}
