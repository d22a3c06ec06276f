using System;

namespace ZalteRio
{
    /// <summary>One line of the loyalty points book (points.tsv; its line is Loyalty.Line):
    /// EARN, REDEEM, EXPIRE, ADJUST, WELCOME and the reversals, with the points signed as they
    /// move the balance.</summary>
    public class PointsEntry
    {
        public DateTime Time;
        public string Type = "";
        public string CustomerId = "";
        public string CustomerName = "";
        public long Points;
        public int ReceiptNo;
        public string Note = "";
        /// <summary>Who booked it.</summary>
        public string By = "";
        public Stamp Stamp = new Stamp();
    }
}
