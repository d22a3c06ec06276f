using System;

namespace ZalteRio
{
    /// <summary>
    /// The tax figures of a group of receipts (a period, a day, a VAT rate or a category), in
    /// minor units. Sales add to the sales side; voids and returns (whose own amounts are
    /// negative) add to the "back" side as positive figures, so Net = sales less back. The base
    /// is the taxable amount without VAT (goods and service); the service is the part of the base
    /// that is the service charge.
    /// </summary>
    public class TaxTotals
    {
        /// <summary>Every receipt counted: sales, voids and returns.</summary>
        public int Records;
        public int Receipts, Voids, Returns;
        public long SalesBase, SalesVat, SalesService;
        public long BackBase, BackVat, BackService;

        public long NetBase { get { return SalesBase - BackBase; } }
        public long NetVat { get { return SalesVat - BackVat; } }
        public long NetService { get { return SalesService - BackService; } }

        /// <summary>Counts one receipt.</summary>
        public void Add(TaxEntry e)
        {
            if (e == null) return;
            Records++;
            if (e.Kind == "VOID") Voids++;
            else if (e.Kind == "RETURN") Returns++;
            else Receipts++;
            Add(e.Back, e.Base, e.Vat, e.Service);
        }

        /// <summary>Adds amounts without counting a receipt: signed amounts as a receipt holds
        /// them (a void's are negative), put on the back side when <paramref name="back"/>.</summary>
        public void Add(bool back, long baseAmount, long vat, long service)
        {
            if (back)
            {
                BackBase -= baseAmount; BackVat -= vat; BackService -= service;
            }
            else
            {
                SalesBase += baseAmount; SalesVat += vat; SalesService += service;
            }
        }
    }
}
