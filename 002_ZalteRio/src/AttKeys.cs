namespace ZalteRio
{
    /// <summary>How a device's punch kind is read: by the device's status number (check-in,
    /// check-out, break out/in), by alternating in and out, or every punch as in or out.</summary>
    public static class AttKeys
    {
        public static readonly string[] Meanings = { "status", "toggle", "in", "out" };

        /// <summary>The punch kind of a device status: 0 in, 1 out, 2 break, 3 back, 4 overtime
        /// in, 5 overtime out; "" for none.</summary>
        public static string KindOfStatus(int status)
        {
            switch (status)
            {
                case 0: case 4: return "in";
                case 1: case 5: return "out";
                case 2: return "break";
                case 3: return "back";
                default: return "";
            }
        }
    }
}
