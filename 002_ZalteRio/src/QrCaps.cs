namespace ZalteRio
{
    /// <summary>What a QR provider can do besides showing a code: cancel an open one, refund a
    /// paid one.</summary>
    public sealed class QrCaps
    {
        public bool Cancel;
        public bool Refund;
    }
}
