namespace ZalteRio
{
    /// <summary>Rules of device punches.</summary>
    public static class PunchRules
    {
        /// <summary>How a device verified the person, from its verify mode: 0 password, 1
        /// fingerprint, 2 or 4 card, 15 face, 25 palm; anything else "other".</summary>
        public static string Via(int verify)
        {
            switch (verify)
            {
                case 0: return "pin";
                case 1: return "finger";
                case 2: case 4: return "card";
                case 15: return "face";
                case 25: return "palm";
                default: return verify < 0 ? "" : "other";
            }
        }
    }
}
