using System;

namespace ZalteRio
{
    /// <summary>One line of what the shop owes its suppliers (payables.tsv, see
    /// <see cref="Tsv.PayableLine"/>). An INVOICE raises the debt; a PAYMENT or a CREDIT
    /// (a supplier's credit note) lowers it.</summary>
    public class PayableEntry
    {
        public DateTime Time;
        public string Type = "";
        public string SupplierId = "";
        public string SupplierName = "";
        /// <summary>Always positive; <see cref="Reduces"/> tells which way it goes.</summary>
        public decimal Amount;
        public string Note = "";
        /// <summary>Who booked it.</summary>
        public string By = "";
        public Stamp Stamp = new Stamp();

        public bool Reduces { get { return Type != "INVOICE"; } }

        public decimal Signed { get { return Reduces ? -Amount : Amount; } }
    }
}
