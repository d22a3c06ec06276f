namespace ZalteRio
{
    /// <summary>A supplier, as suppliers.txt holds it.</summary>
    public class Supplier
    {
        public string Id = "";
        public string Name = "";
        public string Phone = "";
        public string Note = "";
    }
}
