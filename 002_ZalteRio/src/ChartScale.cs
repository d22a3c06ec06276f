using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The value axis of a chart: a range that holds zero and every value, cut at
    /// round steps (1, 2 or 5 times a power of ten).</summary>
    public sealed class ChartScale
    {
        public decimal Min;
        public decimal Max;
        public decimal Step;
        public readonly List<decimal> Ticks = new List<decimal>();

        /// <summary>Max - Min; never zero, so a chart can divide by it.</summary>
        public decimal Span { get { return Max - Min; } }

        /// <summary>The scale for money amounts, about five steps from the lowest to the
        /// highest value (and zero).</summary>
        public static ChartScale Money(IList<decimal> values)
        {
            decimal lo = 0m, hi = 0m;
            if (values != null)
                foreach (decimal v in values) { if (v < lo) lo = v; if (v > hi) hi = v; }
            if (hi == lo) hi = lo + 1m;
            decimal step = NiceStep((hi - lo) / 5m);
            ChartScale s = new ChartScale();
            s.Step = step;
            s.Min = Math.Floor(lo / step) * step;
            s.Max = Math.Ceiling(hi / step) * step;
            if (s.Max <= s.Min) s.Max = s.Min + step;
            for (decimal t = s.Min; t <= s.Max + step / 1000m; t += step) s.Ticks.Add(t);
            return s;
        }

        static decimal NiceStep(decimal raw)
        {
            if (raw <= 0m) return 1m;
            decimal pow = 1m;
            while (pow * 10m <= raw) pow *= 10m;
            while (pow > raw && pow > 0.01m) pow /= 10m;
            foreach (decimal m in new[] { 1m, 2m, 5m, 10m })
                if (pow * m >= raw) return pow * m;
            return pow * 10m;
        }
    }
}
