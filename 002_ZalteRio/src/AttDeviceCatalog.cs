using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The attendance device brands the desk knows (the names the LAN bridge writes).</summary>
    public static class AttDeviceCatalog
    {
        public static List<string> Brands()
        {
            return new List<string> { "ZKTeco", "Hikvision", "Anviz", "Suprema", "Virdi", "eSSL", "Realand" };
        }
    }
}
