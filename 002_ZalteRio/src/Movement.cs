using System;

namespace ZalteRio
{
    /// <summary>One line of the stock movement log (StockLog): the stamp of the change, the product,
    /// what kind of move it was ("sale", "receive", "waste", "set", "opening"...), its reference,
    /// who made it, the change in stock and the stock after it. The line format is StockMoves'.</summary>
    public class Movement
    {
        public Stamp Stamp = new Stamp();
        public string ProductId = "";
        public string Kind = "";
        public string Ref = "";
        public string User = "";
        public decimal Delta;
        public decimal After;

        public Movement() { }

        public override string ToString()
        {
            return (Stamp != null ? Stamp.At : "") + " " + Kind + " " + ProductId + " "
                + Delta.ToString(Fmt.Inv) + " -> " + After.ToString(Fmt.Inv);
        }
    }
}
