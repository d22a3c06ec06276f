using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A batch worked out (WeighBatches.Plan / Apply): the batch cost, the loss between
    /// what went in and what came out (LossUnit "" when the units cannot be compared), and each
    /// output's share; or the error (a text key, ErrorArg its argument).</summary>
    public sealed class YieldResult
    {
        public bool Ok;
        public string Error = "";
        public string ErrorArg = "";
        public decimal BatchCost;
        public string LossUnit = "";
        public decimal LossQty;
        public decimal LossPercent;
        public List<YieldShare> Shares = new List<YieldShare>();

        internal static YieldResult Fail(string error, string arg)
        {
            return new YieldResult { Error = error, ErrorArg = arg ?? "" };
        }
    }
}
