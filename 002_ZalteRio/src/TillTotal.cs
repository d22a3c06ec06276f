namespace ZalteRio
{
    /// <summary>One till's selling for the all-tills part of a Z report; a blank name is this till.</summary>
    public class TillTotal
    {
        public string Name = "";
        public int Receipts;
        public decimal Sales;
        public decimal Cash;
        public decimal Card;
        public decimal Credit;
    }
}
