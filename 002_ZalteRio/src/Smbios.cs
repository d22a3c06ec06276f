using System;
using System.Text;

namespace ZalteRio
{
    /// <summary>Reads the firmware's SMBIOS table as Windows returns it (GetSystemFirmwareTable 'RSMB').</summary>
    public static class Smbios
    {
        /// <summary>
        /// The system UUID of the System Information structure (type 1), as
        /// "XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX"; null when the table has none or the firmware
        /// left it unset (all zeros or all FF). The buffer starts with the 8-byte RawSMBIOSData
        /// header (method, major, minor, DMI revision, table length); from SMBIOS 2.6 the first
        /// three fields of the UUID are little-endian.
        /// </summary>
        public static string SystemUuid(byte[] raw)
        {
            if (raw == null || raw.Length < 8) return null;
            int major = raw[1], minor = raw[2];
            int length = BitConverter.ToInt32(raw, 4);
            int end = Math.Min(raw.Length, 8 + Math.Max(0, length));
            int p = 8;
            while (p + 4 <= end)
            {
                int type = raw[p], len = raw[p + 1];
                if (len < 4 || p + len > end) return null;
                if (type == 1 && len >= 0x19) return Uuid(raw, p + 8, major > 2 || (major == 2 && minor >= 6));
                if (type == 127) return null;
                // The strings after the formatted area end with two zero bytes.
                int s = p + len;
                while (s + 1 < end && !(raw[s] == 0 && raw[s + 1] == 0)) s++;
                p = s + 2;
            }
            return null;
        }

        static string Uuid(byte[] b, int at, bool littleEndian)
        {
            bool zeros = true, ones = true;
            for (int i = 0; i < 16; i++) { if (b[at + i] != 0) zeros = false; if (b[at + i] != 0xFF) ones = false; }
            if (zeros || ones) return null;
            int[] order = littleEndian
                ? new[] { 3, 2, 1, 0, 5, 4, 7, 6, 8, 9, 10, 11, 12, 13, 14, 15 }
                : new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
            var sb = new StringBuilder(36);
            for (int i = 0; i < 16; i++)
            {
                if (i == 4 || i == 6 || i == 8 || i == 10) sb.Append('-');
                sb.Append(b[at + order[i]].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
