using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A delivery, takeaway or dine-in order as it rides on a held bill and then on the
    /// sale that closes it: who ordered, where it goes, through which channel, its state, the
    /// driver and the promised time (with the history of that promise).</summary>
    public class OrderInfo
    {
        /// <summary>"dinein", "takeaway" or "delivery" (OrderTypes.All).</summary>
        public string Type = "";
        /// <summary>The channel's code ("phone", "walkin" or an app's code).</summary>
        public string Channel = "";
        /// <summary>The channel's commission in percent, fixed when the order goes onto a sale.</summary>
        public decimal Commission;
        /// <summary>The app collects the money itself; the till books the sale to the app's account.</summary>
        public bool AppCollects;
        public string Name = "";
        public string Phone = "";
        /// <summary>The saved address picked, or blank for one typed in.</summary>
        public string AddressId = "";
        public string Address = "";
        public string Landmark = "";
        public string Area = "";
        public string AreaName = "";
        /// <summary>The delivery fee of the area.</summary>
        public decimal Fee;
        /// <summary>The app's own order number.</summary>
        public string Ext = "";
        public string KitchenNote = "";
        public string DriverNote = "";
        public string DriverId = "";
        public string DriverName = "";
        /// <summary>"" (new), then the states OrderStatus moves it through, "delivered" at the end.</summary>
        public string Status = "";
        /// <summary>When the order was taken, sent out and done (ISO 8601; blank until then).</summary>
        public string At = "";
        public string OutAt = "";
        public string DoneAt = "";
        /// <summary>The promised time; null when nothing was promised.</summary>
        public DeliveryPromise Due;
        /// <summary>Every change to the promise, and the ones not yet written to the audit file.</summary>
        public List<PromiseChange> DueLog = new List<PromiseChange>();
        public List<PromiseChange> DuePending = new List<PromiseChange>();

        public bool IsDelivery { get { return Type == "delivery"; } }

        /// <summary>A copy that can be changed without touching this order; the promise is
        /// copied too, the change lists are new lists of the same entries.</summary>
        public OrderInfo Clone()
        {
            OrderInfo o = (OrderInfo)MemberwiseClone();
            o.Due = Due == null ? null : Due.Clone();
            o.DueLog = new List<PromiseChange>(DueLog ?? new List<PromiseChange>());
            o.DuePending = new List<PromiseChange>(DuePending ?? new List<PromiseChange>());
            return o;
        }

        /// <summary>The order as it goes onto a void: the same order, without the promise
        /// changes still waiting for the audit file (those were recorded with the sale).</summary>
        public OrderInfo ForReversal()
        {
            OrderInfo o = Clone();
            o.DuePending = new List<PromiseChange>();
            return o;
        }

        /// <summary>A typed text made safe for one field: tabs and line breaks become spaces,
        /// the ends are trimmed and the text is cut to <paramref name="max"/> characters.</summary>
        public static string Cut(string text, int max)
        {
            string t = Tsv.Clean(text).Trim();
            if (max >= 0 && t.Length > max) t = t.Substring(0, max).TrimEnd();
            return t;
        }

        /// <summary>A typed percent ("12", "12.5", "12,5 %"), held to 0..100; unreadable text is 0.</summary>
        public static decimal Pct(string text)
        {
            return Rates.Percent(text);
        }
    }
}
