using System;

namespace ZalteRio
{
    /// <summary>The bookkeeping software the owner may use; the text of each is "acc_sw_" + code. "excel" stands for
    /// none in particular (a spreadsheet).</summary>
    public static class AccSoftware
    {
        public static readonly string[] All = { "excel", "tally", "zoho", "qbo", "xero" };
    }
}
