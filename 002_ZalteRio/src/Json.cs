namespace ZalteRio
{
    /// <summary>A JSON string literal, quotes included; null is written as "".</summary>
    public static class Json
    {
        public static string Q(string s)
        {
            return PhoneHome.Q(s);
        }
    }
}
