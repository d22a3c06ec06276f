using System;

namespace ZalteRio
{
    /// <summary>Where a customer's stamp card stands: the stamps held (expired ones left out),
    /// the stamps one card needs, the cards redeemed and the next stamps to lapse; from those,
    /// the full cards ready to redeem and the stamps on the card being filled.</summary>
    public class StampState
    {
        public int Have;
        public int Needed;
        /// <summary>Cards redeemed so far.</summary>
        public int Redeemed;
        /// <summary>The next stamps to lapse: how many and on which day (NextExpiryCount 0 when none will).</summary>
        public int NextExpiryCount;
        public DateTime NextExpiry = DateTime.MinValue;

        /// <summary>Full cards that can be redeemed.</summary>
        public int Ready { get { return Needed > 0 && Have > 0 ? Have / Needed : 0; } }

        /// <summary>Stamps on the card being filled (0 to Needed - 1).</summary>
        public int Progress { get { return Have <= 0 ? 0 : Needed > 0 ? Have % Needed : Have; } }
    }
}
