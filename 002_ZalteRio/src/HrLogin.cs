namespace ZalteRio.Hr.Ports
{
    /// <summary>One of the product's logins, as HR sees it.</summary>
    public class HrLogin
    {
        public string UserId = "";
        public string Name = "";
        public string Role = "";
        public bool Active;
    }
}
