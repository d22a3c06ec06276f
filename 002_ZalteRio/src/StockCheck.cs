using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The outcome of the read-only stock check (StockLog.Check): how much history was
    /// read, and each product whose stock differs from what its movements add up to.</summary>
    public sealed class StockCheck
    {
        /// <summary>The check did not run: this till keeps no movement log.</summary>
        public bool Skipped;
        public int Files;
        public int Movements;
        public int Products;
        public List<string> Mismatches = new List<string>();

        public override string ToString()
        {
            if (Skipped) return "stock check: skipped (this till writes no stock movements)";
            return "stock check: " + Products + " product(s), " + Movements + " movement(s) in " + Files + " file(s), "
                + (Mismatches.Count == 0 ? "no mismatch" : Mismatches.Count + " MISMATCH(ES)");
        }
    }
}
