namespace ZalteRio
{
    /// <summary>One weighed line ready for the cart (WeighEntry.ForProduct): the quantity in
    /// the product's unit, a note for the line (what was typed when it differs, the container),
    /// and, for an entry made as an amount of money, that amount (Label, else 0).</summary>
    public sealed class WeighLine
    {
        public bool Ok;
        /// <summary>The text key of what is wrong ({0} = the product's name); "" when Ok.</summary>
        public string Error = "";
        public decimal Qty;
        public string Unit = "";
        public string Note = "";
        public decimal Label;
        /// <summary>The container taken off, or null.</summary>
        public Container Box;
    }
}
