namespace ZalteRio
{
    /// <summary>One supplier's line of the ageing: its id and name and what is owed, by age.</summary>
    public class SupplierAgeing
    {
        public string Id = "";
        public string Name = "";
        public Ageing Ageing = new Ageing();
    }
}
