namespace ZalteRio
{
    /// <summary>The stamp card as a receipt prints it under the totals: a label and value
    /// pair ("Stamps" / "7 of 10"), and a note when a full card is ready ("Free coffee ready").
    /// Printed as a pair row keyed "stamps".</summary>
    public sealed class ReceiptStamps
    {
        public string Label = "";
        public string Value = "";
        /// <summary>The reward line; blank while no card is full.</summary>
        public string Note = "";
        public int Have;
        public int Needed;
        public int Ready;
    }
}
