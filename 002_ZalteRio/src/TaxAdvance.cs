using System;

namespace ZalteRio
{
    /// <summary>One VAT document of the advance-payment rules, as the tax report and the
    /// accounting journal take it: VAT charged when an advance deposit is taken (and again
    /// when a use is undone), VAT given back when the advance is used in a sale (the sale's
    /// receipt carries the full VAT) or refunded, and the VAT of an instalment plan's mark-up
    /// (given back when the plan is voided).</summary>
    public sealed class TaxAdvance
    {
        public DateTime Day;
        /// <summary>"take", "use", "unuse", "refund", "markup" or "markup_void".</summary>
        public string Kind = "";
        /// <summary>The VAT document number (an advance "AV-…", a credit note "CN-…"), else "".</summary>
        public string Doc = "";
        /// <summary>The deposit's or the plan's id.</summary>
        public string Ref = "";
        /// <summary>The sale a use or a plan belongs to.</summary>
        public string Receipt = "";
        public string Customer = "";
        public string Name = "";
        /// <summary>The VAT rate in hundredths of a percent (1400 = 14 %).</summary>
        public long RateH;
        /// <summary>The amount without VAT and the VAT, in minor units, both positive.</summary>
        public long Base;
        public long Vat;
        /// <summary>True when the document gives VAT back (lowers what is owed).</summary>
        public bool Back;
    }
}
