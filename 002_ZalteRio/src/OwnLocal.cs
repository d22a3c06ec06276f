using System;

namespace ZalteRio
{
    /// <summary>This computer's own wall clock with its own zone's offset at that moment.</summary>
    public static class OwnLocal
    {
        public static DateTimeOffset At(DateTime local)
        {
            DateTime w = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            TimeSpan off;
            try { off = TimeZoneInfo.Local.GetUtcOffset(w); }
            catch (ArgumentException) { off = TimeZoneInfo.Local.BaseUtcOffset; }
            return new DateTimeOffset(w, off);
        }
    }
}
