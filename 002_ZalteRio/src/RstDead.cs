using System;

namespace ZalteRio
{
    /// <summary>Stock that has not sold for the dead-stock days: how much, worth what at cost, last sold when
    /// (DateTime.MinValue = never).</summary>
    public class RstDead
    {
        public string Pid = "";
        public string Name = "";
        public decimal Stock;
        public decimal Value;
        public DateTime LastSale = DateTime.MinValue;
    }
}
