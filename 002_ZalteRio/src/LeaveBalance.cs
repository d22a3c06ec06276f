namespace ZalteRio
{
    /// <summary>One person's standing on one leave type for one year, in days.</summary>
    public class LeaveBalance
    {
        /// <summary>The type has no yearly allowance, so there is nothing to run out of.</summary>
        public bool Unlimited;
        /// <summary>The year's allowance (less for a year joined part way through).</summary>
        public decimal Entitled;
        /// <summary>What has built up by the day asked about (the whole allowance when the type does not accrue).</summary>
        public decimal Accrued;
        public decimal Carried;
        public decimal Taken;
        public decimal Pending;
        /// <summary>What can be taken now: accrued and carried, less taken and pending.</summary>
        public decimal Left;
        /// <summary>What is left of the whole year's allowance.</summary>
        public decimal LeftYear;
    }
}
