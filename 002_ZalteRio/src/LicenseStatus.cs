using System;

namespace ZalteRio
{
    /// <summary>The licence state License.Current reports.</summary>
    public sealed class LicenseStatus
    {
        public LicenseMode Mode;
        /// <summary>The package of an activated key; None otherwise.</summary>
        public LicenseTier Tier;
        /// <summary>This machine's request code.</summary>
        public string RequestCode = "";
        /// <summary>Whole days of trial left, counted from the latest moment seen (0 once expired).</summary>
        public int DaysLeft;
        /// <summary>True when extension tokens push the trial past its first fourteen days.</summary>
        public bool Extended;
        public DateTime FirstRun;
        /// <summary>The latest moment this copy has seen (the trial's high-water mark).</summary>
        public DateTime SeenAt;
        public DateTime TrialEnd;
    }
}
