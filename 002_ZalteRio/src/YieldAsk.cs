using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A batch to work out: the input product and how much of it goes in, any extra
    /// cost (labour, packing), and what comes out.</summary>
    public sealed class YieldAsk
    {
        public string InPid = "";
        public decimal InQty;
        public decimal ExtraCost;
        public List<YieldOut> Outs = new List<YieldOut>();
    }
}
