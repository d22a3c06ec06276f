namespace ZalteRio
{
    /// <summary>A container goods are weighed or filled into (setting wgt_containers): its
    /// code, its name, its own weight in grams (taken off a weighed entry), the product it is
    /// sold as ("" = given free), and its kind ("box", "bag", "bottle", "jar", "tray").</summary>
    public sealed class Container
    {
        public string Id = "";
        public string Name = "";
        public decimal TareGrams;
        public string Pid = "";
        public string Kind = "box";
    }
}
