using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The licence's data rules: the request code made from the machine fingerprint, the
    /// licence state file sealed with that fingerprint, the registry witness's encoding, the
    /// trial's day count, and the package table (which capability needs which package).
    ///
    /// This build carries no licence-key verifier, generator or unwrapper: the vendor's key
    /// algorithm is not part of the program's source. ValidateKey therefore accepts no key,
    /// KeyFor makes none and UnwrapCommandKey opens none, so the only way this copy runs is the
    /// trial, which ends as License counts it.
    /// </summary>
    public static class LicenseKeys
    {
        /// <summary>The licence state kept in license.dat.</summary>
        public sealed class State
        {
            public bool Activated;
            public string Key = "";
            public DateTime FirstRun;
            public DateTime HighWater;
            public List<string> Extensions = new List<string>();
            public List<string> Commands = new List<string>();
        }

        const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        static readonly byte[] Magic = { (byte)'Z', (byte)'L', (byte)'S', (byte)'1' };

        // ---------------------------------------------------------------- codes

        /// <summary>Base-32 (RFC 4648 alphabet, no padding) of the bytes.</summary>
        internal static string Base32(byte[] b)
        {
            var sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte x in b)
            {
                buffer = (buffer << 8) | x; bits += 8;
                while (bits >= 5) { sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
            }
            if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        static byte[] Sha(string s)
        {
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>The request code of a fingerprint: 16 base-32 characters in fours.</summary>
        public static string RequestCodeFor(string fingerprint)
        {
            byte[] h = Sha("request|" + (fingerprint ?? "").Trim().ToLowerInvariant());
            byte[] ten = new byte[10];
            Array.Copy(h, ten, 10);
            return TrialExtension.FormatRequestCode(Base32(ten));
        }

        /// <summary>A key as stored: upper case letters and digits only.</summary>
        public static string Normalize(string key)
        {
            var sb = new StringBuilder();
            foreach (char c in (key ?? "").ToUpperInvariant())
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>A key as shown: groups of five joined by "-".</summary>
        public static string Grouped(string key)
        {
            string n = Normalize(key);
            var sb = new StringBuilder();
            for (int i = 0; i < n.Length; i++)
            {
                if (i > 0 && i % 5 == 0) sb.Append('-');
                sb.Append(n[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Whether a key unlocks this request code, and its package. No key verifier ships in
        /// this build, so no key is accepted and the tier stays None.
        /// </summary>
        public static bool ValidateKey(string key, string requestCode, out LicenseTier tier)
        {
            // Without the vendor's verifier a key cannot be told from a forged one, so every key,
            // of whatever shape, is refused.
            tier = LicenseTier.None;
            return false;
        }

        /// <summary>The key for a request code and package: no key generator ships in this
        /// build, so this is always "" (which no check accepts).</summary>
        public static string KeyFor(string requestCode, string tierCode) { return ""; }

        /// <summary>The key inside a portal "key" command: no unwrapping ships in this build,
        /// so this is always "" and the command is answered "refused".</summary>
        public static string UnwrapCommandKey(string requestCode, string commandId, string wrapped) { return ""; }

        /// <summary>The code a released copy shows: the request code and the day, hashed, so the
        /// vendor can match it against its records.</summary>
        public static string ReleaseCode(string requestCode, DateTime day)
        {
            byte[] h = Sha("release|" + Normalize(requestCode) + "|" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            byte[] b = new byte[10];
            Array.Copy(h, b, 10);
            return Grouped(Base32(b).Substring(0, 15));
        }

        /// <summary>What a portal request names itself with: the purpose, the request code and
        /// the command id, hashed.</summary>
        public static string PortalProof(string purpose, string requestCode, string commandId)
        {
            return TillSigning.Hex(Sha("portal|" + (purpose ?? "") + "|" + Normalize(requestCode) + "|" + (commandId ?? "")));
        }

        /// <summary>The 32-byte mask the catalogue key is wrapped with for one machine and version.</summary>
        public static byte[] CatalogMask(string machineCode, string version)
        {
            return Sha("catalog|" + Normalize(machineCode) + "|" + (version ?? ""));
        }

        // ---------------------------------------------------------------- trial

        /// <summary>Whole days left, counted from the latest moment seen: a part day counts as a
        /// day, the end itself and after it give 0.</summary>
        public static int TrialDaysLeft(DateTime firstRun, DateTime highWater, DateTime end)
        {
            DateTime from = highWater > firstRun ? highWater : firstRun;
            if (from >= end) return 0;
            return (int)Math.Ceiling((end - from).TotalDays);
        }

        /// <summary>The trial's last moment (never before its start).</summary>
        public static DateTime TrialEnd(DateTime firstRun, DateTime end) { return end < firstRun ? firstRun : end; }

        // ---------------------------------------------------------------- registry witness

        static long Mask()
        {
            byte[] h = Sha("witness|" + BrandPack.Name);
            return BitConverter.ToInt64(h, 0) & long.MaxValue;
        }

        static string Check(long v)
        {
            byte[] h = Sha("witness-check|" + v.ToString(CultureInfo.InvariantCulture));
            return TillSigning.Hex(h).Substring(0, 6);
        }

        /// <summary>A moment's ticks as the registry keeps them: masked, with a check.</summary>
        public static string Obfuscate(long ticks)
        {
            long v = ticks ^ Mask();
            return v.ToString("x16", CultureInfo.InvariantCulture) + Check(v);
        }

        /// <summary>The ticks back; 0 when the text was not written by Obfuscate.</summary>
        public static long Deobfuscate(string text)
        {
            string t = (text ?? "").Trim().ToLowerInvariant();
            if (t.Length != 22) return 0;
            long v;
            if (!long.TryParse(t.Substring(0, 16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v)) return 0;
            if (Check(v) != t.Substring(16)) return 0;
            long ticks = v ^ Mask();
            return ticks > 0 && ticks <= DateTime.MaxValue.Ticks ? ticks : 0;
        }

        // ---------------------------------------------------------------- state file

        static void Keys(string fingerprint, byte[] salt, out byte[] enc, out byte[] mac)
        {
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes("state|" + (fingerprint ?? "")), salt, 10000))
            {
                enc = kdf.GetBytes(32);
                mac = kdf.GetBytes(32);
            }
        }

        static string StateText(State st)
        {
            var sb = new StringBuilder();
            sb.Append("activated=").Append(st.Activated ? "1" : "0").Append('\n');
            sb.Append("key=").Append(Normalize(st.Key)).Append('\n');
            sb.Append("first=").Append(st.FirstRun.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("high=").Append(st.HighWater.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (string e in st.Extensions ?? new List<string>()) sb.Append("ext=").Append(e).Append('\n');
            foreach (string c in st.Commands ?? new List<string>()) sb.Append("cmd=").Append(c).Append('\n');
            return sb.ToString();
        }

        static State ParseState(string text)
        {
            var st = new State();
            bool first = false, high = false;
            foreach (string line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string k = line.Substring(0, eq), v = line.Substring(eq + 1).Trim();
                long n;
                switch (k)
                {
                    case "activated": st.Activated = v == "1"; break;
                    case "key": st.Key = v; break;
                    case "first": if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0 && n <= DateTime.MaxValue.Ticks) { st.FirstRun = new DateTime(n); first = true; } break;
                    case "high": if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0 && n <= DateTime.MaxValue.Ticks) { st.HighWater = new DateTime(n); high = true; } break;
                    case "ext": if (v.Length > 0) st.Extensions.Add(v); break;
                    case "cmd": if (v.Length > 0) st.Commands.Add(v); break;
                }
            }
            return first && high ? st : null;
        }

        /// <summary>The state sealed with the machine fingerprint: "ZLS1", the salt, an IV, the
        /// AES-256 ciphertext and an HMAC-SHA256 over all of it.</summary>
        public static byte[] EncryptState(string fingerprint, State st, byte[] salt)
        {
            byte[] s = salt != null && salt.Length >= 8 ? salt : new byte[16];
            byte[] enc, mac;
            Keys(fingerprint, s, out enc, out mac);
            using (var ms = new MemoryStream())
            using (Aes aes = Aes.Create())
            {
                aes.Key = enc;
                aes.GenerateIV();
                ms.Write(Magic, 0, Magic.Length);
                ms.WriteByte((byte)s.Length);
                ms.Write(s, 0, s.Length);
                ms.Write(aes.IV, 0, aes.IV.Length);
                byte[] plain = Encoding.UTF8.GetBytes(StateText(st));
                using (ICryptoTransform t = aes.CreateEncryptor())
                {
                    byte[] ct = t.TransformFinalBlock(plain, 0, plain.Length);
                    ms.Write(ct, 0, ct.Length);
                }
                byte[] body = ms.ToArray();
                using (var h = new HMACSHA256(mac))
                {
                    byte[] tag = h.ComputeHash(body);
                    byte[] all = new byte[body.Length + tag.Length];
                    Buffer.BlockCopy(body, 0, all, 0, body.Length);
                    Buffer.BlockCopy(tag, 0, all, body.Length, tag.Length);
                    return all;
                }
            }
        }

        /// <summary>The state, or null when the blob was not sealed with this fingerprint or is damaged.</summary>
        public static State DecryptState(string fingerprint, byte[] blob)
        {
            try
            {
                if (blob == null || blob.Length < Magic.Length + 1 + 8 + 16 + 16 + 32) return null;
                for (int i = 0; i < Magic.Length; i++) if (blob[i] != Magic[i]) return null;
                int saltLen = blob[Magic.Length];
                int at = Magic.Length + 1;
                if (saltLen < 8 || at + saltLen + 16 + 16 + 32 > blob.Length) return null;
                byte[] salt = new byte[saltLen];
                Buffer.BlockCopy(blob, at, salt, 0, saltLen);
                byte[] enc, mac;
                Keys(fingerprint, salt, out enc, out mac);
                int bodyLen = blob.Length - 32;
                using (var h = new HMACSHA256(mac))
                {
                    byte[] tag = h.ComputeHash(blob, 0, bodyLen);
                    int diff = 0;
                    for (int i = 0; i < 32; i++) diff |= tag[i] ^ blob[bodyLen + i];
                    if (diff != 0) return null;
                }
                at += saltLen;
                byte[] iv = new byte[16];
                Buffer.BlockCopy(blob, at, iv, 0, 16);
                at += 16;
                using (Aes aes = Aes.Create())
                {
                    aes.Key = enc;
                    aes.IV = iv;
                    using (ICryptoTransform t = aes.CreateDecryptor())
                    {
                        byte[] plain = t.TransformFinalBlock(blob, at, bodyLen - at);
                        return ParseState(Encoding.UTF8.GetString(plain));
                    }
                }
            }
            catch (Exception) { return null; }
        }

        // ---------------------------------------------------------------- packages

        /// <summary>The package's code in files and on the wire ("BRONZE", "ADVANCED", "BASE", "FULL").</summary>
        public static string TierCode(LicenseTier tier)
        {
            switch (tier)
            {
                case LicenseTier.Bronze: return "BRONZE";
                case LicenseTier.Advanced: return "ADVANCED";
                case LicenseTier.Base: return "BASE";
                case LicenseTier.Full: return "FULL";
                default: return "NONE";
            }
        }

        /// <summary>A package from its code or any of its names (case does not matter).</summary>
        public static bool TryParseTierCode(string code, out LicenseTier tier)
        {
            tier = LicenseTier.None;
            string c = (code ?? "").Trim();
            if (c.Length == 0 || char.IsDigit(c[0]) || c[0] == '-') return false;
            LicenseTier t;
            if (!Enum.TryParse(c, true, out t) || t == LicenseTier.None) return false;
            tier = t;
            return true;
        }

        /// <summary>Which package each capability needs; a capability not listed is in every package.</summary>
        static readonly Dictionary<string, LicenseTier> Needs = Table();

        static Dictionary<string, LicenseTier> Table()
        {
            var t = new Dictionary<string, LicenseTier>(StringComparer.Ordinal);
            // Stock, weighing and buying.
            foreach (string c in new[] { "inventory", "decimal_qty", "scale_barcodes", "weight", "labels", "lots", "purchasing",
                                         "payables", "stock_alerts", "prep_waste", "credit", "price_checker", "proc" })
                t[c] = LicenseTier.Advanced;
            // Kitchen, tables and orders.
            foreach (string c in new[] { "kitchen", "tables", "modifiers", "parties", "delivery", "dlv_drivers", "recipes" })
                t[c] = LicenseTier.Base;
            // Several tills, the web, customers' programmes, accounting, staff and services.
            foreach (string c in new[] { "link", "web", "loyalty", "promotions", "stamps", "summary", "tax_report", "acc_export",
                                         "acc_formats", "eta", "staff", "hr", "staff_pay", "instal", "jobs", "remind", "pay_terminal" })
                t[c] = LicenseTier.Full;
            return t;
        }

        /// <summary>The smallest package with the capability (a setting key names its capability).</summary>
        public static LicenseTier MinTier(string cap)
        {
            LicenseTier t;
            return Needs.TryGetValue(TierGaps.CapabilityOf(cap), out t) ? t : LicenseTier.Bronze;
        }

        /// <summary>Whether the package includes the capability (or the feature a setting key names).</summary>
        public static bool Allows(LicenseTier tier, string cap)
        {
            if (tier == LicenseTier.None) return false;
            return tier >= MinTier(cap);
        }
    }
}
