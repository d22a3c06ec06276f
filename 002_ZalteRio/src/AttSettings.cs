using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The attendance-device settings: the switch (off until the shop turns it on), the
    /// seconds within which a second punch is a duplicate, the hour the attendance day starts
    /// (a punch before it belongs to the day before) and how far in the future a device clock
    /// may be before its punch is refused.</summary>
    public class AttSettings
    {
        public bool On;
        public int DedupeSec = 60;
        public int DayStart = 4;
        public int FutureMin = 10;

        public static AttSettings Read(Func<string, string, string> get)
        {
            var a = new AttSettings { On = get("att_on", "0") == "1" };
            int n;
            if (int.TryParse(get("att_dedupe_sec", "60"), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 0 && n <= 3600) a.DedupeSec = n;
            if (int.TryParse(get("att_day_start", "4"), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 0 && n <= 23) a.DayStart = n;
            if (int.TryParse(get("att_future_min", "10"), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 0 && n <= 1440) a.FutureMin = n;
            return a;
        }
    }
}
