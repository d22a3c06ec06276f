using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>When the digital menu may be claimed and published on its own: never on a trial licence or with
    /// the switch off, a claim retried at most once an hour, a publish only when something changed, at most
    /// <see cref="MaxPerDay"/> a day and not more often than every <see cref="MinGapMinutes"/> minutes
    /// (the last pass at exit does not wait for the gap).</summary>
    public static class MenuAutoPlan
    {
        public const int MaxPerDay = 20;
        public const int MinGapMinutes = 15;
        public const int ClaimRetryMinutes = 60;

        public enum Verdict { Go, Off, Trial, NotDue, TooSoon, DailyCap }

        /// <summary>Claim the menu code now: on, licensed beyond trial, no code yet, a network, and the last
        /// try an hour ago or more (or on a clock that went back).</summary>
        public static bool ClaimDue(bool enabled, bool trial, bool haveCode, bool online, DateTime lastTry, DateTime now)
        {
            if (!enabled || trial || haveCode || !online) return false;
            if (lastTry == DateTime.MinValue || lastTry > now) return true;
            return (now - lastTry).TotalMinutes >= ClaimRetryMinutes;
        }

        /// <summary>The day a publish count belongs to: "yyyy-MM-dd".</summary>
        public static string DayKey(DateTime now)
        {
            return now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>How many automatic publishes today has had: the stored count when it is today's, else 0.</summary>
        public static int CountToday(string day, int count, DateTime now)
        {
            return (day ?? "").Trim() == DayKey(now) ? Math.Max(0, count) : 0;
        }

        /// <summary>Whether this pass publishes, and if not why.</summary>
        public static Verdict Decide(bool enabled, bool trial, bool due, DateTime last, DateTime now, int countToday, bool atExit)
        {
            if (!enabled) return Verdict.Off;
            if (trial) return Verdict.Trial;
            if (!due) return Verdict.NotDue;
            if (countToday >= MaxPerDay) return Verdict.DailyCap;
            if (!atExit && last != DateTime.MinValue && last <= now && (now - last).TotalMinutes < MinGapMinutes)
                return Verdict.TooSoon;
            return Verdict.Go;
        }

        /// <summary>The menu differs from the one last published (no stored fingerprint counts as changed).</summary>
        public static bool Changed(string stored, string current)
        {
            return string.IsNullOrEmpty(stored) || !string.Equals(stored, current, StringComparison.Ordinal);
        }

        /// <summary>The fingerprint of everything the published menu shows: shop, phone, language, tables, and per
        /// category the active top-level non-ingredient products with name, description, price (the sale price
        /// when discounts are on), modifiers and - with pictures on - each picture's stamp.</summary>
        public static string Signature(IEnumerable<string> categories, IEnumerable<Product> products, bool images, bool discounts,
                                       string shop, string phone, string language, int tables, Func<string, string> pictureStamp)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("v1\n").Append(shop ?? "").Append('\n').Append(phone ?? "").Append('\n')
              .Append(language ?? "").Append('\n').Append(tables.ToString(CultureInfo.InvariantCulture)).Append('\n');
            List<Product> all = new List<Product>();
            if (products != null) foreach (Product p in products) if (p != null) all.Add(p);
            if (categories != null)
                foreach (string c in categories)
                {
                    sb.Append("#").Append(c ?? "").Append('\n');
                    foreach (Product p in all)
                    {
                        if (p.Category != c || !p.Active || p.Ingredient || !string.IsNullOrEmpty(p.Parent)) continue;
                        decimal price = (p.SalePrice > 0 && discounts) ? p.SalePrice : p.Price;
                        sb.Append(p.Name ?? "").Append('\t').Append(p.Description ?? "").Append('\t')
                          .Append(price.ToString("0.####", CultureInfo.InvariantCulture)).Append('\t')
                          .Append(p.Modifiers ?? "");
                        if (images && !string.IsNullOrEmpty(p.Image))
                        {
                            string stamp = "";
                            if (pictureStamp != null)
                            {
                                try { stamp = pictureStamp(p.Image) ?? ""; }
                                catch (Exception) { stamp = ""; }
                            }
                            sb.Append('\t').Append(p.Image).Append('@').Append(stamp);
                        }
                        sb.Append('\n');
                    }
                }
            return TillSigning.Sha256Hex(Encoding.UTF8.GetBytes(sb.ToString()));
        }
    }
}
