using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The deposits-and-VAT settings: their checks and the dated acknowledgement a shop
    /// gives before its instalment mark-up is recorded as an exempt finance charge.</summary>
    public static class DvtKeys
    {
        public const string On = "dvt_on", MarkupTax = "dvt_markup_tax", CbeRate = "dvt_cbe_rate",
            Confirmed = "dvt_confirmed", ExemptAck = "dvt_exempt_ack";

        /// <summary>Null when the value may be stored under the key; otherwise why not.</summary>
        public static string Invalid(string key, string value)
        {
            string v = (value ?? "").Trim();
            switch (key)
            {
                case CbeRate:
                    {
                        if (v.Length == 0) return null;
                        decimal d;
                        if (!decimal.TryParse(v.TrimEnd('%').Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return "not a number";
                        return d < 0m || d > 100m ? "out of 0-100" : null;
                    }
                case MarkupTax:
                    return v.Length == 0 || v == "vat" || v == "exempt" || v == "cbe" ? null : "not vat, exempt or cbe";
                case On:
                    switch (v.ToLowerInvariant()) { case "": case "1": case "0": case "true": case "false": case "yes": case "no": case "on": case "off": return null; default: return "not on or off"; }
                default:
                    return null;
            }
        }

        /// <summary>The acknowledgement as stored: the day and who gave it ("2024-05-31|Mona").</summary>
        public static string Ack(DateTime day, string user)
        {
            return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" + InsPlan.Cut(user, 60).Replace("|", "/");
        }
    }
}
