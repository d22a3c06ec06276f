using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The keys of payment attempts: "&lt;sale key&gt;:&lt;kind&gt;&lt;n&gt;", p for a
    /// charge, r for a refund, v for a void, n counting the attempts for that sale ("D3F9…:p1",
    /// then "D3F9…:p2" after a decline). The sale key is everything before the last ':'.</summary>
    public static class PaymentKeys
    {
        public const char Separator = ':';

        public static string Letter(PaymentKind kind)
        {
            return kind == PaymentKind.Refund ? "r" : kind == PaymentKind.Void ? "v" : "p";
        }

        public static string Make(string saleKey, PaymentKind kind, int n)
        {
            return (saleKey ?? "") + Separator + Letter(kind) + n.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The sale key of an attempt's key; the key itself when it has no attempt part.</summary>
        public static string SaleOf(string key)
        {
            string k = key ?? "";
            int cut = k.LastIndexOf(Separator);
            if (cut <= 0 || cut == k.Length - 1) return k;
            string tail = k.Substring(cut + 1);
            if (tail.Length < 2 || "prv".IndexOf(tail[0]) < 0) return k;
            for (int i = 1; i < tail.Length; i++) if (tail[i] < '0' || tail[i] > '9') return k;
            return k.Substring(0, cut);
        }

        /// <summary>The attempt number of a key made by Make; 0 for anything else.</summary>
        public static int NumberOf(string key, PaymentKind kind)
        {
            string k = key ?? "";
            int cut = k.LastIndexOf(Separator);
            if (cut <= 0 || cut >= k.Length - 2) return 0;
            string tail = k.Substring(cut + 1);
            if (!tail.StartsWith(Letter(kind), StringComparison.Ordinal)) return 0;
            int n;
            return int.TryParse(tail.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : 0;
        }
    }
}
