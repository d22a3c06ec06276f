namespace ZalteRio
{
    /// <summary>One movement of a lot (lots-moves.tsv; its line is Lots.MoveLine): how much it
    /// moved, what the lot held after, why, by whom and under which stamp.</summary>
    public class LotMove
    {
        public Stamp Stamp = new Stamp();
        public string LotId = "";
        public string ProductId = "";
        public decimal Delta;
        public decimal After;
        /// <summary>"receive", "sale", "return", "waste", "count"...</summary>
        public string Kind = "";
        public string Ref = "";
        public string User = "";
    }
}
