using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>What collecting picked pieces of a job comes to (<see cref="JobRules.Plan"/>): the
    /// sale it becomes, its total (VAT as the shop charges it), the part the deposit pays and what
    /// the customer pays on top. <see cref="Error"/> is a text key when it cannot be collected.</summary>
    public class JobCollectPlan
    {
        public string Error = "";
        /// <summary>Line index → thousandths taken (index -1: the estimate's rest).</summary>
        public Dictionary<int, long> Picks = new Dictionary<int, long>();
        /// <summary>The lines as a sale (prices and quantities as the till sells them); null on an error.</summary>
        public Sale Sale;
        public long Total;
        public long DepositUse;
        /// <summary>What is paid now: the total less the deposit used.</summary>
        public long Pay;
    }
}
