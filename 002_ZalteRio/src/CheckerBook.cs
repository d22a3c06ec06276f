using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>The price checkers the till knows (price-checkers.json): adding one gives an
    /// 8-digit pairing code that works for 10 minutes; the handheld that types it gets a token,
    /// and every later request is known by that token. Codes and tokens are stored only as
    /// SHA-256 hashes.
    ///
    /// The file: {"v":1,"devices":[{"id","name","created","last_seen","last_ip","pair_hash",
    /// "pair_until","token_hash"}]}, times as "yyyy-MM-dd HH:mm:ss" (local time, "" for none).</summary>
    public sealed class CheckerBook
    {
        public const int MaxDevices = 50;
        public const int CodeMinutes = 10;
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        public List<CheckerDevice> Devices = new List<CheckerDevice>();

        public CheckerDevice Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (CheckerDevice d in Devices) if (d.Id == id) return d;
            return null;
        }

        /// <summary>A new device waiting for its code; null when the book is full.</summary>
        public CheckerDevice Add(string name, DateTime now, out string code)
        {
            code = "";
            if (Devices.Count >= MaxDevices) return null;
            string n = (name ?? "").Trim();
            if (n.Length > 60) n = n.Substring(0, 60);
            CheckerDevice d = new CheckerDevice { Id = NewId(), Name = n, Created = now };
            Devices.Add(d);
            code = NewCode(d, now);
            return d;
        }

        /// <summary>A new pairing code for the device; its token stops working at once.</summary>
        public string Renew(CheckerDevice d, DateTime now)
        {
            if (d == null) return "";
            d.TokenHash = "";
            return NewCode(d, now);
        }

        public bool Remove(string id)
        {
            CheckerDevice d = Find(id);
            return d != null && Devices.Remove(d);
        }

        /// <summary>The paired device that holds this token; null for a blank or unknown one.</summary>
        public CheckerDevice Authenticate(string token)
        {
            string t = (token ?? "").Trim();
            if (t.Length < 16) return null;
            string h = Hash(t);
            foreach (CheckerDevice d in Devices)
                if (d.Paired && Same(d.TokenHash, h)) return d;
            return null;
        }

        /// <summary>Pairs the device whose code this is: it gets a token (returned once, kept
        /// only as a hash) and the code is used up. Null with error "bad_code" for a code that
        /// is not one, "expired" for a code whose 10 minutes are over.</summary>
        public CheckerDevice Pair(string code, DateTime now, out string token, out string error)
        {
            token = ""; error = "";
            string c = Digits(code);
            if (c.Length != 8) { error = "bad_code"; return null; }
            string h = Hash(c);
            foreach (CheckerDevice d in Devices)
            {
                if (!Same(d.PairHash, h)) continue;
                if (!d.Waiting(now)) { error = "expired"; return null; }
                token = NewToken();
                d.TokenHash = Hash(token);
                d.PairHash = "";
                d.PairUntil = DateTime.MinValue;
                d.LastSeen = now;
                return d;
            }
            error = "bad_code";
            return null;
        }

        // ------------------------------------------------------------------ the file

        public static CheckerBook Parse(string text)
        {
            CheckerBook b = new CheckerBook();
            if (string.IsNullOrWhiteSpace(text)) return b;
            object root;
            try { root = JsonText.Parse(text); }
            catch (FormatException ex) { Store.Log("price checker: price-checkers.json is not readable: " + ex.Message); return b; }
            foreach (object o in JsonText.Arr(root, "devices"))
            {
                string id = JsonText.Str(o, "id");
                if (id.Length == 0 || b.Find(id) != null) continue;
                b.Devices.Add(new CheckerDevice
                {
                    Id = id,
                    Name = JsonText.Str(o, "name"),
                    Created = Time(JsonText.Str(o, "created")),
                    LastSeen = Time(JsonText.Str(o, "last_seen")),
                    LastIp = JsonText.Str(o, "last_ip"),
                    PairHash = JsonText.Str(o, "pair_hash"),
                    PairUntil = Time(JsonText.Str(o, "pair_until")),
                    TokenHash = JsonText.Str(o, "token_hash"),
                });
            }
            return b;
        }

        public string Write()
        {
            List<object> list = new List<object>();
            foreach (CheckerDevice d in Devices)
                list.Add(JsonText.Obj()
                    .Set("id", d.Id).Set("name", d.Name ?? "")
                    .Set("created", Time(d.Created)).Set("last_seen", Time(d.LastSeen)).Set("last_ip", d.LastIp ?? "")
                    .Set("pair_hash", d.PairHash ?? "").Set("pair_until", Time(d.PairUntil))
                    .Set("token_hash", d.TokenHash ?? ""));
            return JsonText.Write(JsonText.Obj().Set("v", 1).Set("devices", list));
        }

        // ------------------------------------------------------------------ helpers

        string NewCode(CheckerDevice d, DateTime now)
        {
            // A code no other waiting device has, so the code alone says which device pairs.
            for (int tries = 0; ; tries++)
            {
                string code = RandomDigits(8);
                string h = Hash(code);
                bool clash = false;
                foreach (CheckerDevice o in Devices)
                    if (o != d && o.Waiting(now) && Same(o.PairHash, h)) clash = true;
                if (clash && tries < 20) continue;
                d.PairHash = h;
                d.PairUntil = now.AddMinutes(CodeMinutes);
                return code;
            }
        }

        static string NewId()
        {
            return "chk-" + TillSigning.Hex(RandomBytes(6));
        }

        static string NewToken()
        {
            return Convert.ToBase64String(RandomBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static string RandomDigits(int n)
        {
            StringBuilder sb = new StringBuilder(n);
            while (sb.Length < n)
                foreach (byte x in RandomBytes(n))
                    // 250 is a multiple of 10: bytes above it would favour the low digits.
                    if (x < 250 && sb.Length < n) sb.Append((char)('0' + x % 10));
            return sb.ToString();
        }

        static byte[] RandomBytes(int n)
        {
            byte[] b = new byte[n];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        /// <summary>The code as typed, Arabic-Indic digits read as digits, spaces and dashes dropped.</summary>
        static string Digits(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in s ?? "")
            {
                if (ch >= '0' && ch <= '9') sb.Append(ch);
                else if (ch >= '\u0660' && ch <= '\u0669') sb.Append((char)('0' + (ch - '\u0660')));
                else if (ch >= '\u06F0' && ch <= '\u06F9') sb.Append((char)('0' + (ch - '\u06F0')));
                else if (ch == ' ' || ch == '-') continue;
                else return "";
            }
            return sb.ToString();
        }

        static string Hash(string s)
        {
            return CatalogUpdateDesk.Sha(Encoding.UTF8.GetBytes(s));
        }

        static bool Same(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        static string Time(DateTime t)
        {
            return t == DateTime.MinValue ? "" : t.ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        static DateTime Time(string s)
        {
            DateTime t;
            return DateTime.TryParseExact((s ?? "").Trim(), TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? t : DateTime.MinValue;
        }
    }
}
