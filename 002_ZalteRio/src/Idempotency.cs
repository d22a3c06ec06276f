using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The permanent idempotency key of one cloud write: the device id and the till's own
    /// sequence number, "&lt;device&gt;~&lt;seq&gt;". The sequence never repeats on a till, so a key
    /// names one claim forever; the server answers a key it has seen with the stored result.
    /// </summary>
    public static class Idempotency
    {
        public const char Separator = '~';

        public static string KeyFor(string device, long seq)
        {
            if (string.IsNullOrEmpty(device)) throw new ArgumentException("no device for an idempotency key");
            if (seq <= 0) throw new ArgumentOutOfRangeException("seq");
            return device + Separator + seq.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Splits a key made by KeyFor. False for anything else (a non-cloud sale key,
        /// an empty text, a sequence that is not a positive number).</summary>
        public static bool TryParse(string key, out string device, out long seq)
        {
            device = ""; seq = 0;
            if (string.IsNullOrEmpty(key)) return false;
            int cut = key.LastIndexOf(Separator);
            if (cut <= 0 || cut == key.Length - 1) return false;
            string tail = key.Substring(cut + 1);
            foreach (char c in tail) if (c < '0' || c > '9') return false;
            long n;
            if (!long.TryParse(tail, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n <= 0) return false;
            device = key.Substring(0, cut);
            seq = n;
            return true;
        }
    }
}
