using System;

namespace ZalteRio
{
    /// <summary>
    /// The margin sums behind the stock alerts. Prices are as the till sells them: with tax
    /// inside unless the shop adds tax on top (vatAdded); margins are worked on the price
    /// without tax: (price − cost) ÷ price × 100.
    /// </summary>
    public static class CostRiseMath
    {
        /// <summary>The price without tax.</summary>
        public static decimal Net(decimal price, decimal vatPct, bool vatAdded)
        {
            if (vatAdded || vatPct <= 0m) return price;
            return price * 100m / (100m + vatPct);
        }

        /// <summary>The gross margin in percent of the price without tax, one decimal; 0 for
        /// a price of zero or less.</summary>
        public static decimal MarginPct(decimal price, decimal cost, decimal vatPct, bool vatAdded)
        {
            decimal net = Net(price, vatPct, vatAdded);
            if (net <= 0m) return 0m;
            return Math.Round((net - cost) * 100m / net, 1, MidpointRounding.AwayFromZero);
        }

        /// <summary>The lowest shelf price, on the price step, that gives at least the margin
        /// at this cost; 0 when no price can (no cost, or a margin of 100% or more).</summary>
        public static decimal KeepMargin(decimal cost, decimal marginPct, decimal vatPct, bool vatAdded, decimal step)
        {
            if (cost <= 0m || marginPct >= 100m) return 0m;
            decimal net = cost * 100m / (100m - marginPct);
            decimal gross = vatAdded || vatPct <= 0m ? net : net * (100m + vatPct) / 100m;
            if (step > 0m) return Math.Ceiling(gross / step) * step;
            decimal minor = 1m;
            for (int i = 0; i < Money.MinorDigits; i++) minor /= 10m;
            return Math.Ceiling(gross / minor) * minor;
        }

        /// <summary>
        /// A warning for a cost change, or null when none is due: the cost rose by more than
        /// risePct (0 = never on the rise alone), or the new margin falls under floorPct (0 = no
        /// floor). The suggested price keeps the old margin (at least the floor); 0 when the
        /// current price already does.
        /// </summary>
        public static CostRise Check(decimal prevCost, decimal newCost, decimal price, decimal vatPct, bool vatAdded, int risePct, int floorPct, decimal step)
        {
            if (newCost <= 0m) return null;
            if (prevCost > 0m && newCost <= prevCost) return null;
            CostRise r = new CostRise { PrevCost = prevCost, NewCost = newCost, Price = price, FloorPct = floorPct };
            r.RisePct = prevCost > 0m ? Math.Round((newCost - prevCost) * 100m / prevCost, 1, MidpointRounding.AwayFromZero) : 0m;
            r.MarginPct = MarginPct(price, newCost, vatPct, vatAdded);
            r.OldMarginPct = prevCost > 0m ? MarginPct(price, prevCost, vatPct, vatAdded) : r.MarginPct;
            r.BigRise = risePct > 0 && prevCost > 0m && r.RisePct > risePct;
            r.BelowFloor = floorPct > 0 && price > 0m && r.MarginPct < floorPct;
            if (!r.BigRise && !r.BelowFloor) return null;
            decimal target = Math.Max(prevCost > 0m && price > 0m ? r.OldMarginPct : 0m, floorPct);
            decimal keep = target > 0m ? KeepMargin(newCost, target, vatPct, vatAdded, step) : 0m;
            r.SuggestedPrice = keep > price ? keep : 0m;
            return r;
        }
    }
}
