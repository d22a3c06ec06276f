using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The bodies of documents taken offline and the receipts the till keeps for them. A body
    /// taken offline is "attested": it says it was taken offline, when, by which cashier and
    /// under which provisional number, so the server can book it at its real moment and tell
    /// the two numbers apart.
    /// </summary>
    public static class OfflineReceipts
    {
        /// <summary>Marks a body as taken offline: offline, taken_at, cashier_id, cashier and the
        /// provisional number (when there is one). "at" is set to the moment when missing.</summary>
        public static JsonObj Attest(JsonObj body, DateTimeOffset now, string cashierId, string cashierName, string provisional)
        {
            JsonObj o = body ?? new JsonObj();
            string iso = Stamps.Iso(now);
            if (!o.ContainsKey("at")) o.Set("at", iso);
            o.Set("offline", true).Set("taken_at", iso).Set("cashier_id", cashierId ?? "").Set("cashier", cashierName ?? "");
            if (!string.IsNullOrEmpty(provisional)) o.Set("provisional", provisional);
            return o;
        }

        /// <summary>A sale taken offline: the ordinary sale body, attested.</summary>
        public static JsonObj SaleBody(Sale s, string shiftId, DateTimeOffset now, string cashierId, string cashierName, string provisional)
        {
            return Attest(CloudMap.SaleRequest(s, shiftId, now), now, cashierId, cashierName, provisional);
        }

        /// <summary>
        /// A return taken offline: the ordinary return body, attested. When the original itself
        /// still waits for its number, "ref_provisional" names it instead (its sale goes up first,
        /// so the server knows it by then).
        /// </summary>
        public static JsonObj ReturnBody(Sale original, List<SaleLine> returned, string tender, string shiftId,
            DateTimeOffset now, string cashierId, string cashierName, string provisional)
        {
            JsonObj o = CloudMap.ReturnRequest(original.ReceiptNo, returned, tender, shiftId, now);
            if (original.ReceiptNo <= 0 && !string.IsNullOrEmpty(original.Provisional))
                o.Set("ref_provisional", original.Provisional);
            if (!string.IsNullOrEmpty(original.CustomerId)) o.Set("customer", original.CustomerId);
            return Attest(o, now, cashierId, cashierName, provisional);
        }

        /// <summary>The local receipt kept with a queued document: the sale's wire form plus the
        /// device, the sequence, the moment and the provisional number.</summary>
        public static JsonObj ToJson(Sale s, string device, long seq, DateTimeOffset now, string provisional)
        {
            JsonObj o = CloudMap.SaleToJson(s);
            o.Set("device", device ?? "").Set("seq", seq).Set("at", Stamps.Iso(now));
            if (!string.IsNullOrEmpty(provisional)) o.Set("provisional", provisional);
            return o;
        }

        /// <summary>
        /// The id of a shift opened offline: "off-&lt;device&gt;-&lt;yyyyMMddHHmmss UTC of the open&gt;".
        /// The server works out the same id from the queued open (its device and "at"), so the
        /// cash moves, the close and the sales queued under it find their shift.
        /// </summary>
        public static string ShiftId(DateTimeOffset opened, string device)
        {
            return "off-" + (device ?? "") + "-" + opened.UtcDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }
    }
}
