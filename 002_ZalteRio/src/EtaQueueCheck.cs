using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    /// <summary>
    /// The check every queued e-receipt passes before it is sent: it must be a whole receipt as
    /// <see cref="EtaReceipt"/> writes it (a JSON object with its header, type, seller, items and
    /// totals), its items must add up to its totals, and its uuid must be the hash of what it
    /// holds, so a file cut short or changed by hand is set aside rather than filed.
    /// </summary>
    public static class EtaQueueCheck
    {
        private static readonly Regex Hex64 = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        /// <summary>Null when the text is a whole receipt; otherwise why it is not (for the log).</summary>
        public static string Problem(string json)
        {
            if (json == null) return "the file cannot be read";
            if (json.Trim().Length == 0) return "the file is empty";
            object o;
            try { o = JsonText.Parse(json); }
            catch (Exception ex) { return "not JSON (" + ex.Message + ")"; }
            Dictionary<string, object> doc = o as Dictionary<string, object>;
            if (doc == null) return "not a JSON object";
            Dictionary<string, object> header = JsonText.Obj(doc, "header");
            if (header == null) return "no header";
            string uuid = JsonText.Str(header, "uuid");
            if (!Hex64.IsMatch(uuid)) return "no uuid";
            if (JsonText.Str(header, "receiptNumber").Trim().Length == 0) return "no receipt number";
            DateTime issued;
            if (!DateTime.TryParseExact(JsonText.Str(header, "dateTimeIssued"), "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out issued))
                return "no issue time";
            Dictionary<string, object> type = JsonText.Obj(doc, "documentType");
            string rt = JsonText.Str(type, "receiptType");
            if (rt.Length == 0) return "no receipt type";
            if (rt.StartsWith("R", StringComparison.Ordinal) && JsonText.Str(header, "referenceUUID").Length == 0)
                return "a return without the receipt it returns";
            Dictionary<string, object> seller = JsonText.Obj(doc, "seller");
            if (seller == null || JsonText.Str(seller, "rin").Trim().Length == 0) return "no seller registration number";
            if (!JsonText.Has(doc, "itemData")) return "no items";
            List<object> items = JsonText.Arr(doc, "itemData");
            if (items.Count == 0) return "no items";
            decimal total = 0m, net = 0m;
            foreach (object it in items)
            {
                if (!(it is Dictionary<string, object>)) return "an item is not an object";
                if (JsonText.Str(it, "itemCode").Trim().Length == 0) return "an item without its code";
                total += Dec(it, "total");
                net += Dec(it, "netSale");
            }
            if (!JsonText.Has(doc, "totalAmount")) return "no total";
            if (Math.Abs(Dec(doc, "totalAmount") - total) > 0.01m) return "the items do not add up to the total";
            if (Math.Abs(Dec(doc, "netAmount") - net) > 0.01m) return "the items do not add up to the net amount";
            if (EtaReceipt.UuidOf(doc) != uuid) return "the uuid does not match what the receipt holds";
            return null;
        }

        private static decimal Dec(object o, string key)
        {
            object v = JsonText.Get(o, key);
            if (v is long) return (long)v;
            if (v is decimal) return (decimal)v;
            if (v is int) return (int)v;
            if (v is double) return (decimal)(double)v;
            decimal d;
            return v is string && decimal.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }
    }
}
