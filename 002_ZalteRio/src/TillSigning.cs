using System;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The hex and hash helpers the cloud link signs with: lowercase hex, SHA-256 in hex, an
    /// HMAC-SHA256 request signature, and a constant-time comparison of two hex strings.
    /// </summary>
    public static class TillSigning
    {
        public static string Hex(byte[] b)
        {
            if (b == null) return "";
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2", Fmt.Inv));
            return sb.ToString();
        }

        /// <summary>Hex (either case, no separators) to bytes. Anything else throws a
        /// FormatException, so a damaged secret never reads as a short one.</summary>
        public static byte[] FromHex(string hex)
        {
            string h = (hex ?? "").Trim();
            if (h.Length % 2 != 0) throw new FormatException("odd hex length");
            byte[] b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                int hi = Nibble(h[2 * i]), lo = Nibble(h[2 * i + 1]);
                if (hi < 0 || lo < 0) throw new FormatException("not hex");
                b[i] = (byte)((hi << 4) | lo);
            }
            return b;
        }

        private static int Nibble(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(data ?? new byte[0]));
        }

        public static string HmacHex(byte[] key, string message)
        {
            using (HMACSHA256 h = new HMACSHA256(key ?? new byte[0]))
                return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(message ?? "")));
        }

        /// <summary>True when both are the same hex, ignoring case. The time taken does not depend
        /// on where they differ, so a stored hash cannot be guessed one character at a time.</summary>
        public static bool SameHex(string a, string b)
        {
            if (a == null || b == null || a.Length != b.Length || a.Length == 0) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= char.ToLowerInvariant(a[i]) ^ char.ToLowerInvariant(b[i]);
            return diff == 0;
        }

        /// <summary>n random bytes from the system's cryptographic generator.</summary>
        public static byte[] RandomBytes(int n)
        {
            byte[] b = new byte[n];
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(b);
            return b;
        }
    }
}
