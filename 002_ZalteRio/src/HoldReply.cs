using System;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The main till's answer to a credit or points hold: allowed or not, the verdict ("ok",
    /// "warn" over the credit limit, "block" over it with no going on, "short" not enough
    /// points, "old" a main till without hold routes, "restore" holds paused after a restore,
    /// "down" no answer), the limit and what already counts against it (minor units for credit,
    /// points for points), the amount asked and what is still free. It travels as JSON.
    /// </summary>
    public sealed class HoldReply
    {
        public string Kind = "";
        public string Id = "";
        public bool Allowed;
        public string Verdict = "";
        /// <summary>The credit limit; -1 when there is none.</summary>
        public long Limit = -1;
        /// <summary>Owed plus already held, before this amount.</summary>
        public long Used;
        public long Amount;
        /// <summary>Points free to redeem (balance less holds).</summary>
        public long Available;
        /// <summary>Allowed over the limit because the cashier chose to go on after a warning.</summary>
        public bool Override;
        /// <summary>The same ask came again and got its first answer back.</summary>
        public bool Repeat;
        public string Error = "";

        /// <summary>No answer from the main till: refused with verdict "down".</summary>
        public static HoldReply Failed(string kind, string id, long amount, string error)
        {
            return new HoldReply { Kind = kind ?? "", Id = id ?? "", Amount = amount, Allowed = false, Verdict = "down", Error = error ?? "" };
        }

        public string ToJson()
        {
            var sb = new StringBuilder(200);
            sb.Append("{\"ok\":true,\"kind\":");
            JsonText.WriteString(sb, Kind);
            sb.Append(",\"id\":");
            JsonText.WriteString(sb, Id);
            sb.Append(",\"allowed\":").Append(Allowed ? "true" : "false");
            sb.Append(",\"verdict\":");
            JsonText.WriteString(sb, Verdict);
            sb.Append(",\"limit\":").Append(Limit.ToString(Fmt.Inv));
            sb.Append(",\"used\":").Append(Used.ToString(Fmt.Inv));
            sb.Append(",\"amount\":").Append(Amount.ToString(Fmt.Inv));
            sb.Append(",\"available\":").Append(Available.ToString(Fmt.Inv));
            sb.Append(",\"override\":").Append(Override ? "true" : "false");
            sb.Append(",\"repeat\":").Append(Repeat ? "true" : "false");
            sb.Append(",\"error\":");
            JsonText.WriteString(sb, Error);
            return sb.Append('}').ToString();
        }

        /// <summary>The reply in a JSON text; null when the text is not a hold reply.</summary>
        public static HoldReply Parse(string json)
        {
            object o = MiniJson.Parse(json);
            if (o == null || !JsonText.Bool(o, "ok") || JsonText.Get(o, "allowed") == null) return null;
            return new HoldReply
            {
                Kind = JsonText.Str(o, "kind"),
                Id = JsonText.Str(o, "id"),
                Allowed = JsonText.Bool(o, "allowed"),
                Verdict = JsonText.Str(o, "verdict"),
                Limit = JsonText.Long(o, "limit", -1),
                Used = JsonText.Long(o, "used"),
                Amount = JsonText.Long(o, "amount"),
                Available = JsonText.Long(o, "available"),
                Override = JsonText.Bool(o, "override"),
                Repeat = JsonText.Bool(o, "repeat"),
                Error = JsonText.Str(o, "error"),
            };
        }
    }
}
