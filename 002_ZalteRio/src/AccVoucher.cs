using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One voucher of the journal: a receipt or a day's sales, an expense, a payment... with its lines.
    /// Amounts in minor units; a voucher balances when its debits equal its credits.</summary>
    public class AccVoucher
    {
        /// <summary>One line: a bucket, debited or credited, and the customer/supplier/staff it concerns.</summary>
        public class Entry
        {
            public string Bucket = "";
            public long Debit;
            public long Credit;
            public string Party = "";
            public string Memo = "";
        }

        public DateTime Day;
        public string Number = "";
        /// <summary>"sale", "return", "void", or an event's kind.</summary>
        public string Kind = "";
        public string Party = "";
        public string Memo = "";
        public List<Entry> Lines = new List<Entry>();

        public long Debits
        {
            get
            {
                long t = 0;
                foreach (Entry e in Lines) t += e.Debit;
                return t;
            }
        }

        public long Credits
        {
            get
            {
                long t = 0;
                foreach (Entry e in Lines) t += e.Credit;
                return t;
            }
        }

        /// <summary>Books an amount on a bucket: debit when <paramref name="debit"/> (credit for a negative amount),
        /// adding to a line with the same bucket and party; zero books nothing.</summary>
        public void Post(string bucket, long amount, bool debit, string party)
        {
            if (amount == 0 || string.IsNullOrEmpty(bucket)) return;
            if (amount < 0) { amount = -amount; debit = !debit; }
            party = party ?? "";
            Entry e = Lines.Find(x => x.Bucket == bucket && x.Party == party && (debit ? x.Credit == 0 : x.Debit == 0));
            if (e == null)
            {
                e = new Entry { Bucket = bucket, Party = party };
                Lines.Add(e);
            }
            if (debit) e.Debit += amount;
            else e.Credit += amount;
        }
    }
}
