using System;

namespace ZalteRio
{
    /// <summary>One choice of a modifier group and what it adds to (or takes off) the price.</summary>
    public class ModOption
    {
        public string Name = "";
        public decimal Delta;
    }
}
