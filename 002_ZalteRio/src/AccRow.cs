using System;

namespace ZalteRio
{
    /// <summary>One line of the journal as it goes into the owner's books: the voucher, the line, the account it
    /// maps to, the ledger name shown, and the contact (when parties are named).</summary>
    public class AccRow
    {
        public AccVoucher Voucher;
        public AccVoucher.Entry Line;
        public AccAccount Account;
        public string Ledger = "";
        public string Contact = "";
    }
}
