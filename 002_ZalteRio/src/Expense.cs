using System;

namespace ZalteRio
{
    /// <summary>One expense paid by the shop (expenses.tsv, see <see cref="Tsv.ExpenseLine"/>).</summary>
    public class Expense
    {
        public DateTime Time;
        public string Category = "";
        public decimal Amount;
        public string Note = "";
        /// <summary>Who paid it.</summary>
        public string Cashier = "";
        public Stamp Stamp = new Stamp();
    }
}
