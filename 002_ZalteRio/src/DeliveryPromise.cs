using System;

namespace ZalteRio
{
    /// <summary>The time promised to the customer, in the store's own time zone: a day, optionally a time
    /// and an "until" (a window). Repeated marks a clock time that happens twice on that day (the hour
    /// the clocks go back); Off is then the UTC offset it was taken at, "+03:00".</summary>
    public class DeliveryPromise
    {
        /// <summary>"yyyy-MM-dd".</summary>
        public string Day = "";
        /// <summary>"HH:mm", or "" for any time that day.</summary>
        public string Time = "";
        /// <summary>"HH:mm", or "" for no window.</summary>
        public string Until = "";
        public bool Repeated;
        public string Off = "";

        /// <summary>The promise as one line, its key: "yyyy-MM-dd[ HH:mm[-HH:mm]][@+hh:mm]".</summary>
        public string ToText()
        {
            return DeliveryPromises.Key(this);
        }

        /// <summary>A promise read back from <see cref="ToText"/>; null for "" or text that does not read.</summary>
        public static DeliveryPromise FromText(string text)
        {
            return DeliveryPromises.FromKey(text);
        }

        public DeliveryPromise Clone()
        {
            return new DeliveryPromise { Day = Day, Time = Time, Until = Until, Repeated = Repeated, Off = Off };
        }
    }
}
