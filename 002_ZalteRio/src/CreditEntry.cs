using System;

namespace ZalteRio
{
    /// <summary>One line of the credit book (credit.tsv, see <see cref="Tsv.CreditLine"/>).
    /// A CHARGE raises what the customer owes; a PAYMENT, a VOID and every other kind lower it.</summary>
    public class CreditEntry
    {
        public DateTime Time;
        public string Type = "";
        public string CustomerId = "";
        public string CustomerName = "";
        /// <summary>Always positive; <see cref="Reduces"/> tells which way it goes.</summary>
        public decimal Amount;
        public int ReceiptNo;
        public string Note = "";
        /// <summary>The tender a payment came in by (CASH, CARD), when it was given.</summary>
        public string Tender = "";
        /// <summary>What the line belongs to (an instalment plan, a deposit), as InsLink writes it.</summary>
        public string Link = "";
        public Stamp Stamp = new Stamp();

        /// <summary>The line lowers the debt.</summary>
        public bool Reduces { get { return Type != "CHARGE"; } }

        /// <summary>The amount with its effect on the balance: + for a charge, - otherwise.</summary>
        public decimal Signed { get { return Reduces ? -Amount : Amount; } }
    }
}
