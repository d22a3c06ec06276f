using System;

namespace ZalteRio.Hr.Ports
{
    /// <summary>Sales of one branch in one hour of a day (Hour -1 for the whole day), minor units.</summary>
    public class HrSalesHour
    {
        public string Branch = "";
        public DateTime Day;
        public int Hour;
        public long Sales;
        public int Receipts;
    }
}
