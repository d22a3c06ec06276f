namespace ZalteRio
{
    /// <summary>Where a desktop-sync pass has got to: the stage ("products", "stock", "sales"…),
    /// how many of how many items it has done, and whether it is this PC's first pass.</summary>
    public class SyncProgress
    {
        public string Stage = "";
        public long Done;
        public long Total;
        public bool First;
    }
}
