namespace ZalteRio
{
    /// <summary>No protection: the files are written as they are (CloudLink.PlainFiles, for a
    /// machine without DPAPI). The bytes are copied so a caller never shares a buffer.</summary>
    public sealed class PlainProtector : IQueueProtector
    {
        public byte[] Protect(byte[] plain)
        {
            return plain == null ? new byte[0] : (byte[])plain.Clone();
        }

        public byte[] Unprotect(byte[] data)
        {
            return data == null ? new byte[0] : (byte[])data.Clone();
        }
    }
}
