using System;

namespace ZalteRio
{
    /// <summary>The price checker's settings keys and their readings.</summary>
    public static class PriceCheckKeys
    {
        public const string Enabled = "checker_enabled";
        public const string IdleSeconds = "checker_idle_seconds";
        public const string SecondLang = "checker_second_lang";
        public const int IdleDefault = 8, IdleMin = 3, IdleMax = 120;

        /// <summary>How many seconds an answer stays on a handheld's screen before it goes back
        /// to "scan an item": the setting, 3 to 120, 8 when unset.</summary>
        public static int Idle(ISettings s)
        {
            int v = s == null ? IdleDefault : s.GetInt(IdleSeconds, IdleDefault);
            return Math.Max(IdleMin, Math.Min(IdleMax, v));
        }
    }
}
