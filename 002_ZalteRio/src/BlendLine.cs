namespace ZalteRio
{
    /// <summary>One cart line a blend makes: a part in its product's unit, the container, or
    /// the mixing fee; the note marks the lines of one blend.</summary>
    public sealed class BlendLine
    {
        public string Pid = "";
        public decimal Qty;
        public string Note = "";
        /// <summary>"part", "box" or "fee".</summary>
        public string Kind = "part";
        /// <summary>A part's share of the blend in percent (0 for the container and the fee).</summary>
        public decimal Percent;
    }
}
