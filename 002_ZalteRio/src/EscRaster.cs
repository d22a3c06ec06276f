using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>ESC/POS raster output for printers with no graphical driver: a 1-bit picture of
    /// the slip (a set bit is a black dot, 8 dots a byte, the leftmost dot in the high bit, each
    /// row padded to whole bytes) sent as GS v 0 bands, then a feed and a cut.</summary>
    public static class EscRaster
    {
        /// <summary>The heads of receipt printers print 8 dots a millimetre (203 dpi).</summary>
        public const double Dpi = 203;

        /// <summary>The dots across the print head for a paper width: 384 on 58 mm paper, 576 on
        /// 80 mm paper, the paper less 8 mm on wider rolls (a whole number of bytes).</summary>
        public static int HeadDots(int paperMm)
        {
            if (paperMm >= 56 && paperMm <= 60) return 384;
            if (paperMm >= 76 && paperMm <= 80) return 576;
            double mm = ReceiptPlacement.UsualPrintableMm(paperMm);
            int dots = (int)Math.Floor(mm * Dpi / 25.4);
            return Math.Max(8, dots / 8 * 8);
        }

        public static double DotsToMm(int dots) { return dots * 25.4 / Dpi; }

        /// <summary>Whether a queue's driver sends what it is given untouched (Windows' "Generic /
        /// Text Only", which device setup installs): such a queue gets raster jobs.</summary>
        public static bool IsTextOnlyDriver(string driver)
        {
            if (string.IsNullOrWhiteSpace(driver)) return false;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in driver.ToLowerInvariant()) if (char.IsLetterOrDigit(c)) sb.Append(c);
            string n = sb.ToString();
            return n.Contains("textonly");
        }

        /// <summary>Packs grey levels (one byte a dot, row after row) into dots: darker than the
        /// threshold is black.</summary>
        public static byte[] ToBits(byte[] gray, int width, int height, int threshold)
        {
            if (width <= 0 || height <= 0) return new byte[0];
            int rowBytes = (width + 7) / 8;
            byte[] bits = new byte[rowBytes * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    if (gray != null && i < gray.Length && gray[i] < threshold)
                        bits[y * rowBytes + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                }
            return bits;
        }

        /// <summary>How many bands a picture of this many rows is sent in.</summary>
        public static int BandCount(int rows, int bandRows)
        {
            if (rows <= 0) return 0;
            if (bandRows <= 0) bandRows = rows;
            return (rows + bandRows - 1) / bandRows;
        }

        /// <summary>The whole job: ESC @ (reset), the lead bytes (a drawer kick, say) when given,
        /// each band as GS v 0 (normal density, width in bytes and height in rows, low byte
        /// first), ESC d with the feed lines, and GS V 66 0 (feed to the cutter and cut) when cut.</summary>
        public static byte[] Job(byte[] bits, int width, int height, int bandRows, int feedLines, bool cut, byte[] lead)
        {
            int rowBytes = (width + 7) / 8;
            if (bandRows <= 0 || bandRows > 0xFFFF) bandRows = Math.Min(Math.Max(1, height), 0xFFFF);
            List<byte> job = new List<byte>(rowBytes * Math.Max(0, height) + 64);
            job.Add(0x1B); job.Add(0x40);
            if (lead != null) job.AddRange(lead);
            for (int top = 0; top < height; top += bandRows)
            {
                int rows = Math.Min(bandRows, height - top);
                job.Add(0x1D); job.Add(0x76); job.Add(0x30); job.Add(0x00);
                job.Add((byte)(rowBytes & 0xFF)); job.Add((byte)(rowBytes >> 8));
                job.Add((byte)(rows & 0xFF)); job.Add((byte)(rows >> 8));
                int from = top * rowBytes, count = rows * rowBytes;
                for (int i = 0; i < count; i++)
                {
                    int at = from + i;
                    job.Add(bits != null && at < bits.Length ? bits[at] : (byte)0);
                }
            }
            if (feedLines > 0) { job.Add(0x1B); job.Add(0x64); job.Add((byte)Math.Min(255, feedLines)); }
            if (cut) { job.Add(0x1D); job.Add(0x56); job.Add(66); job.Add(0); }
            return job.ToArray();
        }
    }
}
