using System;

namespace ZalteRio
{
    /// <summary>A money event beside the sales that the journal books: on its day, Amount (minor units) debited to
    /// one bucket and credited to another (see <see cref="AccBucket"/>), with its kind ("expense",
    /// "credit_pay", "payable", "supplier_pay", "supplier_credit", "cash_in", "cash_out", "over_short",
    /// "staff", "tax_advance"...), its reference, the customer/supplier/staff it concerns and a note.
    /// A negative amount books the other way round.</summary>
    public class AccEvent
    {
        public DateTime Day;
        public string Kind = "";
        public string Ref = "";
        public string Party = "";
        public string Memo = "";
        public long Amount;
        public string Debit = "";
        public string Credit = "";
    }
}
