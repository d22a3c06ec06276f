namespace ZalteRio
{
    /// <summary>A monthly purchasing budget for one product category ("*" = all categories),
    /// in minor units. A firm (Hard) budget cannot be passed without a manager.</summary>
    public class ProcBudget
    {
        public string Cat = "";
        public long Amount;
        public bool Hard;
    }
}
