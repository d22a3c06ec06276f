using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The portal's signed "take these settings" command. A token is "SC1." + base64url(JSON
    /// payload) + "." + base64url(signature); the payload names the command ("settings"), the
    /// target's request code, a nonce, and the package it stands for (its SHA-256 and size), so
    /// the bytes downloaded afterwards can be held against what was signed.
    ///
    /// Like the vendor's other commands (TillCommand, TrialExtension), only the vendor's
    /// signature makes a token count and no verifier for it ships in this build: VerifyFor
    /// accepts no token, so no package from the portal is ever applied on this build's word.
    /// </summary>
    public static class SettingsCommand
    {
        const string Prefix = "SC1.";

        public sealed class Payload
        {
            public string Command = "";
            public string RequestCode = "";
            public string Nonce = "";
            /// <summary>Lowercase hex SHA-256 of the package.</summary>
            public string Sha256 = "";
            public long Size;
            public string IssuedAt = "";
        }

        /// <summary>The payload a token carries, read without its signature; null when it cannot be
        /// read or is not a settings command with a usable nonce and package hash.</summary>
        public static Payload Read(string token)
        {
            try
            {
                object o = TillCommand.Body(token, Prefix);
                Payload p = new Payload
                {
                    Command = JsonText.Str(o, "cmd"),
                    RequestCode = JsonText.Str(o, "code"),
                    Nonce = JsonText.Str(o, "nonce").ToLowerInvariant(),
                    Sha256 = JsonText.Str(o, "sha256").ToLowerInvariant(),
                    Size = JsonText.Long(o, "size"),
                    IssuedAt = JsonText.Str(o, "iat"),
                };
                if (p.Command != "settings" || !IsHex(p.Nonce, 16, 64) || !IsHex(p.Sha256, 64, 64) || p.Size <= 0) return null;
                return p;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The payload when the vendor signed the token for this request code; null otherwise.
        /// No signature verifier ships in this build, so every token is refused.
        /// </summary>
        public static Payload VerifyFor(string token, string requestCode)
        {
            Payload p = Read(token);
            if (p == null) return null;
            string code = TrialExtension.ParseRequestCode(p.RequestCode);
            if (code == null || code != TrialExtension.ParseRequestCode(requestCode)) return null;
            // The signature cannot be checked here, and an unchecked command must not count.
            return Verified(token) ? p : null;
        }

        static bool Verified(string token)
        {
            return false;
        }

        /// <summary>True when the downloaded bytes are exactly the package the payload names
        /// (size and SHA-256).</summary>
        public static bool Matches(Payload p, byte[] package)
        {
            if (p == null || package == null || package.LongLength != p.Size) return false;
            return TillSigning.SameHex(TillSigning.Sha256Hex(package), p.Sha256);
        }

        /// <summary>True for hex digits only, between min and max characters long.</summary>
        public static bool IsHex(string s, int min, int max)
        {
            if (s == null || s.Length < min || s.Length > max) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            return true;
        }
    }
}
