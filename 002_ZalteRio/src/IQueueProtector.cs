namespace ZalteRio
{
    /// <summary>How the offline queue, the bundle cache and the payment journal are kept at
    /// rest: the bytes go through Protect on the way to disk and Unprotect on the way back.</summary>
    public interface IQueueProtector
    {
        byte[] Protect(byte[] plain);
        byte[] Unprotect(byte[] data);
    }
}
