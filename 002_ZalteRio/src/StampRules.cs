using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The stamp card's rules as the settings hold them (stamp_*): how many stamps fill a
    /// card, whether a stamp is earned per visit or per item, the least a receipt must come to,
    /// the most stamps one receipt can earn, the reward, when stamps lapse, whether the receipt
    /// shows the card, and which categories or products earn (none chosen: everything).</summary>
    public sealed class StampRules
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public bool On;
        /// <summary>Stamps that fill one card.</summary>
        public int Needed = 10;
        /// <summary>One stamp per eligible item; otherwise one per visit.</summary>
        public bool ItemMode;
        /// <summary>The least the eligible lines of a receipt must come to (0: any).</summary>
        public decimal Min;
        /// <summary>The most stamps one receipt can earn (0: no limit).</summary>
        public int Max;
        /// <summary>What a full card gives, as the shop writes it ("" = the usual words).</summary>
        public string Reward = "";
        /// <summary>Stamps lapse this many days after they were earned (0: never).</summary>
        public int ExpiryDays;
        /// <summary>The receipt shows the customer's card.</summary>
        public bool Receipt = true;
        public List<string> Categories = new List<string>();
        public List<string> Products = new List<string>();

        /// <summary>The rules from settings read through get (a missing key gives "" or null).</summary>
        public static StampRules Read(Func<string, string> get)
        {
            StampRules r = new StampRules();
            if (get == null) return r;
            r.On = SettingsStore.Bool(get("stamp_enabled"), false);
            r.Needed = Math.Max(1, Math.Min(1000, LoyaltyRules.Int(get("stamp_needed"), r.Needed)));
            r.ItemMode = (get("stamp_earn") ?? "").Trim().ToLowerInvariant() == "item";
            r.Min = Math.Max(0m, LoyaltyRules.Dec(get("stamp_min"), r.Min));
            r.Max = Math.Max(0, Math.Min(1000, LoyaltyRules.Int(get("stamp_max"), r.Max)));
            r.Reward = (get("stamp_reward") ?? "").Trim();
            r.ExpiryDays = Math.Max(0, Math.Min(3650, LoyaltyRules.Int(get("stamp_expiry_days"), r.ExpiryDays)));
            r.Receipt = SettingsStore.Bool(get("stamp_receipt"), r.Receipt);
            r.Categories = LoyaltyRules.SplitList(get("stamp_cats"));
            r.Products = LoyaltyRules.SplitList(get("stamp_pids"));
            return r;
        }

        /// <summary>The rules from a set of values (the settings form, before it saves).</summary>
        public static StampRules From(IDictionary<string, string> v)
        {
            return Read(k => { string x; return v != null && v.TryGetValue(k, out x) ? x : null; });
        }

        /// <summary>The settings that hold these rules.</summary>
        public Dictionary<string, string> ToSettings()
        {
            Dictionary<string, string> v = new Dictionary<string, string>();
            v["stamp_enabled"] = On ? "true" : "false";
            v["stamp_needed"] = Needed.ToString(Inv);
            v["stamp_earn"] = ItemMode ? "item" : "visit";
            v["stamp_min"] = Min.ToString("0.##", Inv);
            v["stamp_max"] = Max.ToString(Inv);
            v["stamp_reward"] = Reward ?? "";
            v["stamp_expiry_days"] = ExpiryDays.ToString(Inv);
            v["stamp_receipt"] = Receipt ? "true" : "false";
            v["stamp_cats"] = LoyaltyRules.JoinList(Categories);
            v["stamp_pids"] = LoyaltyRules.JoinList(Products);
            return v;
        }
    }
}
