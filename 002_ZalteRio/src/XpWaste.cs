using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The waste report: written off and returned to suppliers (at cost), per month, and its lines.</summary>
    public class XpWaste
    {
        public decimal WrittenOff;
        public decimal Returned;
        public List<XpWasteSum> ByMonth = new List<XpWasteSum>();
        public List<XpWasteLine> Lines = new List<XpWasteLine>();
    }
}
