using System;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>Salted password hashes, as the accounts, the price checker's menu PIN and the
    /// cloud's offline sign-in keep them: "pbkdf2" is PBKDF2 with HMAC-SHA256, 20 000 rounds, a
    /// 16-byte random salt and a 32-byte result, both stored as Base64. Nothing else is stored.</summary>
    public static class PasswordHash
    {
        public const string Pbkdf2 = "pbkdf2";
        public const int Rounds = 20000;
        const int SaltBytes = 16, HashBytes = 32;

        /// <summary>A fresh salt and the hash of the password under it.</summary>
        public static void Make(string password, out string salt, out string hash)
        {
            byte[] s = new byte[SaltBytes];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(s);
            salt = Convert.ToBase64String(s);
            hash = Convert.ToBase64String(Derive(password ?? "", s, Rounds, HashBytes));
        }

        /// <summary>Whether the password gives the stored hash under the stored salt. An unknown
        /// algorithm, a blank hash or an unreadable salt never matches.</summary>
        public static bool Verify(string algo, string salt, string hash, string password)
        {
            if (string.IsNullOrEmpty(hash)) return false;
            if (!string.Equals((algo ?? "").Trim(), Pbkdf2, StringComparison.OrdinalIgnoreCase)) return false;
            byte[] s, want;
            try { s = Convert.FromBase64String(salt ?? ""); want = Convert.FromBase64String(hash); }
            catch (FormatException) { return false; }
            if (want.Length == 0) return false;
            byte[] got = Derive(password ?? "", s, Rounds, want.Length);
            // Compared in full whatever differs, so the time taken tells nothing.
            int diff = got.Length ^ want.Length;
            for (int i = 0; i < want.Length && i < got.Length; i++) diff |= got[i] ^ want[i];
            return diff == 0;
        }

        static byte[] Derive(string password, byte[] salt, int rounds, int length)
        {
            // PBKDF2 (RFC 8018) with HMAC-SHA256, written out so it does not depend on which
            // hash Rfc2898DeriveBytes picks on this framework.
            using (HMACSHA256 mac = new HMACSHA256(Encoding.UTF8.GetBytes(password)))
            {
                byte[] output = new byte[length];
                int blocks = (length + 31) / 32;
                byte[] input = new byte[salt.Length + 4];
                Buffer.BlockCopy(salt, 0, input, 0, salt.Length);
                for (int b = 1; b <= blocks; b++)
                {
                    input[salt.Length] = (byte)(b >> 24);
                    input[salt.Length + 1] = (byte)(b >> 16);
                    input[salt.Length + 2] = (byte)(b >> 8);
                    input[salt.Length + 3] = (byte)b;
                    byte[] u = mac.ComputeHash(input);
                    byte[] t = (byte[])u.Clone();
                    for (int r = 1; r < rounds; r++)
                    {
                        u = mac.ComputeHash(u);
                        for (int i = 0; i < t.Length; i++) t[i] ^= u[i];
                    }
                    int at = (b - 1) * 32;
                    Buffer.BlockCopy(t, 0, output, at, Math.Min(32, length - at));
                }
                return output;
            }
        }
    }
}
