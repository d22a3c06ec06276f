/*
 * Turns the cloud's statement answer into a balance and a list of CreditEntry rows, converting
 * money from minor units and passing times through Stamps.Local.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A customer's credit statement from the cloud: the balance and the ledger lines.</summary>
    public sealed class CloudStatement
    {
        public decimal Balance;
        public List<CreditEntry> Entries = new List<CreditEntry>();

        /// <summary>
        /// Reads {"balance","entries":[{"at","type","amount","receipt","note","tender","name","stamp","link"}]}
        /// (money in minor units, "at" ISO 8601).
        /// </summary>
        public static CloudStatement Parse(object answer, string customerId)
        {
            CloudStatement st = new CloudStatement();
            st.Balance = Money.FromPiastres(JsonText.Long(answer, "balance"));
            foreach (object row in JsonText.Arr(answer, "entries"))
            {
                CreditEntry e = new CreditEntry();
                // A row's own "customer" field wins whenever it is present, even when empty;
                // otherwise the caller's id is used, or "" if that is null.
                e.CustomerId = JsonText.Has(row, "customer") ? JsonText.Str(row, "customer") : (customerId ?? "");
                e.CustomerName = JsonText.Str(row, "name");
                e.Type = JsonText.Str(row, "type");
                e.Amount = Money.FromPiastres(JsonText.Long(row, "amount"));
                // The receipt number arrives as a long and is narrowed to int.
                e.ReceiptNo = (int)JsonText.Long(row, "receipt");
                e.Note = JsonText.Str(row, "note");
                e.Tender = JsonText.Str(row, "tender");
                e.Link = JsonText.Str(row, "link");
                DateTimeOffset at;
                // Time is set only when "at" parses; otherwise the entry keeps its default time.
                if (Stamps.TryParseIso(JsonText.Str(row, "at"), out at)) e.Time = Stamps.Local(at);
                st.Entries.Add(e);
            }
            return st;
        }
    }
}
