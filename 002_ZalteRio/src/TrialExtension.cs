using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Trial extensions: the code support reads out (twelve digits), the token the extension
    /// server answers with, and how stored tokens move the trial's end.
    ///
    /// A token is "XT1." + base64url(JSON payload) + "." + base64url(signature). Its payload
    /// can be read, but only the vendor's signature makes it count, and no verifier for that
    /// signature ships in this build: VerifyFor accepts no token, so no token extends the trial
    /// and ExtendedEnd stays at the trial's own end.
    /// </summary>
    public static class TrialExtension
    {
        const string Prefix = "XT1.";

        /// <summary>What a token says.</summary>
        public sealed class Payload
        {
            public string ExtensionId = "";
            public string RequestCode = "";
            public int Days;
            public string IssuedAt = "";
            /// <summary>A fixed end (UTC) the token grants instead of a number of days.</summary>
            public DateTime Until;
        }

        /// <summary>The extension server (the brand API).</summary>
        public static string ApiBase { get { return BrandPack.ApiUrl; } }

        /// <summary>True when there is a server to ask.</summary>
        public static bool Configured { get { return ApiBase.Length > 0; } }

        // ---------------------------------------------------------------- codes

        /// <summary>The twelve digits of a typed extension code (separators, spaces and
        /// Arabic-Indic digits allowed); null when it is not one.</summary>
        public static string ParseCode(string typed)
        {
            string d = PhoneRules.Digits(typed);
            foreach (char c in typed ?? "")
                if (char.IsLetter(c)) return null;
            return d.Length == 12 ? d : null;
        }

        public static string FormatCode(string digits)
        {
            string d = PhoneRules.Digits(digits);
            if (d.Length != 12) return d;
            return d.Substring(0, 4) + "-" + d.Substring(4, 4) + "-" + d.Substring(8, 4);
        }

        /// <summary>A request code's 16 characters, upper case; null when it is not one.</summary>
        public static string ParseRequestCode(string text)
        {
            string n = LicenseKeys.Normalize(text);
            if (n.Length != 16) return null;
            foreach (char c in n) if (!((c >= 'A' && c <= 'Z') || (c >= '2' && c <= '7'))) return null;
            return n;
        }

        /// <summary>A request code in fours ("ABCD-EFGH-IJKL-MNOP").</summary>
        public static string FormatRequestCode(string code)
        {
            string n = LicenseKeys.Normalize(code);
            var sb = new StringBuilder();
            for (int i = 0; i < n.Length; i++)
            {
                if (i > 0 && i % 4 == 0) sb.Append('-');
                sb.Append(n[i]);
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------- tokens

        /// <summary>The pasted text without spaces, line breaks or direction marks.</summary>
        public static string CleanToken(string pasted)
        {
            var sb = new StringBuilder();
            foreach (char c in pasted ?? "")
                if (!char.IsWhiteSpace(c) && c != '\u200E' && c != '\u200F' && c != '\u202A' && c != '\u202C' && c != '\uFEFF') sb.Append(c);
            return sb.ToString();
        }

        /// <summary>True when the text is shaped like a token rather than a code.</summary>
        public static bool LooksLikeToken(string text)
        {
            string t = CleanToken(text);
            if (!t.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            string[] parts = t.Substring(Prefix.Length).Split('.');
            return parts.Length == 2 && parts[0].Length >= 8 && parts[1].Length >= 8 && B64(parts[0]) && B64(parts[1]);
        }

        static bool B64(string s)
        {
            foreach (char c in s)
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_')) return false;
            return true;
        }

        /// <summary>The payload a token carries, read without checking its signature; null when
        /// it cannot be read.</summary>
        static Payload Read(string token)
        {
            string t = CleanToken(token);
            int at = t.IndexOf('@');
            if (at > 0) t = t.Substring(0, at);
            if (!LooksLikeToken(t)) return null;
            try
            {
                object o = TillCommand.Body(t, Prefix);
                var p = new Payload
                {
                    ExtensionId = JsonText.Str(o, "id"),
                    RequestCode = JsonText.Str(o, "code"),
                    Days = JsonText.Int(o, "days", 0),
                    IssuedAt = JsonText.Str(o, "iat"),
                };
                DateTimeOffset until;
                if (Stamps.TryParseIso(JsonText.Str(o, "until"), out until)) p.Until = until.UtcDateTime;
                return p.ExtensionId.Length > 0 ? p : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The extension id a stored token names ("" when it cannot be read).</summary>
        public static string IdOf(string token)
        {
            Payload p = Read(token);
            return p == null ? "" : p.ExtensionId;
        }

        /// <summary>
        /// The token's payload when it is signed by the vendor for this request code; null
        /// otherwise. No signature verifier ships in this build, so every token is refused.
        /// </summary>
        public static Payload VerifyFor(string token, string requestCode)
        {
            // The signature cannot be checked here, and an unchecked token must not count.
            return null;
        }

        /// <summary>How a token is stored: the token and the high-water mark it was applied at.</summary>
        public static string Record(string token, DateTime appliedAt)
        {
            return CleanToken(token) + "@" + appliedAt.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The stored tokens of both lists, each extension once (the first kept).</summary>
        public static List<string> Union(IEnumerable<string> a, IEnumerable<string> b)
        {
            var list = new List<string>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (IEnumerable<string> src in new[] { a, b })
            {
                if (src == null) continue;
                foreach (string raw in src)
                {
                    string t = CleanToken(raw);
                    if (t.Length == 0) continue;
                    string id = IdOf(t);
                    string key = id.Length > 0 ? "id:" + id : "t:" + t;
                    if (ids.Add(key)) list.Add(t);
                }
            }
            return list;
        }

        /// <summary>The trial's end with every token verified for this request code added,
        /// each extension once.</summary>
        public static DateTime ExtendedEnd(IEnumerable<string> tokens, string requestCode, DateTime baseEnd, Func<DateTime, DateTime> toLocal)
        {
            DateTime end = baseEnd;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (tokens == null) return end;
            foreach (string t in tokens)
            {
                Payload p = VerifyFor(t, requestCode);
                if (p == null || !seen.Add(p.ExtensionId)) continue;
                if (p.Days > 0) end = end.AddDays(p.Days);
                if (p.Until > DateTime.MinValue)
                {
                    DateTime u = toLocal != null ? toLocal(p.Until) : p.Until;
                    if (u > end) end = u;
                }
            }
            return end;
        }
    }
}
