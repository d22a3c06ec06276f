using System;

namespace ZalteRio
{
    /// <summary>The written names of the payment states, as the journal and the log carry them.</summary>
    public static class PayWire
    {
        static readonly string[] Names =
        {
            "not_started", "running", "need_resolve", "needs_confirmation", "needs_keying",
            "qr_pending", "approved", "declined", "cancelled", "expired",
        };

        public static string StateName(AttemptState s)
        {
            int i = (int)s;
            return i >= 0 && i < Names.Length ? Names[i] : s.ToString().ToLowerInvariant();
        }

        /// <summary>The state a written name stands for; Running for a name this build does not
        /// know (so an attempt is never taken as finished by mistake).</summary>
        public static AttemptState StateOf(string name)
        {
            int i = Array.IndexOf(Names, (name ?? "").Trim());
            return i >= 0 ? (AttemptState)i : AttemptState.Running;
        }

        public static string KindName(PaymentKind k)
        {
            return k == PaymentKind.Refund ? "refund" : k == PaymentKind.Void ? "void" : "sale";
        }

        public static PaymentKind KindOf(string name)
        {
            string n = (name ?? "").Trim();
            return n == "refund" ? PaymentKind.Refund : n == "void" ? PaymentKind.Void : PaymentKind.Sale;
        }
    }
}
