using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ZalteRio
{
    // ── a slip rendered as a 1-bit raster ─────────────────────────────────────
    //
    //  Bits holds Height rows of (Width + 7) / 8 bytes each; a set bit is a
    //  black dot.
    public sealed class RasterSlip
    {
        public int Width;
        public int Height;
        public int Bands;
        public int FeedLines;
        public byte[] Bits;
        public byte[] Job;
        public bool Cut;

        /// <summary>The slip as a 203 dpi monochrome bitmap, for preview.</summary>
        public Bitmap Picture() {
            var bmp = new Bitmap(Width, Height, PixelFormat.Format1bppIndexed);
            bmp.SetResolution(203f, 203f);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
            try {
                // Rows are padded up to whole bytes; a 576-dot width gives 72 bytes.
                int rowBytes = (Width + 7) / 8;
                var row = new byte[rowBytes];
                for (int y = 0; y < Height; y++) {
                    // Inverted, because in the default 1bpp palette bit 0 is black, while in Bits
                    // a set bit is a black dot.
                    for (int x = 0; x < rowBytes; x++) row[x] = (byte)~Bits[y * rowBytes + x];
                    // Copied one row at a time, because Stride is a multiple of 4 bytes and can be
                    // wider than rowBytes.
                    Marshal.Copy(row, 0, new IntPtr(data.Scan0.ToInt64() + (long)y * (long)data.Stride), rowBytes);
                }
            } finally { bmp.UnlockBits(data); }
            return bmp;
        }
    }
}
