using System;

namespace ZalteRio.Devices
{
    /// <summary>The TCP framing of ZK attendance readers: every packet on the socket is an 8-byte
    /// header (the magic 50 50 82 7D, then the payload length as a little-endian uint32) followed
    /// by the UDP-style payload.</summary>
    public static class ZkProtocol
    {
        public const int HeaderSize = 8;
        static readonly byte[] Magic = { 0x50, 0x50, 0x82, 0x7D };

        /// <summary>The payload with the TCP header in front.</summary>
        public static byte[] Tcp(byte[] payload)
        {
            byte[] p = payload ?? new byte[0];
            byte[] frame = new byte[HeaderSize + p.Length];
            Buffer.BlockCopy(Magic, 0, frame, 0, 4);
            uint n = (uint)p.Length;
            frame[4] = (byte)n;
            frame[5] = (byte)(n >> 8);
            frame[6] = (byte)(n >> 16);
            frame[7] = (byte)(n >> 24);
            Buffer.BlockCopy(p, 0, frame, HeaderSize, p.Length);
            return frame;
        }

        /// <summary>The payload length a TCP header at offset announces; -1 when the bytes there
        /// are not a ZK header (wrong magic, fewer than 8 bytes, or a length that cannot be real).</summary>
        public static int TcpLength(byte[] buf, int offset)
        {
            if (buf == null || offset < 0 || buf.Length - offset < HeaderSize) return -1;
            for (int i = 0; i < 4; i++)
                if (buf[offset + i] != Magic[i]) return -1;
            uint n = (uint)(buf[offset + 4] | (buf[offset + 5] << 8) | (buf[offset + 6] << 16) | (buf[offset + 7] << 24));
            // A reader never sends a packet anywhere near this size; a larger figure means the
            // stream is out of step.
            if (n > 16 * 1024 * 1024) return -1;
            return (int)n;
        }
    }
}
