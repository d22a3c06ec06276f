namespace ZalteRio
{
    /// <summary>One hour of a staffing forecast: the average sales in that hour over the past
    /// weeks, the people that needs at the target, the people rostered, and the gap (rostered
    /// less needed: negative is too few).</summary>
    public class StaffingHour
    {
        public int Hour;
        public long AvgSales;
        public int Need;
        public int Scheduled;
        public int Gap { get { return Scheduled - Need; } }
    }
}
