using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The bookkeeping journal of a range of days: its vouchers, how many receipts, returns and voids went
    /// into it, the stock received beside it (never booked), and its checks (balanced; the VAT it books).</summary>
    public class AccJournal
    {
        public DateTime From;
        public DateTime To;
        public List<AccVoucher> Vouchers = new List<AccVoucher>();
        public int Receipts;
        public int Returns;
        public int VoidedOut;
        /// <summary>What the stock received in the range cost (minor units); shown beside the journal, not booked.</summary>
        public long StockReceived;

        /// <summary>Every voucher's debits equal its credits.</summary>
        public bool Balanced
        {
            get
            {
                foreach (AccVoucher v in Vouchers) if (v.Debits != v.Credits) return false;
                return true;
            }
        }

        /// <summary>The VAT the journal books: credits less debits on the VAT buckets (minor units).</summary>
        public long NetVat
        {
            get
            {
                long t = 0;
                foreach (AccVoucher v in Vouchers)
                    foreach (AccVoucher.Entry e in v.Lines)
                        if (AccBucket.Family(e.Bucket) == "vat:") t += e.Credit - e.Debit;
                return t;
            }
        }

        /// <summary>The buckets the journal uses, in the order they first appear.</summary>
        public List<string> Buckets()
        {
            List<string> list = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (AccVoucher v in Vouchers)
                foreach (AccVoucher.Entry e in v.Lines)
                    if (seen.Add(e.Bucket)) list.Add(e.Bucket);
            return list;
        }
    }
}
