using System;

namespace ZalteRio
{
    /// <summary>The choices the owner makes for an import: what happens to records that already
    /// exist ("skip": left alone, "prices": only prices (and stock or balances) updated, "all":
    /// everything the file has), the date opening balances are booked on, and the branch.</summary>
    public class ImpOptions
    {
        public string Mode = "skip";
        public DateTime OpeningDate = DateTime.MinValue;
        public string Branch = "";
    }
}
