using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>When the program looks for an update, and when it may offer one: a check
    /// every few hours while checks are on; the notice only in "ask" mode, to a manager, with
    /// the cart empty and no other dialog open; "later" keeps it away for four hours, and a
    /// version is offered a limited number of times a day.</summary>
    public sealed class UpdateSchedule
    {
        /// <summary>What the till is doing when the notice would come up.</summary>
        public sealed class Context
        {
            public bool Enabled;
            /// <summary>"ask", "auto" or "never" (UpdateCheck.Mode).</summary>
            public string Mode = "ask";
            public bool Manager;
            public bool CartEmpty;
            public bool DialogOpen;
            public bool Secondary;
        }

        public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);
        public static readonly TimeSpan LaterFor = TimeSpan.FromHours(4);
        /// <summary>How often one version is offered in a day.</summary>
        public const int MaxShownPerDay = 3;

        public DateTime LastCheck = DateTime.MinValue;
        /// <summary>The newer version found; "" when none.</summary>
        public string Available = "";
        public DateTime SnoozedUntil = DateTime.MinValue;
        public string SnoozedVersion = "";
        /// <summary>How often the notice came up for this version today.</summary>
        public int ShownCount;
        /// <summary>The notice is on the screen now.</summary>
        public bool Showing;
        DateTime _shownDay = DateTime.MinValue;

        /// <summary>Whether a check is due: checks on, and none in the last hours (or the
        /// clock went back).</summary>
        public bool CheckDue(DateTime now, bool enabled)
        {
            if (!enabled) return false;
            if (LastCheck == DateTime.MinValue || now < LastCheck) return true;
            return now - LastCheck >= CheckEvery;
        }

        public void Checked(DateTime now) { LastCheck = now; }

        /// <summary>The answer of a check: the newer version, or "" for none. A version not
        /// seen before is offered afresh.</summary>
        public void Found(string version)
        {
            string v = (version ?? "").Trim();
            if (v != Available)
            {
                ShownCount = 0;
                _shownDay = DateTime.MinValue;
            }
            Available = v;
        }

        /// <summary>Whether the notice may come up now.</summary>
        public bool ShouldShow(DateTime now, Context c)
        {
            if (c == null || !c.Enabled || Available.Length == 0 || Showing) return false;
            if (c.Mode != "ask") return false;
            if (!c.Manager || !c.CartEmpty || c.DialogOpen) return false;
            if (SnoozedVersion == Available && now < SnoozedUntil) return false;
            if (_shownDay != now.Date) { _shownDay = now.Date; ShownCount = 0; }
            return ShownCount < MaxShownPerDay;
        }

        public void Shown()
        {
            Showing = true;
            ShownCount++;
        }

        /// <summary>"Later": this version waits four hours.</summary>
        public void Later(DateTime now)
        {
            SnoozedVersion = Available;
            SnoozedUntil = now + LaterFor;
            Showing = false;
        }

        public void Closed() { Showing = false; }

        /// <summary>The notice's text: the version with its notes (local language first), or
        /// the plain line when there are no notes.</summary>
        public static string NoticeText(string withNotes, string plain, string version, string first, string rest)
        {
            string a = (first ?? "").Trim(), b = (rest ?? "").Trim();
            string notes = a.Length > 0 && b.Length > 0 ? a + "\n\n" + b : a + b;
            try
            {
                if (notes.Length == 0) return string.Format(CultureInfo.InvariantCulture, plain ?? "{0}", version ?? "");
                return string.Format(CultureInfo.InvariantCulture, withNotes ?? "{0}\n{1}", version ?? "", notes);
            }
            catch (FormatException)
            {
                return (notes.Length == 0 ? plain : withNotes) + " " + version + (notes.Length > 0 ? "\n" + notes : "");
            }
        }
    }
}
