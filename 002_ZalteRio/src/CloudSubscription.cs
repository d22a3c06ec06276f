using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The cloud account's subscription as the bundle and the feed's "sub" messages give it:
    /// the plan, its status, whether writes are stopped (ReadOnly, with the Reason such as
    /// "trial_over"), the shop's time zone, and the capabilities the plan includes.
    /// </summary>
    public sealed class CloudSubscription
    {
        public string Plan = "";
        /// <summary>trial | active | past_due | cancelled | ...</summary>
        public string Status = "";
        public bool ReadOnly;
        public string Reason = "";
        /// <summary>The shop's time zone name (IANA or Windows); empty means this computer's.</summary>
        public string Tz = "";
        private HashSet<string> _caps = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>True when the plan includes the capability ("*" in the list includes all).
        /// An empty key is never included.</summary>
        public bool Has(string cap)
        {
            if (string.IsNullOrEmpty(cap)) return false;
            lock (_caps) return _caps.Contains(cap) || _caps.Contains("*");
        }

        public List<string> Caps
        {
            get { lock (_caps) return new List<string>(_caps); }
        }

        /// <summary>
        /// Takes a subscription object {"plan","status","readonly","reason","tz","caps":[...]}, or a
        /// feed message that carries one under "sub" (or at its top level). Only the members the
        /// message has are changed.
        /// </summary>
        public void Apply(Dictionary<string, object> m)
        {
            if (m == null) return;
            object src = JsonText.Get(m, "sub") as Dictionary<string, object>;
            if (src == null) src = m;
            if (JsonText.Has(src, "plan")) Plan = JsonText.Str(src, "plan");
            if (JsonText.Has(src, "status")) Status = JsonText.Str(src, "status");
            if (JsonText.Has(src, "readonly")) ReadOnly = JsonText.Bool(src, "readonly");
            if (JsonText.Has(src, "reason")) Reason = JsonText.Str(src, "reason");
            else if (JsonText.Has(src, "readonly") && !ReadOnly) Reason = "";
            if (JsonText.Has(src, "tz")) Tz = JsonText.Str(src, "tz");
            if (JsonText.Has(src, "caps"))
            {
                HashSet<string> caps = new HashSet<string>(StringComparer.Ordinal);
                foreach (object c in JsonText.Arr(src, "caps"))
                {
                    string k = Convert.ToString(c, Fmt.Inv);
                    if (!string.IsNullOrEmpty(k)) caps.Add(k);
                }
                lock (_caps) _caps = caps;
            }
        }

        public static CloudSubscription Parse(object o)
        {
            CloudSubscription s = new CloudSubscription();
            Dictionary<string, object> d = o as Dictionary<string, object>;
            if (d != null) s.Apply(d);
            return s;
        }

        public JsonObj ToJson()
        {
            List<object> caps = new List<object>();
            foreach (string c in Caps) caps.Add(c);
            return JsonText.Obj().Set("plan", Plan).Set("status", Status).Set("readonly", ReadOnly)
                .Set("reason", Reason).Set("tz", Tz).Set("caps", caps);
        }
    }
}
