using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Where the filing stands for the period on screen: the filed periods that overlap it, the
    /// settled days whose figures changed since filing, the last settled day, and the days not
    /// settled yet (from the day after the last settled one up to today, or the period itself
    /// when nothing was ever settled) with their figures once <see cref="Unsettled"/> is set.
    /// </summary>
    public class TaxStatus
    {
        public DateTime Today;
        public List<TaxSettlement> InRange = new List<TaxSettlement>();
        public List<TaxDayChange> Changes = new List<TaxDayChange>();
        /// <summary>True when any settlement (not cancelled) is on file.</summary>
        public bool AnySettled;
        /// <summary>The last day covered by a settlement; MinValue when none.</summary>
        public DateTime SettledTo = DateTime.MinValue;
        /// <summary>The days not settled yet; UnsettledFrom is MinValue when there are none.</summary>
        public DateTime UnsettledFrom = DateTime.MinValue, UnsettledTo = DateTime.MinValue;
        /// <summary>The report over the unsettled days, once built.</summary>
        public TaxReport Unsettled;

        public bool HasUnsettled { get { return UnsettledFrom != DateTime.MinValue && UnsettledFrom <= UnsettledTo; } }
    }
}
