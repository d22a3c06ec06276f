using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A blend to make at the counter: its number in the cart, its name (kept as a
    /// formula when set), the container it goes into or the customer's own bottle, whether the
    /// mixing fee is charged, the size (percent parts only) and the parts.</summary>
    public sealed class BlendAsk
    {
        public int No = 1;
        public string Name = "";
        public string Container = "";
        public bool OwnBottle;
        public bool Fee;
        public decimal Size;
        public string SizeUnit = "";
        public List<BlendPart> Parts = new List<BlendPart>();
    }
}
