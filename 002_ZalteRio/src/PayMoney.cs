using System;

namespace ZalteRio
{
    /// <summary>Money as payment providers take it: whole minor units of the currency (two
    /// decimals for the pound, the riyal and the dirham; three for the dinars of Kuwait, Bahrain,
    /// Oman, Jordan, Iraq and Tunisia; none for the yen).</summary>
    public static class PayMoney
    {
        /// <summary>The shop's currency code ("EGP").</summary>
        public static string Currency
        {
            get
            {
                try { if (Host.Country != null && !Fmt.IsBlank(Host.Country.CurrencyCode)) return Host.Country.CurrencyCode.Trim().ToUpperInvariant(); }
                catch (Exception) { }
                return "EGP";
            }
        }

        public static int Digits(string currency)
        {
            switch ((currency ?? "").Trim().ToUpperInvariant())
            {
                case "KWD": case "BHD": case "OMR": case "JOD": case "IQD": case "TND": case "LYD": return 3;
                case "JPY": case "KRW": return 0;
                default: return 2;
            }
        }

        public static long ToMinor(decimal amount, string currency)
        {
            decimal f = Pow10(Digits(currency));
            return (long)Math.Round(amount * f, 0, MidpointRounding.AwayFromZero);
        }

        public static decimal FromMinor(long minor, string currency)
        {
            return minor / Pow10(Digits(currency));
        }

        /// <summary>A charge of amount (in the shop's currency) under the attempt's key.</summary>
        public static PaymentRequest Request(string key, decimal amount, string saleRef)
        {
            string cur = Currency;
            return new PaymentRequest
            {
                Key = key ?? "",
                Kind = PaymentKind.Sale,
                Currency = cur,
                AmountMinor = ToMinor(Math.Abs(amount), cur),
                SaleRef = saleRef ?? "",
            };
        }

        /// <summary>Money given back (a refund or a void) against the original payment.</summary>
        public static PaymentRequest Reversal(string key, PaymentKind kind, decimal amount, string originalRef, string originalKey, string saleRef)
        {
            PaymentRequest r = Request(key, amount, saleRef);
            r.Kind = kind == PaymentKind.Sale ? PaymentKind.Refund : kind;
            r.OriginalRef = originalRef ?? "";
            r.OriginalKey = originalKey ?? "";
            return r;
        }

        static decimal Pow10(int n)
        {
            decimal f = 1m;
            for (int i = 0; i < n; i++) f *= 10m;
            return f;
        }
    }
}
