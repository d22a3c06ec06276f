using System;

namespace ZalteRio
{
    /// <summary>Account passwords: stored only as a salted PBKDF2 hash, never as typed.</summary>
    public static class Passwords
    {
        public const string Algo = "pbkdf2";

        /// <summary>Gives the account a fresh salt and the hash of the password under it.</summary>
        public static void Set(User u, string password)
        {
            if (u == null) throw new ArgumentNullException("u");
            string salt, hash;
            PasswordHash.Make(password ?? "", out salt, out hash);
            u.Salt = salt;
            u.Hash = hash;
            u.PwAlgo = Algo;
        }

        /// <summary>True when the password matches the account's stored hash. An account with
        /// no hash stored never matches.</summary>
        public static bool Verify(User u, string password)
        {
            if (u == null || string.IsNullOrEmpty(u.Hash)) return false;
            string algo = string.IsNullOrEmpty(u.PwAlgo) ? Algo : u.PwAlgo;
            return PasswordHash.Verify(algo, u.Salt ?? "", u.Hash, password ?? "");
        }
    }
}
