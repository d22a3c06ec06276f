using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// A deposit as its events leave it (<see cref="Deposits.States"/>): who paid it and for
    /// what, when and how much was taken, used in sales, paid back and kept by the shop, what is
    /// left, and for an advance payment its VAT (taken, and what is left of it). Minor units.
    /// </summary>
    public class DepositState
    {
        public string Id = "";
        public string Customer = "", Name = "", Phone = "";
        public string Held = "";
        public string At = "";
        public DateTimeOffset Moment;
        public string Tender = "";
        public string By = "";
        public string Note = "";
        public long Taken, Used, Refunded, Forfeited;
        public string VatMode = "";
        public long VatPctH, Vat, VatLeft;
        public string Doc = "";
        /// <summary>The deposit's events after its take: uses, give-backs, refunds, forfeits.</summary>
        public List<InsDeposit> Events = new List<InsDeposit>();

        public long Left { get { return Taken - Used - Refunded - Forfeited; } }
        public bool Open { get { return Left > 0; } }
        /// <summary>An advance payment: VAT was charged on it when it was taken.</summary>
        public bool Advance { get { return VatMode == "adv"; } }
    }
}
