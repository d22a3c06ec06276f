using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>What a price check prices with besides the catalogue: the promotions in force,
    /// the lots (for promotions tied to a lot; null when lots are off) and the day and moment
    /// the promotions are judged at.</summary>
    public sealed class PriceCheckRules
    {
        public IList<Promotion> Promotions = new List<Promotion>();
        public IList<Lot> Lots;
        public DateTime Today = DateTime.Today;
        public DateTime Now = DateTime.Now;

        public static PriceCheckRules FromHost(IList<Promotion> promotions, IList<Lot> lots, DateTime today)
        {
            return new PriceCheckRules
            {
                Promotions = promotions ?? new List<Promotion>(),
                Lots = lots,
                Today = today,
                Now = Host.Clock.Now,
            };
        }
    }
}
