namespace ZalteRio
{
    /// <summary>A product's stock after a document, as the server counted it.</summary>
    public sealed class CloudStockDelta
    {
        public string Pid = "";
        public decimal After;

        /// <summary>Reads {"pid","after"} with "after" in thousandths.</summary>
        public static CloudStockDelta Parse(object row)
        {
            CloudStockDelta d = new CloudStockDelta();
            d.Pid = JsonText.Str(row, "pid");
            d.After = Money.FromThousandths(JsonText.Long(row, "after"));
            return d;
        }
    }
}
