using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The vendor's signed commands to one till (block, unblock), pushed through the portal and
    /// kept by License. A token is "TC1." + base64url(JSON payload) + "." + base64url(signature);
    /// the payload names the command, the request code, the moment it was issued and a nonce.
    /// Only the vendor's signature makes a command count and no verifier for it ships in this
    /// build, so Decide refuses every token and Newest finds no command in force: no stored or
    /// pushed command can block this till or lift a block.
    /// </summary>
    public static class TillCommand
    {
        const string Prefix = "TC1.";

        public enum Outcome { Applied, AlreadyApplied, Stale, Refused }

        public sealed class Payload
        {
            public string Command = "";
            public string RequestCode = "";
            public string IssuedAt = "";
            public string Nonce = "";
            public bool IsBlock { get { return Command == "block"; } }
        }

        /// <summary>The payload of a token, read without its signature; null when it cannot be read.</summary>
        static Payload Read(string token)
        {
            try
            {
                object o = Body(token, Prefix);
                var p = new Payload
                {
                    Command = JsonText.Str(o, "cmd"),
                    RequestCode = JsonText.Str(o, "code"),
                    IssuedAt = JsonText.Str(o, "iat"),
                    Nonce = JsonText.Str(o, "nonce"),
                };
                return p.Nonce.Length >= 8 && (p.Command == "block" || p.Command == "unblock") ? p : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The JSON a "PREFIX" + base64url(payload) + "." + base64url(signature) token carries, read
        /// without its signature; null when the token is not shaped so.</summary>
        internal static object Body(string token, string prefix)
        {
            string t = TrialExtension.CleanToken(token);
            if (!t.StartsWith(prefix, StringComparison.Ordinal)) return null;
            string[] parts = t.Substring(prefix.Length).Split('.');
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return null;
            string b = parts[0].Replace('-', '+').Replace('_', '/');
            while (b.Length % 4 != 0) b += "=";
            return JsonText.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b)));
        }

        /// <summary>The payload when the vendor signed the token for this request code; never,
        /// in this build.</summary>
        static Payload Verified(string token, string requestCode)
        {
            return null;
        }

        /// <summary>
        /// What a new command does given the stored ones: Refused when it is not a signed command
        /// for this request code, AlreadyApplied when its nonce is stored, Stale when a newer
        /// command is in force, Applied otherwise. The payload is given whenever it can be read.
        /// </summary>
        public static Outcome Decide(IEnumerable<string> stored, string token, string requestCode, out Payload p)
        {
            p = Read(token);
            Payload v = Verified(token, requestCode);
            if (v == null) return Outcome.Refused;
            p = v;
            foreach (string s in stored ?? new string[0])
            {
                Payload o = Verified(s, requestCode);
                if (o == null) continue;
                if (o.Nonce == v.Nonce) return Outcome.AlreadyApplied;
                if (Later(o, v)) return Outcome.Stale;
            }
            return Outcome.Applied;
        }

        /// <summary>The newest signed command for this request code among the stored ones; null when none.</summary>
        public static Payload Newest(IEnumerable<string> stored, string requestCode)
        {
            Payload best = null;
            foreach (string s in stored ?? new string[0])
            {
                Payload p = Verified(s, requestCode);
                if (p != null && (best == null || Later(p, best))) best = p;
            }
            return best;
        }

        static bool Later(Payload a, Payload b)
        {
            DateTimeOffset x, y;
            bool hx = Stamps.TryParseIso(a.IssuedAt, out x), hy = Stamps.TryParseIso(b.IssuedAt, out y);
            if (hx && hy) return x > y;
            return hx && !hy;
        }

        /// <summary>The tokens of both lists, each once, in order.</summary>
        public static List<string> Union(IEnumerable<string> a, IEnumerable<string> b)
        {
            var list = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (IEnumerable<string> src in new[] { a, b })
            {
                if (src == null) continue;
                foreach (string raw in src)
                {
                    string t = (raw ?? "").Trim();
                    if (t.Length > 0 && seen.Add(t)) list.Add(t);
                }
            }
            return list;
        }
    }
}
