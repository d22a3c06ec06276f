using System;

namespace ZalteRio
{
    /// <summary>One month of the waste report: "yyyy-MM", written off and returned, at cost.</summary>
    public class XpWasteSum
    {
        public string Key = "";
        public decimal WrittenOff;
        public decimal Returned;
    }
}
