using System;

namespace ZalteRio.Devices
{
    /// <summary>The framing of Anviz readers' answers: 0xA5, the 4-byte device number, the
    /// acknowledged command, the result code, the data length (2 bytes, big-endian), the data and
    /// a 2-byte CRC.</summary>
    public static class AnvizProtocol
    {
        public const byte Start = 0xA5;
        /// <summary>The bytes before the data: start, device number, ack, result, length.</summary>
        public const int HeadSize = 9;
        public const int CrcSize = 2;

        /// <summary>The length of the whole frame that starts the buffer: 9 + LEN + 2. -1 when
        /// fewer than 9 bytes are there to tell; -2 when the buffer does not start with a frame.</summary>
        public static int FrameLength(byte[] buf, int count)
        {
            if (buf == null || count <= 0) return -1;
            if (buf[0] != Start) return -2;
            if (count < HeadSize || buf.Length < HeadSize) return -1;
            int len = (buf[7] << 8) | buf[8];
            return HeadSize + len + CrcSize;
        }
    }
}
